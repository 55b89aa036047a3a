/*
 * Turns a remote download request into a new download task. It resolves the new-task handler at
 * call time, copies the request fields into a NewDownloadTask with environment variables in the
 * install folder expanded, and returns the id of the task the handler produced.
 */
using RenneTo.DownloadManager.Business.Managers.ProcessHandlers;
using RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers.Base;
using RenneTo.DownloadManager.Domain.Communication.ApplicationClient;
using RenneTo.DownloadManager.Domain.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers
{
    public class DownloadPackageCommandHandler : RemoteCommandHandlerBase<DownloadPackageInfo, DownloadPackageResult>
    {
        private readonly ILogger _logger;
        private readonly IServiceProvider _serviceProvider;

        public DownloadPackageCommandHandler(ILogger<DownloadPackageCommandHandler> logger, IServiceProvider serviceProvider) : base(logger)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
        }

        public override async Task<DownloadPackageResult> ProcessCommand(DownloadPackageInfo info)
        {
            // Resolved from the service provider on each call rather than taken in the
            // constructor; GetRequiredService throws InvalidOperationException when no
            // implementation is registered.
            var handler = _serviceProvider.GetRequiredService<INewDownloadTaskHandler>();

            // %NAME% references in the install folder path are replaced with environment values,
            // so %ProgramData%\Games becomes the full path of that folder. Unknown names stay as
            // written, and a null path throws ArgumentNullException.
            var downloadTask = await handler.Handle(new NewDownloadTask
            {
                PackageType = info.PackageType,
                PublicPackageId = info.PublicPackageId,
                PublicAppId = info.PublicAppId,
                Title = info.Title,
                Version = info.Version,
                FolderPathToInstallPackage = Environment.ExpandEnvironmentVariables(info.FolderPathToInstallPackage),
                RestartAfterInstall = info.RestartAfterInstall
            });

            return new DownloadPackageResult
            {
               DownloadTaskId = downloadTask.DownloadTaskId,
            };
        }
    }
}
