// Stand-in for a GCHawk / Falcon unit (the device is not rebuilt). It listens on 127.0.0.1 only: UDP 9965 for
// discovery, and a TCP port it names in its discovery answer for the messages the calibration wizard sends.
// Devices that take no UDP port of their own are answered for by the one that does (its Others).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DeviceStandIn
{
    /// <summary>The parts of a wand sample file (the wizard's JSON) the device replays.</summary>
    public class SampleFile
    {
        public List<SampleSet> SampleSets { get; set; } = new List<SampleSet>();
        public SampleSet ZeroAzimuthSampleSet { get; set; } = new SampleSet();
        public SampleSet OrthogonalSampleSet { get; set; } = new SampleSet();
    }

    public class SampleSet
    {
        public uint FrameID { get; set; }
        public List<Sample> Samples { get; set; } = new List<Sample>();
        public List<Point> WorldPoints { get; set; } = new List<Point>();
    }

    public class Sample
    {
        public uint FrameID { get; set; }
        public byte CameraID { get; set; }
        public List<Point> Points { get; set; } = new List<Point>();
    }

    public class Point
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    public class Device : IDisposable
    {
        public const int DiscoveryPort = 9965;
        private const ushort DeviceAlive = 0x20, HostAlive = 0x21, Ping = 0x0200, DeviceInfo = 0x0202, Version = 0x0203,
            SendFile = 0x0214, StartCapture = 0x022F, StopCapture = 0x0230, FloorWand = 0x0231, FileExists = 0x0249,
            WandSampleData = 0x3C, CaptureFinished = 0x3D, Response = 0x1000;
        /// <summary>The wizard's placeholder for the factory reset: no ID for it stands in its code.</summary>
        private const ushort FactoryReset = 0x0FFF;

        private readonly UdpClient udp;
        private readonly TcpListener tcp;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly SampleFile samples;
        private readonly object sendLock = new object();
        private CancellationTokenSource capture;

        public string ProductName { get; }
        public string ModelNumber { get; }
        public string SerialNumber { get; }
        public string Firmware { get; set; } = "1.7.0.0";
        /// <summary>How long a Falcon takes to consume a received calibration file.</summary>
        public TimeSpan ConsumeTime { get; set; } = TimeSpan.FromMilliseconds(300);
        public int SampleIntervalMs { get; set; } = 20;
        /// <summary>Every calibration file received, by name.</summary>
        public ConcurrentDictionary<string, byte[]> Files { get; } = new ConcurrentDictionary<string, byte[]>();
        /// <summary>Files on the device not yet consumed: what a file-exists query finds.</summary>
        private readonly ConcurrentDictionary<string, byte[]> stored = new ConcurrentDictionary<string, byte[]>();
        /// <summary>Every message ID received over TCP, in order.</summary>
        public ConcurrentQueue<ushort> Received { get; } = new ConcurrentQueue<ushort>();
        public int TcpPort => ((IPEndPoint)tcp.LocalEndpoint).Port;
        /// <summary>Devices without a UDP port of their own whose discovery answers this device sends; disposed with it.</summary>
        public List<Device> Others { get; } = new List<Device>();
        public event Action<string> Log;

        /// <param name="falcon">A Falcon (FF100) rather than a GCHawk (GCH100).</param>
        /// <param name="sampleFile">Wand sample file to replay, or null for none.</param>
        /// <param name="discovery">Takes UDP port 9965; without it, another device's Others answer for this one.</param>
        public Device(bool falcon, string serialNumber, string sampleFile, bool discovery = true)
        {
            ProductName = falcon ? "Falcon" : "GCHawk";
            ModelNumber = falcon ? "FF100" : "GCH100";
            SerialNumber = serialNumber;
            samples = sampleFile == null ? new SampleFile() : JsonConvert.DeserializeObject<SampleFile>(File.ReadAllText(sampleFile));
            if (discovery) udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, DiscoveryPort));
            tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            if (discovery) Task.Run(AnswerDiscovery);
            Task.Run(AcceptConnections);
        }

        private async Task AnswerDiscovery()
        {
            while (!stop.IsCancellationRequested)
            {
                UdpReceiveResult r;
                try { r = await udp.ReceiveAsync(); } catch { return; }
                if (r.Buffer.Length < 6 || BitConverter.ToUInt16(r.Buffer, 0) != HostAlive) continue;
                foreach (var device in Others.Prepend(this))
                {
                    // Device-alive: product 0-19, serial 20-27, model 28-35, date 36-44, hardware 45-48,
                    // channel type 49 (1, the network), port count 50, ports from 51.
                    var p = new byte[83];
                    Encoding.ASCII.GetBytes(device.ProductName, 0, Math.Min(20, device.ProductName.Length), p, 0);
                    Encoding.ASCII.GetBytes(device.SerialNumber, 0, Math.Min(8, device.SerialNumber.Length), p, 20);
                    Encoding.ASCII.GetBytes(device.ModelNumber, 0, device.ModelNumber.Length, p, 28);
                    Encoding.ASCII.GetBytes("01JAN2026", 0, 9, p, 36);
                    Encoding.ASCII.GetBytes("1.0", 0, 3, p, 45);
                    p[49] = 1;
                    p[50] = 1;
                    BitConverter.GetBytes((ushort)device.TcpPort).CopyTo(p, 51);
                    var data = Frame(DeviceAlive, p);
                    await udp.SendAsync(data, data.Length, r.RemoteEndPoint);
                    Log?.Invoke($"discovery from {r.RemoteEndPoint}: answered {device.ProductName} {device.SerialNumber} on TCP {device.TcpPort}");
                }
            }
        }

        private async Task AcceptConnections()
        {
            while (!stop.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await tcp.AcceptTcpClientAsync(); } catch { return; }
                Log?.Invoke($"connection from {client.Client.RemoteEndPoint}");
                _ = Task.Run(() => Serve(client));
            }
        }

        private async Task Serve(TcpClient client)
        {
            var stream = client.GetStream();
            var header = new byte[6];
            try
            {
                while (await ReadExactly(stream, header))
                {
                    var id = BitConverter.ToUInt16(header, 0);
                    var payload = new byte[BitConverter.ToInt32(header, 2)];
                    if (!await ReadExactly(stream, payload)) break;
                    Received.Enqueue(id);
                    Log?.Invoke($"message 0x{id:X4}, {payload.Length} bytes");
                    Answer(stream, id, payload);
                }
            }
            catch (IOException) { }
            finally { capture?.Cancel(); client.Close(); }
        }

        private void Answer(NetworkStream stream, ushort id, byte[] payload)
        {
            switch (id)
            {
                case Ping:
                    Send(stream, Ping + Response, Words(1, ~BitConverter.ToUInt32(payload, 4)));
                    break;
                case DeviceInfo:
                    var info = new byte[49];
                    Encoding.ASCII.GetBytes(ProductName, 0, Math.Min(20, ProductName.Length), info, 0);
                    Encoding.ASCII.GetBytes(SerialNumber, 0, Math.Min(8, SerialNumber.Length), info, 20);
                    Encoding.ASCII.GetBytes(ModelNumber, 0, ModelNumber.Length, info, 28);
                    Send(stream, DeviceInfo + Response, info);
                    break;
                case Version:
                    // Tiva: major.minor in the top bytes, release below, then the build; DSP and FPGA one byte a part.
                    var v = Firmware.Split('.').Select(uint.Parse).Concat(new uint[4]).ToArray();
                    Send(stream, Version + Response, Words(v[0] << 24 | v[1] << 16 | v[2], v[3], 0x01000000, 0x01000000, 0x01000000));
                    break;
                case StartCapture:
                    capture?.Cancel();
                    capture = new CancellationTokenSource();
                    var token = capture.Token;
                    Task.Run(async () =>
                    {
                        foreach (var set in samples.SampleSets)
                        {
                            await Task.Delay(SampleIntervalMs);
                            if (token.IsCancellationRequested) return;
                            Send(stream, WandSampleData, Encode(set));
                        }
                    });
                    break;
                case StopCapture:
                    capture?.Cancel();
                    Send(stream, CaptureFinished, Words(0));
                    break;
                case FloorWand:
                    var floorSet = BitConverter.ToUInt32(payload, 0) == 0 ? samples.ZeroAzimuthSampleSet : samples.OrthogonalSampleSet;
                    // Result 0 is success; 4, wand detection failure, when the file holds no such set.
                    var result = floorSet.Samples.Count > 0 ? 0u : 4u;
                    Send(stream, FloorWand + Response, Words(result).Concat(Encode(floorSet)).ToArray());
                    break;
                case SendFile:
                    ReceiveFile(payload);
                    Send(stream, SendFile + Response, new byte[] { 1 });
                    break;
                case FileExists:
                    var size = stored.TryGetValue(Encoding.UTF8.GetString(payload), out var file) ? file.Length : -1;
                    Send(stream, FileExists + Response, BitConverter.GetBytes(size));
                    break;
                case FactoryReset:
                    Send(stream, FactoryReset + Response, Words(1));
                    break;
            }
        }

        /// <summary>A GCHawk's file is command 7, length, data; a Falcon's is name length, name, data, consumed after a while.</summary>
        private void ReceiveFile(byte[] payload)
        {
            if (ProductName == "GCHawk")
            {
                Files["cal.bin"] = payload.Skip(5).Take((int)BitConverter.ToUInt32(payload, 1)).ToArray();
                return;
            }
            var name = Encoding.UTF8.GetString(payload, 1, payload[0]);
            Files[name] = stored[name] = payload.Skip(1 + payload[0]).ToArray();
            Task.Delay(ConsumeTime).ContinueWith(_ => stored.TryRemove(name, out var consumed));
        }

        /// <summary>A wand sample set as the device sends it: frame, counts, then each camera's image points and the world points.</summary>
        private static byte[] Encode(SampleSet set)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(set.FrameID);
            w.Write((byte)set.Samples.Count);
            w.Write((byte)set.WorldPoints.Count);
            foreach (var s in set.Samples)
            {
                w.Write(s.FrameID);
                w.Write(s.CameraID);
                w.Write((byte)s.Points.Count);
                foreach (var p in s.Points) { w.Write((float)p.X); w.Write((float)p.Y); }
            }
            foreach (var p in set.WorldPoints) { w.Write((float)p.X); w.Write((float)p.Y); w.Write((float)p.Z); }
            return ms.ToArray();
        }

        private static byte[] Words(params uint[] words) => words.SelectMany(BitConverter.GetBytes).ToArray();

        private static byte[] Frame(int id, byte[] payload) =>
            BitConverter.GetBytes((ushort)id).Concat(BitConverter.GetBytes(payload.Length)).Concat(payload).ToArray();

        private void Send(NetworkStream stream, int id, byte[] payload)
        {
            var data = Frame(id, payload);
            lock (sendLock) stream.Write(data, 0, data.Length);
        }

        private static async Task<bool> ReadExactly(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = await stream.ReadAsync(buffer, read, buffer.Length - read)) == 0) return false;
            return true;
        }

        public void Dispose()
        {
            stop.Cancel();
            capture?.Cancel();
            udp?.Close();
            tcp.Stop();
            Others.ForEach(other => other.Dispose());
        }
    }
}
