/*
 * Handles the remote command saying the application is ready for a downloaded package to be
 * installed. It passes the task id and restart flag to the task dispatcher, tells the queue state
 * manager its data changed, and returns the dispatcher's outcome to the caller.
 */
using RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers.Base;
using RenneTo.DownloadManager.Business.Managers.States;
using RenneTo.DownloadManager.Domain.Communication.ApplicationClient;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers
{
    public class ApplicationReadyToInstallPackageCommandHandler : RemoteCommandHandlerBase<ApplicationReadyToInstallPackageInfo, ApplicationReadyToInstallPackageResult>
    {
        private readonly ITaskDispatcher _taskDispatcher;
        private readonly IQueueStateManager _queueStateManager;
        private readonly ILogger _logger;

        public ApplicationReadyToInstallPackageCommandHandler(ITaskDispatcher taskDispatcher,
            IQueueStateManager queueStateManager, ILogger<ApplicationReadyToInstallPackageCommandHandler> logger) : base(logger)
        {
            _taskDispatcher = taskDispatcher;
            _queueStateManager = queueStateManager;
            _logger = logger;
        }

        public override async Task<ApplicationReadyToInstallPackageResult> ProcessCommand(ApplicationReadyToInstallPackageInfo command)
        {
            // The dispatcher reports its outcome as a tuple, and both parts are copied unchanged
            // into the result, so a failure reported this way reaches the caller as data.
            var (success, error) = await _taskDispatcher.ApplicationReadyToInstallPackage(command.DownloadTaskId, command.RestartAfterInstall);

            // Runs whether or not success is true, but only after the dispatcher call completes;
            // if that call throws, no notification is sent.
            _queueStateManager.NotifyDataChanged();

            return new ApplicationReadyToInstallPackageResult
            {
                Success = success,
                Error = error
            };
        }
    }
}
