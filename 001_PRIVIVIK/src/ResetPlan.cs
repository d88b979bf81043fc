/*
 * Resets one top-level property of a JSON config text and returns the whole document re-serialized
 * with indentation; each Arm method chooses the property and its reset value, and all of them go
 * through Set. Comments in the input are skipped while parsing, so they do not appear in the
 * output.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PRIVIVIK;

public static class ResetPlan
{
    public static string ArmFirstRun(string pluginConfigJson)
    {
        return Set(pluginConfigJson, "lastExtractVersion", "");
    }

    public static string ArmOobe(string shellConfigJson)
    {
        return Set(shellConfigJson, "oobeDismissed", false);
    }

    // A reset is a fresh install as the library sees it: the plugin's cached
    // identity must go too.
    public static string ArmNewIdentity(string pluginConfigJson)
    {
        return Set(pluginConfigJson, "hubId", "");
    }

    static string Set(string json, string name, object value)
    {
        // Trailing commas and comments are tolerated; a root that is not a JSON object makes
        // AsObject throw.
        JsonObject root = JsonNode.Parse(json, null, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }).AsObject();
        string actual = name;
        // An existing key is matched case-insensitively and keeps its spelling, so "HubId" is
        // overwritten in place rather than gaining a second "hubId" entry.
        foreach (KeyValuePair<string, JsonNode> pair in root)
            if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase))
            {
                actual = pair.Key;
                break;
            }
        if (value is string s)
            root[actual] = s;
        else if (value is bool b)
            root[actual] = b;
        else
            root[actual] = JsonValue.Create(value);
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }
}
