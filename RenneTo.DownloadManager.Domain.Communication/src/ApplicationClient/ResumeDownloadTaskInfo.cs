/*
 * Identifies one download task by its Guid DownloadTaskId; the constant MetadataKey is not
 * serialized.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;
using Newtonsoft.Json;

namespace RenneTo.DownloadManager.Domain.Communication.ApplicationClient
{
    public class ResumeDownloadTaskInfo : IMetadataKey
    {
        [JsonIgnore]
        public string MetadataKey => "ResumeDownloadTaskInfo";

        public System.Guid DownloadTaskId { get; set; }
    }
}
