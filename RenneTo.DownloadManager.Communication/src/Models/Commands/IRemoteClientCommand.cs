namespace RenneTo.DownloadManager.Communication.Models.Commands
{
    /// <summary>
    /// A command from or to one connected client, answered with a notification.
    /// </summary>
    public interface IRemoteClientCommand : IRemoteCommand, IClientCommand
    {
    }
}
