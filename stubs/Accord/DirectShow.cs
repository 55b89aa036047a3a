// Stand-in for Accord.Video.DirectShow: webcams are devices, so this lists stand-in cameras whose
// VideoCaptureDevice draws frames (a box moving over a plain background) at its frame rate.
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Threading;

namespace Accord.Video.DirectShow
{
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11d0-BD3B-00A0C911CE86");
    }

    public class FilterInfo
    {
        public FilterInfo(string name, string monikerString)
        {
            Name = name;
            MonikerString = monikerString;
        }

        public string Name { get; }
        public string MonikerString { get; }
    }

    /// <summary>Two stand-in cameras of the same name, as two webcams of one model show up.</summary>
    public class FilterInfoCollection : CollectionBase
    {
        public FilterInfoCollection(Guid category)
        {
            // Any other category gives an empty list here. The library enumerates the system's
            // registered devices of the requested category instead.
            if (category != FilterCategory.VideoInputDevice) return;
            for (int i = 0; i < 2; i++)
                InnerList.Add(new FilterInfo("Stand-in Camera", "@device:pnp:stand-in-camera-" + i));
        }
    }

    public class VideoCapabilities
    {
        internal VideoCapabilities(Size frameSize, int averageFrameRate)
        {
            FrameSize = frameSize;
            AverageFrameRate = averageFrameRate;
        }

        public Size FrameSize { get; }
        public int AverageFrameRate { get; }
    }

    public class VideoCaptureDevice
    {
        private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
        private Thread _thread;

        public VideoCaptureDevice(string deviceMoniker)
        {
            Source = deviceMoniker;
        }

        public event NewFrameEventHandler NewFrame;

        public string Source { get; }

        /// <summary>The first capability is the one the camera runs at.</summary>
        public VideoCapabilities[] VideoCapabilities { get; } =
        {
            new VideoCapabilities(new Size(320, 240), 30),
            new VideoCapabilities(new Size(640, 480), 15)
        };

        public bool IsRunning => _thread != null && _thread.IsAlive;

        public void Start()
        {
            if (IsRunning) return;
            _stopEvent.Reset();
            _thread = new Thread(Run) { IsBackground = true };
            _thread.Start();
        }

        public void SignalToStop()
        {
            _stopEvent.Set();
        }

        public void Stop()
        {
            SignalToStop();
            _thread?.Join();
        }

        private void Run()
        {
            var size = VideoCapabilities[0].FrameSize;
            var fps = VideoCapabilities[0].AverageFrameRate;
            var clock = Stopwatch.StartNew();
            for (long i = 0; ; i++)
            {
                var wait = i * 1000 / fps - clock.ElapsedMilliseconds;
                if (_stopEvent.WaitOne((int)Math.Max(0, wait))) return;

                using (var frame = new Bitmap(size.Width, size.Height))
                {
                    using (var graphics = Graphics.FromImage(frame))
                    {
                        graphics.Clear(Color.DarkSlateGray);
                        var x = (int)(i * 4 % (size.Width - 40));
                        graphics.FillRectangle(Brushes.White, x, size.Height / 2 - 20, 40, 40);
                    }
                    NewFrame?.Invoke(this, new NewFrameEventArgs(frame));
                }
            }
        }
    }
}
