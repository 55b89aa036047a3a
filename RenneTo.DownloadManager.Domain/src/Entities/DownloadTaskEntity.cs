using RenneTo.DownloadManager.Domain.Communication;
using RenneTo.DownloadManager.Domain.Entities.Base;
using RenneTo.DownloadManager.Domain.Enums;
using System;
using System.Collections.Generic;

namespace RenneTo.DownloadManager.Domain.Entities
{
    /// <summary>
    /// Represents the DownloadTaskEntity
    /// </summary>
    public record DownloadTaskEntity : BaseEntity
    {

        /// <summary>
        /// Gets or sets ApplicationId
        /// </summary> 
        public Guid ApplicationId { get; set; }

        /// <summary>
        /// Gets or sets Application
        /// </summary> 
        public ApplicationEntity? Application { get; set; }

        /// <summary>
        /// Gets or sets PackageType
        /// </summary> 
        public PackageType PackageType { get; set; }

        /// <summary>
        /// Gets or sets PublicPackageId
        /// </summary> 
        public string? PublicPackageId { get; set; }

        /// <summary>
        /// Gets or sets Title
        /// </summary> 
        public string? Title { get; set; }

        /// <summary>
        /// Gets or sets Version
        /// </summary> 
        public string? Version { get; set; }

        /// <summary>
        /// Gets or sets CurrentState
        /// </summary> 
        public TaskState CurrentState { get; set; }

        /// <summary>
        /// Gets or sets Order
        /// </summary> 
        public int Order { get; set; }

        /// <summary> Url</summary>
        public string? Url { get; set; }

        /// <summary> Path to package</summary>
        public string? TargetPath { get; set; }

        /// <summary> History</summary> 
        public List<DownloadTaskHistoryEntity>? History { get; set; }
        /// <summary>
        /// Install folder for this task, which may differ from the folder holding the temporary
        /// file at TargetPath.
        /// </summary>
        public string? FolderPathToInstallPackage { get; set; }
        /// <summary>
        /// Stored separately from CurrentState, so pausing does not overwrite the state.
        /// </summary>
        public bool IsPaused { get; set; }

        /// <summary> Need restart game/app after finish update</summary> 
        public bool? RestartAfterInstall { get; set; }

    }
}
