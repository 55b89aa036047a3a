/*
 * Puts a shortcut to the running executable into the current user's Startup folder. RegisterApp
 * does this work synchronously and then returns a completed task. GetAutoRunLnkName rebuilds the
 * same shortcut path from the same inputs, so the two must be kept in step.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using IWshRuntimeLibrary;

namespace RenneTo.DownloadManager.Business.Managers.Handlers
{
    public class AutoRunRegistrationHandler : IAutoRunRegistrationHandler, IApplicationService
    {
        public AutoRunRegistrationHandler()
        {
        }

        public Task RegisterApp()
        {
            AutoRunRegistration();
            return Task.CompletedTask;
        }

        private void AutoRunRegistration()
        {
            string appPath = GetAppPath();
            // Creates the COM object from the class ID and casts it to WshShell; the cast throws
            // if the object does not implement that interface.
            var shell = (WshShell)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")));
            var startUpFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            string appName = Path.GetFileNameWithoutExtension(appPath);
            // The shortcut is named after the exe. For example, C:\Apps\DM.exe gives
            // <Startup>\DM.lnk. CreateShortcut opens an existing .lnk of that name, so running
            // this again updates that shortcut instead of adding a second one.
            var shortcutPath = startUpFolderPath + $@"\{appName}.lnk";
            var shortcut = (IWshShortcut)shell.CreateShortcut(shortcutPath);
            var targetPath = Path.GetFullPath(appPath);
            shortcut.TargetPath = targetPath;
            shortcut.Description = "Download Manager";
            // appPath is the exe file itself, so the icon is looked for beside it.
            shortcut.IconLocation = Path.Combine(Path.GetDirectoryName(appPath), "IconMain.ico");
            shortcut.Save();
        }

        /// <summary>
        /// The shortcut that AutoRunRegistration writes to the Startup folder.
        /// </summary>
        public string GetAutoRunLnkName()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.Startup) + $@"\{Path.GetFileNameWithoutExtension(GetAppPath())}.lnk";
        }

        public string GetAppPath()
        {
            // Gives null when the process has no main module.
            return Process.GetCurrentProcess().MainModule?.FileName;
        }
    }
}
