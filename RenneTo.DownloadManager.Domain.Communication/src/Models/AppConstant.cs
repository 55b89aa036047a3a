/*
 * Holds the application name as a compile-time constant string.
 */
namespace RenneTo.DownloadManager.Domain.Communication.Models
{
    public class AppConstant
    {
        public const string AppName = "DownloadManager";
    }
}
