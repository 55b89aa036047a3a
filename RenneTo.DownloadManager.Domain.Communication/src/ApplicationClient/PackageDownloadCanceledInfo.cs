/*
 * Pairs a public package id with a download task Guid for a canceled download; MetadataKey is a
 * constant name excluded from JSON.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;
using Newtonsoft.Json;

namespace RenneTo.DownloadManager.Domain.Communication.ApplicationClient
{
    public class PackageDownloadCanceledInfo : IMetadataKey
    {
        [JsonIgnore]
        public string MetadataKey => "PackageDownloadCanceledInfo";

        public string PublicPackageId { get; set; }

        public System.Guid DownloadTaskId { get; set; }
    }
}
