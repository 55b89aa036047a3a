using System;
using System.Text.RegularExpressions;

namespace RenneTo.DownloadManager.Utils.Extensions
{
    public static class VersionExtensions
    {
        // An optional leading "v", then two to four dot-separated numbers; anything after them
        // (such as "-gbc02987") is a build tag and is ignored.
        private static readonly Regex VersionRegex = new Regex(@"^\s*v?(\d+(\.\d+){1,3})", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Parses "1.2.3", "v1.0.1.1" or "v1.0.1.1-gbc02987"; returns null when the text holds no version.
        /// </summary>
        public static Version ParseToVersion(this string version)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return null;
            }

            var match = VersionRegex.Match(version);
            return match.Success && Version.TryParse(match.Groups[1].Value, out var result) ? result : null;
        }
    }
}
