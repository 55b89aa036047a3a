/*
 * Carries an ActualVersion string and a ForceInstall flag; MetadataKey returns a constant name and
 * is left out of JSON.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;
using Newtonsoft.Json;

namespace RenneTo.DownloadManager.Domain.Communication.ApplicationClient
{
    public class DMCheckUpdatesInfo : IMetadataKey
    {
        [JsonIgnore]
        public string MetadataKey => "DMCheckUpdatesInfo";
        
        public string ActualVersion { get; set; }

        public bool ForceInstall { get; set; }
    }
}
