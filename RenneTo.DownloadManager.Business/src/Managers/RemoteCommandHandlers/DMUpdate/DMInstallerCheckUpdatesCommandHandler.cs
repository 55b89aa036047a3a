/*
 * Handles the installer update check command by downloading the newest installer package for the
 * DownloadManager app and unpacking it into the installer's directory. It resolves the package
 * source and reads its info and download URLs. It then picks the first listed package version,
 * builds the download URL from that record's update id, downloads the archive to a fresh target
 * path and extracts it. Each failure returns its own TaskState, which ProcessCommand turns into
 * Success false with the state name as Error; Downloaded is the only success.
 */
using RenneTo.DownloadManager.Business.Download;
using RenneTo.DownloadManager.Business.Managers.PackageSourceHandlers.Base.PribevioRepository;
using RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers.Base;
using RenneTo.DownloadManager.Domain.Communication;
using RenneTo.DownloadManager.Domain.Communication.ApplicationClient;
using RenneTo.DownloadManager.Domain.Enums;
using RenneTo.DownloadManager.Utils.Helpers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using RenneTo.DownloadManager.Utils.JsonSerialization;
using RenneTo.DownloadManager.Domain.Extensions;

namespace RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers.DMUpdate
{
	public class DMInstallerCheckUpdatesCommandHandler : RemoteCommandHandlerBase<DMInstallerCheckUpdatesInfo, DMInstallerCheckUpdatesResult>
	{
		private readonly ILogger _logger;
		private readonly IServiceProvider _serviceProvider;
		private readonly IPribevioRepositoryHelper _pribevioRepositoryHelper;

		public DMInstallerCheckUpdatesCommandHandler(ILogger<DMInstallerCheckUpdatesCommandHandler> logger, IServiceProvider serviceProvider, IPribevioRepositoryHelper pribevioRepositoryHelper) : base(logger)
		{
			_logger = logger;
			_serviceProvider = serviceProvider;
			_pribevioRepositoryHelper = pribevioRepositoryHelper;
		}

		public override async Task<DMInstallerCheckUpdatesResult> ProcessCommand(DMInstallerCheckUpdatesInfo info)
		{
			var result = new DMInstallerCheckUpdatesResult();
			var state = await InstallUpdate();
			switch (state)
			{
				case TaskState.Downloaded:
					result.Success = true;
					break;
				default:
					result.Success = false;
					// Error carries the enum name, for example PackageSource_Configuration_Error
					// when no source id is configured.
					result.Error = state.ToString();
					break;
			}
			
			return result;
		}

