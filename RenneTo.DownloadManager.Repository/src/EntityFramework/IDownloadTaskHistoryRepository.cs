/*
 * Contract for recording a task's move to a new state as a history row.
 */
using RenneTo.DownloadManager.Domain.Enums;
using RenneTo.DownloadManager.Domain.Models;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Repository.EntityFramework
{
    public interface IDownloadTaskHistoryRepository
    {
        Task AddTaskHistory(DownloadTask task, TaskState newState);
    }
}
