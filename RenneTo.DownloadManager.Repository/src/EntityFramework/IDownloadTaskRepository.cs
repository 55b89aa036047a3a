/*
 * Contract for the download queue: adding, updating and cancelling tasks, changing their state or
 * restart flag, and moving them to the top or bottom. It also reads the queue and history views
 * and picks the next task to download or to install.
 */
using RenneTo.DownloadManager.Domain.Enums;
using RenneTo.DownloadManager.Domain.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Repository.EntityFramework
{
    public interface IDownloadTaskRepository
    {
        Task<DownloadTask> AddDownloadTask(NewDownloadTask task);

        Task UpdateDownloadTask(DownloadTask task);

        Task<TaskState> UpdateTaskState(DownloadTask task, TaskState taskState);

        Task UpdateTaskRestartAfterInstall(DownloadTask task, bool? restartAfterInstall);

        Task MoveTaskToTop(Guid downloadTaskId);

        Task MoveTaskToBottom(Guid downloadTaskId);

        Task CancelDownloadTask(Guid downloadTaskId);

        Task<List<DownloadTaskQueueItem>> GetQueueItems();

        Task<List<DownloadTaskHistoryItem>> GetHistoryItems();

        Task<DownloadTask> GetNextQueueDownloadTask();

        Task<DownloadTask> GetNextQueueInstallTask();

        Task<TaskState> GetTaskState(Guid downloadTaskId);

        Task<DownloadTask> GetDownloadTask(Guid downloadTaskId);
    }
}
