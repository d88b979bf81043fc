using System;
using System.Text.RegularExpressions;

namespace ZalreRio.Core
{
    /// The client ID carried in a cookie.
    public static class ClientIdentity
    {
        /// The cookie that carries the client ID.
        public const string CookieName = "mbxh_client";
        /// <summary>
        /// Anchored and lower-case only, so the full ID is 10 to 34 characters and any upper-case
        /// letter fails.
        /// </summary>
        static readonly Regex Shape =
            new Regex(@"^c-[a-z0-9]{8,32}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// Shape only: "c-" followed by 8..32 lower-case letters or digits.
        public static bool IsValid(string id)
        {
            return !string.IsNullOrEmpty(id) && Shape.IsMatch(id);
        }

        /// The client ID inside a Cookie: header: the first cookie named
        /// mbxh_client, only if its value is shaped.
        public static string From(string cookieHeader)
        {
            if (string.IsNullOrEmpty(cookieHeader)) return null;
            foreach (string segment in cookieHeader.Split(new[] { ';' }))
            {
                string cookie = segment.Trim();
                // Name matching is case-sensitive. A cookie with an empty value is skipped, so a
                // later one with the same name can still be used.
                if (cookie.Length <= CookieName.Length + 1 ||
                    !cookie.StartsWith(CookieName + "=", StringComparison.Ordinal)) continue;
                string value = cookie.Substring(CookieName.Length + 1).Trim();
                // The first non-empty mbxh_client decides. If its value is malformed the result is
                // null, and later cookies are not tried.
                return IsValid(value) ? value : null;
            }
            return null;
        }
    }
}
