/*
 * Classifies a DownloadTask's state and derives its temporary download path by delegating to
 * PackageReferenceExtensions with the task's own identifiers.
 */
using RenneTo.DownloadManager.Domain.Enums;
using RenneTo.DownloadManager.Domain.Models;

namespace RenneTo.DownloadManager.Domain.Extensions
{
    public static class DownloadTaskExtensions
    {
        /// <summary>
        /// Terminal means Downloaded, Completed, Canceled, or any error state.
        /// </summary>
        public static bool IsCompleted(this DownloadTask task)
        {
            return task.CurrentState == TaskState.Downloaded
                   || task.CurrentState == TaskState.Completed
                   || task.CurrentState == TaskState.Canceled|| task.IsError();
        }

        public static bool IsError(this DownloadTask task)
        {
            // Any TaskState whose name contains "error", in any case, counts as an error.
            return task.CurrentState.ToString().Contains("error", System.StringComparison.InvariantCultureIgnoreCase);
        }

        public static string PrepareTargetPath(this DownloadTask task)
        {
            return PackageReferenceExtensions.PrepareTargetPath(task.PublicAppId, task.PublicPackageId, task.Version, task.DownloadTaskId);
        }
    }

}
