/*
 * Handles the remote pause command by asking the task dispatcher to pause the given task, telling
 * the queue state manager its data changed, and returning an empty result.
 */
using RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers.Base;
using RenneTo.DownloadManager.Business.Managers.States;
using RenneTo.DownloadManager.Domain.Communication.ApplicationClient;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers
{
    public class PauseDownloadTaskCommandHandler : RemoteCommandHandlerBase<PauseDownloadTaskInfo, PauseDownloadTaskResult>
    {
        private readonly ITaskDispatcher _taskDispatcher;
        private readonly IQueueStateManager _queueStateManager;
        private readonly ILogger _logger;

        public PauseDownloadTaskCommandHandler(ITaskDispatcher taskDispatcher,
            IQueueStateManager queueStateManager, ILogger<PauseDownloadTaskCommandHandler> logger) : base(logger)
        {
            _taskDispatcher = taskDispatcher;
            _queueStateManager = queueStateManager;
            _logger = logger;
        }

        public override async Task<PauseDownloadTaskResult> ProcessCommand(PauseDownloadTaskInfo command)
        {
            await _taskDispatcher.PauseDownloadTask(command.DownloadTaskId);

            // Comes after the awaited pause, so listeners are notified only once the dispatcher
            // call has finished. If PauseDownloadTask throws, no notification is sent and the
            // exception leaves ProcessCommand.
            _queueStateManager.NotifyDataChanged();

            return new PauseDownloadTaskResult();
        }
    }
}
