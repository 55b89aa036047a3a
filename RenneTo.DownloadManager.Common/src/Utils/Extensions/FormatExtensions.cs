using System;
using System.Collections.Generic;

namespace RenneTo.DownloadManager.Utils.Extensions
{
    public static class FormatExtensions
    {
        private static readonly string[] SizeUnits = { "B", "KB", "MB", "GB", "TB" };

        /// <summary>
        /// A byte count in the largest unit that keeps it at 1 or more, e.g. 1536 gives "1.5 KB".
        /// </summary>
        public static string ToPrettySize(this long bytes)
        {
            double size = bytes;
            var unit = 0;
            while (Math.Abs(size) >= 1024 && unit < SizeUnits.Length - 1)
            {
                size /= 1024;
                unit++;
            }

            return unit == 0 ? $"{bytes} {SizeUnits[0]}" : $"{size:0.#} {SizeUnits[unit]}";
        }

        /// <summary>
        /// A duration as its non-zero parts, e.g. "1h 5m 3s"; under a second gives "0s".
        /// </summary>
        public static string ToReadableString(this TimeSpan timeSpan)
        {
            var parts = new List<string>();
            if (timeSpan.Days > 0) parts.Add($"{timeSpan.Days}d");
            if (timeSpan.Hours > 0) parts.Add($"{timeSpan.Hours}h");
            if (timeSpan.Minutes > 0) parts.Add($"{timeSpan.Minutes}m");
            if (timeSpan.Seconds > 0 || parts.Count == 0) parts.Add($"{timeSpan.Seconds}s");
            return string.Join(" ", parts);
        }
    }
}
