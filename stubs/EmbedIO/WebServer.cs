// Stand-in for the EmbedIO web server library (not served here): only the members Spiral Reader calls, on System.Net.HttpListener.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EmbedIO
{
    /// <summary>
    /// A web server built on System.Net.HttpListener. Each accepted request is handled on its own
    /// task and tried against the modules in the order they were added. The first module whose base
    /// route prefixes the path and whose HandleAsync returns true ends the search. If no module
    /// answers, the request gets 404; an HttpException gives its own status, and any other
    /// exception gives 500. Dispose closes the listener, which ends the accept loop and fixes the
    /// state at Stopped.
    /// </summary>
    public enum HttpListenerMode { EmbedIO }

    public enum HttpVerbs { Any, Get, Post }

    public enum WebServerState { Created, Loading, Listening, Stopped }

    public sealed class WebServerOptions
    {
        public List<string> UrlPrefixes { get; } = new List<string>();

        public WebServerOptions WithUrlPrefix(string urlPrefix)
        {
            UrlPrefixes.Add(urlPrefix.EndsWith("/") ? urlPrefix : urlPrefix + "/");
            return this;
        }

        // There is one mode, HttpListener's.
        public WebServerOptions WithMode(HttpListenerMode mode)
        {
            return this;
        }
    }

    public sealed class WebServerStateChangedEventArgs : EventArgs
    {
        public WebServerStateChangedEventArgs(WebServerState newState)
        {
            NewState = newState;
        }

        public WebServerState NewState { get; }
    }

    public interface IHttpContext
    {
        HttpListenerRequest Request { get; }

        HttpListenerResponse Response { get; }
    }

    public class HttpException : Exception
    {
        public HttpException(int statusCode, string message = null)
            : base(message ?? "HTTP " + statusCode)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; }

        public static HttpException NotFound(string message = null) => new HttpException(404, message ?? "Not Found");
    }

    public static class HttpContextExtensions
    {
        public static async Task SendStringAsync(this IHttpContext context, string content, string contentType, Encoding encoding)
        {
            byte[] body = encoding.GetBytes(content ?? string.Empty);
            context.Response.ContentType = contentType.Contains("charset=") ? contentType : contentType + "; charset=" + encoding.WebName;
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
        }

        // Neither buffering nor compression is done: the caller writes straight to the response.
        public static Stream OpenResponseStream(this IHttpContext context, bool buffered = false, bool preferCompression = true)
        {
            return context.Response.OutputStream;
        }
    }

    public abstract class WebModuleBase
    {
        protected WebModuleBase(string baseRoute)
        {
            BaseRoute = baseRoute.TrimEnd('/');
        }

        // Without its trailing slash, so "" for the root "/".
        public string BaseRoute { get; }

        internal static string[] Segments(string path) => path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

        // The path below the base route, or null when the base route is not a prefix on a segment boundary.
        internal string GetRelativePath(string path)
        {
            if (BaseRoute.Length == 0)
            {
                return path;
            }
            if (path == BaseRoute)
            {
                return "/";
            }
            return path.StartsWith(BaseRoute + "/", StringComparison.Ordinal) ? path.Substring(BaseRoute.Length) : null;
        }

        // True when this module answered the request.
        internal abstract Task<bool> HandleAsync(IHttpContext context, string relativePath);
    }

    public sealed class WebServer : IDisposable
    {
        private readonly List<WebModuleBase> modules = new List<WebModuleBase>();
        private readonly object sync = new object();
        private HttpListener listener;

        public WebServer(Func<WebServerOptions, WebServerOptions> configure)
        {
            Options = configure(new WebServerOptions());
        }

        public event EventHandler<WebServerStateChangedEventArgs> StateChanged;

        public WebServerOptions Options { get; }

        public WebServerState State { get; private set; }

        // Returns once the listener is started; the returned task runs the accept loop until the server stops.
        public Task RunAsync()
        {
            // This RunAsync takes no CancellationToken, unlike EmbedIO's. The server stops only
            // through Dispose. Once the state is Stopped, SetState ignores every later change, so
            // a disposed server stays Stopped.
            HttpListener started = new HttpListener();
            listener = started;
            try
            {
                SetState(WebServerState.Loading);
                foreach (string prefix in Options.UrlPrefixes)
                {
                    started.Prefixes.Add(prefix);
                }
                started.Start();
            }
            catch (Exception ex)
            {
                Dispose();
                return Task.FromException(ex);
            }
            SetState(WebServerState.Listening);
            return AcceptLoopAsync(started);
        }

        public void Dispose()
        {
            HttpListener running;
            lock (sync)
            {
                if (State == WebServerState.Stopped)
                {
                    return;
                }
                running = listener;
                listener = null;
            }
            try
            {
                running?.Close();
            }
            catch (ObjectDisposedException)
            {
            }
            SetState(WebServerState.Stopped);
        }

        internal WebServer AddModule(WebModuleBase module)
        {
            modules.Add(module);
            return this;
        }

        private void SetState(WebServerState newState)
        {
            lock (sync)
            {
                if (State == newState || State == WebServerState.Stopped)
                {
                    return;
                }
                State = newState;
            }
            StateChanged?.Invoke(this, new WebServerStateChangedEventArgs(newState));
        }

        private async Task AcceptLoopAsync(HttpListener running)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await running.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    if (Volatile.Read(ref listener) == running)
                    {
                        continue;
                    }
                    break;
                }
                _ = Task.Run(() => HandleAsync(context));
            }
        }

        private async Task HandleAsync(HttpListenerContext listenerContext)
        {
            var context = new ListenerHttpContext(listenerContext);
            try
            {
                string path = context.Request.Url.AbsolutePath;
                foreach (WebModuleBase module in modules)
                {
                    string relativePath = module.GetRelativePath(path);
                    if (relativePath != null && await module.HandleAsync(context, relativePath).ConfigureAwait(false))
                    {
                        return;
                    }
                }
                SendStatus(context.Response, 404, "Not Found");
            }
            catch (HttpException ex)
            {
                SendStatus(context.Response, ex.StatusCode, ex.Message);
            }
            catch (Exception ex)
            {
                SendStatus(context.Response, 500, ex.Message);
            }
            finally
            {
                try
                {
                    context.Response.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Errors are sent as plain text holding the status and the message, where EmbedIO's
        /// default handlers send an HTML page.
        /// </summary>
        private static void SendStatus(HttpListenerResponse response, int statusCode, string message)
        {
            try
            {
                byte[] body = Encoding.UTF8.GetBytes(message);
                response.StatusCode = statusCode;
                response.ContentType = "text/plain; charset=utf-8";
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
            catch (Exception)
            {
                // The handler already sent the headers: the response stays as it is.
            }
        }

        private sealed class ListenerHttpContext : IHttpContext
        {
            public ListenerHttpContext(HttpListenerContext context)
            {
                Request = context.Request;
                Response = context.Response;
            }

            public HttpListenerRequest Request { get; }

            public HttpListenerResponse Response { get; }
        }
    }
}
