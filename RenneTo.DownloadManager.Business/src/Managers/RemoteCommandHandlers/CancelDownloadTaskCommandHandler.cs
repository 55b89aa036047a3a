/*
 * Handles the remote cancel command by passing the task id to the cancel handler and returning an
 * empty result once that finishes. No queue notification is sent from here, unlike the pause,
 * resume and move-to-top handlers.
 */
using RenneTo.DownloadManager.Business.Managers.ProcessHandlers;
using RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers.Base;
using RenneTo.DownloadManager.Domain.Communication.ApplicationClient;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers
{
    public class CancelDownloadTaskCommandHandler : RemoteCommandHandlerBase<CancelDownloadTaskInfo, CancelDownloadTaskResult>
    {
        private readonly ICancelDownloadTaskHandler _cancelDownloadTaskHandler;
        private readonly ILogger _logger;

        public CancelDownloadTaskCommandHandler(ICancelDownloadTaskHandler cancelDownloadTaskHandler,
            ILogger<CancelDownloadTaskCommandHandler> logger) : base(logger)
        {
            _cancelDownloadTaskHandler = cancelDownloadTaskHandler;
            _logger = logger;
        }

        public override async Task<CancelDownloadTaskResult> ProcessCommand(CancelDownloadTaskInfo command)
        {
            // The empty result is returned only after Handle completes; an exception from Handle
            // propagates out of ProcessCommand.
            await _cancelDownloadTaskHandler.Handle(command.DownloadTaskId);
            return new CancelDownloadTaskResult();
        }
    }
}
