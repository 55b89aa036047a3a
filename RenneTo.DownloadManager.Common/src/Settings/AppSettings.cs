/*
 * Settings records with settable properties for JSON binding; FilePaths reads AppSettings from
 * appsettings.json and uses only BaseDirectory, while nullable HideOnStartup tells an unset value
 * apart from false.
 */
using RenneTo.DownloadManager.Utils.JsonSerialization;

namespace RenneTo.DownloadManager.Common.Settings
{
    public record ApplicationServerSettings
    {
        public int PingGameInterval { get; set; }
    }

    public record StartupSettings
    {
        public int WaitProcessInSeconds { get; set; }
    }

    public record DebugSettings
    {
        public bool ShowCloseButton { get; set; }
        public bool TopMost { get; set; }
        public bool? HideOnStartup { get; set; }
    }

    public record AppSettings
    {
        public string? BaseDirectory { get; set; }
        public DebugSettings? DebugSettings { get; set; }
    }
}
