/*
 * Reads the single stored configuration row through the generic repository base. The row's Data
 * value is returned as the AppConfig model.
 */
using Microsoft.EntityFrameworkCore;
using RenneTo.DownloadManager.Domain.Entities;
using RenneTo.DownloadManager.Domain.Models;
using RenneTo.DownloadManager.Repository.EntityFramework.Base;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Repository.EntityFramework
{
    public class AppSettingRepository : GenericRepository<AppSettingEntity>, IAppSettingRepository
    {
        public AppSettingRepository(IContext context) : base(context)
        {
        }

        /// <summary>
        /// The stored configuration; null when none is stored.
        /// </summary>
        public async Task<AppConfig> GetAppConfig()
        {
            // The query has no ordering, so the design expects one row. With several rows, the
            // database decides which one comes first.
            var setting = await BaseRepository.AsQueryable().FirstOrDefaultAsync();
            return setting?.Data;
        }
    }
}
