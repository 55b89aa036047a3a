/*
 * Works out, once per process, the application folder, a base data folder and its logs subfolder,
 * and expands paths that begin with a percent-wrapped environment variable. The static constructor
 * reads BaseDirectory from appsettings.json beside the executable, expands a leading %VAR%, trims
 * trailing separators and creates the folder. It falls back to the application folder when the
 * setting is absent, the variable is blank or the folder can't be created. ProcessFilePath applies
 * the same expansion to other paths on demand.
 */
using RenneTo.DownloadManager.Common.Settings;
using RenneTo.DownloadManager.Utils.JsonSerialization;
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace RenneTo.DownloadManager.Common
{
    public static class FilePaths
    {
        private const string AppsettingsJson = "appsettings.json";
        public static readonly string AppDir;
        public static readonly string BaseDir;
        public static readonly string LogDir;
        static FilePaths()
        {
            AppDir = AppDomain.CurrentDomain.BaseDirectory;
            string? baseDirectoryConfig = null;
            try
            {
                var appsettingsFile = Path.Combine(AppDir, AppsettingsJson);
                if (File.Exists(appsettingsFile))
                {
                    var appsettingsData = File.ReadAllText(appsettingsFile);
                    var appSettings = JsonSerializerHelper.Deserialize<AppSettings>(appsettingsData);
                    if (!string.IsNullOrWhiteSpace(appSettings?.BaseDirectory))
                    {
                        baseDirectoryConfig = appSettings.BaseDirectory;
                    }
                }
            }
            catch (Exception e)
            {
                // A read or parse failure is only printed, and the base folder is then chosen as
                // if no setting existed.
                Console.WriteLine(e.Message);
            }
            // Matches a leading %NAME% after optional whitespace, and the lazy group stops at the
            // first closing percent sign, so '%APPDATA%\data' gives NAME 'APPDATA' and remainder
            // '\data'.
            var pathRegex = new Regex(@"^\s*\%(.+?)\%", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
            if (string.IsNullOrWhiteSpace(baseDirectoryConfig))
            {
                BaseDir = AppDir;
            }
            else if (pathRegex.IsMatch(baseDirectoryConfig))
            {
                var match = pathRegex.Match(baseDirectoryConfig);
                var pathVariable = Environment.GetEnvironmentVariable(match.Groups[1].Value);
                if (!string.IsNullOrWhiteSpace(pathVariable))
                {
                    var pathfromSetting = baseDirectoryConfig.Substring(match.Index + match.Length);
                    // On Windows '\data' counts as rooted, and Path.Combine would discard the
                    // variable's value before a rooted second part, so leading separators are
                    // removed to join APPDATA's value with 'data'.
                    if (Path.IsPathRooted(pathfromSetting))
                    {
                        pathfromSetting = pathfromSetting.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    }
                    BaseDir = Path.Combine(pathVariable, pathfromSetting);
                }
                else
                {
                    BaseDir = AppDir;
                }
            }
            else
            {
                BaseDir = baseDirectoryConfig;
            }
            // Trailing separators and spaces are stripped, so 'D:\Data\ ' becomes 'D:\Data'.
            BaseDir = BaseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, ' ');
            if (!Directory.Exists(BaseDir))
            {
                try
                {
                    Directory.CreateDirectory(BaseDir);
                }
                catch
                {
                    // Any creation failure, such as an invalid path or missing permission, quietly
                    // selects the application folder.
                    BaseDir = AppDir;
                }
            }

            LogDir = Path.Combine(BaseDir, "logs");
            Directory.CreateDirectory(LogDir);
        }

        public static string ProcessFilePath(string path)
        {
            var processedPath = path;
            var pathRegex = new Regex(@"^\s*\%(.+?)\%", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
            if (pathRegex.IsMatch(path))
            {
                var match = pathRegex.Match(path);
                var pathVariable = Environment.GetEnvironmentVariable(match.Groups[1].Value);
                // Unlike the static constructor, an unset or blank variable leaves the path as
                // written instead of substituting the application folder.
                if (!string.IsNullOrWhiteSpace(pathVariable))
                {
                    var pathfromSetting = path.Substring(match.Index + match.Length);
                    if (Path.IsPathRooted(pathfromSetting))
                    {
                        pathfromSetting = pathfromSetting.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    }
                    processedPath = Path.Combine(pathVariable, pathfromSetting);
                }
            }

            // Paths written with Windows separators still resolve elsewhere.
            return processedPath.Replace('\\', Path.DirectorySeparatorChar);
        }
    }
}
