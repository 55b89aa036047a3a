/*
 * Resolves a download task against built-in debug data: the requested version is matched to a
 * fixed version list, the source URL is set to a constant package link, and the updated task is
 * saved through the download task repository before the same instance is returned.
 */
using RenneTo.DownloadManager.Domain.Models;
using RenneTo.DownloadManager.Repository.EntityFramework;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.PackageSourceHandlers.DebugApp
{
    /// <summary>
    /// Debug handler that picks a version from a fixed list and builds a URL without any network
    /// call.
    /// </summary>
    public class DebugPackageSourceCourseHandler : IPackageSourceHandler
    {
        private readonly ILogger _logger;
        private readonly IPackageSourceRepository _packageSourceRepository;
        private readonly IDownloadTaskRepository _downloadTaskRepository;

        public static string PublicPackageSourceId => "DebugPackageSourceCourse";

        public DebugPackageSourceCourseHandler(ILogger<DebugPackageSourceCourseHandler> logger, IPackageSourceRepository packageSourceRepository, IDownloadTaskRepository downloadTaskRepository)
        {
            _logger = logger;
            _packageSourceRepository = packageSourceRepository;
            _downloadTaskRepository = downloadTaskRepository;
        }

        public async Task<DownloadTask> Handle(DownloadTask task)
        {
            var packageSourceData = await _packageSourceRepository.GetPackageSourceData(task.PublicPackageSourceId);

            DebugPackageDetailsModel package = new DebugPackageDetailsModel()
            {
                Url = @"http://nuget.example/nuget/Packages(Id='CciClientAPI',Version='2.25.1.2')/Download",
                Versions = new List<string> { "debug", "1", "2", "3", "v1", "vvv", "a", "1.0.0.0" }
            };

            task.Version = package.Versions.SingleOrDefault(x => string.Equals(x, task.Version, StringComparison.OrdinalIgnoreCase)) ?? package.Versions.Last();
            // The URL has no version placeholder, so the replace leaves it unchanged.
            task.SourceUrl = package.Url.Replace("[[PACKAGE_VERSION]]", task.Version);

            // The whole task is saved, so the chosen version and URL are persisted, not just a
            // state.
            await _downloadTaskRepository.UpdateDownloadTask(task);

            return task;
        }
    }
}
