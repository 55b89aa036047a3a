using RenneTo.DownloadManager.Domain.Communication;
using System.Collections.Generic;

namespace RenneTo.DownloadManager.Domain.Models
{
    /// <summary>
    /// One application record together with the package sources it offers.
    /// </summary>
    public class PopulateApplicationModel
    {
        /// <summary> Package public id</summary>
        public string PublicApplicationId { get; set; }
        /// <summary> Package version</summary>
        public string Version { get; set; }
        /// <summary> Local Path to the game</summary>
        public string Path { get; set; }

        /// <summary>
        /// Package sources available for this application. May be null when none are supplied.
        /// </summary>
        public List<PopulatePackageSourceModel> PackageSources { get; set; }

    }
}
