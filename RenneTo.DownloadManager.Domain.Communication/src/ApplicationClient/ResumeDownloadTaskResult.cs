/*
 * Has no data members; only the constant MetadataKey, which JSON skips, identifies it.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;
using Newtonsoft.Json;

namespace RenneTo.DownloadManager.Domain.Communication.ApplicationClient
{
    public class ResumeDownloadTaskResult : IMetadataKey
    {
        [JsonIgnore]
        public string MetadataKey => "ResumeDownloadTaskResult";
    }
}
