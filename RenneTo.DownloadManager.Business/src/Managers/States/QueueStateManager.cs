/*
 * Keeps in-memory download progress per task id and merges it into the queue list read from the
 * repository. The download manager adds an entry before a transfer starts and updates it from
 * progress reports. Each change is announced through the base class events on a thread-pool task,
 * so subscribers do not run on the caller's thread.
 */
using RenneTo.DownloadManager.Domain.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.States
{
    public class QueueStateManager : BaseStateManager, IQueueStateManager
    {
        private readonly ITaskDispatcher _taskDispatcher;
        private readonly ConcurrentDictionary<Guid, DownloadQueueProgress> _queueProgressMap = new ConcurrentDictionary<Guid, DownloadQueueProgress>();
        public QueueStateManager(ILogger<QueueStateManager> logger, IServiceProvider serviceProvider, ITaskDispatcher taskDispatcher) : base(logger, serviceProvider)
        {
            _taskDispatcher = taskDispatcher;
        }

        public async Task<List<DownloadTaskQueueItem>> GetQueueItems()
        {
            var downloadTaskRepository = _serviceProvider.GetRequiredService<Repository.EntityFramework.IDownloadTaskRepository>();
            var result = await downloadTaskRepository.GetQueueItems();
            
            var activeDownloadTaskId = _taskDispatcher.ActiveDownloadTaskId;
            result.ForEach((DownloadTaskQueueItem item) =>
            {
                // A task counts as active only when it is not paused and matches the dispatcher's
                // current id. Tasks with no progress entry get a null DownloadProgress.
                item.IsActiveTask = !item.IsPaused && item.DownloadTaskId == activeDownloadTaskId;
                item.DownloadProgress = _queueProgressMap.TryGetValue(item.DownloadTaskId, out DownloadQueueProgress downloadQueueProgress)
                ? downloadQueueProgress
                : null;
            });
            return result;
        }

        public bool AddProgress(Guid downloadTaskId, long totalSize)
        {
            var progress = new DownloadQueueProgress
            {
                TotalSize = totalSize
            };
            var result = _queueProgressMap.TryAdd(downloadTaskId, progress);
            // DataChanged fires only for a new entry; a second AddProgress for the same id returns
            // false and raises nothing.
            if (result)
                Task.Run(NotifyDataChanged);
            return result;
        }


        public bool UpdateProgress(Guid downloadTaskId, long totalSize, long downloadedSize)
        {
            if (_queueProgressMap.TryGetValue(downloadTaskId, out DownloadQueueProgress progress))
            {
                // Both sizes are overwritten on every report, so the total given to AddProgress is
                // replaced by the latest one.
                progress.TotalSize = totalSize;
                progress.DowloadedSize = downloadedSize;
                Task.Run(() => NotifyProgressChanged(downloadTaskId, totalSize, downloadedSize));
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool RemoveProgress(Guid downloadTaskId)
        {
            // Removing an entry raises no event, and the call returns false if the id had no
            // entry.
            return _queueProgressMap.TryRemove(downloadTaskId, out _);
        }
    }
}
