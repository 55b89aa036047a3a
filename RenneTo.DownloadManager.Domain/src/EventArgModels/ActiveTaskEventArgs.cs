/*
 * Event data carrying the DownloadTask that a raised event reports as the active task.
 */
using RenneTo.DownloadManager.Domain.Communication;
using RenneTo.DownloadManager.Domain.Models;
using System;

namespace RenneTo.DownloadManager.Domain.EventArgModels
{
    public class ActiveTaskEventArgs : EventArgs
    {
        public DownloadTask ActiveTask { get; set; }
    }
}
