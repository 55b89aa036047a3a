/*
 * Product and model kinds a device can report, with Unknown as the zero default.
 */
namespace DeviceNet.Data
{
	internal enum DeviceProductType
	{
		Unknown = 0,
		GCHawk,
		Falcon,
	}

	internal enum DeviceModelType
	{
		Unknown = 0,
		GCH100,
		FF100,
	}
}
