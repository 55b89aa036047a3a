/*
 * Copies a range of frames from one video into a new file, optionally shrinking each frame to
 * 480x320. Frames before startFrame are read and discarded. Frames startFrame through endFrame
 * inclusive are then written at the given frame rate using MPEG-4, with a bitrate of half the
 * pixels per second. Errors are logged with their message and rethrown to the caller.
 */
using System;
using System.Drawing;
using System.Linq;

using Accord.Video;
using Accord.Video.FFMPEG;
using SwingCameraZalrelor;

namespace SwingCameraZalrelor.SwingCamera
{
    public class VideoManager
    {

        /// <summary>
        /// Trim video from startFrame to end frame
        /// </summary>
        /// <param name="inputPathVideo"></param>
        /// <param name="startFrame"></param>
        /// <param name="endFrame"></param>
        /// <param name="outPathVideo"></param>
        public void TrimVideo(string inputPathVideo, int frameRate, ulong startFrame, ulong endFrame, string outPathVideo, ulong impactFrame, int quiality = 0)
        {
            try
            {
                using (var reader = new VideoFileReader())
                {
                    reader.Open(inputPathVideo);

                    // Any positive quality selects 480x320; zero or a negative value keeps the
                    // source size.
                    int width = quiality > 0 ? 480 : reader.Width;
                    int height = quiality > 0 ? 320 : reader.Height;
                    VideoFileWriter writer = new VideoFileWriter()
                    {
                        Width = width,
                        Height = height,
                        FrameRate = frameRate,
                        VideoCodec = Accord.Video.FFMPEG.VideoCodec.MPEG4,
                        BitRate = width * height * frameRate / 2
                    };
                    using (writer)
                    {
                        writer.Open(outPathVideo);
                        // Skips ahead by reading and disposing each earlier frame.
                        for (ulong i = 0; i < startFrame; i++)
                        {
                            reader.ReadVideoFrame().Dispose();
                        }
                        // endFrame is inclusive, so start 90 and end 179 write 90 frames. The
                        // input must contain at least endFrame + 1 frames.
                        for (ulong i = startFrame; i <= endFrame; i++)
                        {
                            var frame = reader.ReadVideoFrame();

                            if (quiality > 0)
                            {
                                // Stretches to 480x320 without keeping the aspect ratio.
                                using (Bitmap bitmap = new Bitmap(frame, 480, 320))
                                {
                                    writer.WriteVideoFrame(bitmap);
                                    bitmap.Dispose();
                                }
                            }
                            else
                            {
                                writer.WriteVideoFrame(frame);
                            }
                            frame.Dispose();

                        }
                        writer.Close();
                    }
                    reader.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"{ex.Message.ToString()}");
                throw;
            }
        }
    }
}
