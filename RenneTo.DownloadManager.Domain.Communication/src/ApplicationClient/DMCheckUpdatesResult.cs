/*
 * Combines a top-level error and update data with separate results for the DMInstaller and DM
 * parts, which the two Get methods fold into one outcome.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;
using Newtonsoft.Json;

namespace RenneTo.DownloadManager.Domain.Communication.ApplicationClient
{
    public class DMCheckUpdatesResult : IMetadataKey
    {
        [JsonIgnore]
        public string MetadataKey => "DMCheckUpdatesResult";
        
        public bool NeedUpdate { get; set; }
        
        public string NewVersion { get; set; }
        
        public string Error { get; set; }
        
        public DMInstallerCheckUpdatesResult DMInstaller { get; set; }
        
        public DMInstallResult DM { get; set; }

        /// <summary>
        /// True only when both parts exist and both report Success; DM successful but DMInstaller
        /// null gives false.
        /// </summary>
        public bool GetSuccess()
        {
            return DM?.Success == true && DMInstaller?.Success == true;
        }
        
        /// <summary>
        /// Returns the first non-null error in the order Error, DMInstaller, DM; an empty string
        /// still ends the search.
        /// </summary>
        public string GetError()
        {
            return Error ?? DMInstaller?.Error ?? DM?.Error;
        }
    }

    public class DMInstallResult
    {
        public bool Success { get; set; }
        
        public string Error { get; set; }
    }
}
