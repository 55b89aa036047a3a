// Stand-in for the calibration service that HawkService calls (the service is not rebuilt). It listens on
// 127.0.0.1 only and answers api/v1/Hawk/ping, request-calibration and request-calibration-mm: the calibration
// file and the device height are worked out from the wand samples posted, and kept per device.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalibrationServerStandIn
{
    /// <summary>
    /// Start begins the accept loop, and each request is answered on its own task; the loop ends
    /// when GetContextAsync throws once the listener is closed. Calibrate and Height share the
    /// heights dictionary, keyed "model/serial": a request-calibration-mm query finds a height only
    /// after a Completed calibration for that device, and a later one overwrites it. Ping answers
    /// with how many devices have a height. Any exception while handling a request, such as a
    /// missing field in the posted body, becomes a 400 whose body is the exception's message.
    /// </summary>
    public class CalibrationServer : IDisposable
    {
        /// <summary>The longest mean error of the wand's point separations, in millimetres.</summary>
        public const double MaxMeanWandErrorMM = 10;
        /// <summary>The steepest tilt of the ground-plane wand, in degrees.</summary>
        public const double MaxGroundPlaneSkewDegrees = 5;
        private const string Token = "calibration";

        private readonly HttpListener listener = new HttpListener();
        /// <summary>The height of each device's last completed calibration, by model and serial.</summary>
        private readonly ConcurrentDictionary<string, double> heights = new ConcurrentDictionary<string, double>();
        private int requests;

        public string BaseUrl { get; }
        public event Action<string> Log;

        public CalibrationServer(int port)
        {
            BaseUrl = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(BaseUrl);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath.TrimEnd('/');
            int status = 200;
            object answer;
            try
            {
                if (path.EndsWith("/api/v1/Hawk/ping"))
                    answer = (uint)heights.Count;
                else if (path.EndsWith("/api/v1/Hawk/request-calibration") && request.HttpMethod == "POST")
                {
                    var body = JObject.Parse(new StreamReader(request.InputStream).ReadToEnd());
                    if ((string)body["Token"] != Token) { status = 401; answer = "Unknown token"; }
                    else answer = new { CalibrationId = $"cal-{System.Threading.Interlocked.Increment(ref requests)}", CalibrationResult = Calibrate((JObject)body["CalibrationWand"]) };
                }
                else if (path.EndsWith("/api/v1/Hawk/request-calibration-mm"))
                    answer = Height(request.QueryString["ModelNumber"], request.QueryString["DeviceSerial"]);
                else { status = 404; answer = "No such route"; }
            }
            catch (Exception e) { status = 400; answer = e.Message; }

            Log?.Invoke($"{request.HttpMethod} {request.Url.PathAndQuery} -> {status} {JsonConvert.SerializeObject(answer)}");
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Completed with a calibration file (base64 JSON) when the samples hold up; otherwise Failed, with the
        /// reason where the file would be.
        /// </summary>
        private object Calibrate(JObject wand)
        {
            var sets = wand["SampleSets"].Select(Points).Where(p => p.Length >= 2).ToArray();
            var azimuth = Points(wand["ZeroAzimuthSampleSet"]);
            var ground = Points(wand["OrthogonalSampleSet"]);
            if (sets.Length < 2 || azimuth.Length < 2 || ground.Length < 2)
                return Failed($"Not enough wand samples: {sets.Length} sample sets, {azimuth.Length} centre line and {ground.Length} ground plane points.");

            // Each world point's distance from the wand's first point against the wand's own separations.
            var separations = wand["WandPointSeparations"].Select(s => (double)s).ToArray();
            var errors = sets.SelectMany(p => p.Skip(1).Take(separations.Length - 1).Select((q, i) => Math.Abs(Distance(p[0], q) - separations[i + 1]))).ToArray();
            double meanError = errors.Length == 0 ? double.MaxValue : errors.Average();
            if (meanError > MaxMeanWandErrorMM)
                return Failed($"Calibration rejected: mean wand error {meanError:0.0} mm exceeds {MaxMeanWandErrorMM} mm.");

            var along = Subtract(ground.Last(), ground[0]);
            double skew = Math.Asin(Math.Abs(along[1]) / Distance(ground[0], ground.Last())) * 180 / Math.PI;
            if (skew > MaxGroundPlaneSkewDegrees)
                return Failed($"Calibration rejected: ground plane skew {skew:0.0} degrees exceeds {MaxGroundPlaneSkewDegrees} degrees.");

            var device = wand["DeviceInfo"];
            double height = -ground.Average(p => p[1]);
            var line = Subtract(azimuth.Last(), azimuth[0]);
            var file = new
            {
                ModelNumber = (string)device["ModelNumber"],
                SerialNumber = (string)device["SerialNumber"],
                HeightMM = Math.Round(height, 1),
                CentreLineDegrees = Math.Round(Math.Atan2(line[2], -line[0]) * 180 / Math.PI, 2),
                GroundPlaneSkewDegrees = Math.Round(skew, 2),
                MeanWandErrorMM = Math.Round(meanError, 3),
                SampleSets = sets.Length
            };
            heights[file.ModelNumber + "/" + file.SerialNumber] = height;
            return new { Status = "Completed", File = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(file))) };
        }

        private static object Failed(string reason) => new { Status = "Failed", File = reason };

        private object Height(string model, string serial)
        {
            if (!heights.TryGetValue(model + "/" + serial, out var mm))
                return new { HeightMM = (double?)null, Error = $"No completed calibration for {model} {serial}.", HeightFriendly = (string)null };
            double inches = mm / 25.4;
            return new { HeightMM = (double?)Math.Round(mm, 1), Error = (string)null, HeightFriendly = $"{Math.Floor(inches / 12)} ft {inches % 12:0.#} in" };
        }

        private static double[][] Points(JToken set) =>
            set?["WorldPoints"]?.Select(p => new[] { (double)p["X"], (double)p["Y"], (double)p["Z"] }).ToArray() ?? new double[0][];

        private static double[] Subtract(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };

        private static double Distance(double[] a, double[] b) => Math.Sqrt(Subtract(a, b).Sum(d => d * d));

        public void Dispose() => listener.Close();
    }
}
