/*
 * Reuses the debug course handler's behaviour under a separate public package source id.
 */
using RenneTo.DownloadManager.Repository.EntityFramework;
using Microsoft.Extensions.Logging;

namespace RenneTo.DownloadManager.Business.Managers.PackageSourceHandlers.DebugApp
{
    public class DebugPackageSourceGameUpdateHandler : DebugPackageSourceCourseHandler
    {
        /// <summary>
        /// The new keyword hides the base class's static id. Static members are reached through the
        /// type, so only code that names this class gets this value.
        /// </summary>
        public static new string PublicPackageSourceId => "DebugPackageSourceGameUpdate";

        public DebugPackageSourceGameUpdateHandler(ILogger<DebugPackageSourceGameUpdateHandler> logger, IPackageSourceRepository packageSourceRepository, IDownloadTaskRepository downloadTaskRepository) : base(logger, packageSourceRepository, downloadTaskRepository)
        {
        }
    }
}
