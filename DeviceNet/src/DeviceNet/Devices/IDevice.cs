/*
 * A device exposes the info and kinds it reports, plus one TCP channel and one UDP channel, and
 * can be disposed.
 */
using System;

using DeviceNet.Channels.Net;
using DeviceNet.Data;
using DeviceNet.Messaging;

namespace DeviceNet.Devices
{
	internal interface IDevice : IDisposable
	{
		DeviceInfo DeviceInfo { get; }
		DeviceProductType ProductType { get; }
		DeviceModelType ModelType { get; }

		IDeviceTcpChannel Tcp { get; }
		IDeviceUdpChannel Udp { get; }
	}
}
