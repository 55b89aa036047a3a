/*
 * Has no data members; its only member is the constant MetadataKey, which is excluded from JSON.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;
using Newtonsoft.Json;

namespace RenneTo.DownloadManager.Domain.Communication.ApplicationClient
{
    public class DMInstallerCheckUpdatesInfo : IMetadataKey
    {
        [JsonIgnore]
        public string MetadataKey => "DMInstallerCheckUpdatesInfo";
    }
}
