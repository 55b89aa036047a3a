using RenneTo.DownloadManager.Business.Managers.PackageSourceHandlers;
using RenneTo.DownloadManager.Common.Extensions.DependencyInjection;
using RenneTo.DownloadManager.Domain.Extensions;
using RenneTo.DownloadManager.Domain.Models;
using RenneTo.DownloadManager.Repository.EntityFramework;
using RenneTo.DownloadManager.Utils.JsonSerialization;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers
{
    public class PackageReferenceManager : IPackageReferenceManager
    {
        private readonly ILogger _logger;
        private readonly IServiceByNameFactory<IPackageSourceHandler> _packageSourceFactory;
        private readonly IDownloadTaskRepository _downloadTaskRepository;

        public PackageReferenceManager(ILogger<PackageReferenceManager> logger, IServiceByNameFactory<IPackageSourceHandler> packageSourceFactory, IDownloadTaskRepository downloadTaskRepository)
        {
            _logger = logger;
            _packageSourceFactory = packageSourceFactory;
            _downloadTaskRepository = downloadTaskRepository;
        }

        /// <summary>
        /// Resolves the source handler from the task's PublicPackageSourceId. Once the task is
        /// filled in, its target path is stored and its state moves to PackageReference. An unknown
        /// source id fails in the factory lookup.
        /// </summary>
        public async Task<DownloadTask> FillPackageReferences(DownloadTask task)
        {
            var handler = _packageSourceFactory.GetByName(task.PublicPackageSourceId);
            task = await handler.Handle(task);

            // If the handler already finished the task, return it as is, with no path preparation
            // and no state change.
            var completed = task.IsCompleted();
            if (completed)
            {
                return task;
            }

            task.TargetPath = task.PrepareTargetPath();
            _logger.LogInformation("FillPackageReference: " + JsonSerializerHelper.Serialize(task));
            // The updated fields are saved before the state change, so the stored row holds the
            // target path by the time it reaches PackageReference.
            await _downloadTaskRepository.UpdateDownloadTask(task);
            task.CurrentState = await _downloadTaskRepository.UpdateTaskState(task, Domain.Enums.TaskState.PackageReference);
            return task;
        }
    }
}
