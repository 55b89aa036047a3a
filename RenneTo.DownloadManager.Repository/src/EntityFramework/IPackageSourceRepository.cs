using RenneTo.DownloadManager.Domain.Communication;
using System;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Repository.EntityFramework
{
    public interface IPackageSourceRepository
    {
        Task<object> GetPackageSourceData(string publicPackageSourceId);

        /// <summary>
        /// The source's data read as the given type; null when the source is unknown.
        /// </summary>
        Task<object> GetPackageSourceParams(string publicPackageSourceId, Type type);

        Task<string> GetPublicPackageSourceId(string publicApplicationId, PackageType packageType);
    }
}
