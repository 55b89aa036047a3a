/*
 * Tracks one task run per queue, a download slot and an install slot. Each slot is an
 * ActiveTaskDispatcherModel that pairs the task, the Task returned by ITaskProcessor.Start and
 * that run's own CancellationTokenSource. ProcessNextTaskInQueue reads the head of both queues
 * from the repository. For each slot it then cancels and drops a run whose task no longer heads
 * the queue, clears a finished run, or starts a new run. Pause, cancel and priority changes work
 * by moving a task in the repository's queue order and cancelling the running download, so the
 * next ProcessNextTaskInQueue pass acts on the new head. Install readiness and application
 * connection update the repository and the DownloadTask object held in the install slot, which is
 * the object that was passed to Start.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RenneTo.DownloadManager.Business.Managers.Applications;
using RenneTo.DownloadManager.Domain.Communication.ApplicationClient;
using RenneTo.DownloadManager.Domain.Enums;
using RenneTo.DownloadManager.Domain.Models;
using RenneTo.DownloadManager.Repository.EntityFramework;
using RenneTo.DownloadManager.Utils.JsonSerialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace RenneTo.DownloadManager.Business
{
    /// <summary>
    /// The token source is created together with the model, so each run gets its own, and
    /// cancelling it stops only that run.
    /// </summary>
    public class ActiveTaskDispatcherModel
    {
        public DownloadTask DownloadTask { get; set; }

        public Task ProcessTask { get; set; }

        public CancellationTokenSource CancellationTokenSource { get; } = new();
    }

    public class TaskDispatcher : ITaskDispatcher
    {
        private readonly ILogger _logger;
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// Download-queue slot; null until a run is started, and null again after TryStartNewTask
        /// drops or clears the run.
        /// </summary>
        private ActiveTaskDispatcherModel _activeDownloadTask;
        /// <summary>
        /// Install-queue slot; ApplicationReadyToInstallPackage and ApplicationConnected read and
        /// change the task held here.
        /// </summary>
        private ActiveTaskDispatcherModel _activeInstallTask;

        /// <summary>
        /// Null while the slot is empty; it stays set after the run finishes, until a later pass
        /// clears or replaces the slot.
        /// </summary>
        public Guid? ActiveDownloadTaskId => _activeDownloadTask?.DownloadTask?.DownloadTaskId;

        public TaskDispatcher(ILogger<TaskDispatcher> logger, IServiceProvider serviceProvider)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Both queue heads are read inside one DI scope, and that scope is disposed before any run
        /// starts. The runs are started but not awaited, so this method returns while they proceed.
        /// </summary>
        public async Task ProcessNextTaskInQueue()
        {
            DownloadTask downloadTask;
            DownloadTask installTask;
            using (var scope = _serviceProvider.CreateScope())
            {
                var downloadTaskRepository = scope.ServiceProvider.GetRequiredService<IDownloadTaskRepository>();
                downloadTask = await downloadTaskRepository.GetNextQueueDownloadTask();
                installTask = await downloadTaskRepository.GetNextQueueInstallTask();
            }

            // Passing by ref lets TryStartNewTask replace or clear the field itself.
            TryStartNewTask(downloadTask, ref _activeDownloadTask);
            TryStartNewTask(installTask, ref _activeInstallTask);
        }

        /// <summary>
        /// A null head leaves the slot unchanged, even when its run has finished. A different head
        /// cancels and drops the current run and then starts the new one. The same head with a
        /// finished run clears the slot, and the same head that is still running is left alone.
        /// Example: the slot is running task A and the head is now B; A's token is cancelled, the
        /// slot is set to null, and B starts in the same call.
        /// </summary>
        private void TryStartNewTask(DownloadTask downloadTask, ref ActiveTaskDispatcherModel activeTask)
        {
            if (downloadTask == null)
            {
                return;
            }

            // If there is an active task, but it is different from the task that was found then cancel the active task
            if (activeTask != null && activeTask.DownloadTask.DownloadTaskId != downloadTask.DownloadTaskId)
            {
                // Only a run that is still going and not yet cancelled needs its token cancelled.
                if (!activeTask.ProcessTask.IsCompleted && !activeTask.CancellationTokenSource.IsCancellationRequested)
                {
                    activeTask.CancellationTokenSource.Cancel();
                }

                // The dispatcher never awaits ProcessTask, so a fault in the dropped run is only
                // seen if it is logged here.
                if (activeTask.ProcessTask.IsFaulted && activeTask.ProcessTask.Exception != null)
                {
                    _logger.LogError(activeTask.ProcessTask.Exception,
                        "active.ProcessTask.Exception: " + JsonSerializerHelper.Serialize(activeTask.DownloadTask));
                }

                // The cancelled run is not awaited, so it may still be finishing when the
                // replacement starts below.
                activeTask = null;
            }

            // (check again due to potential cancel task code above)
            // We have an active task, but it may be completed.  We need to check before deciding to create a new task
            if (activeTask != null && activeTask.DownloadTask.DownloadTaskId == downloadTask.DownloadTaskId)
            {
                // The same task still heads the queue; when its previous run has finished, the slot is
                // left empty for this pass, because this copy may have been read before that run ended.
                // The next pass restarts it from a fresh read; a running one is left alone.
                if (activeTask.ProcessTask.IsCompleted)
                {
                    if (activeTask.ProcessTask.IsFaulted && activeTask.ProcessTask.Exception != null)
                    {
                        _logger.LogError(activeTask.ProcessTask.Exception,
                            "active.ProcessTask.Exception: " + JsonSerializerHelper.Serialize(activeTask.DownloadTask));
                    }

                    activeTask = null;
                    return;
                }
            }

            // If there is no active task OR it was cancelled above, then start the new task
            if (activeTask == null)
            {
                activeTask = new ActiveTaskDispatcherModel { DownloadTask = downloadTask };
                // The run is started without awaiting, and its Task is stored so later passes can
                // check whether it completed or faulted.
                var taskProcessor = _serviceProvider.GetRequiredService<ITaskProcessor>();
                activeTask.ProcessTask = taskProcessor.Start(activeTask.DownloadTask,
                    activeTask.CancellationTokenSource.Token);
            }
        }

        /// <summary>
        /// For the same id the action depends on state: a task running in the download slot goes to
        /// the bottom and is cancelled, otherwise the task goes to the top. Nothing restarts here;
        /// the next ProcessNextTaskInQueue pass acts on the new order.
        /// </summary>
        public async Task ChangeTaskPriority(Guid downloadTaskId)
        {
            // Taken from the root provider, unlike ProcessNextTaskInQueue, which uses a scope.
            var downloadTaskRepository = _serviceProvider.GetRequiredService<IDownloadTaskRepository>();

            // If the task is active, bump it to the bottom so it will be reconsidered from the top
            if (_activeDownloadTask?.DownloadTask.DownloadTaskId == downloadTaskId &&
                    !_activeDownloadTask.ProcessTask.IsCompleted &&
                    !_activeDownloadTask.CancellationTokenSource.IsCancellationRequested)
            {
                await downloadTaskRepository.MoveTaskToBottom(_activeDownloadTask.DownloadTask.DownloadTaskId);
                _activeDownloadTask.CancellationTokenSource.Cancel();
                return;
            }
            // otherwise move it to the top
            await ResumeDownloadTask(downloadTaskId, downloadTaskRepository);
        }

        /// <summary>
        /// Pausing first moves a running download to the bottom and cancels its token, then the
        /// task is marked cancelled in the repository through the same repository instance. A task
        /// that is not running in the download slot is only marked.
        /// </summary>
        public async Task CancelDownloadTask(Guid downloadTaskId)
        {
            var downloadTaskRepository = _serviceProvider.GetRequiredService<IDownloadTaskRepository>();

            await PauseDownloadTask(downloadTaskId, downloadTaskRepository);
            await downloadTaskRepository.CancelDownloadTask(downloadTaskId);
        }

        public async Task PauseDownloadTask(Guid downloadTaskId)
        {
            await PauseDownloadTask(downloadTaskId, null);
        }

        /// <summary>
        /// Acts only on the task running in the download slot. Any other id, a finished run or an
        /// already cancelled run is left untouched, and the install slot is never touched.
        /// </summary>
        private async Task PauseDownloadTask(Guid downloadTaskId, IDownloadTaskRepository downloadTaskRepository = null)
        {
            downloadTaskRepository ??= _serviceProvider.GetRequiredService<IDownloadTaskRepository>();

            if (_activeDownloadTask?.DownloadTask.DownloadTaskId == downloadTaskId &&
                    !_activeDownloadTask.ProcessTask.IsCompleted &&
                    !_activeDownloadTask.CancellationTokenSource.IsCancellationRequested)
            {
                await downloadTaskRepository.MoveTaskToBottom(_activeDownloadTask.DownloadTask.DownloadTaskId);
                _activeDownloadTask.CancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Only moves the task to the top of the queue; nothing starts until the next
        /// ProcessNextTaskInQueue pass.
        /// </summary>
        public async Task ResumeDownloadTask(Guid downloadTaskId)
        {
            await ResumeDownloadTask(downloadTaskId, null);
        }

        private async Task ResumeDownloadTask(Guid downloadTaskId, IDownloadTaskRepository downloadTaskRepository = null)
        {
            downloadTaskRepository ??= _serviceProvider.GetRequiredService<IDownloadTaskRepository>();

            await downloadTaskRepository.MoveTaskToTop(downloadTaskId);
        }

        /// <summary>
        /// Accepts the request only while the stored state is WaitApplicationReadyToInstallPackage,
        /// and otherwise returns false with a message naming both states. On success it stores the
        /// restart flag, sets the state to InstallPackage and returns (true, null).
        /// </summary>
        public async Task<(bool success, string error)> ApplicationReadyToInstallPackage(Guid downloadTaskId,
            bool? restartAfterInstall
        )
        {
            using var scope = _serviceProvider.CreateScope();

            var downloadTaskRepository = scope.ServiceProvider.GetRequiredService<IDownloadTaskRepository>();
            var state = await downloadTaskRepository.GetTaskState(downloadTaskId);
            if (state != TaskState.WaitApplicationReadyToInstallPackage)
            {
                return (false, $"Incorrect Task State: {state} ({TaskState.WaitApplicationReadyToInstallPackage} expected)");
            }

            var task = await downloadTaskRepository.GetDownloadTask(downloadTaskId);
            // The flag is written before the state change, so once InstallPackage is stored the
            // flag is already saved.
            await downloadTaskRepository.UpdateTaskRestartAfterInstall(task, restartAfterInstall);
            await downloadTaskRepository.UpdateTaskState(task, TaskState.InstallPackage);

            // The install run works on its own DownloadTask object loaded earlier, so the flag is
            // copied onto it too; the state change is not copied here.
            if (_activeInstallTask?.DownloadTask.DownloadTaskId == downloadTaskId)
            {
                _activeInstallTask.DownloadTask.RestartAfterInstall = restartAfterInstall;
            }

            return (true, null);
        }

        /// <summary>
        /// Sets GameRestarted on the install slot's task once, and only while that task's in-memory
        /// state is InstallPackage. An empty slot, a missing task, any other state or a flag that
        /// is already set returns without change.
        /// </summary>
        public void ApplicationConnected(SetPublicAppIdInfo info)
        {
            if (_activeInstallTask == null)
            {
                return;
            }
            if (_activeInstallTask.DownloadTask == null)
            {
                return;
            }
            if (_activeInstallTask.DownloadTask.CurrentState != TaskState.InstallPackage)
            {
                return;
            }
            if (_activeInstallTask.DownloadTask.GameRestarted)
            {
                return;
            }
            _activeInstallTask.DownloadTask.GameRestarted = true;
        }
    }
}
