/*
 * Identifies one download task by its Guid; an unset id is Guid.Empty, and MetadataKey is left out
 * of JSON.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;
using Newtonsoft.Json;

namespace RenneTo.DownloadManager.Domain.Communication.ApplicationClient
{
    public class PauseDownloadTaskInfo : IMetadataKey
    {
        [JsonIgnore]
        public string MetadataKey => "PauseDownloadTaskInfo";

        public System.Guid DownloadTaskId { get; set; }
    }
}
