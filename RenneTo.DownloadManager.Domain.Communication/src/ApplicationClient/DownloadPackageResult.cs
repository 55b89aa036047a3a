/*
 * Returns the Guid assigned to a download task; MetadataKey is a constant name that JSON
 * serialization skips.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;
using Newtonsoft.Json;

namespace RenneTo.DownloadManager.Domain.Communication.ApplicationClient
{
    public class DownloadPackageResult : IMetadataKey
    {
        [JsonIgnore]
        public string MetadataKey => "DownloadPackageResult";

        public System.Guid DownloadTaskId { get; set; }
    }
}
