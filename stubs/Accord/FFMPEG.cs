// Stand-in for Accord.Video.FFMPEG: the writer pipes raw frames to Debian's ffmpeg, which encodes
// the video file; the reader has ffmpeg decode a file back into raw frames.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Accord.Video.FFMPEG
{
    public enum VideoCodec { Default, MPEG4 }

    public enum AudioCodec { None }

    public class VideoFileWriter : IDisposable
    {
        private Process _ffmpeg;
        private long _written;

        public int Width { get; set; }
        public int Height { get; set; }
        public int FrameRate { get; set; } = 25;
        public int BitRate { get; set; }
        public VideoCodec VideoCodec { get; set; }
        public AudioCodec AudioCodec { get; set; }

        public void Open(string fileName)
        {
            var codec = VideoCodec == VideoCodec.MPEG4 ? " -c:v mpeg4" : "";
            var bitRate = BitRate > 0 ? " -b:v " + BitRate : "";
            _ffmpeg = Frames.Start("ffmpeg", $"-loglevel error -y -f rawvideo -pix_fmt bgr24 -s {Width}x{Height} -r {FrameRate} -i -{codec}{bitRate} -an \"{fileName}\"", input: true);
            _written = 0;
        }

        public void WriteVideoFrame(Bitmap frame)
        {
            // A frame of another size is scaled to Width by Height here. The library rejects a
            // frame whose size differs from the video's.
            Write(Frames.ToBgr(frame, Width, Height), 1);
        }

        /// <summary>Places the frame at its time: repeated over a gap, dropped when its slot is already filled.</summary>
        public void WriteVideoFrame(Bitmap frame, TimeSpan timestamp)
        {
            // The timestamp only picks a frame slot here; the library hands the timestamp to the
            // encoder. At 25 fps, 0.2 s is slot 5, and with 3 frames written this frame is written
            // 3 times, to fill slots 3 to 5.
            var slot = (long)Math.Round(timestamp.TotalSeconds * FrameRate);
            if (slot < _written) return;
            Write(Frames.ToBgr(frame, Width, Height), slot - _written + 1);
        }

        private void Write(byte[] data, long times)
        {
            if (_ffmpeg == null) throw new IOException("The video file is not open");
            for (long i = 0; i < times; i++)
                _ffmpeg.StandardInput.BaseStream.Write(data, 0, data.Length);
            _written += times;
        }

        public void Close()
        {
            if (_ffmpeg == null) return;
            _ffmpeg.StandardInput.Close();
            _ffmpeg.WaitForExit();
            _ffmpeg.Dispose();
            _ffmpeg = null;
        }

        public void Dispose() => Close();
    }

    public class VideoFileReader : IDisposable
    {
        private Process _ffmpeg;

        public int Width { get; private set; }
        public int Height { get; private set; }

        public void Open(string fileName)
        {
            using (var probe = Frames.Start("ffprobe", $"-v error -select_streams v:0 -show_entries stream=width,height -of csv=p=0 \"{fileName}\"", output: true))
            {
                var size = probe.StandardOutput.ReadToEnd().Trim().Split(',');
                probe.WaitForExit();
                if (size.Length != 2) throw new IOException("Cannot read the video file " + fileName);
                Width = int.Parse(size[0]);
                Height = int.Parse(size[1]);
            }
            _ffmpeg = Frames.Start("ffmpeg", $"-loglevel error -nostdin -i \"{fileName}\" -f rawvideo -pix_fmt bgr24 -", output: true);
        }

        /// <summary>The next frame, or null at the end of the video.</summary>
        public Bitmap ReadVideoFrame()
        {
            var data = new byte[Width * Height * 3];
            int read = 0, n;
            while (read < data.Length && (n = _ffmpeg.StandardOutput.BaseStream.Read(data, read, data.Length - read)) > 0)
                read += n;
            return read < data.Length ? null : Frames.FromBgr(data, Width, Height);
        }

        public void Close()
        {
            if (_ffmpeg == null) return;
            if (!_ffmpeg.HasExited) _ffmpeg.Kill();
            _ffmpeg.Dispose();
            _ffmpeg = null;
        }

        public void Dispose() => Close();
    }

    internal static class Frames
    {
        internal static Process Start(string program, string arguments, bool input = false, bool output = false)
        {
            var info = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = input,
                RedirectStandardOutput = output
            };
            return Process.Start(info);
        }

        internal static byte[] ToBgr(Bitmap frame, int width, int height)
        {
            using (var sized = new Bitmap(frame, width, height))
            {
                var bits = sized.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                var data = new byte[width * height * 3];
                for (int y = 0; y < height; y++)
                    Marshal.Copy(bits.Scan0 + y * bits.Stride, data, y * width * 3, width * 3);
                sized.UnlockBits(bits);
                return data;
            }
        }

        internal static Bitmap FromBgr(byte[] data, int width, int height)
        {
            var frame = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            var bits = frame.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            for (int y = 0; y < height; y++)
                Marshal.Copy(data, y * width * 3, bits.Scan0 + y * bits.Stride, width * 3);
            frame.UnlockBits(bits);
            return frame;
        }
    }
}
