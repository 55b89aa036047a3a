/*
 * Holds the address and port the server binds to, plus the synchronous-reply timeout, which
 * defaults to 15 seconds.
 */
namespace RenneTo.DownloadManager.Communication.Models.Settings
{
    public class SettingsTcp
    {
        public string IpAddress { get; set; }

        public int Port { get; set; }

        public int SendAndWaitTimeoutSeconds { get; set; } = 15;
    }
}
