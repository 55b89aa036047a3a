/*
 * Processes one IRemoteCommand asynchronously and answers with an IRemoteNotification, the same
 * shape as the processor's first overload.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers.Base
{
    public interface IRemoteCommandHandler
    {
        Task<IRemoteNotification> ProcessCommand(IRemoteCommand command);
    }
}
