/*
 * Routes incoming remote commands and notifications to handlers looked up by command name, with
 * one name-keyed factory for command handlers and another for notification handlers. A command
 * gets back the handler's notification, or an error notification when no handler matches or the
 * handler throws. Notifications produce no reply, and their failures are only logged. The client
 * overloads delegate to the plain ones; a client command's resulting data and metadata are copied
 * into a client notification. After a successful forced installer update check, it signals the
 * application status manager to close the app.
 */
using RenneTo.DownloadManager.Business.Managers.Applications;
using RenneTo.DownloadManager.Common.Extensions.DependencyInjection;
using RenneTo.DownloadManager.Communication.Extensions;
using RenneTo.DownloadManager.Communication.Models;
using RenneTo.DownloadManager.Communication.Models.Commands;
using RenneTo.DownloadManager.Domain.Communication.ApplicationClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers.Base
{
	public class RemoteCommandProcessor : IRemoteCommandProcessor
	{
		private readonly ILogger _logger;
		private readonly IServiceByNameFactory<IRemoteCommandHandler> _serviceByNameFactoryCommand;
		private readonly IServiceByNameFactory<IRemoteNotificationHandler> _serviceByNameFactoryNotification;
		private readonly IServiceProvider _serviceProvider;

		public RemoteCommandProcessor(
			ILogger<RemoteCommandProcessor> logger,
			IServiceByNameFactory<IRemoteCommandHandler> serviceByNameFactoryCommand,
			IServiceByNameFactory<IRemoteNotificationHandler> serviceByNameFactoryNotification,
			IServiceProvider serviceProvider)
		{
			_logger = logger;
			_serviceByNameFactoryCommand = serviceByNameFactoryCommand;
			_serviceByNameFactoryNotification = serviceByNameFactoryNotification;
			_serviceProvider = serviceProvider;
		}

		public async Task<IRemoteNotification> ProcessCommand(IRemoteCommand command)
		{
			_logger.LogInformation($"ProcessCommand... (command={command.Command})");
			try
			{
				var handler = _serviceByNameFactoryCommand.GetByName(command.Command);
				if (handler != null)
				{
					var notification = await handler.ProcessCommand(command);
					// This runs inside the try, so an exception from the close check is turned
					// into an error notification in place of the handler's result.
					TryCloseAppAfterDMInstallerStarted(command, notification);	//Closing the APP to allow Installer do a job
					return notification;
				}
				_logger.LogError($"ProcessCommand: Handler not found (command={command.Command})");
				return command.NotificationError($"Handler not found (command={command.Command})");
			}
			catch (Exception e)
			{
				_logger.LogError(e, $"ProcessCommand: command={command.Command} error:");
				return command.NotificationError($"Exception: {e.Message} (command={command.Command})");
			}
		}

		public async Task<IRemoteClientNotification> ProcessCommand(IRemoteClientCommand command)
		{
			var notification = await ProcessCommand((IRemoteCommand)command);
			// The client is taken from the command, which ties the reply to the command's client;
			// exceptions in the inner call have already become an error notification.
			return new RemoteClientNotification(command.Client, notification.Data, notification.Metadata);
		}

		public async Task ProcessNotification(IRemoteNotification notification)
		{
			_logger.LogInformation($"ProcessNotification... (command={notification.Command})");
			try
			{
				var handler = _serviceByNameFactoryNotification.GetByName(notification.Command);
				if (handler != null)
				{
					await handler.ProcessNotification(notification);
					return;
				}
				// An unknown notification name is only logged, and the caller is not told.
				_logger.LogError($"ProcessNotification: Handler not found (command={notification.Command})");
			}
			catch (Exception e)
			{
				_logger.LogError(e, $"ProcessNotification: command={notification.Command} error:");
			}
		}

		public async Task ProcessNotification(IRemoteClientNotification notification)
		{
			await ProcessNotification((IRemoteNotification)notification);
		}

		/// <summary>
		/// Returns true only when the command is DMCheckUpdates with ForceInstall set and the reply
		/// is a successful DMCheckUpdates notification whose result also reports success. In every
		/// other case nothing is signalled and it returns false.
		/// </summary>
		private bool TryCloseAppAfterDMInstallerStarted(IRemoteCommand command, IRemoteNotification notification)
		{
			if(command.Command == CommandType.DMCheckUpdates.ToString() && command.TryFromMetadata<DMCheckUpdatesInfo>(out var cmdData))
			{
				if (cmdData.ForceInstall) //don't touch normal update process
				{
					if (notification.Success() && notification.Command == CommandType.DMCheckUpdates.ToString() &&
						notification.TryFromMetadata<DMCheckUpdatesResult>(out var ntfData) && ntfData.GetSuccess())
					{
						_logger.LogInformation($"Closing the APP to allow Installer do a job...");
						var applicationStatusManager = _serviceProvider.GetRequiredService<IApplicationStatusManager>();
						applicationStatusManager.NotifyCloseAfterInstallerStarted();
						return true;
					}
				}
			}
			return false;
		}
	}
}
