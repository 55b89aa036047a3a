namespace RenneTo.DownloadManager.Domain.Models
{
    /// <summary>Describes configuration data for application</summary>
    public class AppConfig
    {
        /// <summary>Path to the folder in which all the packages will be downloaded and installed</summary>
        public string BaseDirectory { get; set; }
    }
}
