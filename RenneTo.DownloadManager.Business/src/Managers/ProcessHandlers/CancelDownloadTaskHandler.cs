/*
 * Handles a cancel request by task id. It asks the task dispatcher to cancel the task, and only
 * after that await completes does it tell the queue state manager that its data changed. Both
 * services are resolved from the service provider on each call.
 */
using RenneTo.DownloadManager.Business.Download;
using RenneTo.DownloadManager.Business.Managers.Applications;
using RenneTo.DownloadManager.Business.Managers.States;
using RenneTo.DownloadManager.Domain.Enums;
using RenneTo.DownloadManager.Domain.Models;
using RenneTo.DownloadManager.Repository.EntityFramework;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.ProcessHandlers
{
	public class CancelDownloadTaskHandler : ICancelDownloadTaskHandler
	{
		private readonly IServiceProvider _serviceProvider;
		private readonly IDownloadTaskRepository _downloadTaskRepository;

		public CancelDownloadTaskHandler(
			IServiceProvider serviceProvider,
			IDownloadTaskRepository downloadTaskRepository)
		{
			_serviceProvider = serviceProvider;
			_downloadTaskRepository = downloadTaskRepository;
		}

		public async Task Handle(Guid downloadTaskId)
		{
			var taskDispatcher = _serviceProvider.GetRequiredService<ITaskDispatcher>();
			await taskDispatcher.CancelDownloadTask(downloadTaskId);

			var queueStateManager = _serviceProvider.GetRequiredService<IQueueStateManager>();
			// This runs after the dispatcher call, so the change notice follows the cancellation;
			// if CancelDownloadTask throws, no notice is sent.
			queueStateManager.NotifyDataChanged();
		}
	}
}
