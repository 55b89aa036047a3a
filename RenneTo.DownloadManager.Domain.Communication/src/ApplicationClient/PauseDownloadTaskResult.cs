/*
 * Has no data members; its constant MetadataKey, skipped by JSON serialization, is its only
 * member.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;
using Newtonsoft.Json;

namespace RenneTo.DownloadManager.Domain.Communication.ApplicationClient
{
    public class PauseDownloadTaskResult : IMetadataKey
    {
        [JsonIgnore]
        public string MetadataKey => "PauseDownloadTaskResult";
    }
}
