using RenneTo.DownloadManager.Domain.Communication;
using RenneTo.DownloadManager.Domain.Entities.Base;
using RenneTo.DownloadManager.Domain.Enums;
using System;

#nullable enable
namespace RenneTo.DownloadManager.Domain.Entities
{
    /// <summary>
    /// Represents the DownloadTaskHistoryEntity
    /// </summary>
    public record DownloadTaskHistoryEntity : BaseEntity
    {

        /// <summary>
        /// Gets or sets DownloadTaskId
        /// </summary> 
        public Guid DownloadTaskId { get; set; }
        /// <summary>
        /// Navigation to the owning task. It is matched through DownloadTaskId and may be null when
        /// the owner is not loaded.
        /// </summary>
        public DownloadTaskEntity? DownloadTask { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DownloadTaskHistoryEntity"/> class.
        /// </summary>
        public DownloadTaskHistoryEntity() => ChangedAt = DateTime.Now;
        /// <summary>
        /// Gets or sets OldState
        /// </summary> 
        public TaskState OldState { get; set; }

        /// <summary>
        /// Gets or sets NewState
        /// </summary> 
        public TaskState NewState { get; set; }

        /// <summary>
        /// Gets or sets ChangedAt
        /// </summary> 
        public DateTime ChangedAt { get; set; }



    }
}
