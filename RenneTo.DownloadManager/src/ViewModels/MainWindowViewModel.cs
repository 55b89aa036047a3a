/*
 * Backs the main window by turning events from the application status, queue and history state
 * managers into bound properties and reloads of the queue and history child view models.
 * FillQueueTab and FillHistoryTab fetch items and post them to the child view models through the
 * WPF dispatcher. ActiveTab decides which tab is marked active, which tab ChangeActiveTab refills,
 * and whether download progress reaches the queue. CleanupInternal detaches every handler the
 * constructor attaches.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using RenneTo.DownloadManager.ViewModel.Base;
using RenneTo.DownloadManager.Common.Settings;
using RenneTo.DownloadManager.Business.Managers.States;
using RenneTo.DownloadManager.Domain.Models;
using RenneTo.DownloadManager.ViewModels.Queue;
using RenneTo.DownloadManager.ViewModels.Tab;
using RenneTo.DownloadManager.Business.Managers.Applications;
using RenneTo.DownloadManager.Utils.Extensions;
using RenneTo.DownloadManager.ViewModels.History;
using System.Windows;
using RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers.Base;
using RenneTo.DownloadManager.Communication.Models.Commands;
using RenneTo.DownloadManager.Communication.Models;
using RenneTo.DownloadManager.Domain.Communication.ApplicationClient;
using RenneTo.DownloadManager.Common;
using RenneTo.DownloadManager.Communication.Extensions;

namespace RenneTo.DownloadManager.ViewModels
{
    public class MainWindowViewModel : BaseViewModel
    {
        private readonly IApplicationStatusManager _applicationStatusManager;
        private readonly IQueueStateManager _queueStateManager;
        private readonly IHistoryStateManager _historyStateManager;

        private bool _appConnected;
        /// <summary>
        /// Starts on Queue, so GetTabs marks the queue tab active when the constructor builds the
        /// tab list.
        /// </summary>
        private TabType _activeTab = TabType.Queue;

        /// <summary>
        /// Built once in the constructor with one entry per TabType value; FillQueueTab's Single
        /// lookup needs exactly one Queue entry here.
        /// </summary>
        public ReadOnlyCollection<TabViewModel> Tabs { get; private set; }
        public QueueViewModel QueueViewModel { get; private set; }
        public HistoryViewModel HistoryViewModel { get; private set; }
        public CheckUpdatesViewModel CheckUpdatesViewModel { get; private set; }
        public bool AppConnected
        {
            get { return _appConnected; }
            set
            {
                Set(ref _appConnected, value);
            }
        }

        public static string ApplicationTitle => App.ApplicationTitle;
        public TabType ActiveTab
        {
            get { return _activeTab; }
            set
            {
                Set(ref _activeTab, value);
                // ActiveTabValue is computed from ActiveTab, so its bindings are refreshed by hand
                // after each change.
                NotifyPropertyChanged(() => ActiveTabValue);
            }
        }
        public string ActiveTabValue => ActiveTab.ToString();
        public bool CloseButtonIsVisible => _appSettings.DebugSettings.ShowCloseButton;
        public bool TopMost => _appSettings.DebugSettings.TopMost;

        [System.Text.Json.Serialization.JsonIgnore]
        public IAsyncRelayCommand ApplicationExitCommand { get; set; }

        public MainWindowViewModel(
            ILogger<MainWindowViewModel> logger,
            IServiceProvider serviceProvider,
            IOptions<AppSettings> appSettingsOptions,
            QueueViewModel queueViewModel,
            HistoryViewModel historyViewModel,
            CheckUpdatesViewModel checkUpdatesViewModel) : base(logger, serviceProvider, appSettingsOptions)
        {
            // The managers are resolved and subscribed at once; each subscription here has a
            // matching removal in CleanupInternal.
            _applicationStatusManager = serviceProvider.GetRequiredService<IApplicationStatusManager>();
            _applicationStatusManager.AppConnected += OnApplicationStatusManagerAppConnected;
            _applicationStatusManager.CloseAfterInstallerStarted += OnCloseAfterInstallerStarted;

            _queueStateManager = serviceProvider.GetRequiredService<IQueueStateManager>();
            _queueStateManager.DataChanged += OnQueueStateManagerDataChanged;
            _queueStateManager.ProgressChanged += OnQueueStateManagerProgressChanged;

            _historyStateManager = serviceProvider.GetRequiredService<IHistoryStateManager>();
            _historyStateManager.DataChanged += OnHistoryStateManagerDataChanged;

            QueueViewModel = queueViewModel;
            HistoryViewModel = historyViewModel;
            CheckUpdatesViewModel = checkUpdatesViewModel;

            var tabs = GetTabs();
            Tabs = new ReadOnlyCollection<TabViewModel>(tabs);

            ApplicationExitCommand = new AsyncRelayCommand(ApplicationExitAction);
        }

        protected override void CleanupInternal()
        {
            // Detaching stops the managers from calling back into this view model after cleanup;
            // the child view models are then cleaned up too.
            _applicationStatusManager.AppConnected -= OnApplicationStatusManagerAppConnected;
            _applicationStatusManager.CloseAfterInstallerStarted -= OnCloseAfterInstallerStarted;

            _queueStateManager.DataChanged -= OnQueueStateManagerDataChanged;
            _queueStateManager.ProgressChanged -= OnQueueStateManagerProgressChanged;

            _historyStateManager.DataChanged -= OnHistoryStateManagerDataChanged;

            QueueViewModel.Cleanup();
            HistoryViewModel.Cleanup();
        }

        private void OnApplicationStatusManagerAppConnected(bool connected)
        {
            AppConnected = connected;
        }

        /// <summary>
        /// Runs on the UI dispatcher: after a three-second pause it records the
        /// ClosedAfterInstallerStarted exit code and then closes the main window, so the code is
        /// set before the close.
        /// </summary>
        private void OnCloseAfterInstallerStarted()
        {
            Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(3));
                App.SetApplicationExitCode(ApplicationExitCodes.ClosedAfterInstallerStarted);
                Application.Current.MainWindow.Close();
            });
        }

        private void OnQueueStateManagerDataChanged()
        {
            _logger.LogInformation("OnQueueStateManagerDataChanged");

            FillQueueTab();
        }

        private void OnQueueStateManagerProgressChanged(Guid downloadTaskId, long totalSize, long downloadedSize)
        {
            // Progress is forwarded only while the queue tab is shown; on other tabs updates are
            // dropped, and switching back through ChangeActiveTab reloads the queue list instead.
            if (ActiveTab == TabType.Queue)
            {
                Application.Current.Dispatcher.InvokeAsync(() => QueueViewModel.UpdateProgress(downloadTaskId, totalSize, downloadedSize));
            }
        }

        private void OnHistoryStateManagerDataChanged()
        {
            _logger.LogInformation("OnHistoryStateManagerDataChanged");

            FillHistoryTab();
        }

        /// <summary>
        /// Yields one TabViewModel per TabType value in the order EnumExtensions.GetList returns
        /// them, with IsActive true only for the value equal to ActiveTab.
        /// </summary>
        private IList<TabViewModel> GetTabs()
        {
            var items = new List<TabViewModel>();

            foreach (var type in EnumExtensions.GetList<TabType>())
            {
                var isActive = type == this.ActiveTab;

                var item = new TabViewModel(type, isActive);
                items.Add(item);
            }

            return items;
        }

        /// <summary>
        /// Hides the main window instead of closing it, so the application keeps running; the path
        /// that closes with an exit code is OnCloseAfterInstallerStarted.
        /// </summary>
        private Task ApplicationExitAction()
        {
            _logger.LogDebug("ApplicationExitAction...");

            Application.Current.MainWindow.Hide();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Sets ActiveTab first so the IsActive loop and FillActiveTab both see the new value, then
        /// reloads that tab's data on a thread-pool task without waiting for it.
        /// </summary>
        internal void ChangeActiveTab(TabType activeTab)
        {
            ActiveTab = activeTab;

            foreach (var tab in Tabs)
            {
                tab.IsActive = tab.TabType == ActiveTab;
            }

            _ = Task.Run(FillActiveTab);
        }

        internal async Task FillActiveTab()
        {
            switch (ActiveTab)
            {
                case TabType.Queue:
                    await FillQueueTab();
                    break;
                case TabType.History:
                    await FillHistoryTab();
                    break;
            }
        }

        private async Task FillQueueTab()
        {

            var items = await _queueStateManager.GetQueueItems();
            // The badge count comes from the freshly fetched list: three queued downloads show 3,
            // and an empty queue hides the badge through ItemsCountIsVisible.
            Tabs.Single(x => x.TabType == TabType.Queue).ItemsCount = items.Count;

            // SetQueueItems is posted to the UI dispatcher and not awaited, so this method can
            // finish before the list is replaced.
            _ = Application.Current.Dispatcher.InvokeAsync(() => QueueViewModel.SetQueueItems(items));
        }

        private async Task FillHistoryTab()
        {
            var items = await _historyStateManager.GetHistoryItems();

            _ = Application.Current.Dispatcher.InvokeAsync(() => HistoryViewModel.SetHistoryItems(items));
        }

        internal async Task CheckUpdates(bool isManualCheck)
        {
            // A request made while the state is InProgress is ignored.
            if (CheckUpdatesViewModel.State == CheckUpdatesState.InProgress) return;

            if (isManualCheck)
            {
                // A manual check first shows the window and switches the panel to InProgress on
                // the UI thread, then pauses one second before contacting the remote side;
                // automatic checks skip both and stay silent.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    (Application.Current.MainWindow as MainWindow).OnNotifyIconShow(null, null);
                    CheckUpdatesViewModel.State = CheckUpdatesState.InProgress;
                });

                await Task.Delay(TimeSpan.FromSeconds(1));
            }

            // The request carries the running version with ForceInstall false; a successful
            // notification is expected to hold a DMCheckUpdatesResult in its metadata.
            var command = new RemoteCommand(CommandType.DMCheckUpdates.ToString());
            command.AddMetadata(new DMCheckUpdatesInfo { ActualVersion = Constants.ApplicationVersion, ForceInstall = false });
            var commandProcessor = _serviceProvider.GetRequiredService<IRemoteCommandProcessor>();

            var notification = await commandProcessor.ProcessCommand(command);
            if (notification.Success() && notification.TryFromMetadata(out DMCheckUpdatesResult result))
            {
                // VersionToInstall is set first in every case; an error text wins over NeedUpdate,
                // and when no update is needed a manual check shows AppUpToDate while an automatic
                // one hides the panel.
                _ = Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    CheckUpdatesViewModel.VersionToInstall = result.NewVersion;
                    if (!string.IsNullOrWhiteSpace(result.GetError()))
                    {
                        _logger.LogError($"DMCheckUpdatesResult.Error={result.GetError()}");
                        CheckUpdatesViewModel.State = CheckUpdatesState.Error;
                    }
                    else if (result.NeedUpdate)
                    {
                        CheckUpdatesViewModel.State = CheckUpdatesState.NeedUpdate;
                    }
                    else
                    {
                        if (isManualCheck) { CheckUpdatesViewModel.State = CheckUpdatesState.AppUpToDate; }
                        else { CheckUpdatesViewModel.State = CheckUpdatesState.Hidden; }
                    }
                });
            }
            else
            {
                // A failed command or unreadable metadata is logged with the notification and
                // shown as Error, for manual and automatic checks alike.
                _logger.LogError($"Can't parse DMCheckUpdatesResult metadata: {notification.ToLogString()}");
                _ = Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    CheckUpdatesViewModel.State = CheckUpdatesState.Error;
                });
            }
        }
    }
}
