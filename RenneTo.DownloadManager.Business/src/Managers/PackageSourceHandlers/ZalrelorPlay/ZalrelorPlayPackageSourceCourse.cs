/*
 * Fills in where a course package is downloaded from. A task that already has a source URL is only
 * marked as a course. Otherwise the handler loads this source's settings from the package source
 * repository and builds an API address from the task's public package id. It fetches JSON package
 * info over HTTP and copies its URL into the task. Failure paths store an error state through the
 * download task repository, set ErrorDetails and return the task rather than throwing.
 */
using System;
using System.Threading.Tasks;
using RenneTo.DownloadManager.Business.Managers.PackageSourceHandlers.Base;
using RenneTo.DownloadManager.Domain.Communication;
using RenneTo.DownloadManager.Domain.Enums;
using RenneTo.DownloadManager.Domain.Models;
using RenneTo.DownloadManager.Repository.EntityFramework;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace RenneTo.DownloadManager.Business.Managers.PackageSourceHandlers.ZalrelorPlay
{
    /// <summary>
    /// Settings stored for this package source. ApiUrl is used as a format string, and its {0}
    /// placeholder receives the task's public package id.
    /// </summary>
    public class ZalrelorPlayPackageSourceCourseModel
    {
        public string ApiUrl { get; set; }
    }

    /// <summary>
    /// Shape of the JSON package info returned by the API; the handler reads only URL from it.
    /// </summary>
    public class ZalrelorPlayPackageSourceCourseInfoModel
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Version { get; set; }
        public DateTime Created { get; set; }
        public string CreatedBy { get; set; }
        public string URL { get; set; }
    }

    public class ZalrelorPlayPackageSourceCourseHandler : IPackageSourceHandler
    {
        public static string PublicPackageSourceId => "ZalrelorPlayPackageSourceCourse";

        private readonly ILogger _logger;
        private readonly IPackageSourceRepository _packageSourceRepository;
        private readonly IDownloadTaskRepository _downloadTaskRepository;

        public ZalrelorPlayPackageSourceCourseHandler(ILogger<ZalrelorPlayPackageSourceCourseHandler> logger, IPackageSourceRepository packageSourceRepository, IDownloadTaskRepository downloadTaskRepository)
        {
            _logger = logger;
            _packageSourceRepository = packageSourceRepository;
            _downloadTaskRepository = downloadTaskRepository;
        }

        public async Task<DownloadTask> Handle(DownloadTask task)
        {
            // A task that already carries a source URL needs no lookup, so it is only tagged as a
            // course and returned unchanged otherwise.
            if (!string.IsNullOrWhiteSpace(task.SourceUrl))
            {
                task.PackageType = PackageType.Course;
                return task;
            }

            // Without a public package id the API address cannot be built. The task gets the
            // empty-download-URL error state, the message is logged and stored, and the task is
            // returned.
            if (string.IsNullOrWhiteSpace(task.PublicPackageId))
            {
                const string errorMessage = "ZalrelorPlayPackageSourceCourseHandler: PublicId value is empty";
                _logger.LogError(errorMessage);
                task.CurrentState = await _downloadTaskRepository.UpdateTaskState(task, TaskState.PackageSource_EmptyDownloadUrl_Error);
                task.ErrorDetails = errorMessage;
                return task;
            }

            // Settings are looked up by the task's source id and cast to the course model. The
            // explicit cast throws InvalidCastException if the repository returns a non-null
            // object of another type.
            var package = (ZalrelorPlayPackageSourceCourseModel)await _packageSourceRepository.GetPackageSourceParams(task.PublicPackageSourceId, typeof(ZalrelorPlayPackageSourceCourseModel));
            if (package == null)
            {
                const string errorMessage = "ZalrelorPlayPackageSourceCourseHandler: ZalrelorPlayPackageSourceCourseModel is NULL";
                _logger.LogError(errorMessage);
                task.CurrentState = await _downloadTaskRepository.UpdateTaskState(task, TaskState.PackageSource_EmptyDownloadUrl_Error);
                task.ErrorDetails = errorMessage;
                return task;
            }

            // Example: ApiUrl "api/packages/{0}" with public id "42" gives "api/packages/42".
            var apiUrl = string.Format(package.ApiUrl, task.PublicPackageId);
            var packageData = await DownloadPackageInfo(apiUrl);
            // A null body, returned when the HTTP request failed, and a blank body both end here
            // with the same error state as the earlier checks.
            if (string.IsNullOrWhiteSpace(packageData))
            {
                const string errorMessage = "ZalrelorPlayPackageSourceCourseHandler: DownloadPackageInfo return empty response";
                task.CurrentState = await _downloadTaskRepository.UpdateTaskState(task, TaskState.PackageSource_EmptyDownloadUrl_Error);
                task.ErrorDetails = errorMessage;
                return task;
            }

            // Deserialization errors are not caught here and propagate to the caller.
            var packageModel = JsonConvert.DeserializeObject<ZalrelorPlayPackageSourceCourseInfoModel>(packageData);

            task.SourceUrl = packageModel.URL;
            task.PackageType = PackageType.Course;

            return task;
        }

        /// <summary>
        /// Returns the response body as a string. An HttpRequestException from
        /// HttpWrapper.GetString is logged and turned into null; other exception types propagate.
        /// </summary>
        private async Task<string> DownloadPackageInfo(string apiUrl)
        {
            _logger.LogInformation("DownloadPackageInfo: ApiUrl=" + apiUrl);

            string response;
            try
            {
                response = await HttpWrapper.GetString(apiUrl);
            }
            catch (System.Net.Http.HttpRequestException e)
            {
                _logger.LogError(e, "HttpWrapper.GetString error:");
                return null;
            }

            return response;
        }
    }
}
