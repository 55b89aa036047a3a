using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

using RenneTo.DownloadManager.Domain.Entities;
using RenneTo.DownloadManager.Domain.Enums;
using RenneTo.DownloadManager.Domain.Models;

using Microsoft.EntityFrameworkCore;
using RenneTo.DownloadManager.Domain.Communication;

namespace RenneTo.DownloadManager.Repository.EntityFramework
{
    public static class DownloadTaskRepositoryExtensions
    {
        /// <summary>
        /// Flat projection for queue rows that reads no navigation properties.
        /// </summary>
        private static readonly Expression<Func<DownloadTaskEntity, DownloadTaskQueueItem>> DownloadTaskQueueItemSelector = x => new DownloadTaskQueueItem
        {
            DownloadTaskId = x.Id,
            PackageType = x.PackageType,
            PublicPackageId = x.PublicPackageId,
            Title = x.Title,
            State = x.CurrentState,
            Order = x.Order,
            IsPaused = x.IsPaused,
            Version = x.Version
        };

        /// <summary>
        /// Date is the newest ChangedAt among the task's history entries; with no entries
        /// FirstOrDefault leaves it at its default value.
        /// </summary>
        private static readonly Expression<Func<DownloadTaskEntity, DownloadTaskHistoryItem>> DownloadTaskHistoryItemSelector = x => new DownloadTaskHistoryItem
        {
            DownloadTaskId = x.Id,
            Title = x.Title,
            State = x.CurrentState,
            Version = x.Version,
            Date = x.History.OrderByDescending(y => y.ChangedAt).Select(y => y.ChangedAt).FirstOrDefault()
        };

        private static readonly Expression<Func<DownloadTaskEntity, DownloadTask>> DownloadTaskItemSelector = x => new DownloadTask
        {
            DownloadTaskId = x.Id,
            PackageType = x.PackageType,
            PublicPackageId = x.PublicPackageId,
            PublicAppId = x.Application.PublicApplicationId,
            PublicPackageSourceId = x.Application.PackageSources.Single(y => y.PackageType == x.PackageType).PublicPackageSourceId,
            Title = x.Title,
            CurrentState = x.CurrentState,
            SourceUrl = x.Url,
            Version = x.Version,
            TargetPath = x.TargetPath,
            FolderPathToInstallPackage = x.FolderPathToInstallPackage,            
            IsPaused = x.IsPaused,
            RestartAfterInstall = x.RestartAfterInstall
        };

        public static IQueryable<DownloadTaskEntity> QueuedTab(this IQueryable<DownloadTaskEntity> query)
        {
            // Sorting by IsPaused puts unpaused tasks (false) ahead of paused ones, then orders by
            // Order; a paused task with Order 1 lands after an unpaused task with Order 5.
            return query
                .Where(x => x.CurrentState != TaskState.Completed)
                .Where(x =>
                    x.CurrentState == TaskState.Queued ||
                    x.CurrentState == TaskState.Created ||
                    x.CurrentState == TaskState.Downloaded ||
                    x.CurrentState == TaskState.PackageReference ||
                    x.CurrentState == TaskState.InstallPackage ||
                    x.CurrentState == TaskState.WaitApplicationReadyToInstallPackage ||
                    x.CurrentState == TaskState.Downloading)
                .OrderBy(x => x.IsPaused)
                .ThenBy(x => x.Order);
        }

        public static IQueryable<DownloadTaskEntity> HistoryTab(this IQueryable<DownloadTaskEntity> query)
        {
            // Relies on the numeric order of TaskState: every state at or after Canceled
            // qualifies, with Completed filtered out.
            return query
                .Where(x => x.CurrentState != TaskState.Completed)
                .Where(x => x.CurrentState >= TaskState.Canceled);
        }

        public static IQueryable<DownloadTaskEntity> TasksToDownloadQueue(this IQueryable<DownloadTaskEntity> query)
        {
            // Keeps only download-stage states; Downloaded and the install states go to
            // TasksToInstallQueue instead.
            return query
                .Where(x => x.CurrentState == TaskState.Queued ||
                    x.CurrentState == TaskState.Created ||
                    x.CurrentState == TaskState.PackageReference ||
                    x.CurrentState == TaskState.Downloading)
                .OrderBy(x => x.IsPaused)
                .ThenBy(x => x.Order);
        }

        /// <summary>
        /// Unlike the download queue, this includes Canceling and ignores IsPaused.
        /// </summary>
        public static IQueryable<DownloadTaskEntity> TasksToInstallQueue(this IQueryable<DownloadTaskEntity> query)
        {
            return query
                .Where(x => x.CurrentState == TaskState.Downloaded ||
                    x.CurrentState == TaskState.WaitApplicationReadyToInstallPackage ||
                    x.CurrentState == TaskState.InstallPackage ||
                    x.CurrentState == TaskState.Canceling);
        }


        public static Task<DownloadTask> NextQueueDownloadTask(this IQueryable<DownloadTaskEntity> query)
        {
            // Paused tasks are excluded, so the result is the lowest-Order unpaused task, or the
            // default value when none is queued.
            return query
                .TasksToDownloadQueue()
                .Where(x => x.IsPaused == false)
                .Select(DownloadTaskItemSelector)
                .FirstOrDefaultAsync();
        }

        public static Task<DownloadTask> NextQueueInstallTask(this IQueryable<DownloadTaskEntity> query)
        {
            // Orders by Order alone, so a paused task can still be chosen for install.
            return query
                .TasksToInstallQueue()
                .OrderBy(x => x.Order)
                .Select(DownloadTaskItemSelector)
                .FirstOrDefaultAsync();
        }

        public static DownloadTask ToDownloadTask(this DownloadTaskEntity download)
        {
            // Compiles the expression on each call and runs it against this one entity rather than
            // through the database.
            return DownloadTaskItemSelector.Compile().Invoke(download);
        }

        public static IQueryable<DownloadTaskQueueItem> SelectDownloadTaskQueueItem(this IQueryable<DownloadTaskEntity> query)
        {
            return query.Select(DownloadTaskQueueItemSelector);
        }

        public static IQueryable<DownloadTaskHistoryItem> SelectDownloadTaskHistoryItem(this IQueryable<DownloadTaskEntity> query)
        {
            return query.Select(DownloadTaskHistoryItemSelector);
        }
    }
}