		private async Task<TaskState> InstallUpdate()
		{
			_logger.LogInformation("Install DMInstallerUpdate...");

			// The lookup uses the fixed app name DownloadManager and the DMInstallerUpdate package
			// type; an empty id means nothing is configured for that pair.
			string publicPackageSourceId = await _pribevioRepositoryHelper.GetPublicPackageSourceId("DownloadManager", PackageType.DMInstallerUpdate);
			if (string.IsNullOrWhiteSpace(publicPackageSourceId))
			{
				_logger.LogError("PublicPackageSourceId is empty:" + Environment.NewLine + "AppName=" + "DownloadManager" + Environment.NewLine + "PackageType=" + PackageType.DMInstallerUpdate);
				return TaskState.PackageSource_Configuration_Error;
			}

			var packageSource = await _pribevioRepositoryHelper.GetPackageSource(publicPackageSourceId);
			string infoUrl = packageSource?.InfoUrl;
			if (string.IsNullOrWhiteSpace(infoUrl))
			{
				_logger.LogError("PackageSource.InfoUrl is empty:" + Environment.NewLine + "PublicPackageSourceId=" + publicPackageSourceId);
				return TaskState.PackageSource_Configuration_Error;
			}

			// The package id is read from the info URL itself and is used only to build the local
			// target path.
			string publicPackageId = _pribevioRepositoryHelper.GetUrlPublicPackageId(infoUrl);
			if (string.IsNullOrWhiteSpace(publicPackageId))
			{
				_logger.LogError("PackageSource.InfoUrl.PublicPackageId not found:" + Environment.NewLine + "PublicPackageSourceId=" + publicPackageSourceId + Environment.NewLine + "InfoUrl=" + infoUrl);
				return TaskState.PackageSource_Configuration_Error;
			}

			string downloadUrl = packageSource?.DownloadUrl;
			if (string.IsNullOrWhiteSpace(downloadUrl))
			{
				_logger.LogError("PackageSource.DownloadUrl is empty:" + Environment.NewLine + "PublicPackageSourceId=" + publicPackageSourceId);
				return TaskState.PackageSource_Configuration_Error;
			}

			var packageInfos = await _pribevioRepositoryHelper.DownloadPackageInfos(infoUrl);
			if (packageInfos == null || !packageInfos.Any())
			{
				_logger.LogError("PackageInfos is empty:" + Environment.NewLine + "PublicPackageSourceId=" + publicPackageSourceId + Environment.NewLine + "InfoUrl=" + infoUrl);
				return TaskState.PackageSource_EmptyData_Error;
			}

			// The version comes from the first entry, so it depends on the order
			// DownloadPackageInfos returns; TryGetPackageRecord then looks that version up in the
			// same list.
			var version = packageInfos.First().Version;
			_logger.LogInformation("Version=" + version);

			if (!_pribevioRepositoryHelper.TryGetPackageRecord(packageInfos, version, out var packageInfo))
			{
				string json = JsonSerializerHelper.Serialize(packageInfos);
				_logger.LogError("PackageInfo.Version=" + version + " not found:" + Environment.NewLine +
					"PublicPackageSourceId=" + publicPackageSourceId + Environment.NewLine +
					"InfoUrl=" + infoUrl + Environment.NewLine +
					"PackageInfos=" + json);
				return TaskState.PackageSource_VersionNotFound_Error;
			}

			if (string.IsNullOrWhiteSpace(packageInfo.ProductUpdateID))
			{
				string json = JsonSerializerHelper.Serialize(packageInfo);
				_logger.LogError("PackageInfo.ProductUpdateID is empty:" + Environment.NewLine +
					"PublicPackageSourceId=" + publicPackageSourceId + Environment.NewLine +
					"InfoUrl=" + infoUrl + Environment.NewLine +
					"PackageInfo=" + json);
				return TaskState.PackageSource_MetadataNotFound_Error;
			}
			
			// The record's update id is placed into the download URL, and the target path is built
			// with a new Guid on each call.
			string sourceUrl = _pribevioRepositoryHelper.SetUrlProductUpdateId(downloadUrl, packageInfo.ProductUpdateID);
			string targetPath = PackageReferenceExtensions.PrepareTargetPath("DownloadManager", publicPackageId, version, Guid.NewGuid());
			
			_logger.LogDebug("SourceUrl=" + sourceUrl + Environment.NewLine + "TargetPath=" + targetPath);
			try
			{
				// A new client is resolved on each call, given the URL and path, then started; a
				// false result and an exception both map to FileNotFoundError.
				var fileDownloadClient = _serviceProvider.GetRequiredService<IFileDownloadClient>();
				fileDownloadClient.SourceUrl = sourceUrl;
				fileDownloadClient.TargetPath = targetPath;
				var success = await fileDownloadClient.Start();
				if (!success)
				{
					return TaskState.FileNotFoundError;
				}
			}
			catch (Exception e)
			{
				_logger.LogError(e, "fileDownloadClient.Start error:"); // Exceptions should be logged here
				return TaskState.FileNotFoundError;
			}

			// Unpack downloaded file into Installer dir
			string pathToInstaller = ProgramDataRegistrationHelper.GetPathToInstaller(_logger);
			try
			{
				string folderToInstall = Path.GetDirectoryName(pathToInstaller);
				ZipFile.ExtractToDirectory(targetPath, folderToInstall, overwriteFiles: true);

				_logger.LogInformation("Files were extracted to: " + folderToInstall);
			}
			catch (Exception e)
			{
				_logger.LogError(e, "ZipExtractToDirectory error:"); // Exceptions should be logged here
				// After a successful download the archive is deleted on each later exit: here,
				// when the installer is missing, and on success; if this Delete throws, the
				// exception leaves the method.
				File.Delete(targetPath);
				return TaskState.InstallPackage_ZipExtractToDirectory_Error;
			}

			//Check that DM Installer exists
			if(!File.Exists(pathToInstaller))
			{
				// Extraction can succeed without producing the installer at the expected path, for
				// example when the archive lacks it, and that case gets its own state.
				_logger.LogError("DM Installer EXE not exist: " + pathToInstaller);
				File.Delete(targetPath);
				return TaskState.DMInstallerNotExistsAfterUnpack;
			}

			//Delete Downloaded Archive after extracting
			_logger.LogInformation("Delete temp file: TargetPath=" + targetPath);
			File.Delete(targetPath);

			// Downloaded means the archive was fetched and unpacked, and the installer file was
			// found.
			return TaskState.Downloaded;
		}
	}
}
