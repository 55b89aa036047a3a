/*
 * Returns the download queue as a list of items, each with a task Guid, package details, state,
 * order, sizes, pause flag and version; MetadataKey is excluded from JSON.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace RenneTo.DownloadManager.Domain.Communication.ApplicationClient
{
    public class RequestQueueStatusResult : IMetadataKey
    {
        [JsonIgnore]
        public string MetadataKey => "RequestQueueStatusResult";

        /// <summary>
        /// Stays null if the JSON omits it, so check before iterating.
        /// </summary>
        public List<RequestQueueStatusItem> Items { get; set; }
    }

    public class RequestQueueStatusItem
    {
        public System.Guid DownloadTaskId { get; set; }

        /// <summary>
        /// A plain string here, unlike the PackageType enum used in DownloadPackageInfo.
        /// </summary>
        public string PackageType { get; set; }

        public string PublicPackageId { get; set; }

        public string State { get; set; }

        public int Order { get; set; }

        public long TotalSize { get; set; }

        public long DowloadedSize { get; set; }

        public bool IsPaused { get; set; }

        public string Version { get; set; }
    }
}
