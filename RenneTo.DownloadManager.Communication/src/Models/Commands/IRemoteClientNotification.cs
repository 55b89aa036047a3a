namespace RenneTo.DownloadManager.Communication.Models.Commands
{
    /// <summary>
    /// A one-way message from or to one connected client, or the answer to its command.
    /// </summary>
    public interface IRemoteClientNotification : IRemoteNotification, IClientCommand
    {
    }
}
