/*
 * Records one camera into a temporary AVI and, once an impact is signalled, cuts a clip around it
 * with ffmpeg. StartRecording resets the counters, opens a writer sized from the camera's fastest
 * capture mode, subscribes to frames and briefly waits for the first one. Each frame is written
 * with its offset from the moment the current file began. Before an impact the file is restarted
 * after a minute, so it holds roughly the most recent minute. StopRecording stores the impact time
 * and the seconds to keep afterwards. Once that time has passed, the frame handler closes the
 * file, runs ffmpeg twice to make two trimmed copies, and unsubscribes.
 */
using Accord.Video;
using Accord.Video.FFMPEG;
using Assets.Scripts.Utils;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Encoder = System.Drawing.Imaging.Encoder;

namespace SwingCameraZalrelor.SwingCamera
{

    public class DeviceRecorder
    {
        private static string EXT = ".avi";
        public string _mainVideoPath;

        private VideoFileWriter _writer;

        /// <summary>
        /// Counts frames whose copy or write threw, summed across recordings, and is only reported
        /// in the log.
        /// </summary>
        private int _lostFrames;
        /// <summary>
        /// Frames written since StartRecording. StopRecording copies it into _impactFrame.
        /// </summary>
        private ulong _frame;
        private long _countEndFrames;
        private long _maxEndFrames = long.MaxValue;
        private long _maxStartFrames;
        private ulong _impactFrame;
        /// <summary>
        /// default(DateTime) means no impact yet. Any other value switches the handler to
        /// post-impact mode and arms the trim once the end buffer has passed.
        /// </summary>
        private DateTime _impactTime;
        private int _fps;
        private uint _endSeconds;
        /// <summary>
        /// Wall-clock start of the current file; default means the next frame starts it. Frame
        /// timestamps and the trim offset are both measured from it.
        /// </summary>
        private DateTime _oldTime;
        private uint _startSeconds;
        public WebCamDevice Device { get; private set; }
        public bool Active { get; set; }
        public TimeSpan LastTimeSinceContact { get; set; }

        /// <summary>
        /// Allows the one-minute restart. It is cleared when post-impact frames start, so the file
        /// holding the impact is kept, and set again after trimming or Reset.
        /// </summary>
        private bool _canRestart = true;
        private int _timeToResetM = 1; //min

        public string _trimVideoPath;
        public string _trimVideoPathSd;
        private bool _newFrameCatched;
        private WebCamClient _realDevice;
        public string BaseUri { get; set; }
        public string ConverterPath { get; set; }
        private Guid _recordId;

        /// <summary>
        /// Copies the camera's identity into a WebCamDevice that carries IsRecording. BaseUri and
        /// ConverterPath are assigned later, by Record.AddDevice.
        /// </summary>
        public DeviceRecorder(WebCamClient realDevice,Guid recordId)
        {
            this.Device = new WebCamDevice(realDevice.Name, realDevice.RealName, realDevice.Moniker);
            this._realDevice = realDevice;
            this._newFrameCatched = false;
            this._recordId = recordId;
        }

        /// <summary>
        /// Reset recording frames
        /// </summary>
        public void Reset()
        {
            // Precondition: a writer must already exist, meaning StartRecording has run, because
            // _writer is closed without a null check. Files are deleted for whichever paths
            // SetFilePaths last produced.
            _newFrameCatched = false;
            Device.IsRecording = false;
            Active = false;
            _impactTime = default(DateTime);
            _oldTime = default(DateTime);
            _canRestart = true;
            _writer.Close();
            RemoveTemporaryMainVideo();
            RemoveTrimVideos();
            _realDevice.RemoveEventListener(VideoSourceNewFrame);
            Logger.Log($"DeviceRecorder[{this.Device.Name}].Reset");
        }

