/*
 * Accepts a progress value as a double asynchronously and exposes an OnProgress event carrying
 * ProgressArgs.
 */
using RenneTo.DownloadManager.Domain.Models;
using System;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.Handlers
{
    public interface IProgressHandler
    {
        event EventHandler<ProgressArgs> OnProgress;

        Task Progress(double progress);
    }
}
