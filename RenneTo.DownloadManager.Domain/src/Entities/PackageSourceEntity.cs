/*
 * Ties an application to a package source of a given package type, with a public string id and
 * source data typed only as object.
 */
using RenneTo.DownloadManager.Domain.Communication;
using RenneTo.DownloadManager.Domain.Entities.Base;

namespace RenneTo.DownloadManager.Domain.Entities
{
    public record PackageSourceEntity : BaseEntity
    {
        public ApplicationEntity Application { get; set; }
        public PackageType PackageType { get; set; }
        public string PublicPackageSourceId { get; set; }
        public object Data { get; set; }
    }
}
