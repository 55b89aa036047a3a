/*
 * History state manager: inherits the change events and notifiers and adds an asynchronous read of
 * the history items.
 */
using RenneTo.DownloadManager.Domain.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.States
{
    public interface IHistoryStateManager : IBaseStateManager
    {
        Task<List<DownloadTaskHistoryItem>> GetHistoryItems();
    }
}
