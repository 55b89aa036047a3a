/*
 * Has no data members; only the constant MetadataKey identifies it, and JSON serialization skips
 * that key.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;
using Newtonsoft.Json;

namespace RenneTo.DownloadManager.Domain.Communication.ApplicationClient
{
    public class MoveTopDownloadTaskResult : IMetadataKey
    {
        [JsonIgnore]
        public string MetadataKey => "MoveTopDownloadTaskResult";
    }
}
