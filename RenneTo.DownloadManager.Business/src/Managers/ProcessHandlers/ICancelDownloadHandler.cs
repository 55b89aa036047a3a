/*
 * Cancel step: takes a DownloadTask and a CancellationToken and asynchronously yields a
 * DownloadTask, like the other task handlers.
 */
using RenneTo.DownloadManager.Domain.Models;
using System.Threading;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.ProcessHandlers
{
    public interface ICancelDownloadHandler
    {
        Task<DownloadTask> Handle(DownloadTask task, CancellationToken cancellationToken);
    }
}
