/*
 * Holds two lowercase, hyphenated string constants used as notification kind names.
 */
namespace PRIVIVIK;

public static class NotifyKinds
{
    public const string PortConflict = "port-conflict";
    public const string GrantPrompt = "grant-prompt";
}
