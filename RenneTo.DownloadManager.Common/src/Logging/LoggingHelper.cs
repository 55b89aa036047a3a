/*
 * Sets up NLog with one file target that receives every level from every logger, writing a header
 * with application name, version and start date, one line per event and a footer with the stop
 * date. Init must run before GetFilePath, which looks the target up by its fixed name.
 */
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using System;
using System.IO;

namespace RenneTo.DownloadManager.Common.Logging
{
    public class LoggingHelper
    {
        /// <summary>
        /// The key Init and GetFilePath share to find the single file target.
        /// </summary>
        private static string FILE_TARGET_NAME = "DownloadManagerLogFile";
        public static void Init(string logDirectory, string applicationName, string applicationVersion)
        {
            if (!Directory.Exists(logDirectory))
            {
                Directory.CreateDirectory(logDirectory);
            }

            var config = new LoggingConfiguration();
            // The millisecond timestamp gives each start its own file, e.g.
            // PRIBEVIO_App_2024-01-31_13-05-09-123.txt.
            var fileName = Path.Combine(logDirectory, $"PRIBEVIO_{applicationName}_{DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff")}.txt");
            // AutoFlush puts each event on disk without waiting for shutdown, and ConcurrentWrites
            // lets several processes append to one file.
            var logFile = new FileTarget(FILE_TARGET_NAME)
            {
                FileName = fileName,
                FileNameKind = FilePathKind.Absolute,
                AutoFlush = true,
                ConcurrentWrites = true,
                Header = new SimpleLayout("*** PRIBEVIO " + applicationName + " " + applicationVersion + " ***" + Environment.NewLine +
                                 "Logging started @ ${date}" + Environment.NewLine +
                                 "================================================"),
                Footer = new SimpleLayout("================================================" + Environment.NewLine +
                                 "Logging stopped @ ${date}"),
                Layout = new SimpleLayout("${longdate}|${level:uppercase=true}|${logger}|${message} ${exception:format=toString}")
            };
            
            config.AddTarget(logFile);

            config.AddRuleForAllLevels(logFile, "*");
            // AutoShutdown flushes and closes targets on process exit, even without a Shutdown
            // call.
            NLog.LogManager.AutoShutdown = true;
            NLog.LogManager.Configuration = config;
            
        }

        public static void Shutdown()
        {
            NLog.LogManager.Shutdown();
        }

        public static string GetFilePath()
        {
            var fileTarget = (FileTarget)NLog.LogManager.Configuration.FindTargetByName(FILE_TARGET_NAME);
            // The name holds no layout renderers and was fixed at Init, so rendering returns that
            // path whatever the timestamp.
            return fileTarget.FileName.Render(new NLog.LogEventInfo() { TimeStamp = DateTime.Now });
        }

    }
}
