/*
 * Has no data members; only the constant MetadataKey, which JSON serialization skips, identifies
 * it.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;
using Newtonsoft.Json;

namespace RenneTo.DownloadManager.Domain.Communication.ApplicationClient
{
    public class CancelDownloadTaskResult : IMetadataKey
    {
        [JsonIgnore]
        public string MetadataKey => "CancelDownloadTaskResult";
    }
}