        /// <summary>
        /// Start recording
        /// </summary>
        /// <param name="bufferSeconds"> Time in seconds to cut the video until the impact </param>
        public async Task<string> StartRecording(uint bufferSeconds)
        {
            try
            {
                // Deletes the previous recording's main file while _mainVideoPath still points at
                // it, before SetFilePaths replaces the path.
                RemoveTemporaryMainVideo();
                SetFilePaths();
                this.Device.IsRecording = true;
                this._frame = 0;
                this._countEndFrames = 0;
                this._maxEndFrames = long.MaxValue;
                this._maxStartFrames = 0;
                this._impactFrame = 0;
                // SetupWriter sets _fps, so _maxStartFrames is computed after it. For example, 30
                // fps with a 3 s buffer gives 90.
                SetupWriter();
                // Subscribes before starting the source so that the first frames are seen.
                _realDevice.AddEventListener(VideoSourceNewFrame);
                this._maxStartFrames = _fps * bufferSeconds;
                this._startSeconds = bufferSeconds;
                _realDevice.VideoSource.Start();
                await DelayUntil();

                // On timeout, Reset closes the writer, deletes the files and unsubscribes, and the
                // camera's name is returned as a failure.
                if (!this._newFrameCatched)
                {
                    Logger.LogError($"The camera [{this.Device.Name}] is not generating new frames");
                    this.Reset();
                    return this.Device.Name;
                }

                return string.Empty;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Exception: {ex}");
                return this.Device.Name;
            }
        }

        private void SetFilePaths()
        {
            // BaseUri is concatenated directly, so it must end with a path separator. For example,
            // a BaseUri of C:\vids\ and camera Cam1 at 14:05:09 give C:\vids\Cam1_14_05_09.avi
            // plus _trim.avi and _trim_sd.avi variants. Two starts in the same second produce the
            // same paths.
            string dt = DateTime.Now.ToString("HH_mm_ss");
            var filename = Device.Name + "_" + dt;
            this._mainVideoPath = BaseUri + filename + EXT;
            this._trimVideoPath = BaseUri + filename + "_trim" + EXT;
            this._trimVideoPathSd = BaseUri + filename + "_trim_sd" + EXT;
        }

        private async Task DelayUntil()
        {
            Stopwatch watch = new Stopwatch();
            watch.Start();

            // Same bound as the preview: at most 39 waits of 50 ms, ending sooner once a frame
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
            Logger.Log($"DeviceRecorder[{this.Device.Name}].DelayUntil -- Time waiting NewFrame: {elapsedMs} ms");
        }

