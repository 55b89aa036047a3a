// Stand-in for a GCHawk / Falcon unit: the program. Runs one stand-in device on 127.0.0.1 until Enter is pressed.
using System;

namespace DeviceStandIn
{
    public static class Program
    {
        /// <summary>Arguments: [--falcon] [--serial S] [--firmware a.b.c.d] [--samples wand-samples.json]</summary>
        public static void Main(string[] args)
        {
            string Arg(string name, string fallback) { var i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback; }
            using (var device = new Device(Array.IndexOf(args, "--falcon") >= 0, Arg("--serial", "10001"), Arg("--samples", null)))
            {
                device.Firmware = Arg("--firmware", device.Firmware);
                device.Log += Console.WriteLine;
                Console.WriteLine($"{device.ProductName} {device.ModelNumber} {device.SerialNumber} firmware {device.Firmware}: discovery on 127.0.0.1:{Device.DiscoveryPort}, TCP on 127.0.0.1:{device.TcpPort}. Enter stops it.");
                Console.ReadLine();
            }
        }
    }
}
