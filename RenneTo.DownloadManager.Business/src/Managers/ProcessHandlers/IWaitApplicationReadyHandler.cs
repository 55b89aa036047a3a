/*
 * Wait-for-application-ready step for a DownloadTask; the CancellationToken gives callers a way to
 * request stopping the wait.
 */
using RenneTo.DownloadManager.Domain.Models;
using System.Threading;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.ProcessHandlers
{
    public interface IWaitApplicationReadyHandler
    {
        Task<DownloadTask> Handle(DownloadTask task, CancellationToken cancellationToken);
    }
}
