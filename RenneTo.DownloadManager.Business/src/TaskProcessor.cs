/*
 * Runs one task through a chain of state handlers. Each step resolves an ITaskHandler named after
 * the task's current state, takes the updated task the handler returns, and repeats until the task
 * reports completion. The token from Start is kept in a field, checked before each step and passed
 * to every handler. On completion, an error state sends a download-error notification to the
 * application, and unless the task ended Downloaded, the file at TargetPath is deleted.
 * IQueueStateManager is told of changes after each handler.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RenneTo.DownloadManager.Business.Managers.Applications;
using RenneTo.DownloadManager.Business.Managers.ProcessHandlers;
using RenneTo.DownloadManager.Business.Managers.States;
using RenneTo.DownloadManager.Common.Extensions.DependencyInjection;
using RenneTo.DownloadManager.Domain.Enums;
using RenneTo.DownloadManager.Domain.Extensions;
using RenneTo.DownloadManager.Domain.Models;
using RenneTo.DownloadManager.Repository.EntityFramework;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace RenneTo.DownloadManager.Business
{
    public class TaskProcessor : ITaskProcessor
    {
        private readonly ILogger _logger;
        private readonly IServiceProvider _serviceProvider;
        private readonly IServiceByNameFactory<ITaskHandler> _taskHandlerFactory;
        private readonly IQueueStateManager _queueStateManager;

        /// <summary>
        /// Set by Start and read by every StartStep recursion; a second Start on the same instance
        /// would replace it.
        /// </summary>
        private CancellationToken _cancellationToken;

        public TaskProcessor(ILogger<TaskProcessor> logger, IServiceProvider serviceProvider,
            IServiceByNameFactory<ITaskHandler> taskHandlerFactory,
            IQueueStateManager queueStateManager)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
            _taskHandlerFactory = taskHandlerFactory;
            _queueStateManager = queueStateManager;
        }

        /// <summary>
        /// The returned Task completes when the chain ends, when it is stopped by the token, or
        /// after a failure has been turned into InternalApplicationError.
        /// </summary>
        public async Task Start(DownloadTask activeTask, CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
            await StartStep(activeTask);
        }

        /// <summary>
        /// Recurses once per handler call, for as long as the returned task is not completed.
        /// Example: if a handler moves the task from WaitApplicationReadyToInstallPackage to
        /// InstallPackage without completing it, the next call resolves the handler named
        /// InstallPackage.
        /// </summary>
        private async Task StartStep(DownloadTask activeTask)
        {
            if (_cancellationToken.IsCancellationRequested)
            {
                return;
            }

            try
            {
                // A Canceled task triggers an extra change notification before its handler runs.
                if (activeTask.CurrentState == TaskState.Canceled)
                {
                    _queueStateManager.NotifyDataChanged();
                }

                // The handler is found by the enum value's name, so every state that can reach
                // this line needs a handler registered under that name. Any exception from the
                // lookup is handled by the general catch below.
                var handler = Resolve(activeTask.CurrentState);
                activeTask = await handler.Handle(activeTask, _cancellationToken);
                _queueStateManager.NotifyDataChanged();

                if (activeTask.IsCompleted())
                {
                    if (activeTask.IsError()) // notify if this is an error
                    {
                        var applicationManager = _serviceProvider.GetRequiredService<IApplicationManager>();
                        await applicationManager.SendPackageDownloadErrorNotification(activeTask.PublicAppId,
                            activeTask.PublicPackageId, activeTask.DownloadTaskId, activeTask.CurrentState.ToString());
                    }

                    // Delete the downloaded file.
                    // This may need to be moved if we need to retry installations in the case where the installer has failed.
                    if (activeTask.CurrentState != TaskState.Downloaded)
                    {
                        await DeleteTempData(activeTask);
                    }
                }
                else
                {
                    // continue the task with the next step
                    await StartStep(activeTask);
                }
            }
            catch (OperationCanceledException) when (_cancellationToken.IsCancellationRequested)
            {
                // A step stopped by the token leaves the task in its state, as the check above
                // does, so a later run takes it up again.
            }
            catch (Exception e)
            {
                // Any other exception from a handler or notification marks the task
                // InternalApplicationError, deletes temp data and notifies the application, so the
                // returned Task does not fault from here.
                _logger.LogError(e, $"StartStep: {activeTask.DownloadTaskId} {activeTask.CurrentState}");

                var downloadTaskRepository = _serviceProvider.GetRequiredService<IDownloadTaskRepository>();
                // The state returned by the repository replaces the in-memory one, so the
                // notification below reports the saved value.
                activeTask.CurrentState =
                    await downloadTaskRepository.UpdateTaskState(activeTask, TaskState.InternalApplicationError);

                await DeleteTempData(activeTask);

                var applicationManager = _serviceProvider.GetRequiredService<IApplicationManager>();
                await applicationManager.SendPackageDownloadErrorNotification(activeTask.PublicAppId,
                    activeTask.PublicPackageId, activeTask.DownloadTaskId, activeTask.CurrentState.ToString());

                _queueStateManager.NotifyDataChanged();
            }
        }

        /// <summary>
        /// Runs synchronously and returns a completed Task. A missing file is skipped, and an
        /// exception from File.Delete propagates to the caller.
        /// </summary>
        private Task DeleteTempData(DownloadTask task)
        {
            if (File.Exists(task.TargetPath))
            {
                _logger.LogInformation("TaskProcessor.DeleteTempData: TargetPath=" + task.TargetPath);
                File.Delete(task.TargetPath);
            }
            return Task.CompletedTask;
        }

        private ITaskHandler Resolve(TaskState state)
        {
            return _taskHandlerFactory.GetByName(state.ToString());
        }
    }
}
