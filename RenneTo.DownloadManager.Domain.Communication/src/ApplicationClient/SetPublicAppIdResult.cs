/*
 * Returns a ConnectionResult, written to JSON by enum name, together with a DMVersion string;
 * MetadataKey is excluded from JSON.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;
using Newtonsoft.Json;

namespace RenneTo.DownloadManager.Domain.Communication.ApplicationClient
{
    public class SetPublicAppIdResult : IMetadataKey
    {
        [JsonIgnore]
        public string MetadataKey => "SetPublicAppIdResult";

        public ConnectionResult ConnectionResult { get; set; }

        public string DMVersion { get; set; }
    }
}
