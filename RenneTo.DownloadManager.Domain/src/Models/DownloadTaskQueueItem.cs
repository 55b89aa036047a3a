using RenneTo.DownloadManager.Domain.Communication;
using RenneTo.DownloadManager.Domain.Enums;
using System;

namespace RenneTo.DownloadManager.Domain.Models
{
    /// <summary>Represents task with package for processing</summary>
    public class DownloadTaskQueueItem
    {
        /// <summary> The unique identifier of <see cref="DownloadTask"/></summary>
        public Guid DownloadTaskId { get; set; }

        /// <summary> Type of package to download</summary>
        public PackageType PackageType { get; set; }

        /// <summary> Public package identifier</summary>
        public string PublicPackageId { get; set; }

        /// <summary> Package title </summary>
        public string Title { get; set; }

        /// <summary> Current state in workflow process</summary>
        public TaskState State { get; set; }

        /// <summary> Task order</summary>
        public int Order { get; set; }

        /// <summary> Is task paused</summary>
        public bool IsPaused { get; set; }

        /// <summary> Version of the package to download</summary>
        public string Version { get; set; }

        /// <summary>Is active task</summary>
        public bool IsActiveTask { get; set; }

        /// <summary>Download progress (optional) </summary>
        public DownloadQueueProgress DownloadProgress { get; set; }

    }
}
