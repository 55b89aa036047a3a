/*
 * Handles a download task known only by its Guid; nothing is returned.
 */
using System;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.ProcessHandlers
{
    public interface ICancelDownloadTaskHandler
    {
        Task Handle(Guid downloadTaskId);
    }
}
