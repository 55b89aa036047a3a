/*
 * Asynchronously starts a DownloadTask, handing back a DownloadTask as its result, and pauses a
 * given task with no result.
 */
using RenneTo.DownloadManager.Business.Managers.States;
using RenneTo.DownloadManager.Domain.Models;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers
{
    public interface IDownloadTaskManager
    {
        Task<DownloadTask> StartDownloadTask(DownloadTask activeTask);

        Task PauseDownloadTask(DownloadTask task);
    }
}
