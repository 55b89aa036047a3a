using RenneTo.DownloadManager.Domain.Entities.Base;
using System.Collections.Generic;

#nullable enable
namespace RenneTo.DownloadManager.Domain.Entities
{
    /// <summary>
    /// Represents the ApplicationEntity
    /// </summary>
    public record ApplicationEntity : BaseEntity
    {
        /// <summary>
        /// Gets or sets PublicApplicationId
        /// </summary>
        public string? PublicApplicationId { get; set; }

        /// <summary>
        /// Gets or sets Version
        /// </summary>
        public string? Version { get; set; }

        /// <summary>
        /// Gets or sets Path
        /// </summary>
        public string? Path { get; set; }

        /// <summary>
        /// Gets or sets PackageSources
        /// </summary>
        public List<PackageSourceEntity>? PackageSources { get; set; }

        /// <summary>
        /// Gets or sets FsTracking
        /// </summary>
        public string? FsTracking { get; set; }

        /// <summary>
        /// Gets or sets ProcessId
        /// </summary>
        public int ProcessId { get; set; }
    }
}
