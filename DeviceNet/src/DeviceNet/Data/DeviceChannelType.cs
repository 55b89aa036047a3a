namespace DeviceNet.Data
{
	/// <summary>
	/// The channel a device reports in its device-alive message (byte 49). Unknown is zero, as
	/// with the other device enums.
	/// </summary>
	internal enum DeviceChannelType : byte
	{
		Unknown = 0,
		Net,
	}
}
