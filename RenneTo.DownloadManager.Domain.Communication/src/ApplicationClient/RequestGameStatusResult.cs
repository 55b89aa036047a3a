/*
 * Returns Status as a plain string rather than an enum; MetadataKey is excluded from JSON.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;
using Newtonsoft.Json;

namespace RenneTo.DownloadManager.Domain.Communication.ApplicationClient
{
    public class RequestGameStatusResult : IMetadataKey
    {
        [JsonIgnore]
        public string MetadataKey => "RequestGameStatusResult";

        public string Status { get; set; }
    }
}
