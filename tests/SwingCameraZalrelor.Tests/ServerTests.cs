/*
 * Integration tests that start the Swing Camera web host in this process and drive it over HTTP
 * with a shared client. ServerFixture is created once for the class and supplies the base address
 * and a temporary folder that later serves as the converter path and the parent of the video
 * folders. Most recording tests go through RecordClip, which calls StartRecording to set the
 * output folder and converter, activate a camera and start recording, then stops and polls until
 * the record is finished. Tests in the class share one host, so records and previews left by one
 * test can still show up in another test's status.
 */
using Accord.Video.FFMPEG;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SwingCameraZalrelor.Host;
using SwingCameraZalrelor.SwingCamera;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace SwingCameraZalrelor.Tests
{
    /// <summary>Startup served on a free local port, and a folder whose ffmpeg.exe leads to Debian's ffmpeg.</summary>
    public class ServerFixture : IDisposable
    {
        private readonly IDisposable _host;
        public readonly HttpClient Client;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "swingcamera-" + Guid.NewGuid().ToString("N")) + "/";

        public ServerFixture()
        {
            Logger.Init();
            // Binding a listener to port 0 makes the OS pick a free loopback port; the listener is
            // stopped right away so the web host can bind that port by URL.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = "http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _host = WebApp.Start<Startup>(url);
            Client = new HttpClient { BaseAddress = new Uri(url) };
            Directory.CreateDirectory(Folder);
            // The link is named ffmpeg.exe inside Folder, and StartRecording passes Folder as
            // ConverterPath by default; WaitForExit ensures the link exists before any test
            // records.
            Process.Start("ln", $"-s /usr/bin/ffmpeg {Folder}ffmpeg.exe").WaitForExit();
        }

        public void Dispose()
        {
            Client.Dispose();
            _host.Dispose();
            // Recursive delete removes the link and every per-test video folder created under
            // Folder.
            Directory.Delete(Folder, true);
        }
    }

    public class ServerTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// Device moniker activated for recording; the second camera, with suffix 1, is used only
        /// for preview, so preview tests do not touch the recording camera.
        /// </summary>
        private const string Camera = "@device:pnp:stand-in-camera-0";
        private readonly ServerFixture _server;

        public ServerTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// A null body sends a GET, and any other body sends a POST. A string body is sent
        /// unchanged, so "" posts an empty body and "[]" a raw JSON array, while other objects are
        /// serialized to JSON. Status and body are returned even on error codes, so tests can
        /// assert on failures.
        /// </summary>
        private async Task<(int status, string body)> Call(string path, object body = null)
        {
            var content = body == null ? null : new StringContent(body as string ?? JsonConvert.SerializeObject(body));
            var response = content == null ? await _server.Client.GetAsync(path) : await _server.Client.PostAsync(path, content);
            return ((int)response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        private async Task<string> StartRecording(string videos, string converter = null)
        {
            // Folder ends with "/", so per-test paths can be built by plain concatenation.
            await Call("/swingcamera/uri", new { Uri = videos, ConverterPath = converter ?? _server.Folder });
            await Call("/swingcamera/activate", new[] { Camera });
            // Returns null for RecordId if the reply has no such field; BufferSeconds of 1 keeps
            // clips short.
            return (string)JObject.Parse((await Call("/swingcamera/startrecording", new { BufferSeconds = 1 })).body)["RecordId"];
        }

        /// <summary>Records one clip into its own folder and waits until the record is finished.</summary>
        private async Task<(string recordId, string videos)> RecordClip(string converter = null)
        {
            // Each clip gets its own GUID-named subfolder, so file counts in a test never include
            // clips from other tests.
            var videos = _server.Folder + Guid.NewGuid().ToString("N") + "/";
            Directory.CreateDirectory(videos);
            var recordId = await StartRecording(videos, converter);
            await Call("/swingcamera/stoprecording", new { RecordId = recordId, BufferSeconds = 1, ImpactTime = DateTime.Now });
            // Polls up to 100 times with 100 ms pauses, roughly 10 seconds. It stops as soon as
            // the reply no longer contains "false". On timeout it returns anyway, and the caller's
            // assertions on RecordFinished then fail.
            for (int i = 0; i < 100 && (await Call("/swingcamera/recordfinished?recordId=" + recordId)).body.Contains("false"); i++)
                await Task.Delay(100);
            return (recordId, videos);
        }

        [Fact]
        public async Task ListsAndActivatesCameras()
        {
            Assert.Equal((200, "Swing Camera V1.0"), await Call("/"));
            var devices = JArray.Parse((await Call("/swingcamera/devices")).body);
            Assert.Equal(new[] { "Stand-in Camera", "Stand-in Camera 1" }, devices.Select(d => (string)d["Name"]));
            var (status, body) = await Call("/swingcamera/activate", new[] { Camera });
            Assert.Equal(200, status);
            Assert.StartsWith("Activated successfully", body);
        }

        [Fact]
        public async Task RecordsAndTrimsAClipAtTheImpact()
        {
            await Call("/swingcamera/activate", "[]");
            // With an empty camera list, starting a recording answers with Ok false rather than an
            // HTTP error.
            Assert.False((bool)JObject.Parse((await Call("/swingcamera/startrecording", new { BufferSeconds = 1 })).body)["Ok"]);
            // An empty POST body gives 400 with the text BadBody, unlike the JSON reply above.
            Assert.Equal((400, "ERROR: BadBody"), await Call("/swingcamera/startrecording", ""));

            var (recordId, videos) = await RecordClip();

            Assert.Equal("{\"RecordFinished\":true}", (await Call("/swingcamera/recordfinished?recordId=" + recordId)).body);
            Assert.Contains("{\"RecordId\":\"" + recordId + "\",\"IsRecording\":false}", (await Call("/swingcamera/status")).body);
            var clips = Directory.GetFiles(videos, "*_trim*.avi");
            // Two trimmed clips are expected in the folder for the single activated camera,
            // matched by the _trim pattern.
            Assert.Equal(2, clips.Length);
            Assert.All(clips, clip => Assert.True(new FileInfo(clip).Length > 0));
        }

        [Fact]
        public async Task TrimsWithAConverterThatLogsMoreThanAPipeHolds()
        {
            var converter = _server.Folder + "verbose/";
            Directory.CreateDirectory(converter);
            // The script writes 200000 x bytes plus a newline to stderr before running the real
            // ffmpeg. That is more than a typical 64 KiB pipe buffer, so the trim must still
            // finish when the converter logs this much.
            File.WriteAllText(converter + "ffmpeg.exe", "#!/bin/sh\nhead -c 200000 /dev/zero | tr '\\0' x >&2\necho >&2\nexec /usr/bin/ffmpeg \"$@\"\n");
            // The script needs the execute bit before the host can start it as the converter.
            Process.Start("chmod", $"+x {converter}ffmpeg.exe").WaitForExit();

            var (recordId, videos) = await RecordClip(converter);

            Assert.Equal("{\"RecordFinished\":true}", (await Call("/swingcamera/recordfinished?recordId=" + recordId)).body);
            Assert.Equal(2, Directory.GetFiles(videos, "*_trim*.avi").Length);
        }

        [Fact]
        public async Task TrimsFromTheStartFrameAndShrinksForQuality()
        {
            var (_, videos) = await RecordClip();
            var clip = Directory.GetFiles(videos, "*_trim.avi").Single();

            new VideoManager().TrimVideo(clip, 30, 10, 14, videos + "cut.avi", 0);
            // Starting the trim at frame 10 should make its first frame match frame 10 of the
            // source. The box edge may differ by up to 4 pixels, which allows for re-encoding.
            Assert.InRange(BoxAt(videos + "cut.avi", 0) - BoxAt(clip, 10), -4, 4);
            // The same call with a trailing 1 is expected to give a 480 by 320 output.
            new VideoManager().TrimVideo(clip, 30, 0, 4, videos + "cut_sd.avi", 0, 1);
            using (var reader = new VideoFileReader())
            {
                reader.Open(videos + "cut_sd.avi");
                Assert.Equal((480, 320), (reader.Width, reader.Height));
            }
        }

        /// <summary>Left edge of the stand-in camera's white box in the given frame of a video.</summary>
        private static int BoxAt(string video, int index)
        {
            using (var reader = new VideoFileReader())
            {
                reader.Open(video);
                // Frames before the wanted index are read and disposed only to advance the reader.
                for (int i = 0; i < index; i++)
                    reader.ReadVideoFrame().Dispose();
                using (var frame = reader.ReadVideoFrame())
                    return Enumerable.Range(0, frame.Width).First(x => frame.GetPixel(x, frame.Height / 2).R > 150);
            }
        }

        [Fact]
        public async Task PlaysExportsAndResetsRecords()
        {
            var (recordId, videos) = await RecordClip();
            var play = JObject.Parse((await Call("/swingcamera/playurl", new { RecordId = recordId, Moniker = Camera })).body);
            // VideoUrl is checked as a local file path, not fetched over HTTP.
            Assert.True(File.Exists((string)play["VideoUrl"]));
            var export = videos + "export.avi";
            Assert.Equal(200, (await Call("/swingcamera/video/export", new { RecordId = recordId, Moniker = Camera, Uri = export })).status);
            Assert.True(new FileInfo(export).Length > 0);

            // A second recording in progress shows that reset with a RecordId removes only that
            // record.
            var recording = await StartRecording(videos);
            Assert.Equal((200, "OK"), await Call("/swingcamera/reset", new { RecordId = recordId }));
            var status = (await Call("/swingcamera/status")).body;
            Assert.DoesNotContain(recordId, status);
            Assert.Contains("{\"RecordId\":\"" + recording + "\",\"IsRecording\":true}", status);
            // Reset with Guid.Empty leaves the status list empty, including the recording still in
            // progress.
            Assert.Equal((200, "OK"), await Call("/swingcamera/reset", new { RecordId = Guid.Empty }));
            Assert.Equal("[]", (await Call("/swingcamera/status")).body);
        }

        [Fact]
        public async Task PreviewsFramesUntilStopped()
        {
            var camera = new { Moniker = "@device:pnp:stand-in-camera-1" };
            Assert.Equal("Preview successfully created", (await Call("/swingcamera/start-preview", camera)).body);
            // The frame comes back as base64 text; FF D8 is the JPEG start-of-image marker.
            var jpeg = Convert.FromBase64String((await Call("/swingcamera/frame-image", camera)).body.Trim());
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2));
            Assert.Equal(200, (await Call("/swingcamera/stop-preview", camera)).status);
            // A second stop for the same moniker answers 500 because its preview is already gone.
            Assert.Equal(500, (await Call("/swingcamera/stop-preview", camera)).status);
            Assert.Equal("Error: Could not find the moniker", (await Call("/swingcamera/frame-image", camera)).body);

            await Call("/swingcamera/start-preview", camera);
            // stop-stream also ends a preview, after which frame-image no longer finds the
            // moniker.
            Assert.Equal((200, "OK"), await Call("/swingcamera/stop-stream", camera));
            Assert.Equal("Error: Could not find the moniker", (await Call("/swingcamera/frame-image", camera)).body);
            Assert.Equal((200, "OK"), await Call("/swingcamera/release"));
            await Task.Delay(200); // release stops the cameras on its own thread
        }

        [Fact]
        public async Task AnswersProcessTestStreamAndUnknownPaths()
        {
            // The PID matches the test process because WebApp.Start hosts the server in this
            // process.
            Assert.Equal(Process.GetCurrentProcess().Id, (int)JObject.Parse((await Call("/swingcamera/process")).body)["PID"]);
            Assert.Equal((200, "OK"), await Call("/swingcamera/test"));
            Assert.Equal(404, (await Call("/swingcamera/unknown")).status);
            // ResponseHeadersRead returns once headers arrive, so the test can read the first
            // event line without waiting for the open-ended stream to end.
            using (var response = await _server.Client.GetAsync("/swingcamera/stream", HttpCompletionOption.ResponseHeadersRead))
            using (var reader = new StreamReader(await response.Content.ReadAsStreamAsync()))
            {
                Assert.Equal("text/event-stream", response.Content.Headers.ContentType.MediaType);
                Assert.StartsWith("data: Middleware 0 at", await reader.ReadLineAsync());
            }
        }
    }
}
