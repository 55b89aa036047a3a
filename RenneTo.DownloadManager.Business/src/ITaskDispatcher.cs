/*
 * Declares the dispatcher contract: it exposes the running download task's id, starts work from
 * the queue heads, reorders, pauses, resumes and cancels tasks, and reacts to the application's
 * install readiness and connection.
 */
using System;
using System.Threading.Tasks;
using RenneTo.DownloadManager.Domain.Communication.ApplicationClient;
using RenneTo.DownloadManager.Domain.Models;

namespace RenneTo.DownloadManager.Business
{
    public interface ITaskDispatcher
    {
        Guid? ActiveDownloadTaskId { get; }
        Task ProcessNextTaskInQueue();
        Task ChangeTaskPriority(Guid downloadTaskId);
        Task CancelDownloadTask(Guid downloadTaskId);
        Task PauseDownloadTask(Guid downloadTaskId);
        Task ResumeDownloadTask(Guid downloadTaskId);
        Task<(bool success, string error)> ApplicationReadyToInstallPackage(Guid downloadTaskId,
            bool? restartAfterInstall);
        void ApplicationConnected(SetPublicAppIdInfo info);
    }
}
