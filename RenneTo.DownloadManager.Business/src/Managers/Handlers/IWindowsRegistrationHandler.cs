/*
 * One asynchronous operation that registers the app with Windows, returning no value.
 */
using RenneTo.DownloadManager.Utils;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.Handlers
{
    public interface IWindowsRegistrationHandler
    {
        Task RegisterApp();
    }
}
