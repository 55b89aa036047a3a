/*
 * One asynchronous operation that registers the app for auto-run, returning no value.
 */
using RenneTo.DownloadManager.Utils;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.Handlers
{
    public interface IAutoRunRegistrationHandler
    {
        Task RegisterApp();
    }
}
