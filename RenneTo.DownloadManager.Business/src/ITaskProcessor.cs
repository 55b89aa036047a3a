/*
 * Declares the contract for running one download task under a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using RenneTo.DownloadManager.Domain.Models;

namespace RenneTo.DownloadManager.Business
{
    public interface ITaskProcessor
    {
        Task Start(DownloadTask activeTask, CancellationToken cancellationToken);
    }
}
