/*
 * Install step; its DownloadTask result has the same type as its input, letting it follow or
 * precede other handlers.
 */
using RenneTo.DownloadManager.Domain.Models;
using System.Threading;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.ProcessHandlers
{
    public interface IInstallPackageHandler
    {
        Task<DownloadTask> Handle(DownloadTask task, CancellationToken cancellationToken);
    }
}
