using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PRIVIVIK
{
    /// <summary>
    /// Trust reset: pure transforms that flip one field in a config file's JSON and
    /// return the new text. The input is parsed leniently (comments skipped,
    /// trailing commas allowed), the key is matched case-insensitively, and the
    /// output is indented JSON.
    /// </summary>
    public static class ResetPlan
    {
        /// <summary>
        /// Clears <c>lastExtractVersion</c> so the plugin treats its next start as a
        /// first run.
        /// </summary>
        public static string ArmFirstRun(string pluginConfigJson)
            => Set(pluginConfigJson, "lastExtractVersion", "");

        /// <summary>
        /// Shell half: sets <c>oobeDismissed</c> to false so the Shell shows its
        /// first-run experience again.
        /// </summary>
        public static string ArmOobe(string shellConfigJson)
            => Set(shellConfigJson, "oobeDismissed", false);

        /// <summary>
        /// Clears <c>hubId</c> only. Unlike <see cref="ArmFirstRun"/> it leaves
        /// <c>lastExtractVersion</c> untouched.
        /// </summary>
        public static string ArmNewIdentity(string pluginConfigJson) => Set(pluginConfigJson, "hubId", "");

        // Reuses the existing key's spelling when present; otherwise adds the property.
        private static string Set(string json, string name, object value)
        {
            // Malformed input or a root that is not an object throws, and nothing here catches it.
            // Comments in the input are skipped on read.
            var root = JsonNode.Parse(json, documentOptions: new JsonDocumentOptions
                { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }).AsObject();
            var key = name;
            // The first case-insensitive match in document order wins. If both "hubId" and "HubId"
            // exist, only the first is set.
            foreach (var kv in root)
                if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) { key = kv.Key; break; }
            switch (value)
            {
                // Writing through the existing key keeps its spelling; "HubID" stays "HubID".
                case string s: root[key] = s; break;
                case bool b: root[key] = b; break;
                // Unknown types serialize as-is; a caller passing one gets whatever
                // JsonValue chose rather than a silent mis-tag.
                default: root[key] = JsonValue.Create(value); break;
            }
            // Comments and trailing commas from the input do not survive; the whole file is
            // re-serialised indented.
            return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }
    }
}
