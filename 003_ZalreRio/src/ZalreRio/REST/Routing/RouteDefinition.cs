using System;
using System.Net;

namespace ZalreRio.REST.Routing
{
    /// <summary>
    /// A route <em>definition</em>: the method-, path- and handler-shape
    /// of one REST route, free of any Hub dependency so the route layer,
    /// its consumers and their tests can all construct and inspect one.
    /// </summary>
    public class RouteDefinition
    {
        public string Path { get; }
        /// <summary>
        /// The caller's array is stored as given, not copied.
        /// </summary>
        public string[] Methods { get; }
        /// <summary>Declared authorization class — the routing contract. An unspecified
        /// action is <see cref="ProfileAction.Unclassified"/>.</summary>
        public ProfileAction ProfileAction { get; internal set; }
        public Action<HttpListenerRequest, HttpListenerResponse> Handler { get; }

        /// <param name="profileAction">Its authorization class. Every route should declare
        /// one explicitly; the default exists only so its absence is visible at the call site.</param>
        public RouteDefinition(string path, string method, Action<HttpListenerRequest, HttpListenerResponse> handler,
            ProfileAction profileAction = ProfileAction.Unclassified)
            : this(path, new[] { method }, handler, profileAction) { }

        /// <summary>
        /// A null path, methods array or handler throws ArgumentNullException. An empty methods
        /// array is accepted, but then AcceptsMethod always returns false.
        /// </summary>
        public RouteDefinition(string path, string[] methods, Action<HttpListenerRequest, HttpListenerResponse> handler,
            ProfileAction profileAction = ProfileAction.Unclassified)
        {
            Path = path ?? throw new ArgumentNullException(nameof(path));
            Methods = methods ?? throw new ArgumentNullException(nameof(methods));
            Handler = handler ?? throw new ArgumentNullException(nameof(handler));
            ProfileAction = profileAction;
        }

        public bool AcceptsMethod(string method)
        {
            foreach (var m in Methods)
            {
                // The comparison ignores case, so "get" matches "GET", unlike the verb test in
                // GuestAccessSurface.Classify.
                if (string.Equals(m, method, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
