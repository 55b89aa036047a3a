using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RenneTo.DownloadManager.Common.Settings;
using System;

namespace RenneTo.DownloadManager.ViewModel.Base
{
    /// <summary>
    /// View model resolved from the container, with the services and settings it reads.
    /// </summary>
    public abstract class BaseViewModel : BaseObservableObject
    {
        protected readonly ILogger _logger;
        protected readonly IServiceProvider _serviceProvider;
        protected readonly AppSettings _appSettings;

        protected BaseViewModel(ILogger logger, IServiceProvider serviceProvider, IOptions<AppSettings> appSettingsOptions)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
            _appSettings = appSettingsOptions.Value;
        }

        /// <summary>
        /// Unsubscribes from the managers' events when the window closes.
        /// </summary>
        public void Cleanup()
        {
            CleanupInternal();
        }

        protected virtual void CleanupInternal()
        {
        }
    }
}
