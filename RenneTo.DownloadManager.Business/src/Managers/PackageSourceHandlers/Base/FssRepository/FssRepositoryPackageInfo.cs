/*
 * Holds one record of a published package list as read from JSON. The handlers match on Version,
 * build the download URL from ProductUpdateID, and serialize the record into error logs.
 */
using System;

namespace RenneTo.DownloadManager.Business.Managers.PackageSourceHandlers.Base.FssRepository
{
    public class FssRepositoryPackageInfo
    {
        public string ProductUpdateID { get; set; }

        public string ProductID { get; set; }
        public string ProductName { get; set; }
        public string Description { get; set; }
        public string Version { get; set; }
        public string VersionNotes { get; set; }
        public string Filename { get; set; }
        public long FileSizeBytes { get; set; }
        public DateTime ReleaseDate { get; set; }
        public bool Required { get; set; }
    }
}
