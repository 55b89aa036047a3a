/*
 * Answers the remote game status request with a new, empty result, without consulting any other
 * service.
 */
using RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers.Base;
using RenneTo.DownloadManager.Domain.Communication.ApplicationClient;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers
{
    public class RequestGameStatusCommandHandler : RemoteCommandHandlerBase<RequestGameStatusInfo, RequestGameStatusResult>
    {
        public RequestGameStatusCommandHandler( ILogger<RequestGameStatusCommandHandler> logger) : base(logger)
        {
        }

        public override async Task<RequestGameStatusResult> ProcessCommand(RequestGameStatusInfo command)
        {
            // No fields of the result are set and nothing is awaited, so the returned task is
            // already complete.
            return new RequestGameStatusResult();
        }
    }
}
