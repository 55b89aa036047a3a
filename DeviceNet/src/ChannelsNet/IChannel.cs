/*
 * Contract for a channel that holds its connection details and can connect or disconnect.
 */
namespace ChannelsNet
{
    internal interface IChannel<TConnectionInfo>
    {
        TConnectionInfo ConnectionInfo { get; set; }
        void Connect();
        void Disconnect();
    }
}
