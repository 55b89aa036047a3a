/*
 * Holds a Success flag and an Error text, which DMCheckUpdatesResult.GetSuccess and GetError read
 * through its DMInstaller property.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;
using Newtonsoft.Json;

namespace RenneTo.DownloadManager.Domain.Communication.ApplicationClient
{
    public class DMInstallerCheckUpdatesResult : IMetadataKey
    {
        [JsonIgnore]
        public string MetadataKey => "DMInstallerCheckUpdatesResult";

        public bool Success { get; set; }
        
        public string Error { get; set; }
    }
}
