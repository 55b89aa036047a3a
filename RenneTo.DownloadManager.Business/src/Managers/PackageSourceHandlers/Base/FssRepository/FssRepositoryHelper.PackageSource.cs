using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.PackageSourceHandlers.Base.FssRepository
{
    public partial class FssRepositoryHelper
    {
        /// <summary>
        /// The InfoUrl and DownloadUrl stored in the package source's data; null when the source is
        /// unknown or has no data.
        /// </summary>
        public async Task<FssRepositoryPackageSource> GetPackageSource(string publicPackageSourceId)
        {
            return (FssRepositoryPackageSource)await _packageSourceRepository.GetPackageSourceParams(publicPackageSourceId, typeof(FssRepositoryPackageSource));
        }
    }
}
