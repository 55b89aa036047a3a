/*
 * Two synchronous string lookups: the application's path and its auto-run Lnk name.
 */
namespace RenneTo.DownloadManager.Business.Managers
{
    public interface IApplicationService
    {
        string GetAppPath();

        string GetAutoRunLnkName();
    }
}
