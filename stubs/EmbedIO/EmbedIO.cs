// Stand-in for the EmbedIO web server library, which is not served here: a small working
// replacement on System.Net.HttpListener with only the members that HTTPServer and ApiControl call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Unosquare.Labs.EmbedIO.Constants;
using Unosquare.Labs.EmbedIO.Modules;
using Unosquare.Net;

namespace Unosquare.Net
{
    public class HttpListenerContext
    {
        public HttpListenerContext(System.Net.HttpListenerContext context) { Request = context.Request; Response = context.Response; }
        public System.Net.HttpListenerRequest Request { get; }
        public System.Net.HttpListenerResponse Response { get; }
    }
}

namespace Unosquare.Labs.EmbedIO.Constants
{
    public enum HttpVerbs { Get, Options, Post }

    public enum RoutingStrategy { Wildcard }
}

namespace Unosquare.Labs.EmbedIO
{
    /// <summary>A module answers a request by returning true; false hands it to the next module.</summary>
    public abstract class WebModuleBase
    {
        public abstract bool Handle(WebServer server, HttpListenerContext context);
    }

    public class WebServer
    {
        private readonly System.Net.HttpListener listener = new System.Net.HttpListener();
        private readonly List<WebModuleBase> modules = new List<WebModuleBase>();

        /// <summary>
        /// routingStrategy is ignored in this stub: a route ending in '*' is matched as a prefix
        /// and any other route must match exactly, while EmbedIO uses the strategy to choose how
        /// routes are matched.
        /// </summary>
        public WebServer(string[] urlPrefixes, RoutingStrategy routingStrategy)
        {
            foreach (var prefix in urlPrefixes.Select(p => p.EndsWith("/") ? p : p + "/").Distinct())
                listener.Prefixes.Add(prefix);
        }

        public void RegisterModule(WebModuleBase module) => modules.Add(module);

        public T Module<T>() where T : WebModuleBase => modules.OfType<T>().FirstOrDefault();

        public WebServer WithWebApiController<T>() where T : WebApiController, new()
        {
            var api = Module<WebApiModule>();
            if (api == null) RegisterModule(api = new WebApiModule());
            api.RegisterController(typeof(T));
            return this;
        }

        public Task RunAsync()
        {
            listener.Start();
            return Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    var _ = Task.Run(() => Answer(new HttpListenerContext(context)));
                }
            });
        }

        private void Answer(HttpListenerContext context)
        {
            try
            {
                foreach (var cors in modules.OfType<CorsModule>()) cors.Allow(context);
                if (!modules.Any(m => m.Handle(this, context)))
                    context.Response.StatusCode = 404;
            }
            catch (Exception e)
            {
                context.Response.StatusCode = 500;
                Console.Error.WriteLine(e);
            }
            finally
            {
                try { context.Response.Close(); } catch (Exception) { }
            }
        }
    }

    public static class Extensions
    {
        public static bool JsonResponse(this HttpListenerContext context, string json)
        {
            var body = Encoding.UTF8.GetBytes(json);
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            return true;
        }

        public static T ParseJson<T>(this HttpListenerContext context)
        {
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                return JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
        }
    }
}

namespace Unosquare.Labs.EmbedIO.Modules
{
    [AttributeUsage(AttributeTargets.Method)]
    public class WebApiHandlerAttribute : Attribute
    {
        public WebApiHandlerAttribute(HttpVerbs verb, string path) { Verb = verb; Path = path; }
        public HttpVerbs Verb { get; }
        public string Path { get; }

        public bool Matches(string verb, string path) =>
            string.Equals(Verb.ToString(), verb, StringComparison.OrdinalIgnoreCase) &&
            (Path.EndsWith("*") ? path.StartsWith(Path.TrimEnd('*'), StringComparison.OrdinalIgnoreCase)
                                : string.Equals(Path, path, StringComparison.OrdinalIgnoreCase));
    }

    public abstract class WebApiController { }

