/*
 * Package reference step; takes a CancellationToken and asynchronously returns a DownloadTask, the
 * same type it received.
 */
using RenneTo.DownloadManager.Domain.Models;
using System.Threading;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.ProcessHandlers
{
    public interface IPackageReferenceTaskHandler
    {
        Task<DownloadTask> Handle(DownloadTask task, CancellationToken cancellationToken);
    }
}
