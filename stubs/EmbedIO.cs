// Stand-in for the EmbedIO web server library, which no registry serves here: a small web server
// on System.Net.HttpListener with the members that this program calls. Modules are tried in the
// order they were added; the first whose base route and verb fit the request handles it, and a
// request that none handles gets 404.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EmbedIO.Routing;

namespace EmbedIO
{
    /// <summary>
    /// Only Get and Post exist in this stub; EmbedIO's HttpVerbs also has Any, Delete, Head,
    /// Options, Patch and Put.
    /// </summary>
    public enum HttpVerbs
    {
        Get,
        Post,
    }

    public enum HttpListenerMode
    {
        EmbedIO,
        Microsoft,
    }

    public enum WebServerState
    {
        Created,
        Loading,
        Listening,
        Stopped,
    }

    public class WebServerStateChangedEventArgs : EventArgs
    {
        public WebServerStateChangedEventArgs(WebServerState oldState, WebServerState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public WebServerState OldState { get; }

        public WebServerState NewState { get; }
    }

    public delegate void WebServerStateChangedEventHandler(object sender, WebServerStateChangedEventArgs e);

    public delegate Task RequestHandlerCallback(IHttpContext context);

    public interface IWebServer : IDisposable
    {
        event WebServerStateChangedEventHandler StateChanged;

        WebServerState State { get; }

        Task RunAsync(CancellationToken cancellationToken = default);
    }

    public interface IHttpRequest
    {
        NameValueCollection QueryString { get; }

        string RawUrl { get; }
    }

    public interface IHttpContext
    {
        IHttpRequest Request { get; }

        /// <summary>
        /// The path below the base route of the module that handles the request.
        /// </summary>
        string RequestedPath { get; }

        /// <summary>
        /// The values of the base route's parameters, such as "{clientId}".
        /// </summary>
        IReadOnlyDictionary<string, string> Route { get; }

        Task<T> GetRequestDataAsync<T>();

        TextWriter OpenResponseText(Encoding encoding = null, bool bufferResponse = false, bool preferCompression = true);
    }

    public class WebServerOptions
    {
        internal List<string> UrlPrefixes { get; } = new List<string>();

        internal HttpListenerMode Mode { get; private set; }

        public WebServerOptions WithUrlPrefix(string urlPrefix)
        {
            UrlPrefixes.Add(urlPrefix);
            return this;
        }

        /// <summary>
        /// Both modes run on System.Net.HttpListener here.
        /// </summary>
        public WebServerOptions WithMode(HttpListenerMode mode)
        {
            Mode = mode;
            return this;
        }
    }

    public class WebServer : IWebServer
    {
        private readonly WebServerOptions m_options = new WebServerOptions();
        private readonly List<WebModuleBase> m_modules = new List<WebModuleBase>();
        private HttpListener m_listener;

        public WebServer(Action<WebServerOptions> configure)
        {
            configure(m_options);
        }

        public event WebServerStateChangedEventHandler StateChanged;

        public WebServerState State { get; private set; } = WebServerState.Created;

        public WebServer WithModule(WebModuleBase module)
        {
            m_modules.Add(module);
            return this;
        }

        /// <summary>
        /// The isImmutable argument is ignored in this stub; EmbedIO hands it to the file system
        /// provider behind the FileModule.
        /// </summary>
        public WebServer WithStaticFolder(string baseRoute, string fileSystemPath, bool isImmutable, Action<Files.FileModule> configure)
        {
            var module = new Files.FileModule(baseRoute, fileSystemPath);
            configure?.Invoke(module);
            return WithModule(module);
        }

        public WebServer WithWebApi(string baseRoute, Action<WebApi.WebApiModule> configure)
        {
            var module = new WebApi.WebApiModule(baseRoute);
            configure?.Invoke(module);
            return WithModule(module);
        }

        /// <summary>
        /// Starts listening and serves requests until disposed. A start that fails goes from
        /// Loading to Stopped and faults the returned task.
        /// </summary>
        public async Task RunAsync(CancellationToken cancellationToken = default)
        {
            if (State != WebServerState.Created)
            {
                throw new InvalidOperationException("The web server has already been started.");
            }

            SetState(WebServerState.Loading);
            try
            {
                m_listener = new HttpListener();
                foreach (string prefix in m_options.UrlPrefixes)
                {
                    m_listener.Prefixes.Add(prefix);
                }
                m_listener.Start();
            }
            catch
            {
                SetState(WebServerState.Stopped);
                throw;
            }
            SetState(WebServerState.Listening);

            using (cancellationToken.Register(Dispose))
            {
                while (State == WebServerState.Listening)
                {
                    HttpListenerContext listenerContext;
                    try
                    {
                        listenerContext = await m_listener.GetContextAsync().ConfigureAwait(false);
                    }
                    catch (Exception) when (State != WebServerState.Listening)
                    {
                        break;
                    }

                    _ = Task.Run(() => HandleContextAsync(listenerContext));
                }
            }
        }

