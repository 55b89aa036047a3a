/*
 * Stores Application entities and reads them back together with their package sources. It seeds
 * rows from a populate model in one save, reports whether any row exists, saves changes to one
 * entity, and looks an application up by its public id.
 */
using Microsoft.EntityFrameworkCore;
using RenneTo.DownloadManager.Domain.Entities;
using RenneTo.DownloadManager.Domain.Models;
using RenneTo.DownloadManager.Repository.EntityFramework.Base;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Repository.EntityFramework
{
    public class ApplicationRepository : GenericRepository<ApplicationEntity>, IApplicationRepository
    {
        public ApplicationRepository(IContext context) : base(context)
        {
        }

        public Task<bool> CheckAlreadyPopulated()
        {
            // True as soon as one application row exists, whatever its content.
            return BaseRepository.AsQueryable().AnyAsync();
        }

        /// <summary>
        /// Stores each application of the populate file with its package sources.
        /// </summary>
        public async Task PopulateApplications(PopulateModel populateData)
        {
            // A null model or a null application list adds nothing, but the save below still runs.
            foreach (var application in populateData?.Applications ?? Enumerable.Empty<PopulateApplicationModel>())
            {
                // Ids are not set here. When an application has no package sources, its
                // PackageSources stays null rather than becoming an empty list.
                BaseRepository.Add(new ApplicationEntity
                {
                    PublicApplicationId = application.PublicApplicationId,
                    Version = application.Version,
                    Path = application.Path,
                    PackageSources = application.PackageSources?.Select(source => new PackageSourceEntity
                    {
                        PackageType = source.PackageType,
                        PublicPackageSourceId = source.PublicPackageSourceId,
                        Data = source.Data
                    }).ToList()
                });
            }

            // All added applications go to the database in this single save, not one save per
            // application.
            await BaseRepository.SaveChangesAsync();
        }

        public async Task UpdateApplication(ApplicationEntity entity)
        {
            BaseRepository.Update(entity);
            await BaseRepository.SaveChangesAsync();
        }

        /// <summary>
        /// Guid.Empty when no application has the id.
        /// </summary>
        public async Task<Guid> GetApplicationEntityId(string publicApplicationId)
        {
            var application = await GetApplicationEntity(publicApplicationId);
            // An application that is not found maps to Guid.Empty, so callers must test for it. A
            // lookup of "app-x" with no such row returns 00000000-0000-0000-0000-000000000000.
            return application?.Id ?? Guid.Empty;
        }

        public Task<ApplicationEntity> GetApplicationEntity(string publicApplicationId)
        {
            // Include loads the package sources in the same query. If several rows share the
            // public id, an unordered first one is returned; with no match the result is null.
            return BaseRepository.AsQueryable()
                .Include(x => x.PackageSources)
                .FirstOrDefaultAsync(x => x.PublicApplicationId == publicApplicationId);
        }
    }
}
