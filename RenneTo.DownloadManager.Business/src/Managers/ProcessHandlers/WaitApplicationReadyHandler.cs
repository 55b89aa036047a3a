/*
 * Pipeline step run after a download finishes. It marks the task as waiting for the application,
 * asks the application manager to report readiness, then re-reads the stored task state every five
 * seconds until it becomes InstallPackage or cancellation is requested. Every repository and
 * manager access runs in its own service scope, so those services are created and disposed per
 * step.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RenneTo.DownloadManager.Business.Managers.Applications;
using RenneTo.DownloadManager.Business.Managers.States;
using RenneTo.DownloadManager.Domain.Enums;
using RenneTo.DownloadManager.Domain.Models;
using RenneTo.DownloadManager.Repository.EntityFramework;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace RenneTo.DownloadManager.Business.Managers.ProcessHandlers
{
    public class WaitApplicationReadyHandler : ITaskHandler, IWaitApplicationReadyHandler
    {
        /// <summary>
        /// Task state this handler is registered for when a download has just completed.
        /// </summary>
        public static TaskState State => TaskState.Downloaded;
        /// <summary>
        /// A task found already waiting (after a restart of the download manager) asks the
        /// application again.
        /// </summary>
        public static TaskState StateTimeout => TaskState.WaitApplicationReadyToInstallPackage;

        private readonly ILogger _logger;
        private readonly IServiceProvider _serviceProvider;

        public WaitApplicationReadyHandler(ILogger<WaitApplicationReadyHandler> logger, IServiceProvider serviceProvider)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
        }

        public async Task<DownloadTask> Handle(DownloadTask task, CancellationToken cancellationToken)
        {
            // Tasks already in the waiting state skip the state update and notification, but they
            // are still asked again below.
            if (task.CurrentState != TaskState.WaitApplicationReadyToInstallPackage)
            {
                using (var scope = _serviceProvider.CreateScope())
                {
                    var downloadTaskRepository = scope.ServiceProvider.GetRequiredService<IDownloadTaskRepository>();
                    task.CurrentState = await downloadTaskRepository.UpdateTaskState(task, TaskState.WaitApplicationReadyToInstallPackage);

                    var queueStateManager = scope.ServiceProvider.GetRequiredService<IQueueStateManager>();
                    queueStateManager.NotifyDataChanged();
                }
                
            }

            // The readiness request is sent on every call, including for tasks found already
            // waiting.
            await SendWaitApplicationReadyToInstallPackage(task);

            // A token set at either check ends the loop and returns the task without throwing.
            // Cancellation during the delay instead throws from Task.Delay.
            while (task.CurrentState != TaskState.InstallPackage)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);

                if (cancellationToken.IsCancellationRequested)
                    break;
                using (var scope = _serviceProvider.CreateScope())
                {
                    var downloadTaskRepository = scope.ServiceProvider.GetRequiredService<IDownloadTaskRepository>();
                    // State is re-read from the repository on each pass, because nothing else in
                    // this loop updates the in-memory task.
                    task.CurrentState = await downloadTaskRepository.GetTaskState(task.DownloadTaskId);
                }
                
            }

            return task;
        }

        /// <summary>
        /// The scope is disposed when the method returns, so the application manager lives only for
        /// this one request.
        /// </summary>
        private async Task SendWaitApplicationReadyToInstallPackage(DownloadTask task)
        {
            using var scope = _serviceProvider.CreateScope();
            {
                var applicationManager = scope.ServiceProvider.GetRequiredService<IApplicationManager>();
                await applicationManager.SendWaitApplicationReadyToInstallPackage(task.PublicAppId, task.PublicPackageId,
                    task.DownloadTaskId);
            }
        }
    }
}
