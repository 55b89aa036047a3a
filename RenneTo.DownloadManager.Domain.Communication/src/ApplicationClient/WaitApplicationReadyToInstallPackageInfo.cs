/*
 * Pairs a public package id with a download task Guid; like the other payloads, its constant
 * MetadataKey is marked JsonIgnore.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;
using Newtonsoft.Json;

namespace RenneTo.DownloadManager.Domain.Communication.ApplicationClient
{
    public class WaitApplicationReadyToInstallPackageInfo : IMetadataKey
    {
        [JsonIgnore]
        public string MetadataKey => "WaitApplicationReadyToInstallPackageInfo";

        public string PublicPackageId { get; set; }

        public System.Guid DownloadTaskId { get; set; }
    }
}
