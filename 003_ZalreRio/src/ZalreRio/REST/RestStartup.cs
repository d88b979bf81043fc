using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using ZalreRio;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using System.Web;
using System.IO.Compression;
using System.Security.Cryptography;
using ZalreRio.REST;
using System.Text.Json;
using System.Drawing.Imaging;

namespace ZalreRio.REST
{
    /// <summary>
    /// Origin checks for the browser-facing REST surface. Requests that send no
    /// Origin header are not treated as disallowed.
    /// </summary>
    public static class OriginBoundary
    {
        /// <summary>
        /// True for POST, PUT, PATCH and DELETE in any letter case. GET, HEAD, OPTIONS, null and
        /// empty give false.
        /// </summary>
        public static bool IsEnforcedMethod(string method)
        {
            if (string.IsNullOrEmpty(method)) return false;
            return method.Equals("POST", StringComparison.OrdinalIgnoreCase) ||
                   method.Equals("PUT", StringComparison.OrdinalIgnoreCase) ||
                   method.Equals("PATCH", StringComparison.OrdinalIgnoreCase) ||
                   method.Equals("DELETE", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Return true only for an Origin with no permitted-origin allowance.</summary>
        public static bool IsDisallowed(string origin, string allowedOrigin)
        {
            // The origin's own value is not inspected here. A present origin is disallowed only
            // when allowedOrigin is null or empty.
            return !string.IsNullOrEmpty(origin) && string.IsNullOrEmpty(allowedOrigin);
        }

        /// <summary>True for loopback origins. When <paramref name="allowRemoteConnections"/> is set,
        /// private IPv4 ranges, IPv6 link-local and unique-local addresses and the
        /// <paramref name="machineNameLower"/> host are allowed as well.</summary>
        public static bool IsOriginAllowed(string origin, bool allowRemoteConnections, string machineNameLower)
        {
            if (string.IsNullOrEmpty(origin)) return false;
            try
            {
                // Port and scheme are ignored, so only the host decides. A relative or malformed
                // origin, including the text "null", throws and ends as false.
                var uri = new Uri(origin);
                // DnsSafeHost drops the IPv6 brackets, so "[::1]" compares as "::1".
                var host = uri.DnsSafeHost.ToLowerInvariant();
                if (host == "localhost" || host == "127.0.0.1" || host == "::1") return true;

                if (allowRemoteConnections)
                {
                    IPAddress address;
                    if (IPAddress.TryParse(host, out address))
                    {
                        var bytes = address.GetAddressBytes();
                        if (bytes.Length == 4)
                        {
                            if (bytes[0] == 10) return true;
                            if (bytes[0] == 192 && bytes[1] == 168) return true;
                            if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) return true;
                        }
                        // IPv4-mapped IPv6 addresses are 16 bytes, so they get only these checks.
                        // A first byte of 254 with the next byte's top bits 10 is fe80::/10, and a
                        // first byte of 252 or 253 is fc00::/7.
                        if (bytes.Length == 16)
                        {
                            if (bytes[0] == 254 && (bytes[1] & 192) == 128) return true;
                            if ((bytes[0] & 254) == 252) return true;
                        }
                    }
                    // This is compared exactly with the lower-cased host, so callers must pass the
                    // name in lower case.
                    if (!string.IsNullOrEmpty(machineNameLower) && host == machineNameLower) return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Helper class for parsing pagination parameters from HTTP requests.
    /// Provides consistent pagination across all API endpoints.
    /// </summary>
    public static class PaginationHelper
    {
        /// <summary>Default maximum items per request</summary>
        public const int DefaultLimit = 50;
        
        /// <summary>Special value: return all items (limit=0)</summary>
        public const int AllLimit = 0;
        
        /// <summary>Maximum allowed limit value</summary>
        public const int MaxLimit = 10000;
        
        /// <summary>Maximum allowed offset value</summary>
        public const int MaxOffset = 1000000;
        
        /// <summary>
        /// Parse pagination parameters from request URL.
        /// </summary>
        /// <param name="request">HTTP request</param>
        /// <param name="defaultLimit">Default limit if not specified</param>
        /// <param name="maxLimit">Maximum allowed limit</param>
        /// <returns>Tuple of (offset, limit)</returns>
        public static PaginationParams ParsePagination(HttpListenerRequest request, int defaultLimit = DefaultLimit, int maxLimit = MaxLimit)
        {
            return PaginationParams.FromRequest(request, defaultLimit, maxLimit);
        }
        
        /// <summary>
        /// Apply pagination to a collection.
        /// </summary>
        /// <typeparam name="T">Item type</typeparam>
        /// <param name="items">Collection to paginate</param>
        /// <param name="offset">Zero-based index to start from</param>
        /// <param name="limit">Maximum items to return</param>
        /// <returns>Paginated result with total count</returns>
        public static (T[] Items, int Total) ApplyPagination<T>(T[] items, int offset, int limit)
        {
            if (items == null) items = new T[0];
            
            int total = items.Length;
            // An offset past the end gives no items while Total still counts them all. A negative
            // offset acts as zero, and a limit of zero or less returns nothing.
            var paginated = items.Skip(offset).Take(limit).ToArray();
            
            return (paginated, total);
        }
        
        /// <summary>
        /// Apply pagination using PaginationParams.
        /// </summary>
        public static (T[] Items, int Total) ApplyPagination<T>(T[] items, PaginationParams pagination)
        {
            return ApplyPagination(items, pagination.Offset, pagination.Limit);
        }
    }
    
    /// <summary>
    /// Pagination parameters parsed from request.
    /// </summary>
    public class PaginationParams
    {
        public int Offset { get; set; }
        public int Limit { get; set; }
        
        /// <summary>
        /// Parse from HTTP request query parameters.
        /// </summary>
        public static PaginationParams FromRequest(HttpListenerRequest request, int defaultLimit = 50, int maxLimit = 10000)
        {
            // The default arguments are literals, not PaginationHelper's constants, so changing
            // those constants does not affect calls that omit these arguments.
            var query = HttpUtility.ParseQueryString(request.Url.Query);
            
            // Parse offset (default 0, max 1,000,000)
            int offset = int.TryParse(query["offset"], out int o) 
                ? Math.Max(0, Math.Min(PaginationHelper.MaxOffset, o)) 
                : 0;
            
            // Parse limit (default specified, max maxLimit, 0 = all)
            int limit;
            if (int.TryParse(query["limit"], out int l))
            {
                // limit=0 maps to maxLimit, so "all" is capped at 10000 by default. limit=-5 gives
                // 1, and limit=20000 gives 10000.
                limit = l == 0 ? maxLimit : Math.Max(1, Math.Min(maxLimit, l));
            }
            else
            {
                limit = defaultLimit;
            }
            
            return new PaginationParams { Offset = offset, Limit = limit };
        }
    }
    
    /// <summary>
    /// Paginated response wrapper.
    /// </summary>
    /// <typeparam name="T">Item type</typeparam>
    public class PaginatedResult<T>
    {
        public int Total { get; set; }
        public int Offset { get; set; }
        public int Limit { get; set; }
        public T[] Items { get; set; }
        
        public static PaginatedResult<T> Create(T[] allItems, PaginationParams pagination)
        {
            if (allItems == null) allItems = new T[0];
            
            // Total is the full count before slicing. pagination must not be null.
            return new PaginatedResult<T>
            {
                Total = allItems.Length,
                Offset = pagination.Offset,
                Limit = pagination.Limit,
                Items = allItems.Skip(pagination.Offset).Take(pagination.Limit).ToArray()
            };
        }
    }
    
    /// <summary>
    /// Helper class for extracting typed parameters from JSON request bodies.
    /// Provides consistent parameter handling across all API endpoints.
    /// </summary>
    public static class ParameterHelper
    {
        /// <summary>
        /// Get string parameter from dictionary.
        /// </summary>
        public static string GetString(Dictionary<string, object> p, string key, string defaultValue = null)
        {
            if (p == null) return defaultValue;
            if (!p.ContainsKey(key)) return defaultValue;
            // A present key whose value is null also yields the default.
            return p[key]?.ToString() ?? defaultValue;
        }
        
        /// <summary>
        /// Get integer parameter from dictionary.
        /// </summary>
        public static int GetInt(Dictionary<string, object> p, string key, int defaultValue = 0)
        {
            if (p == null || !p.ContainsKey(key)) return defaultValue;
            try
            {
                var v = p[key];
                // A JsonElement must be a JSON number that fits Int32, so 3.5 fails. Other values
                // go through Convert, which rounds 3.5 to 4 and turns null into 0 rather than the
                // default.
                if (v is JsonElement je) return je.GetInt32();
                return Convert.ToInt32(v);
            }
            catch
            {
                // Any conversion failure becomes an ArgumentException, and the original exception
                // is not kept as the inner one.
                throw new ArgumentException($"Invalid integer value for parameter '{key}': {p[key]}");
            }
        }
        
        /// <summary>
        /// Get float (single) parameter from dictionary.
        /// </summary>
        public static float GetFloat(Dictionary<string, object> p, string key, float defaultValue = 0f)
        {
            if (p == null || !p.ContainsKey(key)) return defaultValue;
            try
            {
                var v = p[key];
                if (v is JsonElement je) return je.GetSingle();
                // Non-JSON values parse with invariant culture, so "1.5" works in any locale. A
                // null value gives 0.
                return Convert.ToSingle(v, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                throw new ArgumentException($"Invalid float value for parameter '{key}': {p[key]}");
            }
        }
        
        /// <summary>
        /// Get double parameter from dictionary.
        /// </summary>
        public static double GetDouble(Dictionary<string, object> p, string key, double defaultValue = 0d)
        {
            if (p == null || !p.ContainsKey(key)) return defaultValue;
            try
            {
                var v = p[key];
                if (v is JsonElement je) return je.GetDouble();
                return Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                throw new ArgumentException($"Invalid double value for parameter '{key}': {p[key]}");
            }
        }
        
        /// <summary>
        /// Get boolean parameter from dictionary.
        /// </summary>
        public static bool GetBool(Dictionary<string, object> p, string key, bool defaultValue = false)
        {
            if (p == null || !p.ContainsKey(key)) return defaultValue;
            try
            {
                var v = p[key];
                // A JsonElement must be JSON true or false, so a JSON string "true" fails. Convert
                // accepts "True" or "false" text and treats any non-zero number as true.
                if (v is JsonElement je) return je.GetBoolean();
                return Convert.ToBoolean(v);
            }
            catch
            {
                throw new ArgumentException($"Invalid boolean value for parameter '{key}': {p[key]}");
            }
        }
        
        /// <summary>
        /// Get enum parameter from dictionary.
        /// </summary>
        public static T GetEnum<T>(Dictionary<string, object> p, string key, T defaultValue) where T : struct
        {
            if (p == null || !p.ContainsKey(key)) return defaultValue;
            return ParseEnum<T>(p[key], key);
        }
        
        /// <summary>
        /// Get DateTime parameter from dictionary.
        /// </summary>
        public static DateTime GetDateTime(Dictionary<string, object> p, string key)
        {
            if (p == null || !p.ContainsKey(key)) return DateTime.MinValue;
            var v = p[key];
            if (v is DateTime dt) return dt;
            // RoundtripKind keeps "Z" as Utc, converts an explicit offset to local time and leaves
            // text without an offset as Unspecified.
            if (DateTime.TryParse(v.ToString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
                return parsed;
            throw new ArgumentException($"Invalid date format for '{key}'. Use ISO 8601 format.");
        }
        
        /// <summary>
        /// Get raw object parameter from dictionary.
        /// </summary>
        public static object GetObject(Dictionary<string, object> p, string key)
        {
            if (p == null) return null;
            if (!p.ContainsKey(key)) return null;
            return p[key];
        }
        
        /// <summary>
        /// Get string array parameter from dictionary.
        /// </summary>
        public static string[] GetStringArray(Dictionary<string, object> p, string key)
        {
            if (p == null || !p.ContainsKey(key)) return new string[0];
            // Never null. A missing key or a value that is not an array, including a single
            // string, gives an empty array.
            return ToStringArray(p[key]) ?? new string[0];
        }
        
        /// <summary>
        /// Get integer array parameter from dictionary.
        /// </summary>
        public static int[] GetIntArray(Dictionary<string, object> p, string key)
        {
            if (p == null || !p.ContainsKey(key)) return new int[0];
            return ToIntArray(p[key]) ?? new int[0];
        }
        
        /// <summary>
        /// Get enum array parameter from dictionary.
        /// </summary>
        public static T[] GetEnumArray<T>(Dictionary<string, object> p, string key) where T : struct
        {
            if (p == null || !p.ContainsKey(key)) return new T[0];
            var obj = p[key];
            
            // Error keys carry each element's position, such as "modes[2]". A JsonElement that is
            // not an array falls through to an empty result.
            if (obj is JsonElement je && je.ValueKind == JsonValueKind.Array)
            {
                var list = new List<T>();
                int i = 0;
                foreach (var item in je.EnumerateArray())
                {
                    list.Add(ParseEnum<T>(item.ToString(), $"{key}[{i}]"));
                    i++;
                }
                return list.ToArray();
            }
            if (obj is object[] arr)
            {
                var result = new T[arr.Length];
                for (int i = 0; i < arr.Length; i++)
                {
                    result[i] = ParseEnum<T>(arr[i], $"{key}[{i}]");
                }
                return result;
            }
            if (obj is System.Collections.IEnumerable enumerable && !(obj is string))
            {
                var list = new List<T>();
                int i = 0;
                foreach (var item in enumerable)
                {
                    list.Add(ParseEnum<T>(item, $"{key}[{i}]"));
                    i++;
                }
                return list.ToArray();
            }
            
            return new T[0];
        }
        
        /// <summary>
        /// Convert any value to string array (helper method).
        /// </summary>
        public static string[] ToStringArray(object value)
        {
            if (value == null) return null;
            // The same array instance is returned, not a copy.
            if (value is string[] arr) return arr;
            if (value is JsonElement je && je.ValueKind == JsonValueKind.Array)
            {
                var list = new List<string>();
                foreach (var item in je.EnumerateArray())
                {
                    // Elements must be JSON strings or null. JSON null becomes "" through
                    // ToString, and any other kind makes GetString throw.
                    list.Add(item.GetString() ?? item.ToString());
                }
                return list.ToArray();
            }
            if (value is object[] objArr)
            {
                var result = new string[objArr.Length];
                for (int i = 0; i < objArr.Length; i++)
                {
                    // Null elements become empty strings, so positions are kept.
                    result[i] = objArr[i]?.ToString() ?? "";
                }
                return result;
            }
            if (value is System.Collections.IEnumerable enumerable && !(value is string))
            {
                var list = new List<string>();
                foreach (var item in enumerable)
                    list.Add(item?.ToString() ?? "");
                return list.ToArray();
            }
            return null;
        }
        
        /// <summary>
        /// Convert any value to int array (helper method).
        /// </summary>
        public static int[] ToIntArray(object value)
        {
            if (value == null) return null;
            // The same array instance is returned, not a copy.
            if (value is int[] arr) return arr;
            if (value is JsonElement je && je.ValueKind == JsonValueKind.Array)
            {
                var list = new List<int>();
                foreach (var item in je.EnumerateArray())
                {
                    list.Add(item.GetInt32());
                }
                return list.ToArray();
            }
            if (value is object[] objArr)
            {
                var result = new int[objArr.Length];
                for (int i = 0; i < objArr.Length; i++)
                {
                    // Null elements convert to 0. Non-numeric ones throw, and the exception is not
                    // wrapped.
                    result[i] = Convert.ToInt32(objArr[i]);
                }
                return result;
            }
            if (value is System.Collections.IEnumerable enumerable && !(value is string))
            {
                var list = new List<int>();
                foreach (var item in enumerable)
                    list.Add(Convert.ToInt32(item));
                return list.ToArray();
            }
            return null;
        }
        
        /// <summary>
        /// Parse enum value from string or int.
        /// </summary>
        private static T ParseEnum<T>(object value, string key) where T : struct
        {
            // Handle integer
            if (value is int i)
                return (T)Enum.ToObject(typeof(T), i);
            
            // Handle string - try to parse
            if (Enum.TryParse<T>(value.ToString(), true, out var result))
                return result;
            
            throw new ArgumentException($"Invalid value for {key}: {value}");
        }
    }
}
