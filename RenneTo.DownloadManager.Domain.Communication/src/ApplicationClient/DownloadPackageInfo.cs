/*
 * Describes a package to download by its type, package and app ids, title, version, install folder
 * and optional restart flag; MetadataKey is excluded from JSON.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;
using Newtonsoft.Json;

namespace RenneTo.DownloadManager.Domain.Communication.ApplicationClient
{
    public class DownloadPackageInfo : IMetadataKey
    {
        [JsonIgnore]
        public string MetadataKey => "DownloadPackageInfo";

        /// <summary>
        /// Written as the enum name, because PackageType uses StringEnumConverter.
        /// </summary>
        public PackageType PackageType { get; set; }

        public string PublicPackageId { get; set; }

        public string PublicAppId { get; set; }

        public string Title { get; set; }

        public string Version { get; set; }

        public string FolderPathToInstallPackage { get; set; }

        public bool? RestartAfterInstall { get; set; }
    }
}
