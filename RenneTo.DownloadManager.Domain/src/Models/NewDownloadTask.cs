using RenneTo.DownloadManager.Domain.Communication;

namespace RenneTo.DownloadManager.Domain.Models
{
    /// <summary>Represents task with required params for creating new <see cref="DownloadTask"/></summary>

    public class NewDownloadTask
    {
        /// <summary> Type of package to download</summary>
        public PackageType PackageType { get; set; }

        /// <summary> Public package identifier</summary>
        public string PublicPackageId { get; set; }

        /// <summary> Public application identifier</summary>
        public string PublicAppId { get; set; }

        /// <summary> Package title </summary>
        public string Title { get; set; }

        /// <summary> Version of the package to download</summary>
        public string Version { get; set; }

        /// <summary>
        /// Optional install folder, copied onto the created task's FolderPathToInstallPackage.
        /// </summary>
        public string FolderPathToInstallPackage { get; set; }
        /// <summary>
        /// Nullable: null means the caller gave no restart choice, as opposed to an explicit false.
        /// </summary>
        public bool? RestartAfterInstall { get; set; }
    }
}
