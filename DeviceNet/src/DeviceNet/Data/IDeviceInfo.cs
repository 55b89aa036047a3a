/*
 * Settable identity strings that describe one device.
 */
using DeviceNet.Messaging;

namespace DeviceNet.Data
{
	internal interface IDeviceInfo
	{
		string ProductName { get; set; }
		string SerialNumber { get; set; }
		string ModelNumber { get; set; }
	}
}
