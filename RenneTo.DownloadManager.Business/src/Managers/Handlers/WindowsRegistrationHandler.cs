/*
 * Keeps the machine-wide DownloadManager environment variable pointing at the running executable.
 * RegisterApp compares the exe path with the variable as this process sees it, ignoring case. Only
 * when they differ does it start setx.exe in a hidden window, with an elevation request, to write
 * the value at machine scope. The current process's own environment is not changed, so the new
 * value is only visible to processes started afterwards.
 */
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.Handlers
{
    public class WindowsRegistrationHandler : IWindowsRegistrationHandler
    {
        private readonly ILogger _logger;

        public WindowsRegistrationHandler(ILogger<WindowsRegistrationHandler> logger)
        {
            _logger = logger;
        }

        public Task RegisterApp()
        {
            string appPath = GetAppPath();
            var systemValue = Environment.GetEnvironmentVariable("DownloadManager");
            _logger.LogDebug("RegisterApp: Existing path: DownloadManager=" + systemValue);

            // A missing variable gives null, which never equals a path, so a first run always
            // writes the value.
            if (appPath.ToUpper() != systemValue?.ToUpper())
            {
                SetDownloadManagerPath(appPath);
            }

            return Task.CompletedTask;
        }

        private void ExecuteCommand(string fileName, string arguments)
        {
            using Process execCmd = new Process();
            var startInfo = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            execCmd.StartInfo = startInfo;
            // Fire and forget: the exit code is never checked. A declined elevation prompt throws
            // here; it is logged and registration goes on.
            try
            {
                execCmd.Start();
            }
            catch (Win32Exception e)
            {
                _logger.LogError(e, "ExecuteCommand: " + fileName + " was not started");
            }
        }

        private void SetDownloadManagerPath(string appPath)
        {
            // Example: C:\Apps\DM.exe gives the argument string DownloadManager "C:\Apps\DM.exe"
            // -M. The quotes keep a path with spaces as one argument, and -M targets the machine
            // scope.
            string arguments = $"DownloadManager \"{appPath}\" -M";
            _logger.LogDebug("SetDownloadManagerPath: DownloadManager=" + appPath);
            ExecuteCommand("setx.exe", arguments);
        }

        private string GetAppPath()
        {
            return Process.GetCurrentProcess().MainModule?.FileName;
        }
    }
}
