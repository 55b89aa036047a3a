/*
 * Error with the fixed message "Task not found", whose public error type id is the class name.
 */
using RenneTo.DownloadManager.Common.Exceptions;

namespace RenneTo.DownloadManager.Repository.EntityFramework.Exceptions
{
    public class TaskNotFoundException : PublicBaseException
    {
        public TaskNotFoundException() : base("Task not found")
        {
        }

        public override string PublicErrorTypeId => nameof(TaskNotFoundException);
    }
}
