/*
 * Runs a download task through the download task manager and watches it until it finishes. On
 * entry it fires a started notification for a PackageReference task, or a resumed one for a
 * Downloading task, without awaiting either. It then polls once per second. If the cancellation
 * token is set, it pauses the download, fires a paused notification and stops checking the token,
 * but it still waits for the job to complete. The value returned is the job's own result.
 */
using RenneTo.DownloadManager.Business.Managers.Applications;
using RenneTo.DownloadManager.Domain.Enums;
using RenneTo.DownloadManager.Domain.Models;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.ProcessHandlers
{
	public class DownloadTaskHandler : ITaskHandler, IDownloadTaskHandler
	{
		private readonly IServiceProvider _serviceProvider;
		private readonly IDownloadTaskManager _downloadTaskManager;

		public static TaskState State => TaskState.PackageReference;

		public DownloadTaskHandler(
			IServiceProvider serviceProvider,
			IDownloadTaskManager downloadTaskManager)
		{
			_serviceProvider = serviceProvider;
			_downloadTaskManager = downloadTaskManager;
		}

		public async Task<DownloadTask> Handle(DownloadTask task, CancellationToken cancellationToken)
		{
			if (task.CurrentState == TaskState.PackageReference)
			{
				// The task is discarded, so the notification runs in the background; its failure
				// neither stops the download nor is observed here.
				_ = SendPackageDownloadStartedNotification(task);
			}
			else if (task.CurrentState == TaskState.Downloading)
			{
				_ = SendPackageDownloadResumedNotification(task);
			}

			var job = _downloadTaskManager.StartDownloadTask(task);
			while (!job.IsCompleted)
			{
				if (cancellationToken.IsCancellationRequested)
				{
					await _downloadTaskManager.PauseDownloadTask(task);
					_ = SendPackageDownloadPausedNotification(task);
					break;
				}

				await Task.Delay(TimeSpan.FromSeconds(1));
			}

			// After a pause the job may still be running, so this loop keeps waiting until it
			// completes before job.Result is read.
			while (!job.IsCompleted)
			{
				await Task.Delay(TimeSpan.FromSeconds(1));
			}

			return job.Result;
		}

		private async Task SendPackageDownloadStartedNotification(DownloadTask downloadTask)
		{
			var applicationManager = _serviceProvider.GetRequiredService<IApplicationManager>();
			await applicationManager.SendPackageDownloadStartedNotification(downloadTask.PublicAppId, downloadTask.PublicPackageId, downloadTask.DownloadTaskId);
		}

		private async Task SendPackageDownloadPausedNotification(DownloadTask downloadTask)
		{
			var applicationManager = _serviceProvider.GetRequiredService<IApplicationManager>();
			await applicationManager.SendPackageDownloadPausedNotification(downloadTask.PublicAppId, downloadTask.PublicPackageId, downloadTask.DownloadTaskId);
		}

		private async Task SendPackageDownloadResumedNotification(DownloadTask downloadTask)
		{
			var applicationManager = _serviceProvider.GetRequiredService<IApplicationManager>();
			await applicationManager.SendPackageDownloadResumedNotification(downloadTask.PublicAppId, downloadTask.PublicPackageId, downloadTask.DownloadTaskId);
		}
	}
}
