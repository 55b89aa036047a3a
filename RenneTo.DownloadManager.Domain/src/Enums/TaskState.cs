/*
 * Enumerates the states of a download task, from creation and queuing through downloading and
 * package installation to completion or cancellation. These are followed by error states grouped
 * by stage and by the download manager's own update results.
 */
using System.Text.Json.Serialization;

namespace RenneTo.DownloadManager.Domain.Enums
{
    /// <summary>
    /// Values serialize by member name, so renaming a member changes the JSON and stops older
    /// serialized names from being read back.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum TaskState
    {
        /// <summary>
        /// None is the zero value, so an unset TaskState field reads as None.
        /// </summary>
        None,
        Created,
        Queued,
        PackageReference,
        Downloading,
        Downloaded,
        WaitApplicationReadyToInstallPackage,
        InstallPackage,
        Completed,
        Canceling,
        Canceled,
        FileNotFoundError,

        PackageSource_Configuration_Error,
        PackageSource_EmptyData_Error,
        PackageSource_MetadataNotFound_Error,
        PackageSource_VersionNotFound_Error,
        PackageSource_EmptyDownloadUrl_Error,

        InstallPackage_UnknownPackageType_Error,
        InstallPackage_FolderPathToInstallEmpty_Error,
        InstallPackage_FolderPathToInstallNotExist_Error,
        InstallPackage_ApplicationPathNotExist_Error,
        InstallPackage_PackageNotExist_Error,
        InstallPackage_ApplicationProcessIdEmpty_Error,
        InstallPackage_GetApplicationProcess_Error,
        InstallPackage_ZipExtractToDirectory_Error,
        InternalApplicationError,

        /// <summary>
        /// Results of the download manager's own update check and install, reported to the
        /// application; no task is stored in these states.
        /// </summary>
        NeedUpdate,
        NoNeedToUpdate,
        NewVersionAvailable,
        DMInstallerNotExist,
        DMInstallerNotExistsAfterUnpack,
        InstallerStartFail
    }
}
