using RenneTo.DownloadManager.Domain.Enums;
using System;

namespace RenneTo.DownloadManager.Domain.Models
{
    /// <summary>
    /// Minimal view of a task: just its identifier and current workflow state.
    /// </summary>
    public class DownloadTaskNextQueueItem
    {
        /// <summary> The unique identifier of <see cref="DownloadTask"/></summary>
        public Guid DownloadTaskId { get; set; }

        /// <summary> Current state in workflow process</summary>
        public TaskState State { get; set; }
    }
}
