/*
 * Handles the remote move-to-top command. The task dispatcher changes the priority of the named
 * task, the queue state manager is then told its data changed, and an empty result is returned.
 */
using RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers.Base;
using RenneTo.DownloadManager.Business.Managers.States;
using RenneTo.DownloadManager.Domain.Communication.ApplicationClient;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers
{
    public class MoveTopDownloadTaskCommandHandler : RemoteCommandHandlerBase<MoveTopDownloadTaskInfo, MoveTopDownloadTaskResult>
    {
        private readonly ITaskDispatcher _taskDispatcher;
        private readonly IQueueStateManager _queueStateManager;
        private readonly ILogger _logger;

        public MoveTopDownloadTaskCommandHandler(ITaskDispatcher taskDispatcher,
            IQueueStateManager queueStateManager, ILogger<MoveTopDownloadTaskCommandHandler> logger) : base(logger)
        {
            _taskDispatcher = taskDispatcher;
            _queueStateManager = queueStateManager;
            _logger = logger;
        }

        public override async Task<MoveTopDownloadTaskResult> ProcessCommand(MoveTopDownloadTaskInfo command)
        {
            // ChangeTaskPriority receives only the task id, so the command carries no target
            // position. The notification below runs only after this await completes without
            // throwing.
            await _taskDispatcher.ChangeTaskPriority(command.DownloadTaskId);

            _queueStateManager.NotifyDataChanged();

            return new MoveTopDownloadTaskResult();
        }
    }
}
