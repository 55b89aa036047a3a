/*
 * Asynchronously fills the package references of a DownloadTask and returns a DownloadTask.
 */
using RenneTo.DownloadManager.Domain.Models;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers
{
    public interface IPackageReferenceManager
    {
        Task<DownloadTask> FillPackageReferences(DownloadTask task);
    }
}
