/*
 * Entry point: sets up the log file path before anything logs, titles the console window, then
 * starts the server host.
 */
using SwingCameraZalrelor.Host;
using System;
using SwingCameraZalrelor;

namespace SwingCameraZalrelor
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            Logger.Init();
            Configure();
            Server.Start();
        }

        private static void Configure()
        {
            Console.Title = "Swing Camera Zalrelor";
        }
    }
}
