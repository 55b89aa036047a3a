/*
 * Carries one Argument string; the constant MetadataKey is marked JsonIgnore, so it never appears
 * in the payload.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;
using Newtonsoft.Json;

namespace RenneTo.DownloadManager.Domain.Communication.ApplicationClient
{
    public class RequestFsTrackingInfo : IMetadataKey
    {
        [JsonIgnore]
        public string MetadataKey => "RequestFsTrackingInfo";
        
        public string Argument { get; set; }
    }
}
