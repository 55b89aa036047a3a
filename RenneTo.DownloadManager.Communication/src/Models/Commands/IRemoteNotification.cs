namespace RenneTo.DownloadManager.Communication.Models.Commands
{
    /// <summary>
    /// A one-way message to or from the server, or the answer to a command.
    /// </summary>
    public interface IRemoteNotification : ICommand
    {
    }
}
