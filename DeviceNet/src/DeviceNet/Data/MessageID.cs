/*
 * Command channel message ids as 16-bit constants. Several response ids equal the request id plus
 * 0x1000.
 */
namespace DeviceNet.Data
{
	internal static class MessageID
	{
		#region Command Channel Messages
		public const ushort DeviceAlive = 0x20;
		public const ushort HostAlive = 0x21;
		public const ushort DeviceAliveReceived = 0x22;
		public const ushort MessageNotSupported = 0x28;
		/// <summary>
		/// PingHostResponse is one above PingHost, not 0x1000 above it.
		/// </summary>
		public const ushort PingHost = 0x30;
		public const ushort PingHostResponse = 0x31;
		public const ushort SetAutoShotSaveMode = 0x32;
		public const ushort SavedBallShot = 0x33;
		public const ushort SavedClubShot = 0x34;
		public const ushort Error = 0x35;
		public const ushort ErrorAck = 0x36;
		public const ushort GetLastShotFile = 0x10D;
		public const ushort GetLastShotFileResponse = 0x110D;
		public const ushort Ping = 0x0200;
		public const ushort PingResponse = 0x1200;
		/// <summary>
		/// 514 is 0x0202 and 4610 is 0x1202, so this pair follows the 0x1000 offset even though it
		/// is written in decimal.
		/// </summary>
		public const ushort GetDeviceInfo = 514;
		public const ushort GetDeviceInfoResp = 4610;
		/// <summary>
		/// The device's own factory reset ID is not known. These are placeholders, following
		/// the plus 0x1000 rule.
		/// </summary>
		public const ushort FactoryReset = 0x0FFF;
		public const ushort FactoryResetResponse = 0x1FFF;
		#endregion
	}
}
