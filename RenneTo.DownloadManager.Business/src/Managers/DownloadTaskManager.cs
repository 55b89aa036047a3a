/*
 * Runs one download task: it marks the task Downloading, points the injected file client at the
 * task's source and target, and registers a progress entry with the queue state manager before the
 * transfer starts. A completed transfer moves the task to Downloaded and notifies the application
 * manager, which is resolved from the provider only at that point. Any exception moves the task to
 * FileNotFoundError, sends an error notification and throws.
 */
using RenneTo.DownloadManager.Business.Download;
using RenneTo.DownloadManager.Business.Managers.Applications;
using RenneTo.DownloadManager.Business.Managers.States;
using RenneTo.DownloadManager.Domain.Enums;
using RenneTo.DownloadManager.Domain.Models;
using RenneTo.DownloadManager.Repository.EntityFramework;
using RenneTo.DownloadManager.Repository.EntityFramework.Exceptions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers
{
    public class DownloadTaskManager : IDownloadTaskManager
    {
        private readonly ILogger _logger;
        private readonly IServiceProvider _serviceProvider;
        private readonly IFileDownloadClient _fileDownloadClient;
        private readonly IDownloadTaskRepository _downloadTaskRepository;
        private readonly IQueueStateManager _queueStateManager;

        public DownloadTaskManager(ILogger<DownloadTaskManager> logger, IServiceProvider serviceProvider, IFileDownloadClient fileDownloadClient, IDownloadTaskRepository downloadTaskRepository, IQueueStateManager queueStateManager)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
            _fileDownloadClient = fileDownloadClient;
            _downloadTaskRepository = downloadTaskRepository;
            _queueStateManager = queueStateManager;
        }

        public async Task<DownloadTask> StartDownloadTask(DownloadTask task)
        {
            task.CurrentState = await _downloadTaskRepository.UpdateTaskState(task, TaskState.Downloading);

            _fileDownloadClient.SourceUrl = task.SourceUrl;
            _fileDownloadClient.TargetPath = task.TargetPath;
            // Progress<long> runs this handler on the synchronization context captured here, or on
            // the thread pool if there is none. Each report passes the client's current
            // ContentLength with the bytes received so far, e.g. 250 of 1000.
            _fileDownloadClient.Progress = new Progress<long>(downloadedSize =>
            {
                _queueStateManager.UpdateProgress(task.DownloadTaskId, _fileDownloadClient.ContentLength, downloadedSize);
            });
            var isCompleted = false;
            try
            {
                // This must come before Start: UpdateProgress returns false for an id with no
                // entry, so progress reports would be dropped. If an entry for the id already
                // exists, it is kept as it is.
                _queueStateManager.AddProgress(task.DownloadTaskId, _fileDownloadClient.ContentLength);
                // The test is a case-insensitive substring match, so an app id such as
                // "MyDebugApp" also takes the StartDebug path.
                if (task.PublicAppId.Contains("debug", StringComparison.InvariantCultureIgnoreCase))
                {
                    isCompleted = await _fileDownloadClient.StartDebug();
                }
                else
                {
                    isCompleted = await _fileDownloadClient.Start();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "StartDownloadTask error: DownloadTaskId={DownloadTaskId}", task.DownloadTaskId);

                task.CurrentState = await _downloadTaskRepository.UpdateTaskState(task, TaskState.FileNotFoundError);
                var applicationManager = _serviceProvider.GetRequiredService<IApplicationManager>();
                await applicationManager.SendPackageDownloadErrorNotification(task.PublicAppId, task.PublicPackageId, task.DownloadTaskId, task.CurrentState.ToString());
                // The cause is logged above, but callers receive only a new FileNotFoundException
                // that does not carry it.
                throw new FileNotFoundException();
            }

            // When the client returns false, no further state is written and the task comes back
            // still marked Downloading.
            if (isCompleted)
            {
                task.CurrentState = await _downloadTaskRepository.UpdateTaskState(task, TaskState.Downloaded);

                var applicationManager = _serviceProvider.GetRequiredService<IApplicationManager>();
                await applicationManager.SendPackageDownloadedNotification(task.PublicAppId, task.PublicPackageId, task.DownloadTaskId);
            }
            return task;
        }

        public Task PauseDownloadTask(DownloadTask task)
        {
            _fileDownloadClient.Pause();
            return Task.CompletedTask;
        }
    }
}
