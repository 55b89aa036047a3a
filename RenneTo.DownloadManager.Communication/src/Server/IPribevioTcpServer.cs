/*
 * Declares a TCP server contract: start with settings and stop asynchronously, and raise events as
 * clients connect or disconnect, messages arrive or synchronous requests need an answer. It can
 * count or list connected clients and send to a client either without waiting or while awaiting a
 * reply.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using RenneTo.DownloadManager.Communication.Models.Commands;
using RenneTo.DownloadManager.Communication.Models.ConnectedClients;
using RenneTo.DownloadManager.Communication.Models.Settings;

namespace RenneTo.DownloadManager.Communication.Server
{
    public interface IPribevioTcpServer
    {
        Task Start(SettingsTcp settingsTcp);
        Task Stop();

        event ClientConnectedHandler ClientConnected;
        event ClientDisconnectedHandler ClientDisconnected;
        event MessageReceivedHandler MessageReceived;
        event SyncRequestReceivedHandler SyncRequestReceived;

        bool IsStarted { get; }
        SettingsTcp SettingsTcp { get; }

        int GetClientsCount();
        IEnumerable<IConnectedClient> GetClients();

        Task<bool> Send(IRemoteClientNotification notification);
        IRemoteNotification SendAndWait(IRemoteClientCommand command);
    }
}
