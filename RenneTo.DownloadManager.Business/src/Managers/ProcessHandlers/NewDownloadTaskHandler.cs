/*
 * Persists a new download request as a download task through the injected repository and returns
 * the stored task. Before returning, it notifies the queue state manager, resolved from the
 * service provider on each call, so queue views refresh.
 */
using System;
using System.Threading.Tasks;
using RenneTo.DownloadManager.Business.Managers.States;
using RenneTo.DownloadManager.Domain.Communication;
using RenneTo.DownloadManager.Domain.Models;
using RenneTo.DownloadManager.Repository.EntityFramework;
using Microsoft.Extensions.DependencyInjection;

namespace RenneTo.DownloadManager.Business.Managers.ProcessHandlers
{
    public class NewDownloadTaskHandler : INewDownloadTaskHandler
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly IDownloadTaskRepository _downloadTaskRepository;

        public NewDownloadTaskHandler(IServiceProvider serviceProvider, IDownloadTaskRepository downloadTaskRepository)
        {
            _serviceProvider = serviceProvider;
            _downloadTaskRepository = downloadTaskRepository;
        }

        public async Task<DownloadTask> Handle(NewDownloadTask task)
        {
            var downloadTask = await _downloadTaskRepository.AddDownloadTask(task);

            var queueStateManager = _serviceProvider.GetRequiredService<IQueueStateManager>();
            queueStateManager.NotifyDataChanged();

            return downloadTask;
        }
    }
}
