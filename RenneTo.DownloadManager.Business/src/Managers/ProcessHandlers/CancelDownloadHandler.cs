/*
 * Carries a download task through the canceling step. It deletes any partly written target file,
 * records the task as canceled in the repository, then notifies the owning application. A failure
 * while deleting the file is logged and does not stop the state change or the notification. The
 * repository and the application manager are resolved from the service provider on each call.
 */
using RenneTo.DownloadManager.Business.Managers.Applications;
using RenneTo.DownloadManager.Business.Managers.States;
using RenneTo.DownloadManager.Domain.Enums;
using RenneTo.DownloadManager.Domain.Models;
using RenneTo.DownloadManager.Repository.EntityFramework;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.ProcessHandlers
{
	public class CancelDownloadHandler : ITaskHandler, ICancelDownloadHandler
	{
		private readonly ILogger<CancelDownloadHandler> _logger;
		private readonly IServiceProvider _serviceProvider;

		/// <summary>
		/// Static state value published next to the ITaskHandler implementation; this handler is
		/// meant for tasks in the Canceling state.
		/// </summary>
		public static TaskState State => TaskState.Canceling;

		public CancelDownloadHandler(
			ILogger<CancelDownloadHandler> logger,
			IServiceProvider serviceProvider)
		{
			_logger = logger;
			_serviceProvider = serviceProvider;
		}

		public async Task<DownloadTask> Handle(DownloadTask task, CancellationToken cancellationToken)
		{
			var downloadTaskRepository = _serviceProvider.GetRequiredService<IDownloadTaskRepository>();
			try
			{
				if (!string.IsNullOrWhiteSpace(task.TargetPath))
				{
					if (File.Exists(task.TargetPath))
					{
						File.Delete(task.TargetPath);
					}
				}
			}
			catch(Exception e)
			{
				_logger.LogError(e, $"Error with file removing taskId: {task.DownloadTaskId}"); // Exceptions should be logged here
			}
			// CurrentState takes whatever the repository returns, so it holds the persisted value
			// and not simply the Canceled value that was requested.
			task.CurrentState = await downloadTaskRepository.UpdateTaskState(task, TaskState.Canceled);

			var applicationManager = _serviceProvider.GetRequiredService<IApplicationManager>();
			await applicationManager.SendPackageDownloadCanceledNotification(task.PublicAppId, task.PublicPackageId, task.DownloadTaskId);

			return task;
		}
	}
}
