/*
 * Streams one camera's frames as small JPEG snapshots for a live preview. StartPreview subscribes
 * to the camera's new-frame event, starts the source and waits about two seconds at most for a
 * first frame. The handler then keeps replacing Data with the latest frame re-encoded at 360x240
 * and raises IsNewFrame. A consumer reads Data, then clears both the flag and the data.
 * StopPreview unsubscribes and sets Finished so that polling consumers can stop waiting.
 */
using Accord.Video;
using System;
using System.Threading.Tasks;
using System.Diagnostics;
using Assets.Scripts.Utils;

namespace SwingCameraZalrelor.SwingCamera
{
    public class DevicePreview
    {
        /// <summary>
        /// Set on any frame, even one that then fails to encode; it only tells whether the camera
        /// produced output at all.
        /// </summary>
        private bool _newFrameCatched;

        private WebCamClient _realDevice;
        public byte[] Data { get; private set; }
        public bool IsNewFrame { get; private set; }
        public string Moniker
        {
            get
            {
                return _realDevice.Moniker;
            }
        }

        public bool Finished { get; internal set; }
        private int _timeMax = 60;

        private DateTime _prev;
        public DevicePreview(WebCamClient realDevice)
        {
            this._realDevice = realDevice;
            this._newFrameCatched = false;
        }

        /// <summary>
        /// Reset preview camera
        /// </summary>
        public void Reset()
        {
            _newFrameCatched = false;
            _realDevice.RemoveEventListener(VideoSourceNewFrame);
            Logger.Log($"{_realDevice.Name} was resetting");
        }


        /// <summary>
        /// Returns an empty string on success and the camera's name on failure or exception, so
        /// callers can collect the names of cameras that didn't start.
        /// </summary>
        public async Task<string> StartPreview()
        {
            try
            {
                // Subscribes before starting the source so that an early frame is not missed.
                _realDevice.AddEventListener(VideoSourceNewFrame);
                _realDevice.VideoSource.Start();
                await DelayUntil();

                if (!_newFrameCatched)
                {
                    Logger.LogError($"The camera [{_realDevice.Name}] is not generating new frames");
                    this.Reset();
                    return _realDevice.Name;
                }

                return string.Empty;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Exception: {ex}");
                return _realDevice.Name;
            }
        }


        private async Task DelayUntil()
        {
            Stopwatch watch = new Stopwatch();
            watch.Start();

            // i starts at 1 and the loop breaks when it reaches 40. That allows at most 39 waits
            // of 50 ms, about 1.95 s plus scheduling delay, and the loop ends sooner once a frame
            // arrives.
            int i = 1;
            while (!_newFrameCatched)
            {
                await Task.Delay(50);
                i++;
                if (i >= 40)
                    break;
            }
            watch.Stop();
            var elapsedMs = watch.ElapsedMilliseconds;
            Logger.Log($"Time waiting NewFrame: {elapsedMs} ms");

        }

        /// <summary>
        /// Stop preview camera
        /// </summary>
        public bool StopPreview()
        {
            _realDevice.RemoveEventListener(VideoSourceNewFrame);
            Finished = true;

            return true;
        }


        /// <summary>
        /// Gets a new Frame of the camera
        /// </summary>
        private void VideoSourceNewFrame(object sender, NewFrameEventArgs eventArgs)
        {
            _newFrameCatched = true;
            try
            {
                using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
                using (var img = new System.Drawing.Bitmap(eventArgs.Frame, 360, 240))
                {
                    img.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);

                    Data = stream.ToArray();
                    IsNewFrame = true;
                }
            }
            catch (Exception ex)
            {
                // A frame that fails to encode is logged and dropped, and the previous Data stays
                // in place.
                Logger.LogError($"FrameError: {ex}");
            }
        }

        internal void ResetNewFrame()
        {
            IsNewFrame = false;
        }

        internal void ResetData()
        {
            Data = null;
        }
    }
}
