// Stand-in for the EmbedIO web server library (not served here): Web API controllers, routed by attributes, on System.Net.HttpListener.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading.Tasks;
using EmbedIO.Routing;

namespace EmbedIO.WebApi
{
    /// <summary>
    /// Only HttpContext and Response are offered, and Response is the raw HttpListenerResponse;
    /// EmbedIO's WebApiController has more members, such as Request and Route, and its Response is
    /// an IHttpResponse.
    /// </summary>
    public abstract class WebApiController
    {
        public IHttpContext HttpContext { get; internal set; }

        public HttpListenerResponse Response => HttpContext.Response;
    }

    // Binds the parameter from a field of a POSTed application/x-www-form-urlencoded body.
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class FormFieldAttribute : Attribute
    {
    }

    public sealed class WebApiModule : WebModuleBase
    {
        private readonly List<Endpoint> endpoints = new List<Endpoint>();

        public WebApiModule(string baseRoute)
            : base(baseRoute)
        {
        }

        // Each request gets a new controller instance.
        public WebApiModule WithController<T>()
            where T : WebApiController, new()
        {
            foreach (MethodInfo method in typeof(T).GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                foreach (RouteAttribute route in method.GetCustomAttributes<RouteAttribute>())
                {
                    endpoints.Add(new Endpoint(route.Verb, Segments(route.Route), method, () => new T()));
                }
            }
            return this;
        }

        internal override async Task<bool> HandleAsync(IHttpContext context, string relativePath)
        {
            string[] segments = Segments(relativePath);
            Enum.TryParse(context.Request.HttpMethod, true, out HttpVerbs verb);
            foreach (Endpoint endpoint in endpoints)
            {
                Dictionary<string, string> routeValues = endpoint.Match(verb, segments);
                if (routeValues == null)
                {
                    continue;
                }
                WebApiController controller = endpoint.Create();
                controller.HttpContext = context;
                object[] arguments = BindArguments(endpoint.Method, routeValues, context.Request);
                object result = null;
                try
                {
                    result = endpoint.Method.Invoke(controller, arguments);
                }
                catch (TargetInvocationException ex)
                {
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }
                // A returned value, including a Task's result, is dropped here; EmbedIO's
                // WebApiModule serializes it into the response as JSON.
                if (result is Task task)
                {
                    await task.ConfigureAwait(false);
                }
                return true;
            }
            return false;
        }

        private static object[] BindArguments(MethodInfo method, Dictionary<string, string> routeValues, HttpListenerRequest request)
        {
            ParameterInfo[] parameters = method.GetParameters();
            object[] arguments = new object[parameters.Length];
            NameValueCollection form = null;
            for (int i = 0; i < parameters.Length; i++)
            {
                ParameterInfo parameter = parameters[i];
                string value;
                // The form field is always looked up by the parameter's own name, as this stub's
                // attribute takes no arguments; EmbedIO's FormFieldAttribute can name a different
                // field and can make a missing one a bad request.
                if (parameter.IsDefined(typeof(FormFieldAttribute)))
                {
                    form ??= ReadForm(request);
                    value = form[parameter.Name];
                }
                else
                {
                    routeValues.TryGetValue(parameter.Name, out value);
                }
                Type type = parameter.ParameterType;
                if (value == null)
                {
                    arguments[i] = type.IsValueType ? Activator.CreateInstance(type) : null;
                }
                else
                {
                    arguments[i] = type == typeof(string) ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                }
            }
            return arguments;
        }

        private static NameValueCollection ReadForm(HttpListenerRequest request)
        {
            var form = new NameValueCollection();
            string contentType = request.ContentType ?? string.Empty;
            if (!request.HasEntityBody || !contentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
            {
                return form;
            }
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            foreach (string pair in body.Split('&'))
            {
                if (pair.Length == 0)
                {
                    continue;
                }
                int equals = pair.IndexOf('=');
                string name = equals < 0 ? pair : pair.Substring(0, equals);
                string value = equals < 0 ? string.Empty : pair.Substring(equals + 1);
                form.Add(FormDecode(name), FormDecode(value));
            }
            return form;
        }

        private static string FormDecode(string text) => Uri.UnescapeDataString(text.Replace('+', ' '));

        private sealed class Endpoint
        {
            private readonly HttpVerbs verb;
            private readonly string[] template;

            public Endpoint(HttpVerbs verb, string[] template, MethodInfo method, Func<WebApiController> create)
            {
                this.verb = verb;
                this.template = template;
                Method = method;
                Create = create;
            }

            public MethodInfo Method { get; }

            public Func<WebApiController> Create { get; }

            // The route parameters when the verb and path match, else null.
            public Dictionary<string, string> Match(HttpVerbs requestVerb, string[] segments)
            {
                if ((verb != HttpVerbs.Any && verb != requestVerb) || segments.Length != template.Length)
                {
                    return null;
                }
                var values = new Dictionary<string, string>();
                for (int i = 0; i < template.Length; i++)
                {
                    string part = template[i];
                    if (part.StartsWith("{") && part.EndsWith("}"))
                    {
                        values[part.Substring(1, part.Length - 2)] = Uri.UnescapeDataString(segments[i]);
                    }
                    else if (part != segments[i])
                    {
                        return null;
                    }
                }
                return values;
            }
        }
    }

    public static class WebApiModuleExtensions
    {
        public static WebServer WithWebApi(this WebServer server, string baseRoute, Action<WebApiModule> configure)
        {
            var module = new WebApiModule(baseRoute);
            configure?.Invoke(module);
            return server.AddModule(module);
        }
    }
}
