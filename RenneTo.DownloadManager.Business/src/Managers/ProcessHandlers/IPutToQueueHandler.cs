/*
 * Queue step: takes a DownloadTask and a CancellationToken and asynchronously returns a
 * DownloadTask.
 */
using RenneTo.DownloadManager.Domain.Models;
using System.Threading;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.ProcessHandlers
{
    public interface IPutToQueueHandler
    {
        Task<DownloadTask> Handle(DownloadTask task, CancellationToken cancellationToken);
    }
}