        public void Dispose()
        {
            if (State == WebServerState.Listening || State == WebServerState.Loading)
            {
                SetState(WebServerState.Stopped);
            }
            try
            {
                m_listener?.Close();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void SetState(WebServerState newState)
        {
            WebServerState oldState = State;
            State = newState;
            StateChanged?.Invoke(this, new WebServerStateChangedEventArgs(oldState, newState));
        }

        private async Task HandleContextAsync(HttpListenerContext listenerContext)
        {
            var context = new HttpContext(listenerContext);
            try
            {
                bool handled = false;
                foreach (WebModuleBase module in m_modules)
                {
                    if (module.TryMatch(context) && await module.HandleAsync(context).ConfigureAwait(false))
                    {
                        handled = true;
                        break;
                    }
                }

                if (!handled)
                {
                    listenerContext.Response.StatusCode = (int)HttpStatusCode.NotFound;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError($"The request '{listenerContext.Request.RawUrl}' failed: {ex}");
                try
                {
                    listenerContext.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
                }
                catch (InvalidOperationException)
                {
                    // The headers were already sent.
                }
            }
            finally
            {
                try
                {
                    listenerContext.Response.Close();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }
    }

    internal class HttpContext : IHttpContext, IHttpRequest
    {
        internal HttpContext(HttpListenerContext listenerContext)
        {
            ListenerContext = listenerContext;
        }

        public IHttpRequest Request => this;

        public NameValueCollection QueryString => ListenerContext.Request.QueryString;

        public string RawUrl => ListenerContext.Request.RawUrl;

        public string RequestedPath { get; internal set; }

        public IReadOnlyDictionary<string, string> Route { get; internal set; }

        internal HttpListenerContext ListenerContext { get; }

        internal string Path => ListenerContext.Request.Url.AbsolutePath;

        public async Task<T> GetRequestDataAsync<T>()
        {
            using (var reader = new StreamReader(ListenerContext.Request.InputStream, ListenerContext.Request.ContentEncoding ?? Encoding.UTF8))
            {
                return Swan.Formatters.Json.Deserialize<T>(await reader.ReadToEndAsync().ConfigureAwait(false));
            }
        }

        /// <summary>
        /// bufferResponse and preferCompression are ignored in this stub, so the body is never
        /// compressed, unlike EmbedIO, which may compress it where the client accepts that.
        /// </summary>
        public TextWriter OpenResponseText(Encoding encoding = null, bool bufferResponse = false, bool preferCompression = true)
        {
            encoding = encoding ?? new UTF8Encoding(false);
            ListenerContext.Response.ContentType = ListenerContext.Response.ContentType ?? "text/html; charset=" + encoding.WebName;
            return new StreamWriter(ListenerContext.Response.OutputStream, encoding);
        }

        internal void WriteBytes(byte[] content, string contentType)
        {
            ListenerContext.Response.ContentType = contentType;
            ListenerContext.Response.ContentLength64 = content.Length;
            ListenerContext.Response.OutputStream.Write(content, 0, content.Length);
        }
    }

    /// <summary>
    /// A module answers the requests below its base route; a segment "{name}" of the base route
    /// matches any one segment of the path and is handed on in IHttpContext.Route.
    /// </summary>
    public abstract class WebModuleBase
    {
        private readonly string[] m_baseRouteSegments;

        protected WebModuleBase(string baseRoute)
        {
            BaseRoute = baseRoute;
            m_baseRouteSegments = SplitPath(baseRoute);
        }

        public string BaseRoute { get; }

        internal abstract Task<bool> HandleAsync(HttpContext context);

        internal static string[] SplitPath(string path)
        {
            return path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        internal bool TryMatch(HttpContext context)
        {
            string[] pathSegments = SplitPath(context.Path);
            if (pathSegments.Length < m_baseRouteSegments.Length)
            {
                return false;
            }

            var parameters = new Dictionary<string, string>();
            for (int i = 0; i < m_baseRouteSegments.Length; i++)
            {
                string routeSegment = m_baseRouteSegments[i];
                if (routeSegment.StartsWith("{") && routeSegment.EndsWith("}"))
                {
                    parameters[routeSegment.Substring(1, routeSegment.Length - 2)] = Uri.UnescapeDataString(pathSegments[i]);
                }
                else if (routeSegment != pathSegments[i])
                {
                    return false;
                }
            }

            context.Route = parameters;
            context.RequestedPath = "/" + string.Join("/", pathSegments.Skip(m_baseRouteSegments.Length));
            return true;
        }

        internal static bool IsVerb(HttpContext context, HttpVerbs verb)
        {
            return string.Equals(context.ListenerContext.Request.HttpMethod, verb.ToString(), StringComparison.OrdinalIgnoreCase);
        }
    }
}

namespace EmbedIO.Actions
{
    public class ActionModule : WebModuleBase
    {
        private readonly HttpVerbs m_verb;
        private readonly RequestHandlerCallback m_handler;

        public ActionModule(string baseRoute, HttpVerbs verb, RequestHandlerCallback handler)
            : base(baseRoute)
        {
            m_verb = verb;
            m_handler = handler;
        }

        internal override async Task<bool> HandleAsync(HttpContext context)
        {
            if (!IsVerb(context, m_verb))
            {
                return false;
            }

            await m_handler(context).ConfigureAwait(false);
            return true;
        }
    }
}

namespace EmbedIO.Files
{
    /// <summary>
    /// Serves the files of one folder; a file that is not there gets 404.
    /// </summary>
    public class FileModule : WebModuleBase
    {
        private readonly string m_rootPath;
        private readonly ConcurrentDictionary<string, byte[]> m_cache = new ConcurrentDictionary<string, byte[]>();
        private bool m_contentCaching;

        public FileModule(string baseRoute, string fileSystemPath)
            : base(baseRoute)
        {
            m_rootPath = Path.GetFullPath(fileSystemPath);
        }

        public FileModule WithContentCaching(bool value)
        {
            m_contentCaching = value;
            return this;
        }

        /// <summary>
        /// Only GET is answered and a path naming a folder gets 404 in this stub; EmbedIO's
        /// FileModule also answers HEAD and serves a default document such as index.html for a
        /// folder.
        /// </summary>
        internal override Task<bool> HandleAsync(HttpContext context)
        {
            if (!IsVerb(context, HttpVerbs.Get))
            {
                return Task.FromResult(false);
            }

            string filePath = Path.GetFullPath(Path.Combine(m_rootPath, context.RequestedPath.TrimStart('/')));
            if (!filePath.StartsWith(m_rootPath) || !File.Exists(filePath))
            {
                context.ListenerContext.Response.StatusCode = (int)HttpStatusCode.NotFound;
                return Task.FromResult(true);
            }

            byte[] content = m_contentCaching ? m_cache.GetOrAdd(filePath, File.ReadAllBytes) : File.ReadAllBytes(filePath);
            context.WriteBytes(content, GetContentType(filePath));
            return Task.FromResult(true);
        }

        /// <summary>
        /// Only .css, .js and .html get a text type in this stub; EmbedIO maps many more extensions
        /// through its MIME type table.
        /// </summary>
        private static string GetContentType(string filePath)
        {
            switch (Path.GetExtension(filePath).ToLowerInvariant())
            {
                case ".css": return "text/css; charset=utf-8";
                case ".js": return "application/javascript; charset=utf-8";
                case ".html": return "text/html; charset=utf-8";
                default: return "application/octet-stream";
            }
        }
    }
}

namespace EmbedIO.Routing
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RouteAttribute : Attribute
    {
        public RouteAttribute(HttpVerbs verb, string route)
        {
            Verb = verb;
            Route = route;
        }

        public HttpVerbs Verb { get; }

        public string Route { get; }
    }
}

namespace EmbedIO.WebApi
{
    public abstract class WebApiController
    {
        public IHttpContext HttpContext { get; internal set; }
    }

    /// <summary>
    /// Calls the controller method whose [Route] fits the verb and the path below the base route,
    /// on a new controller for each request, and answers with its result as JSON.
    /// </summary>
    public class WebApiModule : WebModuleBase
    {
        private readonly List<(HttpVerbs Verb, string Path, MethodInfo Method, Func<WebApiController> Factory)> m_routes =
            new List<(HttpVerbs, string, MethodInfo, Func<WebApiController>)>();

        public WebApiModule(string baseRoute)
            : base(baseRoute)
        {
        }

        public WebApiModule WithController<TController>(Func<TController> factory)
            where TController : WebApiController
        {
            foreach (MethodInfo method in typeof(TController).GetMethods(BindingFlags.Instance | BindingFlags.Public))
            {
                foreach (RouteAttribute route in method.GetCustomAttributes<RouteAttribute>())
                {
                    // Kept in the form of IHttpContext.RequestedPath: "/" and the segments.
                    m_routes.Add((route.Verb, "/" + string.Join("/", SplitPath(route.Route)), method, factory));
                }
            }
            return this;
        }

        internal override async Task<bool> HandleAsync(HttpContext context)
        {
            // A route matches only when it equals the requested path exactly, and the method is
            // then invoked with no arguments; EmbedIO also binds route parameters such as "{id}"
            // and other attributed method parameters.
            var entry = m_routes.FirstOrDefault(x => IsVerb(context, x.Verb) && x.Path == context.RequestedPath);
            if (entry.Method == null)
            {
                return false;
            }

            WebApiController controller = entry.Factory();
            controller.HttpContext = context;

            var task = (Task)entry.Method.Invoke(controller, null);
            await task.ConfigureAwait(false);
            object result = task.GetType().GetProperty("Result")?.GetValue(task);

            context.WriteBytes(new UTF8Encoding(false).GetBytes(Swan.Formatters.Json.Serialize(result)), "application/json; charset=utf-8");
            return true;
        }
    }
}
