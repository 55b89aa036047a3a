/*
 * Error severity levels stored in one byte, from Minor (0) to Assert (2).
 */
namespace DeviceNet.Data
{
	internal enum ErrorSeverity : byte
	{
		Minor = 0,
		Major = 1,
		Assert = 2,
	}
}
