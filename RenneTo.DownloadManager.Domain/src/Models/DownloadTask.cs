using RenneTo.DownloadManager.Domain.Communication;
using RenneTo.DownloadManager.Domain.Enums;
using System;

namespace RenneTo.DownloadManager.Domain.Models
{
    /// <summary>Represents task with package for download, install and others action</summary>
    public class DownloadTask
    {
        /// <summary> The unique identifier of <see cref="DownloadTask"/></summary>
        public Guid DownloadTaskId { get; set; }

        /// <summary> Type of package to download</summary>
        public PackageType PackageType { get; set; }

        /// <summary> Public package identifier</summary>
        public string PublicPackageId { get; set; }

        /// <summary> Public application identifier</summary>
        public string PublicAppId { get; set; }

        /// <summary> Public package source identifier</summary>
        public string PublicPackageSourceId { get; set; }

        /// <summary> Package title </summary>
        public string Title { get; set; }

        /// <summary> Current state in workflow process</summary>
        public TaskState CurrentState { get; set; }

        /// <summary> URL for downloads </summary>
        public string SourceUrl { get; set; }

        /// <summary> Version of the package to download</summary>
        public string Version { get; set; }

        /// <summary> Path to download package</summary>
        public string TargetPath { get; set; }

        /// <summary>
        /// Defaults to false, so a new task counts as not restarted until something sets this flag.
        /// </summary>
        public bool GameRestarted { get; set; } = false;
        /// <summary>
        /// Folder chosen for installing this package. It is kept separately from TargetPath, which
        /// holds the temporary download file.
        /// </summary>
        public string FolderPathToInstallPackage { get; set; }

        /// <summary>
        /// Pause flag, carried alongside CurrentState rather than encoded in it.
        /// </summary>
        public bool IsPaused { get; set; }

        /// <summary>
        /// Nullable: null means no restart choice was given, which is distinct from an explicit
        /// false.
        /// </summary>
        public bool? RestartAfterInstall { get; set; }

        /// <summary> Why the package source could not give the package (not stored)</summary>
        public string ErrorDetails { get; set; }

    }
}
