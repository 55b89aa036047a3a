/*
 * Declares a TCP client contract: start with one connect attempt or keep retrying, stop, and
 * report start and connection state. It raises events for connection changes, incoming messages
 * and synchronous requests, and sends notifications either without waiting or as commands awaiting
 * a reply.
 */
using System.Threading.Tasks;

using RenneTo.DownloadManager.Communication.Models.Commands;
using RenneTo.DownloadManager.Communication.Models.Settings;

namespace RenneTo.DownloadManager.Communication.Client
{
    public delegate void ConnectionChangedHandler(IPribevioTcpClient sender, bool isConnected);

    public interface IPribevioTcpClient
    {
        bool StartOnce(SettingsTcpClient settingsTcpClient);
        void StartContinuous(SettingsTcpClient settingsTcpClient);
        void Stop();

        bool IsStarted { get; }
        bool IsConnected { get; }
        SettingsTcpClient SettingsTcpClient { get; }

        event ConnectionChangedHandler ConnectionChanged;
        event MessageReceivedHandler MessageReceived;
        event SyncRequestReceivedHandler SyncRequestReceived;

        Task<bool> Send(IRemoteNotification notification);
        IRemoteNotification SendAndWait(IRemoteCommand command);
    }
}
