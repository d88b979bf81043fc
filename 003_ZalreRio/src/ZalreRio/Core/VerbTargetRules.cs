using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ZalreRio.Core
{
    /// <summary>
    /// Charm verbs: what a command of the form <c>post &lt;route&gt;</c> is allowed to aim at.
    /// The path is checked for shape, decoded, lower-cased and stripped of the API prefix, and is
    /// then refused if it names one of the routes the hub answers differently for a caller on its
    /// own machine, or another charm's launch route.
    /// </summary>
    public static class VerbTargetRules
    {
        public const int MaxLength = 512;
        public const string RefusedLaunchPattern = "^/charms/[^/]+/launch$";

        // Matched ordinally against the lower-cased path, whole or as a prefix followed by a slash.
        public static readonly IReadOnlyList<string> RefusedPaths =
            new[]
            {
                "/app/exit",
                "/app/restart",
                "/system/open-settings",
                "/system/shell-bridge",
                "/system/config",
                "/system/settings",
                "/system/default-page",
                "/system/theme",
                "/charms/register",
                "/queue/projection",
                "/partymode/start",
                "/system/events",
                "/rpc",
            };

        // Matched against the path after it has been lower-cased.
        private static readonly Regex RefusedLaunch =
            new Regex(@"^/charms/[^/]+/launch$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Whether <paramref name="path"/> is one a <c>post &lt;route&gt;</c> verb may aim at,
        /// and if not, the reader-facing sentence saying why. The sentence goes back to the human
        /// at the keyboard, so it explains the refusal rather than echoing the filter.
        /// </summary>
        public static bool Check(string path, out string why)
        {
            why = null;
            if (string.IsNullOrWhiteSpace(path))
                return Refuse(out why, "The verb names no path; write the route after 'post ', for example 'post /autoq/dice'.");
            if (path.Length >= MaxLength)
                return Refuse(out why, "The verb's path is longer than " + (MaxLength - 1) + " characters.");
            if (path[0] != '/' || (path.Length > 1 && path[1] == '/'))
                return Refuse(out why, "The verb's target must be a path on this hub that starts with one slash, not an address somewhere else.");

            if (path.IndexOf('?') >= 0 || path.IndexOf('#') >= 0)
                return Refuse(out why, "The verb's path carries a query or a fragment; a verb names a plain path and sends anything else in its body.");
            if (path.IndexOf('\\') >= 0)
                return Refuse(out why, "The verb's path contains a backslash, which a browser reads as a slash; write the path with forward slashes.");

            string decoded;
            try { decoded = System.Uri.UnescapeDataString(path); }
            catch (System.Exception) { return Refuse(out why, "The verb's path has an escape sequence that does not decode."); }
            foreach (char c in decoded)
                if (char.IsControl(c) || c == '\\')
                    return Refuse(out why, "The verb's path contains a control character or an encoded backslash.");
            string canonical = decoded.ToLowerInvariant();
            // A plain segment match, so the normalisation is visible at a glance.
            foreach (string segment in canonical.Split('/'))
                if (segment == "." || segment == "..")
                    return Refuse(out why, "The verb's path contains a '.' or '..' segment; name the route directly.");
            if (canonical.StartsWith("/api/v1", System.StringComparison.Ordinal))
            {
                canonical = canonical.Substring("/api/v1".Length);
                if (canonical.Length == 0)
                    return Refuse(out why, "The verb's path is the API prefix with no route after it.");
                if (canonical[0] != '/')
                    return Refuse(out why, "The verb's path starts with /api/v1 but does not continue with a slash; no route on the hub answers it.");
            }
            if (canonical.IndexOf("//", System.StringComparison.Ordinal) >= 0)
                return Refuse(out why, "The verb's path contains an empty segment ('//').");

            foreach (string refused in RefusedPaths)
                if (canonical == refused || canonical.StartsWith(refused + "/", System.StringComparison.Ordinal))
                    return Refuse(out why, "A charm verb may not post to " + refused + ": the hub answers that route differently for a caller on its own machine.");
            if (RefusedLaunch.IsMatch(canonical))
                return Refuse(out why, "A charm verb may not post to another charm's launch route.");
            return true;
        }

        private static bool Refuse(out string why, string sentence) { why = sentence; return false; }
    }
}
