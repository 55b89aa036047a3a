// Stand-in for the calibration service: the program. Serves on 127.0.0.1 until Enter is pressed.
using System;

namespace CalibrationServerStandIn
{
    public static class Program
    {
        /// <summary>Argument: [port], 5190 by default.</summary>
        public static void Main(string[] args)
        {
            using (var server = new CalibrationServer(args.Length > 0 ? int.Parse(args[0]) : 5190))
            {
                server.Log += Console.WriteLine;
                server.Start();
                Console.WriteLine($"Calibration server on {server.BaseUrl} (ServerEndpoint in Config.json). Enter stops it.");
                Console.ReadLine();
            }
        }
    }
}
