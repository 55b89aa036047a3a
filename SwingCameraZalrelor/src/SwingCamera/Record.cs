/*
 * Groups the recorders of one recording session and fans each operation out to all of them.
 * AddDevice stamps each recorder with the session's output folder and ffmpeg folder. Start
 * launches every recorder concurrently and blocks until each reports, and Stop arms every recorder
 * with the same impact time. Lookups by moniker use the first matching recorder to return or copy
 * its trimmed clip.
 */
using SwingCameraZalrelor.SwingCamera;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SwingCameraZalrelor.SwingCamera
{
    public class Record
    {
        /// <summary>
        /// A new Guid is generated for every Record instance.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();

        public List<DeviceRecorder> _devRecorderList;
        private string _baseUri;
        private string _converterUri;

        public Record(string baseUri, string converterUri)
        {
            this._devRecorderList = new List<DeviceRecorder>();
            this._baseUri = baseUri;
            this._converterUri = converterUri;
        }

        public void AddDevice(DeviceRecorder webcam)
        {
            // Must happen before Start, because recorders build their file paths from BaseUri when
            // recording begins.
            webcam.BaseUri = this._baseUri;
            webcam.ConverterPath = this._converterUri;
            _devRecorderList.Add(webcam);
        }

        public string Start(uint bufferSeconds)
        {
            var tasks = new List<Task<string>>();
            foreach (var device in _devRecorderList)
            {
                Logger.Log($"Starting recording with {device.Device.Name} -- time: {bufferSeconds}");
                // StartRecording runs synchronously until its first await, so each camera is set
                // up in turn while the waits for first frames overlap.
                tasks.Add(device.StartRecording(bufferSeconds));
            }

            async Task<string[]> WhenAllResults()
            {
                return await Task.WhenAll(tasks);
            }

            var names = "";
            if (tasks.Count > 0)
            {
                // Blocks on a thread-pool task through AsyncUtil, so the awaits inside don't
                // depend on the calling thread's context.
                var results = Assets.Scripts.Utils.AsyncUtil.RunSync(() => WhenAllResults());
                // Builds a list of the cameras that failed; for example, two failures give
                // "CamA--CamB--". An empty result means every camera started.
                foreach (var name in results)
                {
                    if (!string.IsNullOrEmpty(name))
                        names += (name + "--");
                }
            }
            else
            {
                // With no recorders this message is returned, so callers get non-empty text just
                // as they do for failures.
                names += "There are no cameras activated";
            }

            if (!string.IsNullOrEmpty(names))
            {
                Logger.Log("Starting Result: " + names);
            }
            return names;
        }

        public void Stop(uint bufferSeconds, DateTime impactTime, bool saveImages)
        {
            foreach (DeviceRecorder device in _devRecorderList)
            {
                device.StopRecording(bufferSeconds, impactTime, saveImages);
            }
        }

        public void ExportVideo(string uri, string moniker)
        {
            foreach (DeviceRecorder device in _devRecorderList)
            {
                // Only the first recorder with this moniker is used. If none matches, nothing is
                // copied and no error is raised.
                if (device.Device.Moniker == moniker)
                {
                    if (device.CopyVideo(uri))
                    {
                        break;
                    }
                    else
                    {
                        // The matching recorder's trim file is missing, for example when trimming
                        // failed or hasn't finished.
                        throw new Exception("The trim video doesn't exist");
                    }
                }
            }
        }

        internal (string, TimeSpan )GetUrlAndImpact(string moniker)
        {
            var uri = string.Empty;
            TimeSpan impTime = TimeSpan.Zero;
            foreach (var dev in _devRecorderList)
            {
                if (dev.Device.Moniker == moniker)
                {
                    (uri, impTime) = dev.GetUrlAndImpact();
                    return (uri, impTime);
                }

            }
            // No matching moniker gives an empty path and a zero offset.
            return (uri, impTime);
        }

        internal bool IsRecording()
        {
            foreach (var dev in _devRecorderList)
            {
                if (dev.Device.IsRecording)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Reset all devices recording
        /// </summary>
        internal void Reset()
        {
            // Only recorders still recording are reset; finished ones keep their clips.
            foreach (var dev in _devRecorderList)
            {
                if (dev.Device.IsRecording)
                {
                    dev.Reset();
                }
            }
        }
    }
}
