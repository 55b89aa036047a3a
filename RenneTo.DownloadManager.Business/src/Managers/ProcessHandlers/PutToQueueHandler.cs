/*
 * Pipeline step for Created tasks. It moves the task to Queued by persisting that state through
 * the download task repository, which is resolved from the service provider on each call. The
 * state the repository returns is stored on the task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RenneTo.DownloadManager.Domain.Enums;
using RenneTo.DownloadManager.Domain.Models;
using RenneTo.DownloadManager.Repository.EntityFramework;
using Microsoft.Extensions.DependencyInjection;

namespace RenneTo.DownloadManager.Business.Managers.ProcessHandlers
{
    public class PutToQueueHandler : ITaskHandler, IPutToQueueHandler
    {
        public static TaskState State => TaskState.Created;

        private readonly IServiceProvider _serviceProvider;

        public PutToQueueHandler(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public async Task<DownloadTask> Handle(DownloadTask task, CancellationToken cancellationToken)
        {
            var downloadTaskRepository = _serviceProvider.GetRequiredService<IDownloadTaskRepository>();
            task.CurrentState = await downloadTaskRepository.UpdateTaskState(task, TaskState.Queued);

            return task;
        }
    }
}
