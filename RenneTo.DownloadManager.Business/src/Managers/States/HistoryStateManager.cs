/*
 * Supplies the download history list by asking the task repository on each call.
 */
using RenneTo.DownloadManager.Domain.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.States
{
    public class HistoryStateManager : BaseStateManager, IHistoryStateManager
    {
        public HistoryStateManager(ILogger<HistoryStateManager> logger, IServiceProvider serviceProvider) : base(logger, serviceProvider)
        {
        }

        public async Task<List<DownloadTaskHistoryItem>> GetHistoryItems()
        {

            // The repository is resolved from the provider held by the base class on every call
            // rather than injected, and no scope is created here.
            var downloadTaskRepository = _serviceProvider.GetRequiredService<Repository.EntityFramework.IDownloadTaskRepository>();
            return await downloadTaskRepository.GetHistoryItems();
        }
    }
}
