/*
 * Turns each progress report into an OnProgress event that carries the value in ProgressArgs;
 * nothing is raised when no handler is subscribed.
 */
using System;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.Handlers
{
    public class ProgressArgs : EventArgs
    {
        public double CurrentProgress;
    }

    public class ProgressHandler : IProgressHandler
    {
        /// <summary>
        /// Nothing is awaited, so subscribed handlers run on the caller's thread before the task
        /// completes.
        /// </summary>
        public async Task Progress(double progress)
        {
            var args = new ProgressArgs()
            {
                CurrentProgress = progress
            };
            OnProgress?.Invoke(this, args);
        }

        public event EventHandler<ProgressArgs> OnProgress;
    }
}
