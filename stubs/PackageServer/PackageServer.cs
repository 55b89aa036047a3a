// Stand-in for the vendor's package repository that the download manager reads version lists
// and packages from: serves the files of one folder on 127.0.0.1, with HEAD and byte ranges.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace PackageServer
{
    public class PackageServer : IDisposable
    {
        private readonly string _root;
        private readonly HttpListener _listener = new HttpListener();
        private readonly int _bytesPerSecond;

        public string BaseUrl { get; }

        /// <summary>
        /// With bytesPerSecond above 0 the bodies are sent no faster than that, as over a slow line.
        /// </summary>
        public PackageServer(string root, int port, int bytesPerSecond = 0)
        {
            _bytesPerSecond = bytesPerSecond;
            _root = Path.GetFullPath(root);
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }

                _ = Task.Run(() => Answer(context));
            }
        }

        private async Task Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            // One request a connection: the listener resets idle kept-alive connections, which a
            // client that pooled them would see as a failed request.
            response.KeepAlive = false;
            try
            {
                var path = Path.GetFullPath(Path.Combine(_root, Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/')));
                if (!path.StartsWith(_root) || !File.Exists(path))
                {
                    response.StatusCode = 404;
                    return;
                }

                using var file = File.OpenRead(path);
                long from = 0, to = file.Length - 1;
                var range = request.Headers["Range"];
                if (range != null && range.StartsWith("bytes="))
                {
                    // Only one range of the form bytes=start- or bytes=start-end is read; HTTP
                    // also allows several ranges in one header and the suffix form bytes=-N, which
                    // this stub does not parse.
                    var bounds = range.Substring(6).Split('-');
                    from = long.Parse(bounds[0]);
                    if (bounds[1].Length > 0) to = Math.Min(to, long.Parse(bounds[1]));
                    if (from > to)
                    {
                        response.StatusCode = 416;
                        response.Headers["Content-Range"] = $"bytes */{file.Length}";
                        return;
                    }

                    response.StatusCode = 206;
                    response.Headers["Content-Range"] = $"bytes {from}-{to}/{file.Length}";
                }

                response.Headers["Accept-Ranges"] = "bytes";
                response.ContentLength64 = to - from + 1;
                Console.WriteLine($"{request.HttpMethod} {request.Url.AbsolutePath} {response.StatusCode} bytes {from}-{to}");
                if (request.HttpMethod == "HEAD") return;

                file.Position = from;
                // In the slow-line mode each chunk is a tenth of the rate, with a 100 ms pause
                // after it, so 1000 bytes a second goes out as 100-byte chunks ten times a second.
                var buffer = new byte[_bytesPerSecond > 0 ? Math.Max(1, _bytesPerSecond / 10) : 81920];
                var left = to - from + 1;
                while (left > 0)
                {
                    var read = await file.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, left));
                    if (read == 0) break;
                    await response.OutputStream.WriteAsync(buffer, 0, read);
                    left -= read;
                    if (_bytesPerSecond > 0) await Task.Delay(100);
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine($"{request.HttpMethod} {request.Url}: {exception.Message}");
            }
            finally
            {
                response.Close();
            }
        }

        public void Dispose() => _listener.Close();

        /// <summary>
        /// PackageServer FOLDER [PORT [BYTES_PER_SECOND]]: serves FOLDER on http://127.0.0.1:PORT/
        /// (default 5180) until Enter.
        /// </summary>
        public static void Main(string[] args)
        {
            using var server = new PackageServer(args.Length > 0 ? args[0] : ".", args.Length > 1 ? int.Parse(args[1]) : 5180,
                args.Length > 2 ? int.Parse(args[2]) : 0);
            server.Start();
            Console.WriteLine($"Serving {server._root} on {server.BaseUrl} (Enter stops)");
            Console.ReadLine();
        }
    }
}
