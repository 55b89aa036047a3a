/*
 * Holds the URL templates of a package source: one for its package list, one for downloads.
 */
namespace RenneTo.DownloadManager.Business.Managers.PackageSourceHandlers.Base.FssRepository
{
    public class FssRepositoryPackageSource
    {
        public string InfoUrl { get; set; }
        public string DownloadUrl { get; set; }
    }
}
