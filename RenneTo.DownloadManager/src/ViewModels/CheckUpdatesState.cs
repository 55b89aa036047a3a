/*
 * Names the stages an update check can be in, Hidden through Error.
 */
namespace RenneTo.DownloadManager.ViewModels
{
    public enum CheckUpdatesState
    {
        Hidden,
        InProgress,
        NeedUpdate,
        AppUpToDate,
        InstallingUpdate,
        Closing,
        Error
    }
}
