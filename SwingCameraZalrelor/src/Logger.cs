/*
 * Writes each message to the console and, with a timestamp and a level tag, to a text file in a
 * logs folder next to the executing assembly. Init must run before the first message because it
 * creates the folder and fixes the file name. The writer is opened lazily on the first write and
 * stays open, appending with auto-flush so each line reaches disk immediately.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace SwingCameraZalrelor
{
    public static class Logger
    {
        private enum LogType
        {
            Error,
            Debug
        }

        private static string _logPath;

        private static StreamWriter _writer;

        /// <summary>
        /// On a static method, Synchronized locks on the type. This keeps lines from camera frame
        /// callbacks and request threads from interleaving, and stops two threads from racing to
        /// create the writer.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void WriteLog(string msg, LogType type)
        {
            // Relies on _logPath having been set by Init. Opening in append mode means a run that
            // gets the same file name adds to the existing file.
            if (_writer == null)
                _writer = new StreamWriter(_logPath, true) { AutoFlush = true };

            var time = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            var t = string.Empty;
            switch (type)
            {
                case LogType.Error:
                    t = "Error";
                    break;
                case LogType.Debug:
                    t = "Debug";
                    break;
                default:
                    t = "Debug";
                    break;
            }

            _writer.WriteLine("[" + time + "] | " + t + " | " + msg);
        }

        internal static void Init()
        {
            CreateDirectory();
        }

        private static string AssemblyDirectory
        {
            get
            {
                // CodeBase is a file URI. Passing it through UriBuilder and unescaping turns
                // sequences such as %20 back into real characters before the directory is taken.
                var codeBase = Assembly.GetExecutingAssembly().CodeBase;
                var uri = new UriBuilder(codeBase);
                var path = Uri.UnescapeDataString(uri.Path);
                return Path.GetDirectoryName(path);
            }
        }

        private static void CreateDirectory()
        {
            var time = DateTime.Now.ToString("dd_MM_yyyy_HHmm");

            _logPath = Path.Combine(AssemblyDirectory, "logs");
            if (!Directory.Exists(_logPath))
                Directory.CreateDirectory(_logPath);

            // The file name carries the start time only to the minute, so two runs started within
            // the same minute share one file.
            _logPath = _logPath + @"/log_swingcam_" + time + ".txt";


        }

        /// <summary>
        /// Logs the header line, then each item serialized as JSON on its own line, to both the
        /// console and the file.
        /// </summary>
        public static void Log<T>(string msg, IEnumerable<T> dataList)
        {

            Console.WriteLine(msg);
            WriteLog(msg, LogType.Debug);
            foreach (var data in dataList)
            {
                Console.WriteLine(JsonConvert.SerializeObject(data));

                WriteLog(JsonConvert.SerializeObject(data), LogType.Debug);
            }
        }

        public static void Log(string msg)
        {
            Console.WriteLine(msg);
            WriteLog(msg, LogType.Debug);
        }

        public static void LogError(string msg)
        {
            Console.WriteLine(msg);
            WriteLog(msg, LogType.Error);
        }
    }
}
