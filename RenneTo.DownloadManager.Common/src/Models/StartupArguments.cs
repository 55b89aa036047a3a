/*
 * Optional startup values: a process id, update file path and install folder.
 */
namespace RenneTo.DownloadManager.Common.Models
{
	public record StartupArguments
	{
		public int? ProcessId { get; set; }
		public string? UpdateFilePath { get; set; }
		public string? FolderToInstall { get; set; }
	}
}
