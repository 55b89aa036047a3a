/*
 * Pairs a public package id with a download task Guid for a paused download; the constant
 * MetadataKey is not serialized.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;
using Newtonsoft.Json;

namespace RenneTo.DownloadManager.Domain.Communication.ApplicationClient
{
    public class PackageDownloadPausedInfo : IMetadataKey
    {
        [JsonIgnore]
        public string MetadataKey => "PackageDownloadPausedInfo";

        public string PublicPackageId { get; set; }

        public System.Guid DownloadTaskId { get; set; }
    }
}
