/*
 * Ping types and results as uint codes, where a result of zero is InvalidType.
 */
namespace DeviceNet.Data
{
	internal enum PingResult : uint
	{
		InvalidType = 0,
		Success = 1,
	}
	internal enum PingType : uint
	{
		Ping = 1,
	}
}
