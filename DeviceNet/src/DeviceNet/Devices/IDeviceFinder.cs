/*
 * Device search contract: a method to run a search and a read-only list of connection infos, typed
 * by the connection detail class.
 */
using System.Collections.ObjectModel;

using DeviceNet.Data;
using DeviceNet.Channels.Net;

namespace DeviceNet.Devices
{
	internal interface IDeviceFinder<TConnectionInfo> where TConnectionInfo : class
	{
		ReadOnlyCollection<DeviceConnectionInfo<TConnectionInfo>> DeviceConnectionInfos { get; }

		void FindDevices();
	}
}
