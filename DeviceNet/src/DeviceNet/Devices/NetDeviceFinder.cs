using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Net;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive;
using DeviceNet.Data;
using DeviceNet.Messaging;
using DeviceNet.Data.Formatters;
using DeviceNet.Channels.Net;
using DeviceNet.Channels;
using System.Reactive.Concurrency;



namespace DeviceNet.Devices
{
    /// <summary>
    /// Discovers devices by broadcasting a host-alive message on each local endpoint and recording
    /// every device that answers with a device-alive message. Entries not refreshed within five
    /// minutes are dropped on the next FindDevices call.
    /// </summary>
    internal class NetDeviceFinder : INetDeviceFinder, IDisposable
    {
        /// <summary>
        /// Every channel sends discovery to this endpoint on port 9965: the broadcast address
        /// unless a discovery address is given.
        /// </summary>
        private readonly IPEndPoint UdpBroadcastEndpoint;

        /// <summary>
        /// Kept index-aligned with lastUpdateTimes: entry i was last refreshed at
        /// lastUpdateTimes[i]. Any add or remove must touch both lists under devConInfosLock.
        /// </summary>
        private readonly List<DeviceConnectionInfo<NetworkConnectionInfo>> deviceConnectionInfos;
        /// <summary>
        /// Keyed by the socket's actual local endpoint, so an incoming message can be matched to
        /// the channel it arrived on.
        /// </summary>
        private readonly Dictionary<IPEndPoint, DeviceUdpChannel> udpChannels;
        private readonly IPEndPoint[] endPoints;
            
        private readonly CompositeDisposable udpObservableSubscriptions;

        private readonly object devConInfosLock = new object();
        private readonly List<DateTime> lastUpdateTimes;

        public ReadOnlyCollection<DeviceConnectionInfo<NetworkConnectionInfo>> DeviceConnectionInfos
        {
            get
            {
                lock (devConInfosLock)
                {
                    // Returns a copy, so callers can enumerate it while the receive thread keeps
                    // changing the live list.
                    return new List<DeviceConnectionInfo<NetworkConnectionInfo>>(deviceConnectionInfos).AsReadOnly();
                }
            }
        }

        private bool _disposed = false;


        public NetDeviceFinder(params IPEndPoint[] endPoints)
            : this(IPAddress.Broadcast, endPoints)
        {
        }

        public NetDeviceFinder(IPAddress discoveryAddress, params IPEndPoint[] endPoints)
        {
            UdpBroadcastEndpoint = new IPEndPoint(discoveryAddress, 9965);
            deviceConnectionInfos = new List<DeviceConnectionInfo<NetworkConnectionInfo>>();
            udpChannels = new Dictionary<System.Net.IPEndPoint, DeviceUdpChannel>();
            lastUpdateTimes = new List<DateTime>();

            this.endPoints = endPoints;

            //Create our observables up front
            udpObservableSubscriptions = new CompositeDisposable(endPoints.Length);

            // One UDP channel per endpoint passed in; with no endpoints the finder never sends or
            // receives anything.
            for (int i = 0; i < endPoints.Length; i++)
            {
                DeviceUdpChannel udpChannel = new DeviceUdpChannel();

                // The channel's remote endpoint is the discovery endpoint; the broadcast address
                // reaches every device on the subnet.
                udpChannel.ConnectionInfo = new NetworkConnectionInfo(endPoints[i], UdpBroadcastEndpoint);
                // Connect must come before the Client.Client.LocalEndPoint read below, which needs
                // the underlying client to exist.
                udpChannel.Connect();

                //The underlying udp client is still null if we don't at least try to connect?
                udpChannels.Add((IPEndPoint)udpChannel.Client.Client.LocalEndPoint, udpChannel);

                // Subscribed only once connected: setting ConnectionInfo cancels the channel's first
                // token, and a wait begun on that token ended the channel's message stream for good.
                // Messages that arrive before the subscription are kept by the channel.
                //Having these come in at the new thread scheduler seems to make it so that
                //once a kayak enters its primary state, we can still receive UDP
                IDisposable subscription = udpChannel.NetworkMessageObservable.SubscribeOn(NewThreadScheduler.Default).Subscribe(
                    UDPReceiveHandler);

                //Add to our lists
                udpObservableSubscriptions.Add(subscription);
            }
        }

