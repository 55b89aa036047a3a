using RenneTo.DownloadManager.Domain.Entities;
using RenneTo.DownloadManager.Repository.Configurations.Base;

namespace RenneTo.DownloadManager.Repository.Configurations
{
    /// <summary>
    /// Needs no extra mapping beyond the shared table and key naming.
    /// </summary>
    public class PackageSourceConfiguration : ConfigurationBaseGuid<PackageSourceEntity>
    {
    }
}
