/*
 * Carries a public package id, a download task Guid and an optional restart flag; MetadataKey
 * returns a fixed name and is left out of JSON.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;
using Newtonsoft.Json;

namespace RenneTo.DownloadManager.Domain.Communication.ApplicationClient
{
    public class ApplicationReadyToInstallPackageInfo : IMetadataKey
    {
        [JsonIgnore]
        public string MetadataKey => "ApplicationReadyToInstallPackageInfo";

        public string PublicPackageId { get; set; }

        public System.Guid DownloadTaskId { get; set; }

        /// <summary>
        /// Nullable, so an absent value stays null rather than becoming false.
        /// </summary>
        public bool? RestartAfterInstall { get; set; }
    }
}
