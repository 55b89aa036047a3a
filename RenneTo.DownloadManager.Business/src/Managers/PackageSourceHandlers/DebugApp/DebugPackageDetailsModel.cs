/*
 * Pairs a URL with a list of version strings for the debug package source.
 */
using System.Collections.Generic;

namespace RenneTo.DownloadManager.Business.Managers.PackageSourceHandlers.DebugApp
{
    public class DebugPackageDetailsModel
    {
        public string Url { get; set; }
        public List<string> Versions { get; set; }
    }
}
