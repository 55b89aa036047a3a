/*
 * Declares the async callback type that acts on one queue item.
 */
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.ViewModels.Queue
{
    public delegate Task QueueItemActionDelegate(QueueItemViewModel item);
}
