/*
 * Checks whether the running download manager needs an update and, if so, fills the task with the
 * version and the download URL to fetch. Handle runs a fixed chain of checks in this order: the
 * installed version is present, the source configuration resolves, the package list downloads and
 * is not empty, a newer version is published, its record is unique, and its ProductUpdateID is
 * set. The first check that fails stores a matching error state through the repository and returns
 * the task at once. Later checks never run after a failure.
 */
using RenneTo.DownloadManager.Business.Managers.PackageSourceHandlers.Base.PribevioRepository;
using RenneTo.DownloadManager.Business.Managers.PackageSourceHandlers.Base.FssRepository;
using RenneTo.DownloadManager.Domain.Enums;
using RenneTo.DownloadManager.Domain.Models;
using RenneTo.DownloadManager.Repository.EntityFramework;
using RenneTo.DownloadManager.Utils.Extensions;
using RenneTo.DownloadManager.Utils.JsonSerialization;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.PackageSourceHandlers.DownloadManager
{
    /// <summary>
    /// Decides whether a self-update is due by comparing the task's current version with the newest
    /// published one; like its sibling handlers it saves each finishing state, and the reference
    /// manager saves the task when a new version is found.
    /// </summary>
    public class DMUpdatePackageSourceHandler : IPackageSourceHandler
    {
        private readonly ILogger _logger;
        private readonly IPribevioRepositoryHelper _fssRepositoryHelper;
        private readonly IDownloadTaskRepository _downloadTaskRepository;

        public static string PublicPackageSourceId => "DMUpdatePackageSource";

        public DMUpdatePackageSourceHandler(ILogger<DMUpdatePackageSourceHandler> logger, IPribevioRepositoryHelper fssRepositoryHelper, IDownloadTaskRepository downloadTaskRepository)
        {
            _logger = logger;
            _fssRepositoryHelper = fssRepositoryHelper;
            _downloadTaskRepository = downloadTaskRepository;
        }

        public async Task<DownloadTask> Handle(DownloadTask task)
        {
            // On entry, task.Version holds the installed version; it is replaced with the new one
            // only on the success path.
            string actualVersion = task.Version;
            if (string.IsNullOrWhiteSpace(actualVersion))
            {
                _logger.LogError("Actual Version is empty");
                // Without an installed version there is nothing to compare against, so the task
                // stops with VersionNotFound.
                task.CurrentState = await _downloadTaskRepository.UpdateTaskState(task, TaskState.PackageSource_VersionNotFound_Error);

                return task;
            }

            // packageSource may be null; the ?. chains below turn that into a null URL, which is
            // then reported as a configuration error.
            FssRepositoryPackageSource packageSource = await _fssRepositoryHelper.GetPackageSource(task.PublicPackageSourceId);
            string packageInfoUrl = packageSource?.InfoUrl;
            // SetUrlPublicPackageId returns null for a null template, so a missing source and a
            // missing InfoUrl end up in the same check.
            string packageInfoUrlReplaced = _fssRepositoryHelper.SetUrlPublicPackageId(packageInfoUrl, task.PublicPackageId);
            if (string.IsNullOrWhiteSpace(packageInfoUrlReplaced))
            {
                _logger.LogError("PackageSource.InfoUrl is empty:" + Environment.NewLine +
                    $"PublicPackageSourceId={task.PublicPackageSourceId}");
                task.CurrentState = await _downloadTaskRepository.UpdateTaskState(task, TaskState.PackageSource_Configuration_Error);

                return task;
            }

            // DownloadUrl is checked before any HTTP call, so a misconfigured source costs no
            // request.
            string packageDownloadUrl = packageSource?.DownloadUrl;
            if (string.IsNullOrWhiteSpace(packageDownloadUrl))
            {
                _logger.LogError("PackageSource.DownloadUrl is empty:" + Environment.NewLine +
                    $"PublicPackageSourceId={task.PublicPackageSourceId}");
                task.CurrentState = await _downloadTaskRepository.UpdateTaskState(task, TaskState.PackageSource_Configuration_Error);

                return task;
            }

            // Null means the download or the parse failed, and an empty list means nothing is
            // published; both cases store EmptyData.
            var packageInfosResult = await _fssRepositoryHelper.DownloadPackageInfos(packageInfoUrlReplaced);
            if (packageInfosResult == null || !packageInfosResult.Any())
            {
                _logger.LogError("PackageInfos is empty:" + Environment.NewLine +
                    $"PublicPackageSourceId={task.PublicPackageSourceId}" + Environment.NewLine +
                    $"InfoUrl={packageInfoUrlReplaced}");
                task.CurrentState = await _downloadTaskRepository.UpdateTaskState(task, TaskState.PackageSource_EmptyData_Error);

                return task;
            }

            // The first entry is taken as the newest; the list is not sorted here, so this depends
            // on the order the source returns.
            string newVersion = packageInfosResult.First().Version;
            _logger.LogInformation("ActualVersion=" + actualVersion);
            _logger.LogInformation("NewVersion=" + newVersion);
            // Equal or newer installed versions stop here, e.g. installed 1.2.0 against published
            // 1.2.0 gives Completed.
            if (actualVersion.ParseToVersion() >= newVersion.ParseToVersion())
            {
                _logger.LogInformation("No need to update");
                task.CurrentState = await _downloadTaskRepository.UpdateTaskState(task, TaskState.Completed);

                return task;
            }

            // The lookup uses newVersion and fails when that version appears zero times or more
            // than once in the list.
            if (!_fssRepositoryHelper.TryGetPackageRecord(packageInfosResult, newVersion, out FssRepositoryPackageInfo packageSourceInfo))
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

            // Version and SourceUrl are changed only after every check has passed, so a failed run
            // leaves both as they were.
            task.Version = newVersion;
            // For example, a template ...?id=[[PRODUCT_UPDATE_ID]] with ProductUpdateID 7f3 gives
            // ...?id=7f3.
            task.SourceUrl = _fssRepositoryHelper.SetUrlProductUpdateId(packageDownloadUrl, packageSourceInfo.ProductUpdateID);

            // The state is assigned directly rather than through UpdateTaskState. Until the task
            // is saved elsewhere, the stored state and Version keep their old values.
            task.CurrentState = TaskState.NewVersionAvailable;
            return task;
        }
    }
}
