/*
 * Returns FsTracking as a plain string; MetadataKey returns a fixed name and is not written to
 * JSON.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;
using Newtonsoft.Json;

namespace RenneTo.DownloadManager.Domain.Communication.ApplicationClient
{
    public class RequestFsTrackingResult : IMetadataKey
    {
        [JsonIgnore]
        public string MetadataKey => "RequestFsTrackingResult";
        
        public string FsTracking { get; set; }
    }
}
