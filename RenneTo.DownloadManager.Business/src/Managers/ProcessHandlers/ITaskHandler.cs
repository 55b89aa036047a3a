/*
 * Contract for pipeline steps that process a download task, observing a cancellation token and
 * returning the task.
 */
using System.Threading;
using System.Threading.Tasks;
using RenneTo.DownloadManager.Domain.Enums;
using RenneTo.DownloadManager.Domain.Models;

namespace RenneTo.DownloadManager.Business.Managers.ProcessHandlers
{
    public interface ITaskHandler
    {
        public static TaskState State { get; }

        Task<DownloadTask> Handle(DownloadTask task, CancellationToken cancellationToken);
    }
}
