/*
 * Downloads a file from a URL to a local path, resumes from whatever bytes the target file already
 * holds, and can be paused from another thread. The total length is read once, lazily, through
 * ContentLength. It comes from SourceStream when that is set and from an HTTP HEAD request
 * otherwise, and Start may correct it from the GET response. Start opens the target for append or
 * create, sends a ranged GET, copies the body chunk by chunk, and updates BytesWritten and
 * Progress as it goes. Pause clears the volatile run flag that the copy loop checks before each
 * chunk, while StartDebug touches no network and only advances BytesWritten on a timer.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using RenneTo.DownloadManager.Common.Exceptions;
using RenneTo.DownloadManager.Common.Extensions;
using RenneTo.DownloadManager.Domain.Models;
using RenneTo.DownloadManager.Repository.EntityFramework;
using Microsoft.Extensions.Logging;

namespace RenneTo.DownloadManager.Business.Download
{
    public class FileDownloadClient : IFileDownloadClient
    {
        private readonly ILogger<FileDownloadClient> _logger;
        /// <summary>
        /// Cached after first read; 0 means the HEAD request failed and -1 that it reported no
        /// length, and Start then retries from the GET response.
        /// </summary>
        private long? _contentLength = null;
        /// <summary>
        /// Volatile so that a Pause call on another thread is seen by the loop in Start or
        /// StartDebug, each of which sets it back to true on entry.
        /// </summary>
        private volatile bool _allowedToRun = true;

        public bool DisposeOnCompletion { get; set; } = true;
        /// <summary>
        /// Size of the buffer allocated for each read in Start; a single read may return fewer
        /// bytes.
        /// </summary>
        public int ChunkSizeInBytes { get; set; } = 10000;
        /// <summary>
        /// Receives BytesWritten once before copying starts and then at most about once per second
        /// while copying; null disables reporting.
        /// </summary>
        public IProgress<long> Progress { get; set; } = null;

        /// <summary>
        /// Set from the target file's size before a resume, reset to 0 when the server ignores the
        /// range, and incremented after each chunk is written.
        /// </summary>
        public long BytesWritten { get; private set; }

        /// <summary>
        /// The first read calls GetContentLength, which may block on a HEAD request; later reads
        /// return the cached value, which Start can overwrite.
        /// </summary>
        public long ContentLength
        {
            get
            {
                if (_contentLength.HasValue == false)
                {
                    _contentLength = GetContentLength();
                }

                return _contentLength.Value;
            }
        }

        public Stream SourceStream { get; set; }
        public string SourceUrl { get; set; }
        public string TargetPath { get; set; }

        /// <summary>
        /// Reads ContentLength, so checking this can trigger the HEAD request.
        /// </summary>
        public bool Done { get => ContentLength == BytesWritten; }

        public FileDownloadClient(ILogger<FileDownloadClient> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Uses the length of SourceStream when one is set; otherwise sends HEAD and returns the
        /// reported ContentLength, or 0 after logging any exception.
        /// </summary>
        private long GetContentLength()
        {
            if (SourceStream != null)
            {
                return this.SourceStream.Length;
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(SourceUrl);
            request.Method = "HEAD";
            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    return response.ContentLength;
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "GetContentLength() error:");
                return 0;
            }
        }

        /// <summary>
        /// Returns true only when the response stream reaches its end. A Pause or a read that times
        /// out returns false and keeps the partial file for a later resume; other exceptions
        /// propagate after the file is closed.
        /// </summary>
        public async Task<bool> Start()
        {
            _allowedToRun = true;
            bool result = false;

            _ = ContentLength; // to force init of ContentLength value

            FileStream saveFileStream = null;
            try
            {
                // check a directory
                var saveDirectory = Path.GetDirectoryName(TargetPath);
                // For a bare file name GetDirectoryName yields an empty value, so nothing is
                // created and the current directory is used.
                if (string.IsNullOrWhiteSpace(saveDirectory) == false && Directory.Exists(saveDirectory) == false)
                {
                    Directory.CreateDirectory(saveDirectory);
                }

                // check file exist
                if (File.Exists(TargetPath))
                {
                    var fileInfo = new FileInfo(TargetPath);
                    // Resume offset: with 4000 bytes already on disk, the GET below asks for bytes
                    // from offset 4000 onward.
                    BytesWritten = fileInfo.Length;
                }
                else
                {
                    BytesWritten = 0;
                }

                Progress?.Report(BytesWritten);

                // open file
                if (BytesWritten > 0 || File.Exists(TargetPath))
                {
                    // Append keeps the existing bytes so the ranged body continues them, and
                    // FileShare.ReadWrite lets others open the file while it is being written.
                    saveFileStream = new FileStream(TargetPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                }
                else
                {
                    saveFileStream = new FileStream(TargetPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                }

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(SourceUrl);
                request.Method = "GET";
                // Sends a Range header starting at the resume offset; a server that ignores it
                // returns the whole body, so the file is then started over.
                request.AddRange(BytesWritten);

                using (WebResponse response = await request.GetResponseAsync())
                {
                    // Any status other than 206 after a range request means the body starts at
                    // byte 0, so the file is truncated and the count restarted rather than a full
                    // copy being appended to the partial one.
                    if (BytesWritten > 0 && ((HttpWebResponse)response).StatusCode != HttpStatusCode.PartialContent)
                    {
                        saveFileStream.Dispose();
                        saveFileStream = new FileStream(TargetPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                        BytesWritten = 0;
                    }

                    // Taken only when HEAD gave 0 or -1; for example, 4000 bytes written plus a
                    // 206 reporting 6000 gives a total of 10000.
                    if (ContentLength <= 0)
                    {
                        // With a range request the response length covers only the remaining
                        // bytes, so the bytes already written are added.
                        _contentLength = BytesWritten + response.ContentLength;
                    }

                    using (Stream responseStream = response.GetResponseStream())
                    {
                        var lastTime = DateTime.Now;
                        while (_allowedToRun)
                        {
                            var buffer = new byte[ChunkSizeInBytes];
                            int bytesRead = 0;
                            try
                            {
                                // Each read gets its own 20000 ms token, so the limit applies per
                                // chunk, not to the whole download.
                                using var cts = new CancellationTokenSource();
                                cts.CancelAfter(20000);
                                bytesRead = await responseStream.ReadAsync(buffer, cts.Token);
                            }
                            catch (TaskCanceledException tce)
                            {
                                _logger.LogDebug("Load of fragment take longer that XXX");
                                // Leaves the loop with result still false; the bytes copied so far
                                // stay in the file.
                                break;
                            }

                            // A zero-byte read marks the end of the body and is the only path that
                            // sets result to true.
                            if (bytesRead == 0)
                            {
                                result = true;
                                break;
                            }

                            await saveFileStream.WriteAsync(buffer, 0, bytesRead);
                            BytesWritten += bytesRead;

                            // Throttles reporting to one report per elapsed second, so the final
                            // count may not be reported once the loop ends.
                            if ((DateTime.Now - lastTime).TotalSeconds > 1)
                            {
                                Progress?.Report(BytesWritten);
                                lastTime = DateTime.Now;
                            }
                        }

                        // Reached after a Pause, a timeout or the end of the body, so every
                        // written chunk is flushed before the finally block closes the file.
                        await saveFileStream.FlushAsync();
                    }
                }
            }
            catch (Exception e)
            {
                throw;
            }
            finally
            {
                saveFileStream?.Close();
                saveFileStream?.Dispose();
            }

            return result;
        }
        
        /// <summary>
        /// Uses 114857600 as the length when none is cached or it is 0, then adds 1234567 to
        /// BytesWritten every second until that length is reached or Pause is called. The
        /// substituted length stays in the cache afterwards.
        /// </summary>
        public async Task<bool> StartDebug()
        {
            _allowedToRun = true;

            // check a directory
            var saveDirectory = Path.GetDirectoryName(TargetPath);
            if (string.IsNullOrWhiteSpace(saveDirectory) == false && Directory.Exists(saveDirectory) == false)
            {
                Directory.CreateDirectory(saveDirectory);
            }

            // check file create
            if (File.Exists(TargetPath) == false)
            {
                File.Create(TargetPath);
            }

            if (_contentLength == null || _contentLength == 0)
            {
                _contentLength = 114857600;
            }

            BytesWritten = 0;
            // Because BytesWritten grows in fixed steps, it can overshoot the length by up to one
            // step.
            while (_allowedToRun && (BytesWritten < _contentLength))
            {
                await Task.Delay(TimeSpan.FromSeconds(1));
                BytesWritten += 1234567;
                Progress?.Report(BytesWritten);
            }

            // True when the loop ended by reaching the length, false when Pause cleared the flag.
            return _allowedToRun;
        }

        /// <summary>
        /// Only signals the loop: a running Start first finishes its current read and write, then
        /// returns false.
        /// </summary>
        public void Pause()
        {
            _allowedToRun = false;
        }
    }
}
