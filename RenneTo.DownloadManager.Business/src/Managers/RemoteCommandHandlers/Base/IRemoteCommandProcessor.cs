/*
 * Overloads are chosen by the argument's compile-time type: IRemoteCommand versus
 * IRemoteClientCommand, and IRemoteNotification versus IRemoteClientNotification. Commands yield a
 * reply notification; notifications yield none.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers.Base
{
    public interface IRemoteCommandProcessor
    {
        Task<IRemoteNotification> ProcessCommand(IRemoteCommand command);

        Task<IRemoteClientNotification> ProcessCommand(IRemoteClientCommand command);

        Task ProcessNotification(IRemoteNotification notification);

        Task ProcessNotification(IRemoteClientNotification notification);
    }
}
