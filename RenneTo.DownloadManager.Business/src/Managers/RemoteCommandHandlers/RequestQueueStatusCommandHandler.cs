/*
 * Answers the remote queue status request with a snapshot of the download queue. It resolves the
 * queue state manager at call time, reads its items, sorts them by Order, and maps each one to a
 * wire item with enum values turned into text.
 */
using RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers.Base;
using RenneTo.DownloadManager.Business.Managers.States;
using RenneTo.DownloadManager.Domain.Communication.ApplicationClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers
{
    public class RequestQueueStatusCommandHandler : RemoteCommandHandlerBase<RequestQueueStatusInfo, RequestQueueStatusResult>
    {
        private readonly ILogger _logger;
        private readonly IServiceProvider _serviceProvider;

        public RequestQueueStatusCommandHandler(ILogger<RequestQueueStatusCommandHandler> logger, IServiceProvider serviceProvider) : base(logger)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
        }

        public override async Task<RequestQueueStatusResult> ProcessCommand(RequestQueueStatusInfo info)
        {
            // Resolved from the service provider on each call; GetRequiredService throws
            // InvalidOperationException when none is registered.
            var queueStateManager = _serviceProvider.GetRequiredService<IQueueStateManager>();

            var queueItems = await queueStateManager.GetQueueItems();

            // OrderBy is stable, so items with Order 3, 1, 1 come out as 1, 1, 3, with the two 1s
            // kept in their original order. A missing DownloadProgress reports both sizes as 0.
            // ToList builds the list immediately, so later changes to the queue do not alter it.
            var result = new RequestQueueStatusResult
            {
                Items = queueItems.OrderBy(x => x.Order).Select(x => new RequestQueueStatusItem
                {
                    DownloadTaskId = x.DownloadTaskId,
                    PackageType = x.PackageType.ToString(),
                    PublicPackageId = x.PublicPackageId,
                    State = x.State.ToString(),
                    Order = x.Order,
                    TotalSize = x.DownloadProgress?.TotalSize ?? 0,
                    DowloadedSize = x.DownloadProgress?.DowloadedSize ?? 0,
                    IsPaused = x.IsPaused,
                    Version = x.Version
                }).ToList()
            };

            return result;
        }
    }
}
