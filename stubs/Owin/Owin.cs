// Stand-in for Owin / Microsoft.Owin / Microsoft.Owin.Hosting: the members SwingCameraZalrelor calls,
// on a small working host over System.Net.HttpListener.
using Microsoft.Owin;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Owin
{
    public interface IAppBuilder
    {
        IAppBuilder Use(Func<IOwinContext, Func<Task>, Task> handler);
    }
}

namespace Microsoft.Owin
{
    public struct PathString
    {
        public PathString(string value) { Value = value; }
        public string Value { get; }
    }

    public interface IOwinContext
    {
        IOwinRequest Request { get; }
        IOwinResponse Response { get; }
    }

    public interface IOwinRequest
    {
        PathString Path { get; }
        string Method { get; }
        Stream Body { get; }
        NameValueCollection Query { get; }
    }

    public interface IOwinResponse
    {
        int StatusCode { get; set; }
        string ContentType { get; set; }
        IDictionary<string, string[]> Headers { get; }
        Stream Body { get; }
        Task WriteAsync(string text);
        Task WriteAsync(byte[] data);
    }

    internal class OwinContext : IOwinContext, IOwinRequest, IOwinResponse
    {
        private readonly HttpListenerContext _context;
        private bool _headersSent;

        public OwinContext(HttpListenerContext context) { _context = context; }

        public IOwinRequest Request => this;
        public IOwinResponse Response => this;

        public PathString Path => new PathString(_context.Request.Url.AbsolutePath);
        public string Method => _context.Request.HttpMethod;
        Stream IOwinRequest.Body => _context.Request.InputStream;
        public NameValueCollection Query => _context.Request.QueryString;

        public int StatusCode { get => _context.Response.StatusCode; set => _context.Response.StatusCode = value; }
        public string ContentType { get => _context.Response.ContentType; set => _context.Response.ContentType = value; }
        public IDictionary<string, string[]> Headers { get; } = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        Stream IOwinResponse.Body => _context.Response.OutputStream;

        public Task WriteAsync(string text) => WriteAsync(Encoding.UTF8.GetBytes(text));

        public Task WriteAsync(byte[] data)
        {
            SendHeaders();
            return _context.Response.OutputStream.WriteAsync(data, 0, data.Length);
        }

        // Headers go out with the first bytes of the body.
        internal void SendHeaders()
        {
            if (_headersSent) return;
            _headersSent = true;
            foreach (var header in Headers)
            {
                if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    _context.Response.ContentType = header.Value.LastOrDefault();
                else
                    _context.Response.Headers[header.Key] = string.Join(",", header.Value);
            }
        }
    }

    internal class AppBuilder : global::Owin.IAppBuilder
    {
        internal readonly List<Func<IOwinContext, Func<Task>, Task>> Middleware = new List<Func<IOwinContext, Func<Task>, Task>>();

        public global::Owin.IAppBuilder Use(Func<IOwinContext, Func<Task>, Task> handler)
        {
            Middleware.Add(handler);
            return this;
        }

        // Runs the middleware in order; a request that none answers gets 404.
        internal Task Invoke(IOwinContext context, int index = 0)
        {
            if (index == Middleware.Count)
            {
                context.Response.StatusCode = 404;
                return Task.CompletedTask;
            }
            return Middleware[index](context, () => Invoke(context, index + 1));
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        /// <summary>Builds the app with T.Configuration(IAppBuilder) and serves it at url until disposed.</summary>
        public static IDisposable Start<T>(string url)
        {
            var app = new AppBuilder();
            var startup = Activator.CreateInstance(typeof(T));
            typeof(T).GetMethod("Configuration", new[] { typeof(global::Owin.IAppBuilder) }).Invoke(startup, new object[] { app });

            var listener = new HttpListener();
            listener.Prefixes.Add(url.TrimEnd('/') + "/");
            listener.Start();
            Task.Run(() => Listen(listener, app));
            return listener;
        }

        private static async Task Listen(HttpListener listener, AppBuilder app)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                catch (Exception)
                {
                    continue;
                }
                var _ = Task.Run(() => Serve(context, app));
            }
        }

        private static async Task Serve(HttpListenerContext listenerContext, AppBuilder app)
        {
            var context = new OwinContext(listenerContext);
            try
            {
                await app.Invoke(context);
                context.SendHeaders();
                listenerContext.Response.Close();
            }
            catch (Exception)
            {
                // 500 while nothing is sent yet, else the connection is cut.
                try { listenerContext.Response.StatusCode = 500; listenerContext.Response.Close(); }
                catch (Exception) { listenerContext.Response.Abort(); }
            }
        }
    }
}
