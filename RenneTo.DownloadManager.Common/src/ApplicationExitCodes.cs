/*
 * Fixed integer process exit codes, zero for success, one through four otherwise.
 */
namespace RenneTo.DownloadManager.Common
{
	public enum ApplicationExitCodes
	{
		Success = 0,
		StartupArgumentsError = 1,
		InternalError = 2,
		UnhandledExceptionError = 3,
		ClosedAfterInstallerStarted = 4,
	}
}
