/*
 * Installs a downloaded package according to its type and then finishes the task. Course packages
 * are moved into their install folder. Game updates wait for the running application to exit, are
 * unzipped over the install folder, may restart the game, and then the downloaded file is deleted.
 * DM updates count as installed at once, and any other type gets an unknown-type error. Each
 * install helper stores its own error state before returning false. Completed state and the
 * installed notification follow only on success, while queue and history listeners are notified
 * either way.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenneTo.DownloadManager.Business.Managers.Applications;
using RenneTo.DownloadManager.Business.Managers.States;
using RenneTo.DownloadManager.Domain.Communication;
using RenneTo.DownloadManager.Domain.Enums;
using RenneTo.DownloadManager.Domain.Models;
using RenneTo.DownloadManager.Repository.EntityFramework;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace RenneTo.DownloadManager.Business.Managers.ProcessHandlers
{
    public class InstallPackageHandler : ITaskHandler, IInstallPackageHandler
    {
        /// <summary>
        /// Task state this handler is registered for.
        /// </summary>
        public static TaskState State => TaskState.InstallPackage;

        private readonly ILogger _logger;
        /// <summary>
        /// Dependencies are resolved from this provider inside Handle rather than held as fields.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        public InstallPackageHandler(ILogger<InstallPackageHandler> logger, IServiceProvider serviceProvider)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
        }

        public async Task<DownloadTask> Handle(DownloadTask task, CancellationToken cancellationToken)
        {
            var queueStateManager = _serviceProvider.GetRequiredService<IQueueStateManager>();
            var downloadTaskRepository = _serviceProvider.GetRequiredService<IDownloadTaskRepository>();
            var applicationManager = _serviceProvider.GetRequiredService<IApplicationManager>();

            bool success;
            switch (task.PackageType)
            {
                case PackageType.Course:
                    success = await InstallCourse(task, queueStateManager, downloadTaskRepository);
                    break;

                case PackageType.GameUpdate:
                    success = await InstallGameUpdate(task, queueStateManager, downloadTaskRepository, applicationManager, cancellationToken);
                    break;

                // DM updates need no install step here and go straight to the Completed state and
                // notification.
                case PackageType.DMUpdate:
                    success = true;
                    break;
                // Unknown package types store their own error state here, so the failure branch
                // below only has to notify listeners.
                default:
                    success = false;
                    _logger.LogError($"InstallPackageHandler: task.PackageType not supported: {task.PackageType}");
                    task.CurrentState = await downloadTaskRepository.UpdateTaskState(task, TaskState.InstallPackage_UnknownPackageType_Error);
                    break;
            }

            var historyStateManager = _serviceProvider.GetRequiredService<IHistoryStateManager>();

            // On failure the error state has already been persisted by the helper or the default
            // case, so only listeners are refreshed.
            if (!success)
            {
                queueStateManager.NotifyDataChanged();
                historyStateManager.NotifyDataChanged();
                return task;
            }

            // Completed is persisted before the installed notification is sent, and the returned
            // state replaces the in-memory one.
            task.CurrentState = await downloadTaskRepository.UpdateTaskState(task, TaskState.Completed);
            await applicationManager.SendPackageInstalledNotification(task.PublicAppId, task.PublicPackageId, task.DownloadTaskId);

            queueStateManager.NotifyDataChanged();
            historyStateManager.NotifyDataChanged();
            return task;
        }

        /// <summary>
        /// Moves the downloaded file into the install folder, creating that folder when it is
        /// missing.
        /// </summary>
        private async Task<bool> InstallCourse(DownloadTask task, IQueueStateManager queueStateManager, IDownloadTaskRepository downloadTaskRepository)
        {
            if (string.IsNullOrWhiteSpace(task.FolderPathToInstallPackage))
            {
                _logger.LogError("InstallPackageHandler.InstallCourse: FolderPathToInstallPackage: value is empty");
                task.CurrentState = await downloadTaskRepository.UpdateTaskState(task, TaskState.InstallPackage_FolderPathToInstallEmpty_Error);
                return false;
            }

            // Unlike game updates, a missing course folder is created rather than treated as an
            // error.
            if (!Directory.Exists(task.FolderPathToInstallPackage))
            {
                Directory.CreateDirectory(task.FolderPathToInstallPackage);
                _logger.LogInformation("InstallPackageHandler.InstallCourse: FolderPathToInstallPackage: directory was created: " + task.FolderPathToInstallPackage);
            }

            if (!File.Exists(task.TargetPath))
            {
                _logger.LogError("InstallPackageHandler.InstallCourse: File not exist: TargetPath=" + task.TargetPath);
                task.CurrentState = await downloadTaskRepository.UpdateTaskState(task, TaskState.InstallPackage_PackageNotExist_Error);
                return false;
            }

            // The file name comes from SourceUrl with any query removed. For example,
            // ".../course.zip?t=1" yields "course.zip", so TargetPath moves to
            // FolderPathToInstallPackage/course.zip and replaces any existing file there.
            var filePath = Path.Combine(task.FolderPathToInstallPackage, Path.GetFileName(task.SourceUrl.Split('?')[0]));
            File.Move(task.TargetPath, filePath, true);
            _logger.LogInformation("InstallPackageHandler.InstallCourse: File '" + task.TargetPath + "' was moved to: " + task.FolderPathToInstallPackage);

            return true;
        }

        /// <summary>
        /// Validates the application path and install folder, then waits for the recorded
        /// application process to exit. It extracts the zip over the install folder, records the
        /// new version and optionally restarts the game. The temp file is deleted only when every
        /// step succeeds.
        /// </summary>
        private async Task<bool> InstallGameUpdate(DownloadTask task, IQueueStateManager queueStateManager, IDownloadTaskRepository downloadTaskRepository, IApplicationManager applicationManager, CancellationToken cancellationToken)
        {
            var applicationPath = await applicationManager.GetApplicationPath(task.PublicAppId);
            if (string.IsNullOrWhiteSpace(applicationPath) || !File.Exists(applicationPath))
            {
                _logger.LogError("InstallPackageHandler.InstallGameUpdate: Application Path not exist: " + applicationPath);
                task.CurrentState = await downloadTaskRepository.UpdateTaskState(task, TaskState.InstallPackage_ApplicationPathNotExist_Error);
                return false;
            }

            if (string.IsNullOrWhiteSpace(task.FolderPathToInstallPackage))
            {
                _logger.LogError("InstallPackageHandler.InstallGameUpdate: FolderPathToInstallPackage: value is empty");
                task.CurrentState = await downloadTaskRepository.UpdateTaskState(task, TaskState.InstallPackage_FolderPathToInstallEmpty_Error);
                return false;
            }

            if (!Directory.Exists(task.FolderPathToInstallPackage))
            {
                _logger.LogError("InstallPackageHandler.InstallGameUpdate: FolderPathToInstallPackage not exist: " + task.FolderPathToInstallPackage);
                task.CurrentState = await downloadTaskRepository.UpdateTaskState(task, TaskState.InstallPackage_FolderPathToInstallNotExist_Error);
                return false;
            }

            // Process ids below 1 are treated as missing.
            var applicationProcessId = await applicationManager.GetApplicationProcessId(task.PublicAppId);
            if (applicationProcessId < 1)
            {
                _logger.LogError($"InstallPackageHandler.InstallGameUpdate: Application ProcessId is empty: {applicationProcessId}");
                task.CurrentState = await downloadTaskRepository.UpdateTaskState(task, TaskState.InstallPackage_ApplicationProcessIdEmpty_Error);
                return false;
            }

            // Only a running process with the stored id is waited on; if none is found, the update
            // goes on at once.
            try
            {
                var processList = Process.GetProcesses();
                using (var applicationProcess = processList.SingleOrDefault(x => x.Id == applicationProcessId))
                {
                    if (applicationProcess != null)
                    {
                        _logger.LogInformation("Wait application process for exit...");
                        // A cancelled wait is excluded by the catch filter below, so it propagates
                        // out of Handle with no error state stored.
                        await applicationProcess.WaitForExitAsync(cancellationToken);
                        _logger.LogInformation("Application process exit");
                    }
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _logger.LogError(e, "InstallPackageHandler.InstallGameUpdate: Get Application process error:");
                task.CurrentState = await downloadTaskRepository.UpdateTaskState(task, TaskState.InstallPackage_GetApplicationProcess_Error);
                return false;
            }

            // The package file is checked only after the application has exited.
            if (!File.Exists(task.TargetPath))
            {
                _logger.LogError("InstallPackageHandler.InstallGameUpdate: File not exist: TargetPath=" + task.TargetPath);
                task.CurrentState = await downloadTaskRepository.UpdateTaskState(task, TaskState.InstallPackage_PackageNotExist_Error);
                return false;
            }

            try
            {
                // Extraction overwrites existing files in the install folder. It runs only after
                // the application process has exited, so files are not replaced while it is
                // running.
                ZipFile.ExtractToDirectory(task.TargetPath, task.FolderPathToInstallPackage, true);
                _logger.LogInformation("InstallPackageHandler.InstallGameUpdate: Files were extracted to: " + task.FolderPathToInstallPackage);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "InstallPackageHandler.InstallGameUpdate: ZipExtractToDirectory error:");
                task.CurrentState = await downloadTaskRepository.UpdateTaskState(task, TaskState.InstallPackage_ZipExtractToDirectory_Error);
                return false;
            }

            // The version is recorded before the optional restart, so it stays updated even if the
            // restart wait is cancelled.
            await applicationManager.UpdateApplicationVersion(task.PublicAppId, task.Version);

            var success = true;
            // RestartAfterInstall is nullable, and only an explicit true triggers a restart.
            if (task.RestartAfterInstall == true)
                success = await RestartGame(task, applicationPath, cancellationToken);

            // RestartGame either returns true or throws on cancellation, so the temp file is kept
            // only when the restart was cancelled.
            if (success)
            {
                _logger.LogInformation("InstallPackageHandler.InstallGameUpdate: Delete temp file: TargetPath=" + task.TargetPath);
                File.Delete(task.TargetPath);
            }

            return success;
        }

        /// <summary>
        /// Starts the application and polls every 5 seconds until task.GameRestarted becomes true.
        /// Nothing in this method sets the flag to true. There is no timeout: the wait ends only
        /// when the flag changes on this task instance or when the token cancels, which makes
        /// Task.Delay throw.
        /// </summary>
        private async Task<bool> RestartGame(DownloadTask task, string applicationPath, CancellationToken cancellationToken)
        {
            // The flag is reset first, so a value left over from earlier cannot end the wait
            // immediately.
            task.GameRestarted = false;
            _logger.LogInformation("InstallPackageHandler.RestartGame: Starting Game process: " + applicationPath);
            // The returned Process handle, if any, is disposed at once. Disposing releases only
            // the handle, not the started process.
            Process.Start(applicationPath)?.Dispose();
            _logger.LogInformation("InstallPackageHandler.RestartGame: Waiting for Game connect to DM...");
            while (task.GameRestarted != true)
            {
                await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
            }

            _logger.LogInformation("InstallPackageHandler.RestartGame: Game connected to DM successfully");
            return true;
        }
    }
}