        public void FindDevices()
        {
            //Check that any stored connections are not in fact stale
            lock (devConInfosLock)
            {                
                DateTime currentTime = DateTime.UtcNow;

                int i = 0;
                // Walks by index because removal shifts later entries down; i only advances when
                // nothing was removed, so no entry is skipped.
                while (i < deviceConnectionInfos.Count)
                {
                    //We have to check if our last instance is too old
                    if ((currentTime - lastUpdateTimes[i]) > TimeSpan.FromMinutes(5))
                    {
                        // Both lists are removed at the same index to keep them aligned.
                        deviceConnectionInfos.RemoveAt(i);
                        lastUpdateTimes.RemoveAt(i);
                        continue;
                    }

                    ++i;
                }                

            }

            //Send a HostAlive message out to see if any new connections appear
            HostAliveMessageData hostAlive = new HostAliveMessageData();
            // A failed send on one channel is logged and does not stop the broadcast on the
            // others.
            foreach (DeviceUdpChannel udpChannel in udpChannels.Values)
            {
                try
                {
                    udpChannel.SendHostAlive(hostAlive); //send this to the broadcast endpoint
                }
                catch (Exception e)
                {
                    System.Diagnostics.Debug.WriteLine("An error occured finding Net devices in NetDeviceFinder: " +
                        e.Message);
                }
            }


            return;
        }

        /// <summary>
        /// Runs on a NewThreadScheduler thread, so the shared lists are only touched under
        /// devConInfosLock. Any exception, such as a short payload, is logged and the message
        /// dropped.
        /// </summary>
        private void UDPReceiveHandler(DeviceNet.Channels.Net.NetworkMessage message)
        {
            try
            {
                DeviceUdpChannel udpChannel;
                // Ignores messages from a local endpoint this finder did not create.
                if (!udpChannels.TryGetValue(message.LocalEndPoint, out udpChannel))
                    return;

                if (message.Message.ID == MessageID.DeviceAlive)
                {
                    // The acknowledgement (ID 34, empty payload) is sent before the payload is
                    // parsed. A device is acknowledged even if it is then rejected below.
                    udpChannel.Send(new Message(MessageID.DeviceAliveReceived, new byte[0]), message.RemoteEndPoint);
                    var data = DeviceAliveMessageDataFormatter.DefaultMessageFormatter.Deserialize(message.Message);


                    // Only devices on the Net channel type with at least one port are recorded,
                    // because the first listed port becomes the connection target.
                    if (data.PortCount == 0 || data.ChannelType != (byte)DeviceChannelType.Net)
                    {
                        return; //We can't handle this device
                    }

                    var devInfo = new DeviceInfo()
                    {
                        ProductName = data.ProductName,
                        ModelNumber = data.ModelNumber,
                        SerialNumber = data.SerialNumber,
                        DateOfManufacture = data.DateOfManufacture,
                        HWVersion = data.HWVersion
                    };

                    // Port 0 leaves the choice of local port to the system when a connection is
                    // opened later.
                    IPEndPoint localEndpoint = new IPEndPoint(message.LocalEndPoint.Address, 0);
                    // The device address comes from the UDP sender; the port comes from the
                    // payload, not from the sending port.
                    IPEndPoint deviceEndpoint = new IPEndPoint(message.RemoteEndPoint.Address, data.PortsAvailable[0]);

                    lock (devConInfosLock)
                    {
                        //Check for equality by device info and replace as necessary.                    
                        int foundIndex = deviceConnectionInfos.FindIndex(x => DeviceInfoEqualityComparer.Default.Equals(x.DeviceInfo, devInfo));
                        var newDevConInfo = new DeviceConnectionInfo<NetworkConnectionInfo>(devInfo, new NetworkConnectionInfo(localEndpoint, deviceEndpoint));
                        // A device is identified by product name, serial number and model number,
                        // so a device that changes its IP address replaces its old entry instead
                        // of adding a second one.
                        if (foundIndex == -1)
                        {
                            deviceConnectionInfos.Add(newDevConInfo);
                            lastUpdateTimes.Add(System.DateTime.UtcNow);
                        }
                        else
                        {
                            deviceConnectionInfos[foundIndex] = newDevConInfo;
                            lastUpdateTimes[foundIndex] = System.DateTime.UtcNow;
                        }

                    }

                } //end if Message.Id == device alive


            } // end try
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine("An error occured handling UDP messages in NetDeviceFinder: " +
                   e.Message);
            }

        }

        #region Dispose pattern

        /// <summary>
        /// The channels are disposed before the subscriptions to their message observables. A
        /// second call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    foreach (KeyValuePair<IPEndPoint, DeviceUdpChannel> entry in udpChannels)
                    {
                        entry.Value.Dispose();
                    }

                    //Additional clean up to do
                    udpObservableSubscriptions.Dispose(); //will dispose of each stored subscription.
                }

                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}
