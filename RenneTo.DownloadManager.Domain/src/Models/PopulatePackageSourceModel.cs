/*
 * Describes one package source of a populated application: its package type, public id and an
 * untyped data payload.
 */
using RenneTo.DownloadManager.Domain.Communication;
using System.Text.Json;

namespace RenneTo.DownloadManager.Domain.Models
{
    public class PopulatePackageSourceModel
    {
        /// <summary>Type of package to download</summary>
        public PackageType PackageType { get; set; }
        /// <summary>Package public id</summary>
        public string PublicPackageSourceId { get; set; }
        
        public object Data { get; set; }
    }
}
