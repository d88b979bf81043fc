using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalreRio.Shell;

/// <summary>
/// Reads and changes single keys of the plugin's zalrerio.json (camelCase keys), leaving
/// every other key as the plugin wrote it.
/// </summary>
public static class PluginConfigWriter
{
    private static readonly JsonDocumentOptions ReadOptions = new() { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

    /// <summary>allowRemote and accessProfile, as PRIVIVIK.SetupModes.From takes them; (false, null) when unreadable.</summary>
    public static (bool AllowRemote, int? AccessProfile) ReadMode(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return (false, null);
            if (JsonNode.Parse(File.ReadAllText(path), null, ReadOptions) is not JsonObject root) return (false, null);
            var allow = Find(root, "allowRemote") is JsonValue a && a.TryGetValue<bool>(out var b) && b;
            int? profile = Find(root, "accessProfile") is JsonValue p && p.TryGetValue<int>(out var n) ? n : null;
            return (allow, profile);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return (false, null);
        }
    }

    /// <summary>
    /// Sets each key (matched case-insensitively, so a re-keyed file keeps its spelling);
    /// a missing file is created. The write goes through a temp file.
    /// </summary>
    public static void Apply(string path, Dictionary<string, JsonNode?> changes)
    {
        var root = File.Exists(path)
            ? JsonNode.Parse(File.ReadAllText(path), null, ReadOptions) as JsonObject
              ?? throw new InvalidOperationException("the plugin config is not a JSON object")
            : new JsonObject();
        foreach (var (key, value) in changes)
        {
            var actual = root.Select(p => p.Key).FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) ?? key;
            root[actual] = value;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        if (File.Exists(path)) File.Replace(tmp, path, null);
        else File.Move(tmp, path);
    }

    private static JsonNode? Find(JsonObject root, string key)
        => root.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
}
