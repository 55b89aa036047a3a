/*
 * Base for typed remote command handlers. It parses the command's metadata into TRequest, passes
 * that to the subclass's ProcessCommand, and adds the TResult to a success notification's
 * metadata. If parsing fails, it logs the problem and returns an error notification without
 * calling the subclass.
 */
using RenneTo.DownloadManager.Communication.Extensions;
using RenneTo.DownloadManager.Communication.Models.Commands;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers.Base
{
	public abstract class RemoteCommandHandlerBase<TRequest, TResult> : IRemoteCommandHandler
		where TRequest : IMetadataKey, new() where TResult : IMetadataKey, new()
	{
		private readonly ILogger _logger;

		protected RemoteCommandHandlerBase(ILogger logger)
		{
			_logger = logger;
		}

		public async Task<IRemoteNotification> ProcessCommand(IRemoteCommand command)
		{
			if (!command.TryFromMetadata(out TRequest info))
			{
				string error = $"Can't parse {typeof(TRequest)} metadata: {command.ToLogString()}";
				_logger.LogError(error);
				return command.NotificationError(error);
			}

			// Exceptions from the subclass propagate to the caller.
			var result = await ProcessCommand(info);

			var notification = command.NotificationSuccess();
			notification.AddMetadata(result);
			return notification;
		}
		
		public abstract Task<TResult> ProcessCommand(TRequest command);
	}
}
