/*
 * Keeps the server's route registry in two stores. Static routes live in a case-insensitive
 * dictionary keyed by "METHOD:path". Dynamic routes live in an ordered list of matcher functions
 * that pull a parameter string out of the path. Every convenience helper ends in AddStatic or
 * AddDynamic. Both fill in a ProfileAction from ProfileRequestGate.ClassifyRegistration whenever
 * the caller leaves it Unclassified. Static lookup is an exact key hit. Dynamic lookup scans in
 * registration order and takes the first route that both matches the path and accepts the method,
 * so earlier registrations win over later overlapping ones.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

namespace ZalreRio.REST.Routing
{
    public class RouteTable
    {
        // +++++ Public properties
        public IReadOnlyDictionary<string, RouteDefinition> StaticRoutes => _staticRoutes;
        public IReadOnlyList<DynamicRouteDefinition> DynamicRoutes => _dynamicRoutes;
        // +++++ Public methods

        public void AddStatic(string path, string method,
            Action<HttpListenerRequest, HttpListenerResponse> handler,
            ProfileAction profileAction = ProfileAction.Unclassified)
        {
            // Unclassified means "derive from method and path"; any explicit ProfileAction is kept
            // as given.
            var route = new RouteDefinition(path, method, handler,
                profileAction == ProfileAction.Unclassified
                    ? ProfileRequestGate.ClassifyRegistration(method, path)
                    : profileAction);

            string key = method + ":" + path;
            // The key looks like "GET:/hub/actions" and compares case-insensitively, so
            // "get:/HUB/actions" is the same route. Registering it again silently replaces the
            // earlier handler instead of throwing.
            _staticRoutes[key] = route;
        }

        public void AddStatic(string path, string[] methods,
            Action<HttpListenerRequest, HttpListenerResponse> handler,
            ProfileAction profileAction = ProfileAction.Unclassified)
        {
            foreach (var m in methods)
                AddStatic(path, m, handler, profileAction);
        }

        public void AddDynamic(DynamicRouteDefinition route)
        {
            // A multi-method definition is split into one entry per method, all sharing the same
            // matcher and handler. Each method is classified on its own, so GET and POST on one
            // pattern can end up with different ProfileActions.
            foreach (var method in route.Methods)
            {
                var entry = new DynamicRouteDefinition(route.Pattern, method,
                    route.TryMatch, route.Handler,
                    route.ProfileAction != ProfileAction.Unclassified
                        ? route.ProfileAction
                        : ProfileRequestGate.ClassifyRegistration(method, route.Pattern));
                _dynamicRoutes.Add(entry);
            }
        }

        public bool TryGetStaticRoute(string path, string method, out RouteDefinition route)
        {
            string key = method + ":" + path;
            return _staticRoutes.TryGetValue(key, out route);
        }

        public bool TryGetDynamicRoute(string path, string method, out DynamicRouteDefinition route, out string parameter)
        {
            foreach (var r in _dynamicRoutes)
            {
                // The path is matched before the method is checked. A route that matches the path
                // but not the method lets the scan continue, so a later route for the same path
                // with the right method can still be found.
                var (matched, param) = r.TryMatch(path);
                if (matched && r.AcceptsMethod(method))
                {
                    route = r;
                    parameter = param;
                    return true;
                }
            }

            // Both out values are null on failure; parameter is non-null only when a route
            // matched.
            route = null;
            parameter = null;
            return false;
        }

        // +++++ Convenience registration methods

        public void Get(string path, Action<HttpListenerRequest, HttpListenerResponse> handler,
            ProfileAction profileAction = ProfileAction.Unclassified)
        {
            AddStatic(path, "GET", handler, profileAction);
        }

        public void Post(string path, Action<HttpListenerRequest, HttpListenerResponse> handler,
            ProfileAction profileAction = ProfileAction.Unclassified)
        {
            AddStatic(path, "POST", handler, profileAction);
        }

        public void Put(string path, Action<HttpListenerRequest, HttpListenerResponse> handler,
            ProfileAction profileAction = ProfileAction.Unclassified)
        {
            AddStatic(path, "PUT", handler, profileAction);
        }

        public void Delete(string path, Action<HttpListenerRequest, HttpListenerResponse> handler,
            ProfileAction profileAction = ProfileAction.Unclassified)
        {
            AddStatic(path, "DELETE", handler, profileAction);
        }

        public void GetSet(string path,
            Action<HttpListenerRequest, HttpListenerResponse> getHandler,
            Action<HttpListenerRequest, HttpListenerResponse> setHandler)
        {
            // No ProfileAction is passed, so all three registrations are classified from their
            // method and path.
            AddStatic(path, "GET", getHandler);
            AddStatic(path, "PUT", setHandler);
            AddStatic(path, "POST", setHandler);
        }

        public void Resource(string path, Action<HttpListenerResponse> getter,
            Action<HttpListenerRequest, HttpListenerResponse> setter)
        {
            // The request is dropped here; the getter only ever sees the response.
            AddStatic(path, "GET", (req, res) => getter(res));
            AddStatic(path, "PUT", setter);
            AddStatic(path, "POST", setter);
        }

        public void PostActions(string prefix, Action<HttpListenerRequest, HttpListenerResponse, string> handler,
            params string[] actions)
        {
            foreach (var action in actions)
            {
                var captured = action;
                // For example, prefix "/hub/x" with actions "a" and "b" registers POST "/hub/x/a"
                // and "/hub/x/b". The handler receives "a" or "b" as its third argument.
                AddStatic($"{prefix}/{action}", "POST", (req, res) => handler(req, res, captured));
            }
        }

        public void Pattern(string pattern, string method,
            Action<string, HttpListenerRequest, HttpListenerResponse> handler,
            ProfileAction profileAction = ProfileAction.Unclassified)
        {
            // Compiled once per registration. Regex.Match finds a hit anywhere in the path, so a
            // pattern must carry its own ^ and $ to require a full-path match.
            var compiled = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
            AddDynamic(new DynamicRouteDefinition(pattern, method, path =>
            {
                var m = compiled.Match(path);
                if (!m.Success) return (false, (string)null);
                if (m.Groups.Count <= 1) return (true, "");
                // Gather every capture group that participated in the match. A pattern
                // with one group keeps the single-segment contract; two or more groups
                // come back joined with "/" so callers can split back into segments and
                // a multi-segment suffix (for example "dc/12345/set_level")
                // stays routable. Grouping keeps all segments in one string, which avoids
                // changing the (bool, string) dispatcher contract for every existing route.
                string single = null;
                int captured = 0;
                for (int i = 1; i < m.Groups.Count; i++)
                {
                    // Groups that took no part in the match are skipped. For the pattern
                    // ^/x/(\w+)(?:/(\w+))?$, "/x/foo" yields "foo" and "/x/foo/bar" yields
                    // "foo/bar".
                    if (!m.Groups[i].Success) continue;
                    if (captured == 0) single = m.Groups[i].Value;
                    captured++;
                }
                // Reached when every group is optional and none participated; this is still a
                // match, with an empty parameter.
                if (captured == 0) return (true, "");  // matched, nothing to capture
                if (captured == 1) return (true, single);
                // The first pass already counted the participating groups, so the array is sized
                // exactly.
                string[] parts = new string[captured];
                int idx = 0;
                for (int i = 1; i < m.Groups.Count; i++)
                {
                    if (m.Groups[i].Success) parts[idx++] = m.Groups[i].Value;
                }
                return (true, string.Join("/", parts));
            }, handler, profileAction));
        }

        public void Prefix(string prefix, string method,
            Action<string, HttpListenerRequest, HttpListenerResponse> handler,
            ProfileAction profileAction = ProfileAction.Unclassified)
        {
            // The "{param}" text is only the stored pattern label; matching is done by the lambda.
            // At least one character must follow the prefix, so the bare prefix path does not
            // match. With prefix "/hub/items/", the path "/HUB/items/4/2" yields "4/2": the
            // comparison ignores case, and the suffix may contain further slashes.
            AddDynamic(new DynamicRouteDefinition($"{prefix}{{param}}", method, path =>
            {
                if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && path.Length > prefix.Length)
                    return (true, path.Substring(prefix.Length));
                return (false, (string)null);
            }, handler, profileAction));
        }

        public void Prefix(string prefix, string[] methods,
            Action<string, HttpListenerRequest, HttpListenerResponse> handler,
            ProfileAction profileAction = ProfileAction.Unclassified)
        {
            // Same matching as the single-method overload. AddDynamic later expands the methods
            // into separate entries.
            AddDynamic(new DynamicRouteDefinition($"{prefix}{{param}}", methods, path =>
            {
                if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && path.Length > prefix.Length)
                    return (true, path.Substring(prefix.Length));
                return (false, (string)null);
            }, handler, profileAction));
        }

        // +++++ Private fields
        private readonly Dictionary<string, RouteDefinition> _staticRoutes =
            new Dictionary<string, RouteDefinition>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// List order is match priority for TryGetDynamicRoute.
        /// </summary>
        private readonly List<DynamicRouteDefinition> _dynamicRoutes = new List<DynamicRouteDefinition>();
    }
}
