/*
 * Resolves a game update task to a concrete download URL. Handle reads the source configuration
 * and downloads the package list. It then uses the task's version, or the first listed entry when
 * no version is set, finds that record, and builds the download URL from its ProductUpdateID. Each
 * failing step writes an error state through the repository and returns. On success the whole task
 * is saved with UpdateDownloadTask, and this method leaves its CurrentState unchanged.
 */
using RenneTo.DownloadManager.Business.Managers.PackageSourceHandlers.Base.PribevioRepository;
using RenneTo.DownloadManager.Business.Managers.PackageSourceHandlers.Base.FssRepository;
using RenneTo.DownloadManager.Domain.Enums;
using RenneTo.DownloadManager.Domain.Models;
using RenneTo.DownloadManager.Repository.EntityFramework;
using RenneTo.DownloadManager.Utils.JsonSerialization;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.PackageSourceHandlers.ZalrelorPlay
{
    public class ZalrelorPlayPackageSourceGameUpdateHandler : IPackageSourceHandler
    {
        private readonly ILogger _logger;
        private readonly IPribevioRepositoryHelper _fssRepositoryHelper;
        private readonly IDownloadTaskRepository _downloadTaskRepository;

        public static string PublicPackageSourceId => "ZalrelorPlayPackageSourceGameUpdate";

        public ZalrelorPlayPackageSourceGameUpdateHandler(ILogger<ZalrelorPlayPackageSourceGameUpdateHandler> logger, IPribevioRepositoryHelper fssRepositoryHelper, IDownloadTaskRepository downloadTaskRepository)
        {
            _logger = logger;
            _fssRepositoryHelper = fssRepositoryHelper;
            _downloadTaskRepository = downloadTaskRepository;
        }

        public async Task<DownloadTask> Handle(DownloadTask task)
        {
            // A null source flows through ?. into a null URL, which the check below reports as a
            // configuration error.
            FssRepositoryPackageSource packageSource = await _fssRepositoryHelper.GetPackageSource(task.PublicPackageSourceId);
            string packageInfoUrl = packageSource?.InfoUrl;
            string packageInfoUrlReplaced = _fssRepositoryHelper.SetUrlPublicPackageId(packageInfoUrl, task.PublicPackageId);
            if (string.IsNullOrWhiteSpace(packageInfoUrlReplaced))
            {
                _logger.LogError("PackageSource.InfoUrl is empty:" + Environment.NewLine +
                    $"PublicPackageSourceId={task.PublicPackageSourceId}");
                task.CurrentState = await _downloadTaskRepository.UpdateTaskState(task, TaskState.PackageSource_Configuration_Error);
                return task;
            }

            // DownloadUrl is validated before any HTTP call, so a misconfigured source makes no
            // request.
            string downloadUrl = packageSource?.DownloadUrl;
            if (string.IsNullOrWhiteSpace(downloadUrl))
            {
                _logger.LogError("PackageSource.DownloadUrl is empty:" + Environment.NewLine +
                    $"PublicPackageSourceId={task.PublicPackageSourceId}");
                task.CurrentState = await _downloadTaskRepository.UpdateTaskState(task, TaskState.PackageSource_Configuration_Error);
                return task;
            }

            // Null, meaning the download or parse failed, and an empty list both lead to
            // EmptyData.
            var packageInfosResult = await _fssRepositoryHelper.DownloadPackageInfos(packageInfoUrlReplaced);
            if (packageInfosResult == null || !packageInfosResult.Any())
            {
                _logger.LogError("PackageInfos is empty:" + Environment.NewLine +
                    $"PublicPackageSourceId={task.PublicPackageSourceId}" + Environment.NewLine +
                    $"InfoUrl={packageInfoUrlReplaced}");
                task.CurrentState = await _downloadTaskRepository.UpdateTaskState(task, TaskState.PackageSource_EmptyData_Error);
                return task;
            }

            // An empty version means "latest". The first entry is taken as the newest, and the
            // choice is written back to the task so that it is saved along with the URL.
            if (string.IsNullOrWhiteSpace(task.Version))
            {
                _logger.LogInformation("DownloadTask.Version is empty, getting the latest version record (first item in array) ...");
                task.Version = packageInfosResult.First().Version;
                _logger.LogInformation("DownloadTask.Version=" + task.Version);
            }

            // The version must appear exactly once, compared without regard to case. For example,
            // a task asking for 2.0 fails against a list holding 2.0 twice.
            if (!_fssRepositoryHelper.TryGetPackageRecord(packageInfosResult, task.Version, out FssRepositoryPackageInfo packageSourceInfo))
            {
                string packageInfosResultJson = JsonSerializerHelper.Serialize(packageInfosResult);
                _logger.LogError($"PackageInfo.Version={task.Version} not found:" + Environment.NewLine +
                    $"PublicPackageSourceId={task.PublicPackageSourceId}" + Environment.NewLine +
                    $"InfoUrl={packageInfoUrlReplaced}" + Environment.NewLine +
                    $"PackageInfos={packageInfosResultJson}");
                task.CurrentState = await _downloadTaskRepository.UpdateTaskState(task, TaskState.PackageSource_VersionNotFound_Error);
                return task;
            }

            // Without a ProductUpdateID the download URL cannot be built, so MetadataNotFound is
            // stored instead.
            if (string.IsNullOrWhiteSpace(packageSourceInfo.ProductUpdateID))
            {
                string packageSourceInfoJson = JsonSerializerHelper.Serialize(packageSourceInfo);
                _logger.LogError($"PackageInfo.ProductUpdateID is empty:" + Environment.NewLine +
                    $"PublicPackageSourceId={task.PublicPackageSourceId}" + Environment.NewLine +
                    $"InfoUrl={packageInfoUrlReplaced}" + Environment.NewLine +
                    $"PackageInfo={packageSourceInfoJson}");
                task.CurrentState = await _downloadTaskRepository.UpdateTaskState(task, TaskState.PackageSource_MetadataNotFound_Error);
                return task;
            }

            // For example, a template ...?id=[[PRODUCT_UPDATE_ID]] with ProductUpdateID 7f3 gives
            // ...?id=7f3.
            task.SourceUrl = _fssRepositoryHelper.SetUrlProductUpdateId(downloadUrl, packageSourceInfo.ProductUpdateID);

            // Saves SourceUrl, along with any Version filled in above, in a single call.
            await _downloadTaskRepository.UpdateDownloadTask(task);

            return task;
        }
    }
}
