/*
 * Pairs a public package id and a download task Guid with an ErrorMessage text; MetadataKey
 * returns a constant name and is not serialized.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;
using Newtonsoft.Json;

namespace RenneTo.DownloadManager.Domain.Communication.ApplicationClient
{
    public class PackageDownloadErrorInfo : IMetadataKey
    {
        [JsonIgnore]
        public string MetadataKey => "PackageDownloadErrorInfo";

        public string PublicPackageId { get; set; }

        public System.Guid DownloadTaskId { get; set; }

        public string ErrorMessage { get; set; }
    }
}
