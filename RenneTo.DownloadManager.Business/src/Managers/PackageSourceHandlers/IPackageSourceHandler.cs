/*
 * Declares the contract for handlers that resolve a download task's package source and return the
 * updated task asynchronously.
 */
using System.Threading.Tasks;
using RenneTo.DownloadManager.Domain.Models;

namespace RenneTo.DownloadManager.Business.Managers.PackageSourceHandlers
{
    public interface IPackageSourceHandler
    {
        public static string PublicPackageSourceId { get; }

        Task<DownloadTask> Handle(DownloadTask downloadTask);
    }
}
