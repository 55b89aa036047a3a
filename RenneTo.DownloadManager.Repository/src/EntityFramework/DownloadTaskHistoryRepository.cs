/*
 * Writes one history row for each state change of a download task, saving at once.
 */
using RenneTo.DownloadManager.Domain.Entities;
using RenneTo.DownloadManager.Domain.Enums;
using RenneTo.DownloadManager.Domain.Models;
using RenneTo.DownloadManager.Repository.EntityFramework.Base;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Repository.EntityFramework
{
    public class DownloadTaskHistoryRepository : GenericRepository<DownloadTaskHistoryEntity>, IDownloadTaskHistoryRepository
    {
        public DownloadTaskHistoryRepository(IContext context) : base(context)
        {
        }

        /// <summary>
        /// Records the move from the task's current state to the new one.
        /// </summary>
        public async Task AddTaskHistory(DownloadTask task, TaskState newState)
        {
            // OldState comes from task.CurrentState. The method must therefore run before the
            // task's state is changed; calling it afterwards would record the new state as both
            // old and new.
            BaseRepository.Add(new DownloadTaskHistoryEntity
            {
                DownloadTaskId = task.DownloadTaskId,
                OldState = task.CurrentState,
                NewState = newState
            });
            // Each recorded transition is a separate write to the database.
            await BaseRepository.SaveChangesAsync();
        }
    }
}
