/*
 * Read access to the application configuration, returned as the AppConfig that
 * AppSettingConfiguration stores as JSON.
 */
using RenneTo.DownloadManager.Domain.Entities;
using RenneTo.DownloadManager.Domain.Models;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Repository.EntityFramework
{
    public interface IAppSettingRepository
    {
        public Task<AppConfig> GetAppConfig();
    }
}
