/*
 * Wraps one DirectShow capture device, opened from its moniker, together with a display name, a
 * reported name and a support flag. Frame listeners are attached and detached through delegates
 * rebuilt from each action's target and method, and a counter tracks how many are attached.
 * Release signals the device to stop and returns at once, while a separate thread waits in Stop
 * until the device is no longer running and replaces it with a fresh one for the same moniker.
 */
using Accord.Video;
using Accord.Video.DirectShow;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;

namespace SwingCameraZalrelor.SwingCamera
{
    public class WebCamClient : IWebCamClient
    {
        public string Name { get; private set; }
        public string RealName { get; private set; }
        public string Moniker { get; private set; }
        public bool IsSupported { get; private set; }

        /// <summary>
        /// Excluded from JSON, so a serialized client carries only its names, moniker and support
        /// flag.
        /// </summary>
        [JsonIgnore]
        public VideoCaptureDevice VideoSource { get; set; }
        private int _count = 0;
        
        public WebCamClient(string name, string realName, string monikerString, bool isSupported)
        {
            Name = name;
            RealName = realName;
            Moniker = monikerString;
            IsSupported = isSupported;

            VideoSource = new VideoCaptureDevice(monikerString);
        }

        public void AddEventListener(Action<object, NewFrameEventArgs> action)
        {
            // The handler is made from the action's own target and method, so removal matches it.
            VideoSource.NewFrame += (NewFrameEventHandler)Delegate.CreateDelegate(typeof(NewFrameEventHandler), action.Target, action.Method);
            _count++;
        }

        public void RemoveEventListener(Action<object, NewFrameEventArgs> action)
        {
            VideoSource.NewFrame -= (NewFrameEventHandler)Delegate.CreateDelegate(typeof(NewFrameEventHandler), action.Target, action.Method);
            // Decrements even when no matching handler was attached, so the count can go below the
            // real number of listeners.
            _count--;
        }

        private void Stop(bool reset = false)
        {
            Logger.Log($"WebCamClient[{Name}].Stop");

            while (VideoSource.IsRunning)
            {
                VideoSource.Stop();
                Logger.Log($"WebCamClient[{Name}].Stop -- IsRunning: {VideoSource.IsRunning}");

                // After the swap, the loop condition tests the new device, which has not been
                // started.
                if (reset)
                {
                    VideoSource = new VideoCaptureDevice(Moniker);
                    Logger.Log($"WebCamClient[{Name}].Stop -- New Video");
                }
            }
        }

        public void Release()
        {
            Logger.Log($"WebCamClient[{Name}].Release Run SignalToStop");
            VideoSource.SignalToStop();

            // Stop loops until the device reports it has stopped, so it runs off the caller's
            // thread to keep Release from blocking.
            var thread = new System.Threading.Thread(()=>  { Stop(reset: true); });
            thread.Start();

            Console.WriteLine($"WebCamClient[{Name}].Release --Finished Release");
        }
    }
}
