using RenneTo.DownloadManager.Domain.Entities.Base;
using RenneTo.DownloadManager.Domain.Models;

namespace RenneTo.DownloadManager.Domain.Entities
{
    /// <summary>
    /// Represents the AppSettingEntity
    /// </summary>
    public record AppSettingEntity : BaseEntity
    {
        /// <summary>
        /// Gets or sets Data
        /// </summary>
        public AppConfig? Data { get; set; }
    }
}
