/*
 * Names one download task by its Guid, and an unset DownloadTaskId serializes as Guid.Empty;
 * MetadataKey is not serialized.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;
using Newtonsoft.Json;

namespace RenneTo.DownloadManager.Domain.Communication.ApplicationClient
{
    public class CancelDownloadTaskInfo : IMetadataKey
    {
        [JsonIgnore]
        public string MetadataKey => "CancelDownloadTaskInfo";

        public System.Guid DownloadTaskId { get; set; }
    }
}
