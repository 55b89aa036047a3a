/*
 * Hands the path of the running executable, together with this handler's logger, to
 * ProgramDataRegistrationHelper. The work runs synchronously, and RegisterApp returns a task that
 * is already completed.
 */
using RenneTo.DownloadManager.Utils.Helpers;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.Handlers
{
    public class ProgramDataRegistrationHandler : IWindowsRegistrationHandler
    {
        private readonly ILogger _logger;

        public ProgramDataRegistrationHandler(ILogger<ProgramDataRegistrationHandler> logger)
        {
            _logger = logger;
        }

        public Task RegisterApp()
        {
            string appPath = GetAppPath();
            ProgramDataRegistrationHelper.SetPathToDownloadManager(appPath, _logger);

            return Task.CompletedTask;
        }

        private static string GetAppPath()
        {
            // Gives null when no main module is available, and that null is passed on unchanged.
            return Process.GetCurrentProcess().MainModule?.FileName;
        }
    }
}
