/*
 * Stores, reorders and reads download tasks through Entity Framework, working through the
 * BaseRepository supplied by the generic base class. A new task gets an Order one past the largest
 * stored value and starts with a history row. State changes ask the history repository to record
 * the transition before the task's new state is saved. The queue-moving methods load the download
 * queue as tracked entities, change Order and IsPaused in memory, then save once. Id lookups throw
 * TaskNotFoundException when no task matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenneTo.DownloadManager.Domain.Entities;
using RenneTo.DownloadManager.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RenneTo.DownloadManager.Domain.Models;
using RenneTo.DownloadManager.Repository.EntityFramework.Base;
using RenneTo.DownloadManager.Repository.EntityFramework.Exceptions;

namespace RenneTo.DownloadManager.Repository.EntityFramework
{
    public class DownloadTaskRepository: GenericRepository<DownloadTaskEntity>, IDownloadTaskRepository
    {
        private readonly ILogger _logger;
        private readonly IApplicationRepository _applicationRepository;
        private readonly IDownloadTaskHistoryRepository _downloadTaskHistoryRepository;

        public DownloadTaskRepository(IContext context, 
            ILogger<DownloadTaskRepository> logger, 
            IApplicationRepository applicationRepository, 
            IDownloadTaskHistoryRepository downloadTaskHistoryRepository) : base(context)
        {
            _logger = logger;
            _applicationRepository = applicationRepository;
            _downloadTaskHistoryRepository = downloadTaskHistoryRepository;
        }

        /// <summary>
        /// The Order scan covers every stored task, not only queued ones, so a new task always
        /// lands after all existing ones. An empty table gives no maximum, taken as 0, so the first
        /// task gets Order 1.
        /// </summary>
        public async Task<DownloadTask> AddDownloadTask(NewDownloadTask task)
        {
            var applicationId = await _applicationRepository.GetApplicationEntityId(task.PublicAppId);

            // The cast to int? makes MaxAsync return null on an empty table instead of throwing.
            // For example, stored Orders 3 and 7 give a new Order of 8.
            var maxOrder = await BaseRepository.AsQueryable()
                .Select(x => (int?)x.Order)
                .MaxAsync() ?? 0;

            var taskEntity = new DownloadTaskEntity
            {
                ApplicationId = applicationId,
                PackageType = task.PackageType,
                PublicPackageId = task.PublicPackageId,
                CurrentState = Domain.Enums.TaskState.Created,
                Title = task.Title,
                Version = task.Version,
                Order = maxOrder + 1,
                FolderPathToInstallPackage = task.FolderPathToInstallPackage,
                RestartAfterInstall = task.RestartAfterInstall,
                History = new List<DownloadTaskHistoryEntity>()
                {
                    new DownloadTaskHistoryEntity
                    {
                        // The initial history row records the move from None to Created.
                        // It is saved by the same SaveChangesAsync as the task, so a new task
                        // never exists without its first history entry.
                        OldState = Domain.Enums.TaskState.None,
                        NewState = Domain.Enums.TaskState.Created
                    }
                }
            };

            BaseRepository.Add(taskEntity);
            await BaseRepository.SaveChangesAsync();

            _logger.LogInformation($"New Download Task created. Id: {task.PublicPackageId}");

            // Id is read after SaveChangesAsync, so it holds the key as it stands once the save
            // finishes. Only Id, PackageType and CurrentState are filled in here.
            return new DownloadTask
            {
                DownloadTaskId = taskEntity.Id,
                PackageType = taskEntity.PackageType,
                CurrentState = taskEntity.CurrentState
            };
        }

        public async Task UpdateDownloadTask(DownloadTask task)
        {
            // An unknown id throws before any field is touched.
            var taskEntity = await GetDownloadTaskEntity(task.DownloadTaskId);

            // Only Url, TargetPath and Version are copied from the incoming task. Its other
            // properties are ignored.
            taskEntity.Url = task.SourceUrl;
            taskEntity.TargetPath = task.TargetPath;
            taskEntity.Version = task.Version;

            await UpdateTaskEntity(taskEntity);

            _logger.LogInformation($"Download Task updated. Id: {task.DownloadTaskId}");
        }

        public async Task<Domain.Enums.TaskState> UpdateTaskState(DownloadTask task, Domain.Enums.TaskState newState)
        {
            var taskEntity = await GetDownloadTaskEntity(task.DownloadTaskId);
            // The history entry is requested before the state is changed. If that call throws, the
            // task keeps its old CurrentState.
            await _downloadTaskHistoryRepository.AddTaskHistory(task, newState);

            // The returned value is the state just saved on the entity, which is always newState.
            taskEntity.CurrentState = newState;
            await UpdateTaskEntity(taskEntity);

            _logger.LogInformation($"Download Task state updated to: {newState}, Id={taskEntity.Id}");
            return taskEntity.CurrentState;
        }

        public async Task UpdateTaskRestartAfterInstall(DownloadTask task, bool? restartAfterInstall)
        {
            // Null means no change. The method returns before any lookup, so an unknown id does
            // not throw in this case.
            if (restartAfterInstall is null)
            {
                return;
            }

            var taskEntity = await GetDownloadTaskEntity(task.DownloadTaskId);
            taskEntity.RestartAfterInstall = restartAfterInstall;
            await UpdateTaskEntity(taskEntity);
        }

        public async Task<List<DownloadTaskQueueItem>> GetQueueItems()
        {
            // QueuedTab and SelectDownloadTaskQueueItem compose one query, which runs against the
            // database only at ToListAsync.
            var result = await BaseRepository.AsQueryable()
                .QueuedTab()
                .SelectDownloadTaskQueueItem()
                .ToListAsync();

            return result;
        }

        public async Task<List<DownloadTaskHistoryItem>> GetHistoryItems()
        {
            var result = await BaseRepository.AsQueryable()
                .HistoryTab()
                .SelectDownloadTaskHistoryItem()
                .ToListAsync();

            return result;
        }

        public async Task<DownloadTask> GetNextQueueDownloadTask()
        {
            var result = await BaseRepository.AsQueryable().NextQueueDownloadTask();
            return result;
        }

        public async Task<DownloadTask> GetNextQueueInstallTask()
        {
            var result = await BaseRepository.AsQueryable().NextQueueInstallTask();
            return result;
        }

        public async Task MoveTaskToTop(Guid downloadTaskId)
        {
            // The list is materialised as tracked entities, so the Order edits below are saved by
            // the single SaveChangesAsync. Only tasks returned by TasksToDownloadQueue can be
            // moved. Any other id throws.
            var tasks = BaseRepository.AsQueryable().TasksToDownloadQueue().ToList();

            var top = tasks.FirstOrDefault(x => x.Id == downloadTaskId);

            if (top == null)
            {
                throw new TaskNotFoundException();
            }

            // Every queued task, including the target, is shifted up by one. Min therefore equals
            // the old minimum plus one, and the target lands at the old minimum. With Orders 1, 2,
            // 3 and the target at 3, the shift gives 2, 3, 4, the minimum is 2, and the target
            // gets 1, ending as 2, 3, 1.
            foreach (var task in tasks)
            {
                task.Order++;
            }

            top.Order = tasks.Min(x => x.Order) - 1;
            // Moving a task to the top also clears its pause flag.
            top.IsPaused = false;

            await BaseRepository.SaveChangesAsync();
        }

        public async Task MoveTaskToBottom(Guid downloadTaskId)
        {
            var tasks = BaseRepository.AsQueryable()
                .TasksToDownloadQueue()
                .ToList();

            var bottom = tasks.FirstOrDefault(x => x.Id == downloadTaskId);

            if (bottom == null)
            {
                throw new TaskNotFoundException();
            }

            // Max includes the target itself, so other tasks keep their Order values. With Orders
            // 1, 2, 3 and the target at 1, the target becomes 4. The task is also paused.
            bottom.Order = tasks.Max(x => x.Order) + 1;
            bottom.IsPaused = true;

            await BaseRepository.SaveChangesAsync();
        }

        public async Task CancelDownloadTask(Guid downloadTaskId)
        {
            var tasks = BaseRepository.AsQueryable()
                .TasksToDownloadQueue()
                .Include(t => t.Application.PackageSources)
                .ToList();

            var task = tasks.FirstOrDefault(x => x.Id == downloadTaskId)
                ?.ToDownloadTask();

            if (task == null)
            {
                throw new TaskNotFoundException();
            }

            // Canceling only sets the Canceling state. UpdateTaskState reloads the entity by id
            // and records the history entry.
            await UpdateTaskState(task, Domain.Enums.TaskState.Canceling);
        }

        public async Task<Domain.Enums.TaskState> GetTaskState(Guid downloadTaskId)
        {
            // This is a plain lookup with no Include, because only CurrentState is read.
            var taskEntity = await BaseRepository
                .Where(t => t.Id == downloadTaskId)
                .FirstOrDefaultAsync();

            if (taskEntity == null)
            {
                throw new TaskNotFoundException();
            }

            return taskEntity.CurrentState;
        }

        public async Task<DownloadTask> GetDownloadTask(Guid downloadTaskId)
        {
            var taskEntity = await BaseRepository.AsQueryable()
                .Include(t => t.Application.PackageSources)
                .Where(t => t.Id == downloadTaskId)
                .FirstOrDefaultAsync();

            if (taskEntity == null)
            {
                throw new TaskNotFoundException();
            }

            return taskEntity.ToDownloadTask();
        }

        /// <summary>
        /// Returns a tracked entity for the update methods. Callers change its fields and pass it
        /// to UpdateTaskEntity.
        /// </summary>
        private async Task<DownloadTaskEntity> GetDownloadTaskEntity(Guid downloadTaskId)
        {
            var task = await BaseRepository
                .Where(t => t.Id == downloadTaskId)
                .FirstOrDefaultAsync();

            if (task == null)
            {
                throw new TaskNotFoundException();
            }

            return task;
        }

        private async Task UpdateTaskEntity(DownloadTaskEntity taskEntity)
        {
            // Update marks the entity as Modified, so all its columns are written, not just the
            // changed ones. Each call saves immediately.
            BaseRepository.Update(taskEntity);
            await BaseRepository.SaveChangesAsync();
        }
    }
}
