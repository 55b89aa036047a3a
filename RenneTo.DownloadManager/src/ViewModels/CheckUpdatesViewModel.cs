/*
 * Drives an update-check panel through a single State value, and the flags derived from it tell
 * the view which part and which buttons to show. Install sends a forced DMCheckUpdates remote
 * command, carrying the running version, to a command processor resolved at call time. It moves to
 * Closing on success and to Error otherwise. Close returns the panel to Hidden, and
 * VersionToInstall is a bindable value set by callers.
 */
using System;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers.Base;
using RenneTo.DownloadManager.Communication.Extensions;
using RenneTo.DownloadManager.Communication.Models;
using RenneTo.DownloadManager.Communication.Models.Commands;
using RenneTo.DownloadManager.Domain.Communication.ApplicationClient;
using RenneTo.DownloadManager.ViewModel.Base;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.Input;

namespace RenneTo.DownloadManager.ViewModels
{
    public class CheckUpdatesViewModel : BaseObservableObject
    {
        private readonly ILogger _logger;
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// Hidden is the starting state, so nothing is shown until another state is assigned.
        /// </summary>
        private CheckUpdatesState _state = CheckUpdatesState.Hidden;

        public CheckUpdatesState State
        {
            get => _state;
            set
            {
                // The flag and button properties below are computed from State and have no fields
                // of their own. Each one must be announced here, or bound controls would not
                // refresh.
                Set(ref _state, value);
                
                NotifyPropertyChanged(() => StateValue);
                NotifyPropertyChanged(() => StateInProgress);
                NotifyPropertyChanged(() => StateNeedUpdate);
                NotifyPropertyChanged(() => StateAppUpToDate);
                NotifyPropertyChanged(() => StateInstallingUpdate);
                NotifyPropertyChanged(() => StateClosing);
                NotifyPropertyChanged(() => StateError);
                NotifyPropertyChanged(() => ButtonInstallIsVisible);
                NotifyPropertyChanged(() => ButtonDismissIsVisible);
                NotifyPropertyChanged(() => ButtonCloseIsVisible);
            }
        }

        public string StateValue => State.ToString();

        public bool StateInProgress => State == CheckUpdatesState.InProgress;
        
        public bool StateNeedUpdate => State == CheckUpdatesState.NeedUpdate;
        
        public bool StateAppUpToDate => State == CheckUpdatesState.AppUpToDate;
        
        public bool StateInstallingUpdate => State == CheckUpdatesState.InstallingUpdate;
        
        public bool StateClosing => State == CheckUpdatesState.Closing;
        
        public bool StateError => State == CheckUpdatesState.Error;

        /// <summary>
        /// Install and dismiss appear together, and only while an update is needed. Close appears
        /// for AppUpToDate or Error, so for example no button shows during InstallingUpdate or
        /// Closing.
        /// </summary>
        public bool ButtonInstallIsVisible => StateNeedUpdate;
        public bool ButtonDismissIsVisible => StateNeedUpdate;
        public bool ButtonCloseIsVisible => StateAppUpToDate || StateError;

        private string _versionToInstall;
        public string VersionToInstall
        {
            get => _versionToInstall;
            set => Set(ref _versionToInstall, value);
        }
        
        /// <summary>
        /// This System.Text.Json attribute keeps the command out of the JSON output when the view
        /// model is serialized with that serializer.
        /// </summary>
        [JsonIgnore]
        public IAsyncRelayCommand InstallCommand { get; set; }
        
        [JsonIgnore]
        public IAsyncRelayCommand CloseCommand { get; set; }
        
        public CheckUpdatesViewModel(ILogger<CheckUpdatesViewModel> logger, IServiceProvider serviceProvider)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
            
            InstallCommand = new AsyncRelayCommand(InstallAction);
            CloseCommand = new AsyncRelayCommand(CloseAction);
        }
        
        private async Task InstallAction()
        {
            // Switching to InstallingUpdate first hides all three buttons while the command runs.
            State = CheckUpdatesState.InstallingUpdate;
            
            var command = new RemoteCommand(CommandType.DMCheckUpdates.ToString(), null);
            command.AddMetadata(new DMCheckUpdatesInfo()
            {
                ActualVersion = Constants.ApplicationVersion,
                ForceInstall = true
            });

            var commandProcessor = _serviceProvider.GetRequiredService<IRemoteCommandProcessor>();
            IRemoteNotification notification = await commandProcessor.ProcessCommand(command);
            // Both conditions must hold. A failed notification, or metadata that cannot be read as
            // DMCheckUpdatesResult, goes to the else branch. A readable result that reports
            // failure logs its error. Either way, control then falls through to the Error state.
            if (notification.Success() && notification.TryFromMetadata<DMCheckUpdatesResult>(out var result))
            {
                if (result.GetSuccess())
                {
                    // Success leaves the panel in Closing and returns before the Error state below
                    // can be set.
                    State = CheckUpdatesState.Closing;
                    return;
                }

                _logger.LogError($"DMCheckUpdatesResult.Error={result.GetError()}");
            }
            else
            {
                _logger.LogError("Can't parse DMCheckUpdatesResult metadata: " + notification.ToLogString());
            }

            State = CheckUpdatesState.Error;
        }
        
        private async Task CloseAction()
        {
            // Contains no await, so the returned task completes at once. The state change alone
            // hides the panel.
            State = CheckUpdatesState.Hidden;
        }
    }
}
