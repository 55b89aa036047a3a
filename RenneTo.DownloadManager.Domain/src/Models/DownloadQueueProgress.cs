namespace RenneTo.DownloadManager.Domain.Models
{
    /// <summary> Contains download information for download queue item</summary>
    public class DownloadQueueProgress
    {
        /// <summary> Size of package, in bytes</summary>
        public long TotalSize { get; set; }
        /// <summary> Total downloaded part of package, in bytes</summary>
        public long DowloadedSize { get; set; }

    }
}
