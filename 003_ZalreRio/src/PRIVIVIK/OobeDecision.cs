using System.Text.Json;
namespace PRIVIVIK;

public static class OobeDecision
{
    public static bool ShouldShow(bool hasNetworkAccess, bool dismissed)
        => !hasNetworkAccess && !dismissed;

    /// <summary>
    /// Nag only after setup was dismissed, and only while setup is not already showing.
    /// </summary>
    public static bool ShouldNagIncompleteSetup(bool anythingMissing, bool dismissed, bool setupOnScreen)
        => anythingMissing && dismissed && !setupOnScreen;

    /// <summary>
    /// The plugin's incomplete-setup gate. No Hub means the plugin shows it
    /// whenever something is missing. A present Hub shows it only when setup
    /// was waved off there.
    /// </summary>
    public static bool ShouldPluginNagIncompleteSetup(bool anythingMissing, bool shellPresent, string shellConfigJson)
    {
        if (!anythingMissing) return false;
        if (!shellPresent) return true;
        // With a Hub present, only its dismissal flag decides.
        return ShellSetupDismissed(shellConfigJson);
    }

    /// <summary>Whether the dismissal flag rides shell.config.get JSON.</summary>
    public static bool ShellSetupDismissed(string shellConfigJson)
    {
        if (string.IsNullOrWhiteSpace(shellConfigJson)) return false;
        try
        {
            using var doc = JsonDocument.Parse(shellConfigJson);
            // Only a JSON true counts. The string "true", 1, a non-object root and malformed JSON
            // all read as not dismissed.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("oobeDismissed", out var flag)
                && flag.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
