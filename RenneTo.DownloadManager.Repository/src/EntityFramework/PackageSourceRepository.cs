/*
 * Reads package sources by their public ids. Queries go through a plain BaseRepository, and Data
 * comes back as the untyped object produced by the JSON column conversion. GetPackageSourceParams
 * turns that object into a type the caller chooses.
 */
using RenneTo.DownloadManager.Domain.Communication;
using RenneTo.DownloadManager.Domain.Entities;
using RenneTo.DownloadManager.Domain.Models;
using RenneTo.DownloadManager.Repository.EntityFramework.Base;
using RenneTo.DownloadManager.Utils.JsonSerialization;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Repository.EntityFramework
{
    public class PackageSourceRepository : GenericRepository<PackageSourceEntity>, IPackageSourceRepository
    {
        public PackageSourceRepository(IContext context) : base(context)
        {
        }

        public async Task<object> GetPackageSourceData(string publicPackageSourceId)
        {
            // SingleOrDefaultAsync returns null when no source has this id and throws
            // InvalidOperationException when more than one does.
            var packageSource = await BaseRepository.AsQueryable().SingleOrDefaultAsync(p => p.PublicPackageSourceId == publicPackageSourceId);
            return packageSource?.Data;
        }

        /// <summary>
        /// The source's data read as the given type; null when the source is unknown.
        /// </summary>
        public async Task<object> GetPackageSourceParams(string publicPackageSourceId, Type type)
        {
            var data = await GetPackageSourceData(publicPackageSourceId);
            // Serializing the untyped data back to JSON and then reading it as the target type
            // converts it into that type. A source whose Data is null also yields null.
            return data == null ? null : JsonSerializerHelper.Deserialize(JsonSerializerHelper.Serialize(data), type);
        }

        public async Task<string> GetPublicPackageSourceId(string publicApplicationId, PackageType packageType)
        {
            // Filters by the owning application's public id through the Application navigation,
            // then expects at most one source of the given package type. No match returns null,
            // and a second match throws.
            var packageSource = await BaseRepository.AsQueryable()
                                        .Where(x => x.Application.PublicApplicationId == publicApplicationId)
                                        .SingleOrDefaultAsync(p => p.PackageType == packageType);
            return packageSource?.PublicPackageSourceId;
        }
    }
}
