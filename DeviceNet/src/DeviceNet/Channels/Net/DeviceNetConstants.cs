/*
 * Default timeouts used by the optional timeout parameters of the network channel methods.
 */
using DeviceNet.Messaging;

namespace DeviceNet.Channels.Net
{
	internal static class DeviceNetConstants
	{
		public const double DefaultTimeout = 500;  // msec
		public const double IsConnectedPingTimeout = 5000;  // msec
	}
}
