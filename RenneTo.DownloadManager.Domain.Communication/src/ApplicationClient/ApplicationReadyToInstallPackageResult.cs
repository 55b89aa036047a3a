/*
 * Reports whether the ready-to-install step succeeded, with an Error text; MetadataKey is a
 * constant name that the JSON serializer skips.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;
using Newtonsoft.Json;

namespace RenneTo.DownloadManager.Domain.Communication.ApplicationClient
{
    public class ApplicationReadyToInstallPackageResult : IMetadataKey
    {
        [JsonIgnore]
        public string MetadataKey => "ApplicationReadyToInstallPackageResult";

        public bool Success { get; set; }

        public string Error { get; set; }
    }
}
