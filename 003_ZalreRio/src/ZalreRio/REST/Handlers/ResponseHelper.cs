/*
 * Every reply goes out through SendJson or SendBinary. These set the status and content headers,
 * write the whole payload through ClientRequestActivity, then close the output stream, so a
 * handler sends one reply and writes nothing after it. The success and error helpers only build
 * anonymous objects for SendJson to serialize with JsonOptions.Compact, and SendFile streams from
 * disk the same way. Reading runs the other way: ReadJson goes through ReadRequestBody's byte
 * limit, and the To* converters turn the JsonElement values that dictionary targets hold back into
 * plain numbers, flags and strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using ZalreRio.Core;

namespace ZalreRio.REST.Handlers
{
    /// <summary>
    /// Writes the hub's replies: the envelope <c>{success:true,data}</c> or
    /// <c>{success:false,error:{code,message}}</c>, raw JSON, files and bytes; and reads request
    /// bodies within the server's body budget.
    /// </summary>
    public static class ResponseHelper
    {
        private static readonly Logger Log = HubLogger.GetLogger("REST");
        /// <summary>
        /// One mebibyte (1,048,576 bytes) is the limit ReadRequestBody, and so ReadJson, applies
        /// when the caller gives none.
        /// </summary>
        public const int DefaultMaxBodyBytes = 1024 * 1024;

        public static void SendSuccess(HttpListenerResponse response, object data)
            => SendJson(response, 200, new { success = true, data });

        public static void SendError(HttpListenerResponse response, int statusCode, string code, string message)
            => SendJson(response, statusCode, new { success = false, error = new { code, message } });

        public static void SendError(HttpListenerResponse response, int statusCode, string code, string message, bool recoverable)
            => SendJson(response, statusCode, new { success = false, error = new { code, message, recoverable } });

        public static void SendError(HttpListenerResponse response, int statusCode, string code, string message, Exception ex)
        {
            // The exception goes only to the debug log; the envelope the client gets carries just
            // the code and message.
            if (ex != null) Log.Debug("{Code}: {Error}", code, ex.ToString());
            SendError(response, statusCode, code, message);
        }

        public static void SendNotFound(HttpListenerResponse response, string path)
            => SendError(response, 404, "NOT_FOUND", "No route for " + path);

        /// <summary>The body as given, camelCase, with no envelope.</summary>
        public static void SendJson(HttpListenerResponse response, int statusCode, object body)
        {
            // The status is set only after serialization succeeds, so a body that cannot be
            // serialized throws before any header is touched.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(body, JsonOptions.Compact);
            response.StatusCode = statusCode;
            SendBinary(response, bytes, "application/json; charset=utf-8");
        }

        public static void SendBinary(HttpListenerResponse response, byte[] data, string contentType)
        {
            response.ContentType = contentType;
            // The length is set from the array before writing, so the client gets a fixed-length
            // reply rather than a chunked one.
            response.ContentLength64 = data.Length;
            ClientRequestActivity.Write(response, data, 0, data.Length);
            response.OutputStream.Close();
        }

        public static void SendFile(HttpListenerResponse response, string path, string contentType)
        {
            // A null, empty or missing path gets the ordinary 404 envelope, and a null path is
            // reported as an empty route.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                SendNotFound(response, path ?? "");
                return;
            }
            // ReadWrite sharing lets the file open while another process still holds it for
            // writing, and the length is fixed at open time.
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                response.ContentType = contentType;
                response.ContentLength64 = file.Length;
                ClientRequestActivity.CopyTo(file, response, 81920);
            }
            // The stream is closed only after the file is disposed, and only when the copy did not
            // throw.
            response.OutputStream.Close();
        }

        public static string ReadRequestBody(HttpListenerRequest request)
            => ReadRequestBody(request, DefaultMaxBodyBytes);

        /// <summary>The UTF-8 body; RequestBodyException (413) past <paramref name="maxBytes"/>.</summary>
        public static string ReadRequestBody(HttpListenerRequest request, int maxBytes)
        {
            var body = RequestBody.ReadUtf8(request, maxBytes, out bool tooLarge, "PAYLOAD_TOO_LARGE");
            // When tooLarge is set, whatever text came back is discarded and the 413 exception is
            // raised instead.
            if (tooLarge)
                throw new RequestBodyException(413, "PAYLOAD_TOO_LARGE", $"Request body exceeds {maxBytes} bytes");
            return body;
        }

        /// <summary>The parsed body, or default for an empty one. Dictionaries hold JsonElement values.</summary>
        public static T ReadJson<T>(HttpListenerRequest request)
        {
            var body = ReadRequestBody(request);
            // An empty or whitespace-only body gives default(T), which is null for classes and
            // zero for numbers; malformed JSON makes Deserialize throw JsonException.
            if (string.IsNullOrWhiteSpace(body)) return default(T);
            return JsonSerializer.Deserialize<T>(body, JsonOptions.Read);
        }

        public static int ToInt32(object value)
        {
            if (value is JsonElement e)
            {
                // Whole numbers in int range come back exactly; any other number goes through
                // double and is truncated toward zero, so 2.9 gives 2.
                if (e.ValueKind == JsonValueKind.Number) return e.TryGetInt32(out var i) ? i : (int)e.GetDouble();
                // Strings are parsed with the invariant culture, so "12" gives 12 while "1,5"
                // throws FormatException.
                if (e.ValueKind == JsonValueKind.String) return int.Parse(e.GetString(), System.Globalization.CultureInfo.InvariantCulture);
                // true and false map to 1 and 0; null, arrays and objects throw.
                if (e.ValueKind == JsonValueKind.True || e.ValueKind == JsonValueKind.False) return e.GetBoolean() ? 1 : 0;
                throw new InvalidOperationException("Expected a number, got " + e.ValueKind);
            }
            // Non-JSON values go through Convert, which turns null into 0.
            return Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static double ToDouble(object value)
        {
            if (value is JsonElement e)
            {
                if (e.ValueKind == JsonValueKind.Number) return e.GetDouble();
                if (e.ValueKind == JsonValueKind.String) return double.Parse(e.GetString(), System.Globalization.CultureInfo.InvariantCulture);
                throw new InvalidOperationException("Expected a number, got " + e.ValueKind);
            }
            return Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static bool ToBool(object value)
        {
            if (value is JsonElement e)
            {
                switch (e.ValueKind)
                {
                    case JsonValueKind.True: return true;
                    case JsonValueKind.False: return false;
                    case JsonValueKind.Number: return e.GetDouble() != 0;
                    // Strings accept true or false in any letter case, or "1" for true; anything
                    // else, such as "yes" or "0", is false.
                    case JsonValueKind.String: return bool.TryParse(e.GetString(), out var b) ? b : e.GetString() == "1";
                    // null, arrays and objects count as false.
                    default: return false;
                }
            }
            if (value is string s) return bool.TryParse(s, out var sb) ? sb : s == "1";
            // null gives false; any other value goes through Convert, so 0 is false and any other
            // number is true.
            return value != null && Convert.ToBoolean(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string ToStr(object value)
        {
            // JSON strings come back unquoted and JSON null as null; numbers, booleans, arrays and
            // objects come back as their raw JSON text, so 42 gives "42".
            if (value is JsonElement e)
                return e.ValueKind == JsonValueKind.String ? e.GetString()
                    : e.ValueKind == JsonValueKind.Null || e.ValueKind == JsonValueKind.Undefined ? null : e.GetRawText();
            return value?.ToString();
        }
    }
}
