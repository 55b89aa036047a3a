/*
 * Describes an application by its public id, version, path and process id, plus a DllVersion
 * string; MetadataKey is constant and not serialized.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;
using Newtonsoft.Json;

namespace RenneTo.DownloadManager.Domain.Communication.ApplicationClient
{
    public class SetPublicAppIdInfo : IMetadataKey
    {
        [JsonIgnore]
        public string MetadataKey => "SetPublicAppIdInfo";

        public string PublicAppId { get; set; }

        public string PublicAppVersion { get; set; }

        public string PublicAppPath { get; set; }

        public int PublicAppProcessId { get; set; }

        public string DllVersion { get; set; }
    }
}
