namespace RenneTo.DownloadManager
{
    public static class Constants
    {
        /// <summary>
        /// This build's version: shown in the tray menu, sent to partner apps at the handshake,
        /// and the newest adapter DLL version they may use.
        /// </summary>
        public const string ApplicationVersion = "v1.0.1.1-gbc02987";
    }
}
