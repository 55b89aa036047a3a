/*
 * Identifies one download task by its Guid DownloadTaskId; the constant MetadataKey is left out of
 * JSON.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;
using Newtonsoft.Json;

namespace RenneTo.DownloadManager.Domain.Communication.ApplicationClient
{
    public class MoveTopDownloadTaskInfo : IMetadataKey
    {
        [JsonIgnore]
        public string MetadataKey => "MoveTopDownloadTaskInfo";

        public System.Guid DownloadTaskId { get; set; }
    }
}
