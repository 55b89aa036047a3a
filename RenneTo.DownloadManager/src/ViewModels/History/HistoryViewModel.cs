/*
 * Holds the history tab's list. A caller replaces the whole list through SetHistoryItems, and the
 * view learns of it from the collection's own events and an explicit IsEmpty notification.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RenneTo.DownloadManager.Common.Settings;
using RenneTo.DownloadManager.Domain.Models;
using RenneTo.DownloadManager.ViewModel.Base;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace RenneTo.DownloadManager.ViewModels.History
{
    /// <summary>
    /// The history tab: the tasks that were canceled or failed.
    /// </summary>
    public class HistoryViewModel : BaseViewModel
    {
        public ObservableCollection<DownloadTaskHistoryItem> Items { get; } = new ObservableCollection<DownloadTaskHistoryItem>();

        /// <summary>
        /// IsEmpty is computed and has no setter, so nothing raises its change automatically.
        /// </summary>
        public bool IsEmpty => Items.Count == 0;

        public HistoryViewModel(ILogger<HistoryViewModel> logger, IServiceProvider serviceProvider, IOptions<AppSettings> appSettingsOptions)
            : base(logger, serviceProvider, appSettingsOptions)
        {
        }

        internal void SetHistoryItems(List<DownloadTaskHistoryItem> items)
        {
            Items.Clear();
            items.ForEach(Items.Add);
            // Raised after the refill so that bindings read the final count.
            NotifyPropertyChanged(() => IsEmpty);
        }
    }
}
