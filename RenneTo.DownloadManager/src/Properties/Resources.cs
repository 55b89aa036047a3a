using System.Drawing;

namespace RenneTo.DownloadManager.Properties
{
    internal static class Resources
    {
        /// <summary>
        /// The tray icon, embedded from IconTray.ico (a blank placeholder).
        /// </summary>
        internal static Icon IconTray => new Icon(typeof(Resources).Assembly.GetManifestResourceStream("RenneTo.DownloadManager.IconTray.ico"));
    }
}
