using System;
using System.Text;
using System.Text.Json;
using ZalreRio.Core;

namespace ZalreRio.REST
{
    /// <summary>
    /// The per-device theme override's cookie codec: a theme is carried as base64url of its compact
    /// JSON. Encode is total; a value TryDecode rejects falls back to the given base theme.
    /// </summary>
    internal static class DeviceTheme
    {
        internal static string Encode(ThemeSettings theme)
        {
            string json = JsonSerializer.Serialize(theme ?? new ThemeSettings(), JsonOptions.Compact);
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        internal static bool TryDecode(string value, out ThemeSettings theme)
        {
            theme = null;
            if (string.IsNullOrWhiteSpace(value)) return false;
            try
            {
                string b64 = value.Trim().Replace('-', '+').Replace('_', '/');
                b64 += new string('=', (4 - b64.Length % 4) % 4);
                theme = JsonSerializer.Deserialize<ThemeSettings>(Encoding.UTF8.GetString(Convert.FromBase64String(b64)), JsonOptions.Read);
            }
            catch (FormatException) { return false; }
            catch (JsonException) { return false; }
            if (theme == null) return false;
            theme.Validate();
            return true;
        }

        /// <summary>The theme the cookie value carries, a fresh copy; the base when the value does not decode.</summary>
        internal static ThemeSettings Resolve(string value, ThemeSettings fallback)
            => TryDecode(value, out var theme) ? theme : fallback;
    }
}
