/*
 * Base for state managers: DataChanged and ProgressChanged events plus Notify methods whose
 * arguments match each delegate, with ProgressChangedDelegate declared alongside
 * IQueueStateManager.
 */
using RenneTo.DownloadManager.Business.Managers.Applications;
using System;

namespace RenneTo.DownloadManager.Business.Managers.States
{
    public delegate void DataChangedDelegate();

    public interface IBaseStateManager
    {
        event DataChangedDelegate DataChanged;
        event ProgressChangedDelegate ProgressChanged;

        void NotifyDataChanged();

        void NotifyProgressChanged(Guid downloadTaskId, long totalSize, long downloadedSize);
    }
}
