// Stand-in for a GCHawk / Falcon unit: the program. Runs a stand-in device on 127.0.0.1 for each serial until Enter
// is pressed; the first answers discovery for all.
using System;
using System.Linq;

namespace DeviceStandIn
{
    public static class Program
    {
        /// <summary>Arguments: [--falcon] [--serial S]... [--firmware a.b.c.d] [--samples wand-samples.json]</summary>
        public static void Main(string[] args)
        {
            string Arg(string name, string fallback) { var i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback; }
            var serials = args.Select((arg, i) => arg == "--serial" && i + 1 < args.Length ? args[i + 1] : null).Where(serial => serial != null).DefaultIfEmpty("10001").ToList();
            var falcon = Array.IndexOf(args, "--falcon") >= 0;
            using (var first = new Device(falcon, serials[0], Arg("--samples", null)))
            {
                first.Others.AddRange(serials.Skip(1).Select(serial => new Device(falcon, serial, Arg("--samples", null), discovery: false)));
                foreach (var device in first.Others.Prepend(first))
                {
                    device.Firmware = Arg("--firmware", device.Firmware);
                    device.Log += Console.WriteLine;
                    Console.WriteLine($"{device.ProductName} {device.ModelNumber} {device.SerialNumber} firmware {device.Firmware}: discovery on 127.0.0.1:{Device.DiscoveryPort}, TCP on 127.0.0.1:{device.TcpPort}.");
                }
                Console.WriteLine("Enter stops it.");
                Console.ReadLine();
            }
        }
    }
}
