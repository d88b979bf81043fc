/*
 * Works out how much access an API key needs for a request from its HTTP method and path.
 * RequiredAccess drops a leading /api/v1 segment and trailing slashes, checks aria routes and the
 * dashboard theme route, then decides by method, asking IsAllowedPost whether a POST counts as a
 * read. IsRead turns that result into a yes or no.
 */
namespace ZalreRio.REST
{
    using System;

    public static class ReadOnlyKeyRoutes
    {
        public static readonly string[] AllowedPosts = new[]
        {
            "/api/proxy",
            "/partymode/validate",
            "/ws/ticket",
        };

        public const string ProxyRoute = "/api/proxy";
        public const string PartyValidateRoute = "/partymode/validate";
        public const string WsTicketRoute = "/ws/ticket";

        public static bool IsRead(string httpMethod, string pathLower)
        {
            return RequiredAccess(httpMethod, pathLower) == ApiKeyRouteAccess.Read;
        }

        public static ApiKeyRouteAccess RequiredAccess(string httpMethod, string pathLower)
        {
            // A missing method needs Write.
            if (string.IsNullOrEmpty(httpMethod))
                return ApiKeyRouteAccess.Write;

            var method = httpMethod.ToUpperInvariant();
            if (method == "OPTIONS")
                return ApiKeyRouteAccess.Read;

            // The prefix is stripped before trailing slashes are trimmed, so
            // "/api/v1/aria/status/" becomes "/aria/status".
            var path = StripVersionPrefix(pathLower ?? string.Empty).TrimEnd('/');
            // Any other path under /aria/, or any method other than GET or HEAD on the three
            // listed paths, needs Execute whatever the method. "/aria" alone does not match this
            // prefix and falls through to the checks below.
            if (path.StartsWith("/aria/", StringComparison.OrdinalIgnoreCase))
            {
                if ((string.Equals(path, "/aria/status", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(path, "/aria/presets", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(path, "/aria/programs", StringComparison.OrdinalIgnoreCase))
                    && (method == "GET" || method == "HEAD"))
                {
                    return ApiKeyRouteAccess.Read;
                }

                return ApiKeyRouteAccess.Execute;
            }

            // This runs before the method switch, so even a GET on this path needs Write.
            if (string.Equals(path, "/dashboard/theme", StringComparison.OrdinalIgnoreCase))
                return ApiKeyRouteAccess.Write;

            switch (method)
            {
                case "GET":
                case "HEAD":
                    return ApiKeyRouteAccess.Read;
                case "POST":
                    if (!IsAllowedPost(path))
                        return ApiKeyRouteAccess.Write;
                    // Only a listed POST path leaves the switch and reaches the Read return below.
                    break;
                default:
                    return ApiKeyRouteAccess.Write;
            }

            return ApiKeyRouteAccess.Read;
        }

        public static bool IsAllowedPost(string pathLower)
        {
            // A null or empty path is never an allowed POST.
            if (string.IsNullOrEmpty(pathLower)) return false;
            var p = StripVersionPrefix(pathLower);
            if (string.Equals(p, ProxyRoute, StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(p, PartyValidateRoute, StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(p, WsTicketRoute, StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        // /api/v1/health → /health, other paths unchanged.
        private static string StripVersionPrefix(string path)
        {
            const string v1 = "/api/v1";
            // The slash after the version is required, so "/api/v1" on its own comes back
            // unchanged. Substring keeps that slash as the new first character.
            if (!path.StartsWith(v1 + "/", StringComparison.OrdinalIgnoreCase))
                return path;
            return path.Substring(v1.Length);
        }
    }
}
