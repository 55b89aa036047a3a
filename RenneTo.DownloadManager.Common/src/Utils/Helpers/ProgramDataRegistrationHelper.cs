using Microsoft.Extensions.Logging;
using System;
using System.IO;

namespace RenneTo.DownloadManager.Utils.Helpers
{
    /// <summary>
    /// Keeps the paths of the download manager and of its installer in text files under
    /// %programdata%, where partner applications and the installer find them.
    /// </summary>
    public static class ProgramDataRegistrationHelper
    {
        private const string DownloadManagerPathFile = "DownloadManagerPath.txt";
        private const string InstallerPathFile = "DownloadManagerInstallerPath.txt";

        public static string RegistrationDirectory =>
            Path.Combine(Environment.ExpandEnvironmentVariables("%programdata%"), "RenneTo", "Range", "DownloadManager");

        public static void SetPathToDownloadManager(string appPath, ILogger logger)
        {
            var file = Path.Combine(RegistrationDirectory, DownloadManagerPathFile);
            try
            {
                Directory.CreateDirectory(RegistrationDirectory);
                File.WriteAllText(file, appPath);
                logger.LogInformation($"Download manager path '{appPath}' registered in {file}");
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Can't register the download manager path in " + file);
            }
        }

        /// <summary>
        /// The installer's path as the installer registered it; null when it has not.
        /// </summary>
        public static string GetPathToInstaller(ILogger logger)
        {
            var file = Path.Combine(RegistrationDirectory, InstallerPathFile);
            if (!File.Exists(file))
            {
                logger.LogError("The installer is not registered: " + file + " not found");
                return null;
            }

            return File.ReadAllText(file).Trim();
        }
    }
}