    public class WebApiModule : WebModuleBase
    {
        private readonly List<Tuple<WebApiHandlerAttribute, MethodInfo>> handlers = new List<Tuple<WebApiHandlerAttribute, MethodInfo>>();

        public void RegisterController(Type controller)
        {
            foreach (var method in controller.GetMethods())
                foreach (var attribute in method.GetCustomAttributes<WebApiHandlerAttribute>())
                    handlers.Add(Tuple.Create(attribute, method));
        }

        public override bool Handle(WebServer server, HttpListenerContext context)
        {
            var handler = handlers.FirstOrDefault(h => h.Item1.Matches(context.Request.HttpMethod, context.Request.Url.AbsolutePath));
            if (handler == null) return false;
            var controller = Activator.CreateInstance(handler.Item2.DeclaringType);
            return (bool)handler.Item2.Invoke(controller, new object[] { server, context });
        }
    }

    /// <summary>Sessions are not kept: this module only holds its place in the chain.</summary>
    public class LocalSessionModule : WebModuleBase
    {
        public override bool Handle(WebServer server, HttpListenerContext context) => false;
    }

    public class StaticFilesModule : WebModuleBase
    {
        private readonly string root;
        private readonly Dictionary<string, byte[]> ramCache = new Dictionary<string, byte[]>();
        private static readonly Dictionary<string, string> mimeTypes = new Dictionary<string, string>
        {
            { ".html", "text/html" }, { ".js", "application/javascript" }, { ".css", "text/css" },
            { ".json", "application/json" }, { ".png", "image/png" }, { ".ico", "image/x-icon" }, { ".svg", "image/svg+xml" }
        };

        /// <summary>
        /// headers, additionalPaths and useDirectoryBrowser are ignored in this stub, so no extra
        /// headers, no extra path mappings and no directory listings, unlike EmbedIO's
        /// StaticFilesModule, which uses them.
        /// </summary>
        public StaticFilesModule(string fileSystemPath, Dictionary<string, string> headers,
            Dictionary<string, string> additionalPaths, bool useDirectoryBrowser)
        {
            root = fileSystemPath.Replace('\\', Path.DirectorySeparatorChar);
        }

        public bool UseRamCache { get; set; }
        public string DefaultExtension { get; set; }

        public override bool Handle(WebServer server, HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "GET" && context.Request.HttpMethod != "HEAD") return false;
            var relative = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
            if (relative == "" || relative.EndsWith("/")) relative += "index.html";
            if (relative.Split('/').Contains("..")) return false;
            if (!Path.HasExtension(relative) && !string.IsNullOrEmpty(DefaultExtension)) relative += DefaultExtension;
            var file = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
            byte[] body;
            lock (ramCache)
            {
                if (!UseRamCache || !ramCache.TryGetValue(file, out body))
                {
                    if (!File.Exists(file)) return false;
                    body = File.ReadAllBytes(file);
                    if (UseRamCache) ramCache[file] = body;
                }
            }
            context.Response.ContentType = mimeTypes.TryGetValue(Path.GetExtension(file).ToLower(), out var type) ? type : "application/octet-stream";
            context.Response.ContentLength64 = body.Length;
            if (context.Request.HttpMethod == "GET") context.Response.OutputStream.Write(body, 0, body.Length);
            return true;
        }
    }

    /// <summary>Lets other origins read every reply, and answers a CORS preflight (OPTIONS) that no earlier module answered.</summary>
    public class CorsModule : WebModuleBase
    {
        private readonly string origins, headers, methods;

        public CorsModule(string origins, string headers, string methods)
        {
            this.origins = origins; this.headers = headers; this.methods = methods;
        }

        internal void Allow(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "OPTIONS") context.Response.AddHeader("Access-Control-Allow-Origin", origins);
        }

        public override bool Handle(WebServer server, HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "OPTIONS") return false;
            context.Response.AddHeader("Access-Control-Allow-Origin", origins);
            context.Response.AddHeader("Access-Control-Allow-Headers", headers);
            context.Response.AddHeader("Access-Control-Allow-Methods", methods);
            return true;
        }
    }
}
