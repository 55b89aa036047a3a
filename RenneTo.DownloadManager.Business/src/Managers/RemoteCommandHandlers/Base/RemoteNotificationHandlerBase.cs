/*
 * Two bases for notification handlers. The untyped one gives its subclasses the raw notification.
 * The typed one parses the notification's metadata into TRequest before passing it to the
 * subclass. When parsing fails, the typed base logs the error and returns without calling the
 * subclass, so a malformed notification is dropped with nothing reported back.
 */
using RenneTo.DownloadManager.Communication.Extensions;
using RenneTo.DownloadManager.Communication.Models.Commands;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers.Base
{
	public abstract class RemoteNotificationHandlerBase : IRemoteNotificationHandler
	{

		protected RemoteNotificationHandlerBase()
		{
		}

		public abstract Task ProcessNotification(IRemoteNotification notification);
	}

	public abstract class RemoteNotificationHandlerBase<TRequest> : IRemoteNotificationHandler
		where TRequest : IMetadataKey, new()
	{
		private readonly ILogger _logger;

		protected RemoteNotificationHandlerBase(ILogger logger)
		{
			_logger = logger;
		}

		public async Task ProcessNotification(IRemoteNotification notification)
		{
			TRequest info;
			if (!notification.TryFromMetadata(out info))
			{
				string error = $"Can't parse {typeof(TRequest)} metadata: {notification.ToLogString()}";
				_logger.LogError(error);
				return;
			}
			await ProcessNotification(info);
		}

		public abstract Task ProcessNotification(TRequest command);
	}
}
