/*
 * Reads a JSON result file from a directory and turns it into either a validated record or a
 * refusal with a readable reason. TryRead checks the directory and the file, then hands the bytes
 * to Parse. Parse walks the root object member by member through small helpers (Str, Int32, Int64,
 * Time, Artifact). Each helper returns null for an absent or null member and sets an error string
 * for a wrong type. Parsing stops at the first error, which becomes the refusal, with nested
 * members named by their path. A missing directory or file is flagged as Absent, unlike a file
 * that is present but refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using PRIVIVIK;

namespace ZalreRio.Core.Store
{
    /// <summary>
    /// Reads store-result.json. The shape is validated — kind, schemaVersion,
    /// value types, the finish/exit-code pairing, the `store`, `export` and
    /// `messages` members — and any mismatch is a refusal with a reason.
    /// Timestamps must be complete with an explicit zone ("Z" or an offset).
    /// </summary>
    internal static class StoreResultReader
    {
        /// <summary>
        /// Used both to build the path and inside refusal messages, so renaming it changes both.
        /// </summary>
        internal const string FileName = "store-result.json";

        /// <summary>Whole or fractional seconds, with a "Z" or an explicit offset.</summary>
        private static readonly string[] TimestampFormats = new[]
        {
            "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'",
            "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz",
            "yyyy-MM-dd'T'HH:mm:ss'Z'",
            "yyyy-MM-dd'T'HH:mm:sszzz",
        };

        /// <summary>
        /// A null directory becomes "", so PathFor(null) yields just "store-result.json", a path
        /// relative to the current directory.
        /// </summary>
        internal static string PathFor(string storeDirectory)
        {
            return Path.Combine(storeDirectory ?? "", FileName);
        }

        /// <summary>
        /// The caller can tell "nothing to read" from "read but rejected" only through Absent,
        /// because both carry a null Record and a Refusal.
        /// </summary>
        internal static StoreResultParse TryRead(string storeDirectory)
        {
            // A null or empty directory is reported like a missing file (Absent = true), not as a
            // read failure.
            if (string.IsNullOrEmpty(storeDirectory))
                return new StoreResultParse { Refusal = "no store directory", Absent = true };
            try
            {
                string path = PathFor(storeDirectory);
                // The existence check and the read are separate steps. A file removed in between
                // throws in ReadAllBytes and is reported by the catch below as a read refusal,
                // with Absent left false.
                if (!File.Exists(path))
                    return new StoreResultParse
                    {
                        Refusal = "no " + FileName + " at " + storeDirectory,
                        Absent = true,
                    };
                return Parse(File.ReadAllBytes(path));
            }
            catch (Exception e)
            {
                // Any exception from the path or the read, such as permission or sharing errors,
                // becomes a refusal naming the directory and the exception message.
                return StoreResultParse.Refused(
                    FileName + " under '" + storeDirectory + "' could not be read: " + e.Message);
            }
        }

        internal static StoreResultParse Parse(string json)
        {
            // Encodes the string to UTF-8 so that both overloads share one parse path; null
            // becomes empty text, which then fails as invalid JSON.
            return Parse(Encoding.UTF8.GetBytes(json ?? ""));
        }

        internal static StoreResultParse Parse(byte[] json)
        {
            JsonDocument doc;
            try
            {
                // A null array becomes empty input, which JsonDocument rejects, so null gets the
                // same "not valid JSON" refusal as malformed text.
                doc = JsonDocument.Parse(json ?? Array.Empty<byte>());
            }
            catch (JsonException e)
            {
                return StoreResultParse.Refused("store-result.json is not valid JSON: " + e.Message);
            }
            // The document is disposed on every return below; the record keeps only strings and
            // numbers copied out of it, never JsonElements.
            using (doc)
            {
                JsonElement root = doc.RootElement;
                // Checked first because TryGetProperty throws on a non-object element; an array or
                // scalar root is refused here instead.
                if (root.ValueKind != JsonValueKind.Object)
                    return StoreResultParse.Refused("store-result.json is not a JSON object");

                string err;
                string kind = Str(root, "kind", out err);
                // A missing or null kind comes back as null with no error, so it fails the
                // equality test below and reads as "kind '' is not ...".
                if (err != null)
                    return StoreResultParse.Refused(err);
                if (kind != StoreResultRecord.ExpectedKind)
                    return StoreResultParse.Refused(
                        "kind '" + kind + "' is not '" + StoreResultRecord.ExpectedKind + "'");

                JsonElement schemaVersionElement;
                int schemaVersion;
                // schemaVersion must be a JSON number that fits in an int; a string "1" or a
                // fractional 1.5 is refused.
                if (!root.TryGetProperty("schemaVersion", out schemaVersionElement)
                    || schemaVersionElement.ValueKind != JsonValueKind.Number
                    || !schemaVersionElement.TryGetInt32(out schemaVersion))
                    return StoreResultParse.Refused(
                        "store-result.json has no integer schemaVersion");
                // With SupportedSchemaVersion at 1, a 2 is refused here and a 0 or a negative
                // number below, so only 1 is accepted.
                if (schemaVersion > StoreResultRecord.SupportedSchemaVersion)
                    return StoreResultParse.Refused(
                        "store-result.json was written by a newer truedat (schemaVersion "
                        + schemaVersion.ToString() + "; this hub reads "
                        + StoreResultRecord.SupportedSchemaVersion.ToString() + ")");
                if (schemaVersion < 1)
                    return StoreResultParse.Refused(
                        "store-result.json schemaVersion " + schemaVersion.ToString()
                        + " is not a version");

                // From here on every member is optional: absent or null leaves the field null, and
                // a wrong type refuses the whole file. s is reused as the error output.
                var record = new StoreResultRecord { SchemaVersion = schemaVersion };
                string s;
                record.Verb = Str(root, "verb", out s);
                if (s != null)
                    return StoreResultParse.Refused(s);
                // All three timestamps go through Time, so each must carry an explicit zone or the
                // file is refused.
                record.StartedUtc = Time(root, "startedUtc", out s);
                if (s != null)
                    return StoreResultParse.Refused(s);
                record.FinishedUtc = Time(root, "finishedUtc", out s);
                if (s != null)
                    return StoreResultParse.Refused(s);
                record.WrittenUtc = Time(root, "writtenUtc", out s);
                if (s != null)
                    return StoreResultParse.Refused(s);
                // Read before the pairing check below, which compares its presence with
                // finishedUtc.
                record.ExitCode = Int32(root, "exitCode", out s);
                if (s != null)
                    return StoreResultParse.Refused(s);
                record.Outcome = Str(root, "outcome", out s);
                if (s != null)
                    return StoreResultParse.Refused(s);
                record.Reason = Str(root, "reason", out s);
                if (s != null)
                    return StoreResultParse.Refused(s);

                // Pairing: a finish time exists exactly when an exit code does.
                if (!StoreResultRules.FinishedAgreesWithExitCode(record))
                    return StoreResultParse.Refused(
                        "finishedUtc and exitCode disagree (finishedUtc "
                        + (record.FinishedUtc.HasValue ? "present" : "null")
                        + ", exitCode "
                        + (record.ExitCode.HasValue
                            ? record.ExitCode.Value.ToString(CultureInfo.InvariantCulture)
                            : "null")
                        + "): a finish exists exactly when an exit code does");

                // Three cases: an object is parsed; absent or null leaves Store null; any other
                // value is refused. The second TryGetProperty is there only to tell the last two
                // apart.
                JsonElement storeElement;
                if (root.TryGetProperty("store", out storeElement)
                    && storeElement.ValueKind == JsonValueKind.Object)
                {
                    record.Store = new StoreResultStore();
                    record.Store.Path = Str(storeElement, "path", out s);
                    if (s != null)
                        return StoreResultParse.Refused("store." + s);
                    // Nested errors get a "store." prefix, e.g. a string generation gives
                    // "store.generation is not an integer".
                    record.Store.SchemaVersion = Int32(storeElement, "schemaVersion", out s);
                    if (s != null)
                        return StoreResultParse.Refused("store." + s);
                    record.Store.Generation = Int64(storeElement, "generation", out s);
                    if (s != null)
                        return StoreResultParse.Refused("store." + s);
                    record.Store.TruedatVersion = Str(storeElement, "truedatVersion", out s);
                    if (s != null)
                        return StoreResultParse.Refused("store." + s);
                }
                else if (root.TryGetProperty("store", out storeElement)
                    && storeElement.ValueKind != JsonValueKind.Null)
                    return StoreResultParse.Refused("store is not an object");

                JsonElement exportElement;
                if (root.TryGetProperty("export", out exportElement)
                    && exportElement.ValueKind == JsonValueKind.Object)
                {
                    record.Export = new StoreResultExport();
                    JsonElement performedElement;
                    // An absent or null performed keeps the default false; only the literals true
                    // and false are accepted, so "yes" or 1 is refused.
                    if (exportElement.TryGetProperty("performed", out performedElement)
                        && performedElement.ValueKind != JsonValueKind.Null)
                    {
                        if (performedElement.ValueKind != JsonValueKind.True
                            && performedElement.ValueKind != JsonValueKind.False)
                            return StoreResultParse.Refused("export.performed is not a boolean");
                        record.Export.Performed = performedElement.ValueKind == JsonValueKind.True;
                    }
                    record.Export.Generation = Int64(exportElement, "generation", out s);
                    if (s != null)
                        return StoreResultParse.Refused("export." + s);
                    // Artifact errors already begin with the artifact name, so the final text
                    // reads like "export.catalog.sha256 is not a string".
                    record.Export.Catalog = Artifact(exportElement, "catalog", out s);
                    if (s != null)
                        return StoreResultParse.Refused("export." + s);
                    record.Export.Sidecar = Artifact(exportElement, "sidecar", out s);
                    if (s != null)
                        return StoreResultParse.Refused("export." + s);
                    record.Export.Companion = Artifact(exportElement, "companion", out s);
                    if (s != null)
                        return StoreResultParse.Refused("export." + s);
                }
                else if (root.TryGetProperty("export", out exportElement)
                    && exportElement.ValueKind != JsonValueKind.Null)
                    return StoreResultParse.Refused("export is not an object");

                // messages[] — optional: a non-null value must be an array of
                // objects, each with a text; any malformed entry refuses the whole
                // result. Absent/null leaves Messages empty.
                JsonElement messagesElement;
                if (root.TryGetProperty("messages", out messagesElement)
                    && messagesElement.ValueKind != JsonValueKind.Null)
                {
                    if (messagesElement.ValueKind != JsonValueKind.Array)
                        return StoreResultParse.Refused("messages is not an array");
                    var messages = new System.Collections.Generic.List<StoreResultMessage>();
                    int mIndex = 0;
                    // mIndex counts entries so that a refusal names the position; a number as the
                    // third entry gives "messages[2] is not an object".
                    foreach (JsonElement item in messagesElement.EnumerateArray())
                    {
                        if (item.ValueKind != JsonValueKind.Object)
                            return StoreResultParse.Refused(
                                "messages[" + mIndex.ToString() + "] is not an object");
                        var entry = new StoreResultMessage();
                        entry.Id = Str(item, "id", out s);
                        if (s != null)
                            return StoreResultParse.Refused(
                                "messages[" + mIndex.ToString() + "]." + s);
                        entry.Text = Str(item, "text", out s);
                        if (s != null)
                            return StoreResultParse.Refused(
                                "messages[" + mIndex.ToString() + "]." + s);
                        entry.Action = Str(item, "action", out s);
                        if (s != null)
                            return StoreResultParse.Refused(
                                "messages[" + mIndex.ToString() + "]." + s);
                        // Tested after the type checks; only a missing or null text is refused, so
                        // an empty string "" is accepted.
                        if (entry.Text == null)
                            return StoreResultParse.Refused(
                                "messages[" + mIndex.ToString() + "] has no text");
                        messages.Add(entry);
                        mIndex++;
                    }
                    // Set only when an array was present; otherwise the record keeps its default
                    // empty Messages list.
                    record.Messages = messages;
                }

                // Ok follows from Record being non-null, and Refusal stays null.
                return new StoreResultParse { Record = record };
            }
        }

        /// <summary>
        /// Absent and null both return null with a null error, so callers must test the error, not
        /// the returned value, to detect a failure.
        /// </summary>
        private static string Str(JsonElement o, string name, out string error)
        {
            error = null;
            JsonElement v;
            if (!o.TryGetProperty(name, out v) || v.ValueKind == JsonValueKind.Null)
                return null;
            if (v.ValueKind != JsonValueKind.String)
            {
                error = name + " is not a string";
                return null;
            }
            return v.GetString();
        }

        private static int? Int32(JsonElement o, string name, out string error)
        {
            error = null;
            JsonElement v;
            if (!o.TryGetProperty(name, out v) || v.ValueKind == JsonValueKind.Null)
                return null;
            int value;
            // Must be a number that fits in an int; 3000000000 or 2.5 are refused as "not an
            // integer".
            if (v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out value))
            {
                error = name + " is not an integer";
                return null;
            }
            return value;
        }

        private static long? Int64(JsonElement o, string name, out string error)
        {
            error = null;
            JsonElement v;
            if (!o.TryGetProperty(name, out v) || v.ValueKind == JsonValueKind.Null)
                return null;
            long value;
            // Same contract as Int32, but the range is long, so generation and byte counts beyond
            // int range are accepted.
            if (v.ValueKind != JsonValueKind.Number || !v.TryGetInt64(out value))
            {
                error = name + " is not an integer";
                return null;
            }
            return value;
        }

        private static DateTimeOffset? Time(JsonElement o, string name, out string error)
        {
            error = null;
            JsonElement v;
            if (!o.TryGetProperty(name, out v) || v.ValueKind == JsonValueKind.Null)
                return null;
            if (v.ValueKind != JsonValueKind.String)
            {
                error = name + " is not a timestamp string";
                return null;
            }
            DateTimeOffset time;
            // The 'Z' formats treat Z as literal text, so AssumeUniversal is what makes those
            // times UTC. AdjustToUniversal converts offset times, e.g. 10:00+02:00 becomes
            // 08:00+00:00. A value with no zone or no seconds matches none of the formats.
            if (!DateTimeOffset.TryParseExact(
                    v.GetString(),
                    TimestampFormats,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out time))
            {
                // The offending text is quoted in the refusal so the bad value can be seen without
                // opening the file.
                error = name + " is not a complete UTC timestamp with an explicit zone: '"
                    + v.GetString() + "'";
                return null;
            }
            return time;
        }

        /// <summary>
        /// Same absent-or-null-is-null contract as the scalar helpers. An artifact that is present
        /// must be an object, and any inner error is prefixed with the artifact's name.
        /// </summary>
        private static StoreResultArtifact Artifact(JsonElement o, string name, out string error)
        {
            error = null;
            JsonElement v;
            if (!o.TryGetProperty(name, out v) || v.ValueKind == JsonValueKind.Null)
                return null;
            if (v.ValueKind != JsonValueKind.Object)
            {
                error = name + " is not an object";
                return null;
            }
            var artifact = new StoreResultArtifact();
            // The error out parameter is reused for each member and overwritten with its prefixed
            // form before returning, so the caller sees only "name.member ..." text.
            artifact.Path = Str(v, "path", out error);
            if (error != null)
            {
                error = name + "." + error;
                return null;
            }
            artifact.Sha256 = Str(v, "sha256", out error);
            if (error != null)
            {
                error = name + "." + error;
                return null;
            }
            artifact.Bytes = Int64(v, "bytes", out error);
            if (error != null)
            {
                error = name + "." + error;
                return null;
            }
            return artifact;
        }
    }
}
