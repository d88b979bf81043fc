/*
 * Holds one route entry: a pattern, the HTTP methods it accepts, a matcher returning a success
 * flag with a string, and a handler taking a string plus the listener request and response.
 */
using System;
using System.Net;

namespace ZalreRio.REST.Routing
{
    public class DynamicRouteDefinition
    {
        public string Pattern { get; }
        public string[] Methods { get; }
        public ProfileAction ProfileAction { get; internal set; }
        public Func<string, (bool, string)> TryMatch { get; }
        public Action<string, HttpListenerRequest, HttpListenerResponse> Handler { get; }

        /// <summary>
        /// Wraps the single method in a one-element array and delegates to the array constructor.
        /// </summary>
        public DynamicRouteDefinition(string pattern, string method, Func<string, (bool, string)> tryMatch, Action<string, HttpListenerRequest, HttpListenerResponse> handler, ProfileAction profileAction = ProfileAction.Unclassified)
            : this(pattern, new[] { method }, tryMatch, handler, profileAction)
        {
        }

        public DynamicRouteDefinition(string pattern, string[] methods, Func<string, (bool, string)> tryMatch, Action<string, HttpListenerRequest, HttpListenerResponse> handler, ProfileAction profileAction = ProfileAction.Unclassified)
        {
            // Pattern alone is stored without a null check.
            Pattern = pattern;
            Methods = methods ?? throw new ArgumentNullException(nameof(methods));
            TryMatch = tryMatch ?? throw new ArgumentNullException(nameof(tryMatch));
            Handler = handler ?? throw new ArgumentNullException(nameof(handler));
            ProfileAction = profileAction;
        }

        /// <summary>
        /// Compares ordinally ignoring case, so "get" matches "GET"; an empty Methods array accepts
        /// nothing.
        /// </summary>
        public bool AcceptsMethod(string method)
        {
            foreach (var m in Methods)
                if (string.Equals(m, method, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
    }
}
