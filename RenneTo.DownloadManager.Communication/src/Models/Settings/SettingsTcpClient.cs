namespace RenneTo.DownloadManager.Communication.Models.Settings
{
    /// <summary>
    /// Retry settings used on the client side; all times are in seconds.
    /// </summary>
    public class SettingsTcpClient : SettingsTcp
    {
        /// <summary>
        /// The number of connection attempts with SHORT delay before increasing the delay to a LONG delay.
        /// </summary>
        public int ConnectAttemptsBeforeIncreasingDelay { get; set; } = 5;

        /// <summary>
        /// 15 minutes is 900 seconds.
        /// </summary>
        public int LongRetryConnectTimeInSeconds { get; set; } = (int)System.TimeSpan.FromMinutes(15).TotalSeconds;

        /// <summary>
        /// 15 seconds; used until ConnectAttemptsBeforeIncreasingDelay attempts have been made.
        /// </summary>
        public int ShortRetryConnectTimeInSeconds { get; set; } = (int)System.TimeSpan.FromSeconds(15).TotalSeconds;
    }
}