        /// <summary>
        /// Marks the frame recording as ended to stop looping frames
        /// </summary>
        public bool StopRecording(uint bufferSeconds, DateTime impactTime, bool saveImages = false)
        {
            // Only arms the stop. Frames keep being written until bufferSeconds after impactTime,
            // and the handler then does the trimming. Returns false when the device isn't
            // recording.
            if (Device.IsRecording)
            {
                Logger.Log($"DeviceRecorder[{this.Device.Name}].StopRecording");
                // A default impactTime means the moment of this call is taken as the impact.
                if (impactTime == default(DateTime)) impactTime = DateTime.Now;
                // Captures the frame count at this call, not at impactTime.
                _impactFrame = _frame;
                _maxEndFrames = _fps * bufferSeconds;
                _endSeconds = bufferSeconds;
                _impactTime = impactTime;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tries to record a new frame, or signals an error if the amount of lost frames has exceeded its maximum amount
        /// </summary>
        private void VideoSourceNewFrame(object sender, NewFrameEventArgs eventArgs)
        {
            // Raised for every frame until the listener is removed. All work is skipped once
            // IsRecording is false.
            _newFrameCatched = true;
            if (Device.IsRecording)
            {
                var timerNow = DateTime.Now;
                // The first frame of a file starts its clock, so that frame's timestamp is zero.
                if (_oldTime == default(DateTime))
                {
                    _oldTime = DateTime.Now;
                }
                var elapsedTime = timerNow - _oldTime;
                // Before an impact, once more than a minute has passed the writer is closed and
                // reopened on the same path. For example, a frame arriving at 61 s triggers the
                // restart and is written at time zero, because _oldTime is reset and the next
                // check restarts the clock.
                if (elapsedTime.TotalMinutes > _timeToResetM && _canRestart)
                {
                    _impactTime = default(DateTime);
                    _oldTime = default(DateTime);
                    elapsedTime = default(TimeSpan);
                    Logger.Log($"DeviceRecorder[{this.Device.Name}].VideoSourceNewFrame -- Restart recording by time");
                    _writer.Close();
                    SetupWriter();
                }
                try
                {
                    // Both branches write the frame at its offset from _oldTime. The post-impact
                    // branch also counts end frames and blocks further restarts.
                    if (_impactTime == default(DateTime))
                    {
                        using (Bitmap bitmap = new Bitmap(eventArgs.Frame))
                        {
                            _writer.WriteVideoFrame(bitmap, elapsedTime);
                            _frame++;
                            bitmap.Dispose();
                        }
                    }
                    else if (_impactTime != default(DateTime) && Device.IsRecording)
                    {
                        _canRestart = false;
                        using (Bitmap bitmap = new Bitmap(eventArgs.Frame))
                        {
                            _writer.WriteVideoFrame(bitmap, elapsedTime);
                            _countEndFrames++;
                            _frame++;
                            bitmap.Dispose();
                        }

                    }
                }
                catch (Exception ex)
                {
                     // A failed frame is counted and skipped, and recording continues with the
                     // next one.
                     _lostFrames++;
                     Logger.LogError($"Camera: {Device.Name} lost frames {_lostFrames} elapsed time {elapsedTime}");
                }
              

                

                try
                {
                    if (_impactTime != default(DateTime))
                    {
                        // Trimming begins on the first frame at or after impact plus _endSeconds.
                        // For example, an impact at 10:00:05 with 3 s ends on the first frame
                        // stamped 10:00:08 or later.
                        if (timerNow >= _impactTime.Add(TimeSpan.FromSeconds(_endSeconds)))
                        {

                            if (Device.IsRecording)
                            {
                                Logger.Log($"[{Device.Name}]-- Closing Writer");
                                // Closing finalizes the AVI so that ffmpeg reads a complete file.
                                _writer.Close();
                                this._canRestart = true;

                                // Offset of the impact within the file. The clip starts
                                // _startSeconds earlier, clamped at zero. For example, an impact
                                // 20 s in with a 5 s buffer gives a start of 00:00:15.000, and an
                                // impact 3 s in gives 00:00:00.000.
                                var timeSinceImpact = this._impactTime - this._oldTime;
                                Logger.Log($"[{Device.Name}]--Stop Recording Process ContactTime: {timeSinceImpact}");
                                if (timeSinceImpact.TotalSeconds > this._startSeconds)
                                {
                                    timeSinceImpact = timeSinceImpact.Subtract(TimeSpan.FromSeconds(this._startSeconds));
                                }
                                else
                                {
                                    timeSinceImpact = TimeSpan.Zero;
                                }
                                  

                                Logger.Log($"[{Device.Name}]-- Start Seconds: {this._startSeconds} -- End Seconds: {this._endSeconds}");
                                Logger.Log($"[{Device.Name}]-- Impact time: {this._impactTime} -- Init Time: {this._oldTime} -- elapsed Time: {elapsedTime}");
                                // Clip length is the start buffer plus the end buffer, for example
                                // 5 + 3 = 8 s, written as 00:00:08. Both parts are whole seconds,
                                // so the format drops nothing.
                                TimeSpan impTrimEnd =  TimeSpan.FromSeconds(this._startSeconds) + TimeSpan.FromSeconds(this._endSeconds);



                                // Stores the clip's start offset within the main file, after the
                                // buffer is subtracted, not the raw impact offset. GetUrlAndImpact
                                // reports this value.
                                LastTimeSinceContact = timeSinceImpact;
                                var time = timeSinceImpact.ToString(@"hh\:mm\:ss\.fff");
                                var endSeconds = impTrimEnd.ToString(@"hh\:mm\:ss");
                                var arguments = "";
                                var proceso = new Process();
                                // Output and error are redirected and read asynchronously into the
                                // log, so ffmpeg cannot stall on full pipes while WaitForExit
                                // blocks.
                                proceso.StartInfo.RedirectStandardOutput = true;
                                proceso.StartInfo.RedirectStandardError = true;
                                proceso.StartInfo.CreateNoWindow = true;
                                proceso.StartInfo.UseShellExecute = false;

                                proceso.StartInfo.FileName = this.ConverterPath + "ffmpeg.exe";

                                // A missing ffmpeg throws into the catch below, which ends the
                                // recording and unsubscribes without trimming.
                                if(!File.Exists(proceso.StartInfo.FileName))
                                {
                                    var msg = $"The {proceso.StartInfo.FileName} was not found";
                                    Logger.LogError("FFMPEG: "+ msg);

                                    throw new Exception(msg);
                                }

                                // With -ss after -i, ffmpeg reaches the start by decoding and
                                // discarding frames. -t sets the clip length, -b:v sets the
                                // bitrate and -y overwrites an existing output file.
                                arguments = " -i " + QuotePath(this._mainVideoPath) + " -b:v 15000k -ss " + time + " -t " + endSeconds + " -async 1 " + QuotePath(this._trimVideoPath) + " -y";

                                proceso.StartInfo.Arguments = arguments;
                                Logger.Log(arguments);
                                proceso.OutputDataReceived += Proceso_OutputDataReceived;
                                proceso.ErrorDataReceived += Proceso_ErrorDataReceived;
                                proceso.Start();
                                proceso.BeginOutputReadLine();
                                proceso.BeginErrorReadLine();
                                proceso.WaitForExit();
                                // The async reads are cancelled so that the same Process object
                                // can begin reading again for the second run. The logging handlers
                                // stay attached for that run.
                                proceso.CancelOutputRead();
                                proceso.CancelErrorRead();

                                // Second pass over the same range at a lower bitrate, writing the
                                // _sd copy. GetUrlAndImpact returns this copy.
                                arguments = " -i " + QuotePath(this._mainVideoPath) + " -b:v 10000k -ss " + time + " -t " + endSeconds + " -async 1 " + QuotePath(this._trimVideoPathSd) + " -y";
                                proceso.StartInfo.Arguments = arguments;
                                Logger.Log(arguments);
                                proceso.Start();
                                proceso.BeginOutputReadLine();
                                proceso.BeginErrorReadLine();
                                proceso.WaitForExit();
                                proceso.Dispose();
                                // Ends the cycle: the impact and clock are cleared and the
                                // listener is removed, so Record.IsRecording sees this device as
                                // finished.
                                this.Device.IsRecording = false;
                                _impactTime = default(DateTime);
                                _oldTime = default(DateTime);
                                Logger.Log($"[{Device.Name}]-- Removing Listener");
                                _realDevice.RemoveEventListener(VideoSourceNewFrame);
                            }

                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError($"DeviceRecorder[{this.Device.Name}].VideoSourceNewFrame --Error: {ex}");
                    // Any failure while closing or trimming ends the recording and unsubscribes.
                    // The main file is left on disk.
                    this.Device.IsRecording = false;
                    Logger.Log($"DeviceRecorder[{this.Device.Name}].VideoSourceNewFrame --Removing Listener");
                    _realDevice.RemoveEventListener(VideoSourceNewFrame);
                }
                
            }
        }

        private static string QuotePath(string path)
        {
            // Strips embedded double quotes and wraps the path in quotes, so a path containing
            // spaces stays a single ffmpeg argument. Null becomes an empty quoted argument.
            return "\"" + (path ?? string.Empty).Replace("\"", string.Empty) + "\"";
        }

        private void Proceso_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            Logger.LogError($"DeviceRecorder[{this.Device.Name}].ErrorDataReceived: "+e.Data);
        }

        private void Proceso_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Standard output lines from ffmpeg are logged at the error level too.
            Logger.LogError($"DeviceRecorder[{this.Device.Name}].OutputDataReceived: " + e.Data);
        }

        /// <summary>
        ///     Sets the parameters of the webcam recording video file
        /// </summary>
        private void SetupWriter()
        {
            // Picks the capture mode with the highest average frame rate, breaking ties by larger
            // pixel count. For example, 1920x1080 at 30 and 1280x720 at 60 give 60 fps at
            // 1280x720. With no modes it falls back to 1920x1080 at 30 fps. It runs at every start
            // and at every one-minute restart.
            Logger.Log($"DeviceRecorder[{this.Device.Name}].SetupWriter");
            var height = 1080;
            var width = 1920;
            var fps = 30;
          
            if(_realDevice.VideoSource.VideoCapabilities.Length == 0)
            {
                Logger.LogError($"The device cannot be setup due to not have video capabilities. Set default values (FPS:30 - Resolution [1920*1080])");
            }
            else
            {
                foreach (var cap in _realDevice.VideoSource.VideoCapabilities)
                {
                    Logger.Log($"DeviceRecorder[{this.Device.Name}].SetupWriter VideoCap: "+JsonConvert.SerializeObject(cap.AverageFrameRate));
                }

                //Just Recording upper 14AFR
                var videoMax = _realDevice.VideoSource.VideoCapabilities.Where(cap => cap.AverageFrameRate > 14).OrderByDescending(cap => cap.AverageFrameRate).FirstOrDefault();
                var videoCap = _realDevice.VideoSource.VideoCapabilities.OrderByDescending(cap => cap.AverageFrameRate).ThenByDescending(cap => cap.FrameSize.Height * cap.FrameSize.Width).First();

                fps = videoCap.AverageFrameRate;
                height = videoCap.FrameSize.Height;
                width = videoCap.FrameSize.Width;
            }

           

            

            // _fps feeds the frame counts computed in StartRecording and StopRecording.
            _fps = fps;
            Logger.Log($"DeviceRecorder[{this.Device.Name}].SetupWriter -- FPS: {_fps} -- Resolution: {width}x{height}");
            // Bitrate is half the pixels per second: 1920*1080*30/2 = 31,104,000.
            _writer = new VideoFileWriter
            {
                Width = width,
                Height = height,
                FrameRate = fps,
                VideoCodec = VideoCodec.MPEG4,
                AudioCodec = AudioCodec.None,
                BitRate = width * height * fps / 2
            };

            // Opens the file at _mainVideoPath, so SetFilePaths must have run first.
            _writer.Open(this._mainVideoPath);
        }

        private void RemoveTemporaryMainVideo()
        {
            RemoveFile(_mainVideoPath);
        }

        public void RemoveTrimVideos()
        {
            RemoveFile(_trimVideoPathSd);
            RemoveFile(_trimVideoPath);
        }

        private void RemoveFile(string path)
        {
            // File.Exists returns false for null or missing paths, so removing before any path is
            // set does nothing.
            if (File.Exists(path))
                File.Delete(path);
        }

        /// <summary>
        /// Returns the SD trim path together with the clip's start offset within the main
        /// recording.
        /// </summary>
        public (string,TimeSpan) GetUrlAndImpact()
        {
            return (this._trimVideoPathSd,this.LastTimeSinceContact);
        }

        public bool CopyVideo(string uri)
        {
            // Copies the full-bitrate trim. File.Copy without overwrite throws if uri already
            // exists.
            if(File.Exists(_trimVideoPath))
            {
                File.Copy(_trimVideoPath, uri);
                return true;
            }

            return false;
        }
    }
}
