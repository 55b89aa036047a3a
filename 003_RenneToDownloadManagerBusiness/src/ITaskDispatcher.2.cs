using System;
using System.Threading.Tasks;
using RenneTo.DownloadManager.Domain.Communication.ApplicationClient;
using RenneTo.DownloadManager.Domain.Models;

namespace RenneTo.DownloadManager.Business
{
    /// <summary>
    /// Coordinates the download task queue: ordering, pause, resume, cancel and install handoff.
    /// </summary>
    public interface ITaskDispatcher
    {
        /// <summary>
        /// Null when no task is currently running.
        /// </summary>
        Guid? ActiveDownloadTaskId { get; }

        Task ProcessNextTaskInQueue();

        Task ChangeTaskPriority(Guid downloadTaskId);

        Task CancelDownloadTask(Guid downloadTaskId);
        Task PauseDownloadTask(Guid downloadTaskId);
        Task ResumeDownloadTask(Guid downloadTaskId);
        Task<(bool isSuccess, string errorMessage)> ApplicationReadyToInstallPackage(Guid downloadTaskId, bool? restartAfterInstall);
        /// <summary>
        /// Called when an app registers so pending requests for it can be handled.
        /// </summary>
        void ApplicationConnected(SetPublicAppIdInfo info);
    }
}
