using RenneTo.DownloadManager.Domain.Enums;
using System;

namespace RenneTo.DownloadManager.Domain.Models
{
    /// <summary>Represents task history item</summary>
    public class DownloadTaskHistoryItem
    {
        /// <summary> The unique identifier of <see cref="DownloadTask"/></summary>
        public Guid DownloadTaskId { get; set; }
        /// <summary> Package title </summary>
        public string Title { get; set; }

        /// <summary> Current state in workflow process</summary>
        public TaskState State { get; set; }
        /// <summary> Version of the package to download</summary>
        public string Version { get; set; }

        /// <summary> Date and time of task history item</summary>
        public DateTime Date { get; set; }


    }
}
