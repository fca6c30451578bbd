// Stand-in for the EmbedIO web server library (not served here): the route attribute that Spiral Reader's controllers carry.
using System;

namespace EmbedIO.Routing
{
    // A route relative to the module's base route; "{name}" segments bind the method parameter of that name.
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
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
