namespace RenneTo.DownloadManager.Communication.Models.Commands
{
    /// <summary>
    /// A command sent to the server, which answers it with a notification.
    /// </summary>
    public interface IRemoteCommand : ICommand
    {
    }
}
