/*
 * Declares ProgressChangedDelegate for the base interface, and a queue state manager that adds
 * progress entries keyed by download task Guid: add, update and remove, each returning a bool.
 */
using RenneTo.DownloadManager.Domain.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.States
{
    public delegate void ProgressChangedDelegate(Guid downloadTaskId, long totalSize, long downloadedSize);

    public interface IQueueStateManager : IBaseStateManager
    {
        Task<List<DownloadTaskQueueItem>> GetQueueItems();
        bool AddProgress(Guid downloadTaskId, long totalSize);
        bool UpdateProgress(Guid downloadTaskId, long totalSize, long downloadedSize);

        bool RemoveProgress(Guid downloadTaskId);
    }
}
