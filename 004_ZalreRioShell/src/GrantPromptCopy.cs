using System.Text;

namespace ZalreRio.Shell;

/// <summary>The words and buttons of a grant prompt: a charm asking the user for a capability.</summary>
public static class GrantPromptCopy
{
    public static string Title(string? tier)
        => string.IsNullOrWhiteSpace(tier) ? "ZalreRio: a charm asks for access" : $"ZalreRio: a {tier!.Trim()} charm asks for access";

    public static string Body(string? charmLabel, string? charmId, string? agreeing, string? capabilityName, string? target, string? rationale)
    {
        var who = string.IsNullOrWhiteSpace(charmLabel) ? charmId ?? "A charm" : $"{charmLabel} ({charmId})";
        var sb = new StringBuilder(who).Append(" wants to ").Append(string.IsNullOrWhiteSpace(capabilityName) ? "use a capability" : capabilityName);
        if (!string.IsNullOrWhiteSpace(target)) sb.Append(" on ").Append(target);
        sb.Append('.');
        if (!string.IsNullOrWhiteSpace(rationale)) sb.Append("\n\u201C").Append(rationale!.Trim()).Append('\u201D');
        if (!string.IsNullOrWhiteSpace(agreeing)) sb.Append("\nAlready agreed by: ").Append(agreeing);
        return sb.ToString();
    }

    /// <summary>"Not now" first, so the safe answer is the default one.</summary>
    public static List<Toasted.ToastButton> Buttons(Action notNow, Action trust)
        => new() { new Toasted.ToastButton("Not now", notNow), new Toasted.ToastButton("Trust", trust) };
}
