/*
 * Command kinds exchanged as JSON names through StringEnumConverter, so renaming a member changes
 * the wire text, while reordering changes only the numeric values.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RenneTo.DownloadManager.Communication.Models
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CommandType
    {
        /// <summary>
        /// As the first member it is zero, so default(CommandType) and any field never set equal
        /// Unknown.
        /// </summary>
        Unknown,

        PackageDownloaded ,
        WaitApplicationReadyToInstallPackage,
        ApplicationPerformDisconnect,
        ApplicationReadyToInstallPackage,
        PackageInstalled ,
        PackageDownloadCanceled ,
        PackageDownloadStarted ,
        PackageDownloadPaused,
        PackageDownloadResumed,
        PackageDownloadError ,
        PackageInstallStarted ,
        PackageInstallError ,
        SetPublicAppId ,
        DownloadPackage ,
        RequestFsTracking ,
        RequestGameStatus ,
        RequestQueueStatus,
        CancelDownloadTask,
        MoveTopDownloadTask,
        PauseDownloadTask,
        ResumeDownloadTask,
        DMCheckUpdates,
        DMInstallerCheckUpdates
    }
}
