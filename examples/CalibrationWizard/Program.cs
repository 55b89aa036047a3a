// The calibration wizard's host program, in place of the engine's player: puts the shipped Config.json in the
// data folder (UNITY_PERSISTENT_DATA_PATH, else ./data) when none is there, builds the scene, then steps frames at
// 60 per second, reading one typed line at a time ("wait <seconds>" pauses the reading). End of input quits.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace CalibrationWizard
{
    public static class Program
    {
        /// <summary>Argument: [--simulate-devices] lists made-up devices instead of the ones found.</summary>
        public static void Main(string[] args)
        {
            var config = Path.Combine(Application.persistentDataPath, "Config.json");
            if (!File.Exists(config)) File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config.json"), config);
            GlobalVariablesManager.Instance._simulateDeviceButtons = args.Contains("--simulate-devices");

            var wizard = new Wizard(Console.WriteLine);
            var lines = new BlockingCollection<string>();
            new Thread(() => { string line; while ((line = Console.ReadLine()) != null) lines.Add(line); lines.CompleteAdding(); }) { IsBackground = true }.Start();
            float resumeAt = 0, quitAt = float.MaxValue;
            while (Time.time < quitAt)
            {
                Engine.Step();
                wizard.Frame();
                if (!wizard.Quit && Time.time >= resumeAt && lines.TryTake(out var typed))
                {
                    Console.WriteLine("> " + typed);
                    if (typed.StartsWith("wait ")) resumeAt = Time.time + float.Parse(typed.Substring(5), CultureInfo.InvariantCulture);
                    else wizard.Type(typed);
                }
                else if (!wizard.Quit && lines.IsCompleted) wizard.Type("quit");
                if (wizard.Quit && quitAt == float.MaxValue) quitAt = Time.time + 1;
                Thread.Sleep(16);
            }
        }
    }
}
