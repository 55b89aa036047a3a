/*
 * Checks whether the configured package source offers a newer DownloadManager version than the
 * caller reports and, when asked to force an install, downloads that package and launches the
 * separate installer executable. ProcessCommand first runs CheckVersion, which fills a
 * CheckVersionModel step by step and ends with NeedUpdate, NoNeedToUpdate or an error state at the
 * first failed step. The install path runs only on NeedUpdate with ForceInstall. Even then, the
 * installer's own update check, sent through the remote command processor, must succeed before
 * DMInstall downloads the package and starts the installer. Services are resolved from the service
 * provider inside each method rather than held as fields.
 */
using RenneTo.DownloadManager.Business.Download;
using RenneTo.DownloadManager.Business.Managers.PackageSourceHandlers.Base.PribevioRepository;
using RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers.Base;
using RenneTo.DownloadManager.Communication.Extensions;
using RenneTo.DownloadManager.Communication.Models;
using RenneTo.DownloadManager.Communication.Models.Commands;
using RenneTo.DownloadManager.Domain.Communication;
using RenneTo.DownloadManager.Domain.Communication.ApplicationClient;
using RenneTo.DownloadManager.Domain.Enums;
using RenneTo.DownloadManager.Common.Models;
using FilePaths = RenneTo.DownloadManager.Common.FilePaths;
using RenneTo.DownloadManager.Domain.Extensions;
using RenneTo.DownloadManager.Utils;
using RenneTo.DownloadManager.Utils.Extensions;
using RenneTo.DownloadManager.Utils.Helpers;
using RenneTo.DownloadManager.Utils.JsonSerialization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers.DMUpdate
{
    /// <summary>
    /// Typed handler whose input is DMCheckUpdatesInfo and whose output is DMCheckUpdatesResult.
    /// </summary>
    public class DMCheckUpdatesCommandHandler : RemoteCommandHandlerBase<DMCheckUpdatesInfo, DMCheckUpdatesResult>
    {
        private readonly ILogger _logger;
        private readonly IServiceProvider _serviceProvider;

        public DMCheckUpdatesCommandHandler(ILogger<DMCheckUpdatesCommandHandler> logger, IServiceProvider serviceProvider)
            : base(logger)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Maps the model's final state onto the result. Any state other than NeedUpdate or
        /// NoNeedToUpdate becomes Error as the enum name, and NeedUpdate keeps its default false.
        /// For example, an empty ActualVersion yields Error "PackageSource_VersionNotFound_Error".
        /// </summary>
        public override async Task<DMCheckUpdatesResult> ProcessCommand(DMCheckUpdatesInfo info)
        {
            var checkVersion = new CheckVersionModel { ActualVersion = info.ActualVersion };
            await CheckVersion(checkVersion);

            var result = new DMCheckUpdatesResult();

            switch (checkVersion.CurrentState)
            {
                case TaskState.NeedUpdate:
                    result.NeedUpdate = true;
                    result.NewVersion = checkVersion.NewVersion;
                    // The installer is checked before the package is installed. DM stays unset
                    // when that check fails or returns null, since a null result makes the
                    // comparison false.
                    if (info.ForceInstall)
                    {
                        var installerUpdates = await DMInstallerCheckUpdates(new DMInstallerCheckUpdatesInfo());
                        result.DMInstaller = installerUpdates;
                        if (installerUpdates?.Success == true)
                        {
                            result.DM = await DMInstall(checkVersion);
                        }
                    }
                    break;
                case TaskState.NoNeedToUpdate:
                    result.NeedUpdate = false;
                    break;
                default:
                    result.Error = checkVersion.CurrentState.ToString();
                    break;
            }

            return result;
        }

        /// <summary>
        /// Reports through the model rather than a return value. Each guard logs, sets an error
        /// state and returns early, so fields after the failed step stay null. CurrentState is
        /// assigned on every exit path.
        /// </summary>
        private async Task CheckVersion(CheckVersionModel model)
        {
            _logger.LogInformation("CheckVersion...");

            var pribevioRepositoryHelper = _serviceProvider.GetRequiredService<IPribevioRepositoryHelper>();

            if (string.IsNullOrWhiteSpace(model.ActualVersion))
            {
                _logger.LogError("Actual Version is empty");
                model.CurrentState = TaskState.PackageSource_VersionNotFound_Error;
                return;
            }

            // The same fixed name is passed to PrepareTargetPath in DMInstall.
            var appName = "DownloadManager";
            var appType = PackageType.DMUpdate;

            model.PublicPackageSourceId = await pribevioRepositoryHelper.GetPublicPackageSourceId(appName, appType);
            if (string.IsNullOrWhiteSpace(model.PublicPackageSourceId))
            {
                _logger.LogError($"PublicPackageSourceId is empty:{Environment.NewLine}AppName={appName}{Environment.NewLine}PackageType={appType}");
                model.CurrentState = TaskState.PackageSource_Configuration_Error;
                return;
            }

            var packageSource = await pribevioRepositoryHelper.GetPackageSource(model.PublicPackageSourceId);
            var infoUrl = packageSource?.InfoUrl;
            // A null package source also lands here through the null-conditional access.
            if (string.IsNullOrWhiteSpace(packageSource?.InfoUrl))
            {
                _logger.LogError(@$"PackageSource.InfoUrl is empty:{Environment.NewLine}PublicPackageSourceId={model.PublicPackageSourceId}");
                model.CurrentState = TaskState.PackageSource_Configuration_Error;
                return;
            }

            // The package id is taken out of the info URL; DMInstall later uses it to build the
            // target path.
            model.PublicPackageId = pribevioRepositoryHelper.GetUrlPublicPackageId(infoUrl);

            if (string.IsNullOrWhiteSpace(model.PublicPackageId))
            {
                _logger.LogError(@$"PackageSource.InfoUrl.PublicPackageId not found:{Environment.NewLine}PublicPackageSourceId={model.PublicPackageSourceId}{Environment.NewLine}InfoUrl={infoUrl}");
                model.CurrentState = TaskState.PackageSource_Configuration_Error;
                return;
            }

            // The download URL is checked before any network call, so a misconfigured source fails
            // without downloading package infos.
            var downloadUrl = packageSource?.DownloadUrl;
            if (string.IsNullOrWhiteSpace(downloadUrl))
            {
                _logger.LogError(@$"PackageSource.DownloadUrl is empty:{Environment.NewLine}PublicPackageSourceId={model.PublicPackageSourceId}");
                model.CurrentState = TaskState.PackageSource_Configuration_Error;
                return;
            }

            var packageInfos = await pribevioRepositoryHelper.DownloadPackageInfos(infoUrl);

            if (packageInfos == null || !packageInfos.Any())
            {
                _logger.LogError(@$"PackageInfos is empty:{Environment.NewLine}PublicPackageSourceId={model.PublicPackageSourceId}{Environment.NewLine}InfoUrl={infoUrl}");
                model.CurrentState = TaskState.PackageSource_EmptyData_Error;
                return;
            }

            // The first entry is taken as the candidate version; no sorting happens here.
            var newVersion = packageInfos.First().Version;

            _logger.LogInformation("ActualVersion=" + model.ActualVersion);
            _logger.LogInformation("NewVersion=" + newVersion);

            // An actual version equal to or newer than the candidate ends with NoNeedToUpdate, so
            // reinstalling the same version is never triggered.
            if (model.ActualVersion.ParseToVersion() >= newVersion.ParseToVersion())
            {
                _logger.LogInformation("No need to update");
                model.CurrentState = TaskState.NoNeedToUpdate;
                return;
            }

            // On a miss the whole list is serialized into the log to show which versions the
            // source returned.
            if (!pribevioRepositoryHelper.TryGetPackageRecord(packageInfos, newVersion, out var packageInfo))
            {
                var json = JsonSerializerHelper.Serialize(packageInfos);
                _logger.LogError(@$"PackageInfo.Version={model.ActualVersion} not found:{Environment.NewLine}PublicPackageSourceId={model.PublicPackageSourceId}{Environment.NewLine}InfoUrl={infoUrl}{Environment.NewLine}PackageInfos={json}");
                model.CurrentState = TaskState.PackageSource_VersionNotFound_Error;
                return;
            }

            if (string.IsNullOrWhiteSpace(packageInfo.ProductUpdateID))
            {
                var json = JsonSerializerHelper.Serialize(packageInfo);
                _logger.LogError(@$"PackageInfo.ProductUpdateID is empty:{Environment.NewLine}PublicPackageSourceId={model.PublicPackageSourceId}{Environment.NewLine}InfoUrl={infoUrl}{Environment.NewLine}PackageInfo={json}");
                model.CurrentState = TaskState.PackageSource_MetadataNotFound_Error;
                return;
            }

            // NewVersion and SourceUrl are set only on this success path, and DMInstall depends on
            // both. The source URL is the download URL with the record's ProductUpdateID applied
            // to it.
            model.NewVersion = newVersion;
            model.SourceUrl = pribevioRepositoryHelper.SetUrlProductUpdateId(downloadUrl, packageInfo.ProductUpdateID);
            model.CurrentState = TaskState.NeedUpdate;
        }

        /// <summary>
        /// Sends the request as a RemoteCommand named after the command type, with the info
        /// attached as metadata. If the notification is not successful or its metadata cannot be
        /// read as a result, it returns a failure result carrying the error text instead of null.
        /// </summary>
        private async Task<DMInstallerCheckUpdatesResult> DMInstallerCheckUpdates(DMInstallerCheckUpdatesInfo info)
        {
            _logger.LogInformation("DMInstallerCheckUpdates...");

            var command = new RemoteCommand(CommandType.DMInstallerCheckUpdates.ToString());
            command.AddMetadata(info);

            var commandProcessor = _serviceProvider.GetRequiredService<IRemoteCommandProcessor>();
            var notification = await commandProcessor.ProcessCommand(command);

            if (notification.Success() && notification.TryFromMetadata(out DMInstallerCheckUpdatesResult result))
            {
                return result;
            }

            var error = $"Can't parse InstallUpdatesResult metadata: {command.ToLogString()}";
            _logger.LogError(error);
            return new DMInstallerCheckUpdatesResult
            {
                Success = false,
                Error = error
            };
        }

        /// <summary>
        /// Each failing step sets Error and returns early, leaving Success false. Success is set
        /// only after the download finished and the installer started and reached input idle.
        /// </summary>
        private async Task<DMInstallResult> DMInstall(CheckVersionModel model)
        {
            _logger.LogInformation("DMInstall...");

            var result = new DMInstallResult();

            // A new Guid is passed on every call, alongside the package id and version from the
            // model.
            var targetPath = PackageReferenceExtensions.PrepareTargetPath("DownloadManager", model.PublicPackageId, model.NewVersion, Guid.NewGuid());
                
            _logger.LogDebug($"{Environment.NewLine}SourceUrl=" + model.SourceUrl + $"{Environment.NewLine}TargetPath=" + targetPath);

            try
            {
                // The client is configured through properties before Start. A false return and a
                // thrown exception both end as FileNotFoundError.
                var fileDownloadClient = _serviceProvider.GetRequiredService<IFileDownloadClient>();
                fileDownloadClient.SourceUrl = model.SourceUrl;
                fileDownloadClient.TargetPath = targetPath;
                _logger.LogInformation("Starting download...");
                var success = await fileDownloadClient.Start();
                if (!success)
                {
                    result.Error = TaskState.FileNotFoundError.ToString();
                    return result;
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "fileDownloadClient.Start error:");
                result.Error = TaskState.FileNotFoundError.ToString();
                return result;
            }

            // The installer location comes from the registration helper and must exist on disk
            // before launch.
            var pathToInstaller = ProgramDataRegistrationHelper.GetPathToInstaller(_logger);
            if (!File.Exists(pathToInstaller))
            {
                _logger.LogError("DM Installer EXE not exist: " + pathToInstaller);
                result.Error = TaskState.DMInstallerNotExist.ToString();
                return result;
            }

            // Hands the installer the id of this running process, the downloaded file and the
            // application folder.
            var startupArguments = new StartupArguments
            {
                ProcessId = Environment.ProcessId,
                UpdateFilePath = targetPath,
                FolderToInstall = FilePaths.AppDir,
            };

            try
            {
                _logger.LogInformation("Starting installer...");
                // Disposing the Process object releases its handle but does not stop the
                // installer.
                using var process = new Process();
                process.StartInfo.FileName = pathToInstaller;
                process.StartInfo.WorkingDirectory = Path.GetDirectoryName(pathToInstaller);
                // Each key=value pair is a separate ArgumentList entry, so .NET quotes paths
                // containing spaces as single arguments.
                foreach (var argument in new List<string>
                {
                    $"{nameof(StartupArguments.ProcessId)}={startupArguments.ProcessId}",
                    $"UpdateFilePath={startupArguments.UpdateFilePath}",
                    $"FolderToInstall={startupArguments.FolderToInstall}",
                })
                {
                    process.StartInfo.ArgumentList.Add(argument);
                }
                var processStarted = process.Start();

                // An installer that has already exited right after starting counts as a start
                // failure.
                if (!processStarted || process.HasExited)
                {
                    _logger.LogError("Process.Start failed: " + pathToInstaller);
                    result.Error = TaskState.InstallerStartFail.ToString();
                    return result;
                }

                // Waits up to 10 seconds, 10000 ms, for the installer to become idle.
                // WaitForInputIdle throws for a process without a graphical message loop, and the
                // catch below turns that into InstallerStartFail.
                const int waitInSeconds = 10;
                var waitInMilliseconds = (int)TimeSpan.FromSeconds(waitInSeconds).TotalMilliseconds;
                var startSuccess = process.WaitForInputIdle(waitInMilliseconds);

                if (!startSuccess)
                {
                    _logger.LogError("Process.WaitForInputIdle failed after {WaitInSeconds} seconds", waitInSeconds);
                    result.Error = TaskState.InstallerStartFail.ToString();
                    return result;
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Process.Start error:");
                result.Error = TaskState.InstallerStartFail.ToString();
                return result;
            }

            // The installation itself is not awaited; success means only that the installer is
            // running.
            result.Success = true;

            return result;
        }
    }

    /// <summary>
    /// Working state that CheckVersion fills and that ProcessCommand and DMInstall read afterwards.
    /// </summary>
    public record CheckVersionModel
    {
        public string? PublicPackageId { get; set; }
        public string? PublicPackageSourceId { get; set; }
        public TaskState CurrentState { get; set; }

        /// <summary>
        /// ActualVersion comes from the command input; NewVersion and SourceUrl are filled only
        /// when the state is NeedUpdate.
        /// </summary>
        public string? ActualVersion { get; set; }
        public string? NewVersion { get; set; }

        public string? SourceUrl { get; set; }
    }
}
