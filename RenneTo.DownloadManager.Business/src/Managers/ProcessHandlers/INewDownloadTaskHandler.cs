/*
 * Turns a NewDownloadTask into a DownloadTask; unlike the other handlers it takes no
 * CancellationToken.
 */
using RenneTo.DownloadManager.Domain.Models;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.ProcessHandlers
{
    public interface INewDownloadTaskHandler
    {
        Task<DownloadTask> Handle(NewDownloadTask task);
    }
}
