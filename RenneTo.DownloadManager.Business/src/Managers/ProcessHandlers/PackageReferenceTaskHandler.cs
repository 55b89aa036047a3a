/*
 * Pipeline step for tasks in the Queued state. It delegates entirely to the package reference
 * manager, which fills the task's package references and returns the task. The cancellation token
 * is not passed on.
 */
using System.Threading;
using System.Threading.Tasks;
using RenneTo.DownloadManager.Domain.Enums;
using RenneTo.DownloadManager.Domain.Models;

namespace RenneTo.DownloadManager.Business.Managers.ProcessHandlers
{
    public class PackageReferenceTaskHandler : ITaskHandler, IPackageReferenceTaskHandler
    {
        public static TaskState State => TaskState.Queued;
        private readonly IPackageReferenceManager _packageReferenceManager;

        public PackageReferenceTaskHandler(IPackageReferenceManager packageReferenceManager)
        {
            _packageReferenceManager = packageReferenceManager;
        }

        public async Task<DownloadTask> Handle(DownloadTask task, CancellationToken cancellationToken)
        {
            return await _packageReferenceManager.FillPackageReferences(task);
        }
    }
}
