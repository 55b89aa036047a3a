/*
 * Keeps a lock-guarded list of network devices and connects their channels. Refresh asks the
 * finder to search, then walks the finder's connection results. A result whose description matches
 * a listed device reuses that device; otherwise the factory builds a new one, which is kept only
 * if it has both channels. Either way, the device's UDP and TCP channels receive the result's
 * connection info and are connected. An error on one result is logged without stopping the others.
 * Dispose disposes every listed device and then the finder, if the finder is disposable.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using DeviceNet.Channels.Net;
using DeviceNet.Data;

namespace DeviceNet.Devices
{
    internal class DeviceManager : IDisposable
    {
        private readonly List<IDevice> devices;
        public ReadOnlyCollection<IDevice> Devices
        {
            get
            {
                lock (devicesLock)
                {
                    // Returns a copy made under the lock, so callers can enumerate it while
                    // Refresh adds devices.
                    return new List<IDevice>(devices).AsReadOnly();
                }
            }
        }

        private readonly INetDeviceFinder netDeviceFinder;
        private readonly object devicesLock = new object();

        public DeviceManager(INetDeviceFinder netDeviceFinder)
        {
            this.netDeviceFinder = netDeviceFinder;
            devices = new List<IDevice>();
        }

        public void Refresh()
        {
            // Find all connected devices
            netDeviceFinder.FindDevices();
            RefreshNet(netDeviceFinder.DeviceConnectionInfos);
        }

        private void RefreshNet(ReadOnlyCollection<DeviceConnectionInfo<NetworkConnectionInfo>> netDevInfos)
        {
            lock (devicesLock)
            {
                // This is a lazy query, re-evaluated on each FirstOrDefault call. As a result, a
                // device added earlier in this loop is found for a later result with the same
                // description instead of being created twice.
                var currentList = devices.Where(x => x.Tcp != null);

                foreach (var devInfo in netDevInfos)
                {
                    try
                    {
                        var active = currentList.FirstOrDefault(x => DeviceInfoEqualityComparer.Default.Equals(x.DeviceInfo, devInfo.DeviceInfo));

                        if (active == null)
                        {
                            // If it doesn't exist yet, create it
                            active = DeviceFactory.CreateDevice(devInfo.DeviceInfo);

                            // A newly built device missing either channel is dropped without being
                            // listed or connected.
                            if (active.Tcp == null || active.Udp == null)
                            {
                                continue;
                            }

                            devices.Add(active);
                        }

                        active.Udp.ConnectionInfo = devInfo.ConnectionInfo;
                        active.Udp.Connect();

                        active.Tcp.ConnectionInfo = devInfo.ConnectionInfo;
                        active.Tcp.Connect();
                    }
                    catch (Exception ex)
                    {
                        // Best effort
                        Debug.WriteLine($"An error occured refreshing Net devices in {nameof(DeviceManager)}: {ex.Message}");
                    }
                }
            }
        }

        private bool _disposed = false;

        /// <summary>
        /// The devices in the list are disposed, closing their channels, and then the finder.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    lock (devicesLock)
                    {
                        devices.ForEach(x => x.Dispose());
                    }
                    (netDeviceFinder as IDisposable)?.Dispose();
                }

                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
