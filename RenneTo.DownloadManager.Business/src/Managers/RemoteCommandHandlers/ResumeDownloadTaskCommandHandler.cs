/*
 * Handles the remote resume command. The task dispatcher resumes the given task, the queue state
 * manager is then told its data changed, and an empty result is returned.
 */
using RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers.Base;
using RenneTo.DownloadManager.Business.Managers.States;
using RenneTo.DownloadManager.Domain.Communication.ApplicationClient;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers
{
    public class ResumeDownloadTaskCommandHandler : RemoteCommandHandlerBase<ResumeDownloadTaskInfo, ResumeDownloadTaskResult>
    {
        private readonly ITaskDispatcher _taskDispatcher;
        private readonly IQueueStateManager _queueStateManager;
        private readonly ILogger _logger;

        public ResumeDownloadTaskCommandHandler(ITaskDispatcher taskDispatcher,
            IQueueStateManager queueStateManager, ILogger<ResumeDownloadTaskCommandHandler> logger) : base(logger)
        {
            _taskDispatcher = taskDispatcher;
            _queueStateManager = queueStateManager;
            _logger = logger;
        }

        public override async Task<ResumeDownloadTaskResult> ProcessCommand(ResumeDownloadTaskInfo command)
        {
            await _taskDispatcher.ResumeDownloadTask(command.DownloadTaskId);

            // Placed after the awaited resume so the change notice follows the dispatcher's work.
            // If ResumeDownloadTask throws, the notice is skipped and the exception propagates to
            // the caller.
            _queueStateManager.NotifyDataChanged();

            return new ResumeDownloadTaskResult();
        }
    }
}
