/*
 * Keeps the queue tab's item view models in step with the download queue. SetQueueItems rebuilds
 * them, wrapping each task with two callbacks from this class, and UpdateProgress forwards
 * progress to the matching item. The callbacks resolve the dispatcher and handler services from
 * the container on each call.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RenneTo.DownloadManager.Business;
using RenneTo.DownloadManager.Business.Managers.ProcessHandlers;
using RenneTo.DownloadManager.Business.Managers.States;
using RenneTo.DownloadManager.Common.Settings;
using RenneTo.DownloadManager.Domain.Models;
using RenneTo.DownloadManager.ViewModel.Base;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.ViewModels.Queue
{
    /// <summary>
    /// The queue tab: one item a queued task, whose buttons pause, download now or cancel it.
    /// </summary>
    public class QueueViewModel : BaseViewModel
    {
        public ObservableCollection<QueueItemViewModel> Items { get; } = new ObservableCollection<QueueItemViewModel>();

        public bool IsEmpty => Items.Count == 0;

        public QueueViewModel(ILogger<QueueViewModel> logger, IServiceProvider serviceProvider, IOptions<AppSettings> appSettingsOptions)
            : base(logger, serviceProvider, appSettingsOptions)
        {
        }

        internal void SetQueueItems(List<DownloadTaskQueueItem> items)
        {
            Items.Clear();
            foreach (var item in items)
            {
                // ChangeStatus and CancelDownload go in as delegates, so an item's buttons call
                // back here with that item as the argument.
                Items.Add(new QueueItemViewModel(item, ChangeStatus, CancelDownload));
            }

            NotifyPropertyChanged(() => IsEmpty);
        }

        internal void UpdateProgress(Guid downloadTaskId, long totalSize, long downloadedSize)
        {
            // Progress for a task id that is no longer listed is dropped without error.
            Items.FirstOrDefault(x => x.DownloadTaskId == downloadTaskId)?.UpdateProgress(totalSize, downloadedSize);
        }

        /// <summary>
        /// The active download is paused; a queued one is downloaded now.
        /// </summary>
        private async Task ChangeStatus(QueueItemViewModel item)
        {
            var taskDispatcher = _serviceProvider.GetRequiredService<ITaskDispatcher>();
            // Only InProgress counts as active, and every other status goes to ChangeTaskPriority.
            if (item.Status == QueueStatus.InProgress)
            {
                await taskDispatcher.PauseDownloadTask(item.DownloadTaskId);
            }
            else
            {
                await taskDispatcher.ChangeTaskPriority(item.DownloadTaskId);
            }

            // This runs only after the awaited call has completed, so listeners see the changed
            // state. If that call throws, the notification is skipped.
            _serviceProvider.GetRequiredService<IQueueStateManager>().NotifyDataChanged();
        }

        private async Task CancelDownload(QueueItemViewModel item)
        {
            await _serviceProvider.GetRequiredService<ICancelDownloadTaskHandler>().Handle(item.DownloadTaskId);
        }
    }
}
