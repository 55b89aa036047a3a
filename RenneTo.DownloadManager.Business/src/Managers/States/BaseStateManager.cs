/*
 * Base for the state managers: it holds the logger and provider and raises DataChanged and
 * ProgressChanged for subscribers.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;

namespace RenneTo.DownloadManager.Business.Managers.States
{

    public abstract class BaseStateManager : IBaseStateManager
    {
        protected readonly ILogger _logger;
        protected readonly IServiceProvider _serviceProvider;
        public event DataChangedDelegate DataChanged;
        public event ProgressChangedDelegate ProgressChanged;


        public BaseStateManager(ILogger logger, IServiceProvider serviceProvider)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
        }
        public void NotifyDataChanged()
        {
            // Handlers run synchronously on the caller's thread, and with no subscribers the call
            // does nothing.
            DataChanged?.Invoke();
        }


        public void NotifyProgressChanged(Guid downloadTaskId, long totalSize, long downloadedSize)
        {
            ProgressChanged?.Invoke(downloadTaskId, totalSize, downloadedSize);
        }

        /// <summary>
        /// The service lives only as long as the scope, which is disposed when the action returns,
        /// so the action must not keep the service for later use.
        /// </summary>
        protected void GetRequiredService<TService>(Action<TService> action)
        {
            using (var scope = _serviceProvider.CreateScope())
            {
                var service = scope.ServiceProvider.GetRequiredService<TService>();
                action.Invoke(service);
            }
        }
    }
}
