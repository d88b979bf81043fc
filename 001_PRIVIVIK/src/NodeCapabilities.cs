/*
 * Holds lowercase, hyphenated string constants; being const, their values are copied into calling
 * assemblies at compile time.
 */
namespace PRIVIVIK;

/// <summary>
/// Capability names a node offers.
/// </summary>
public static class NodeCapabilities
{
    public const string RestApi = "rest-api";
    public const string WebSocket = "websocket";
    public const string PlayerControl = "player-control";
    public const string AutoQ = "autoq";
    public const string Discovery = "discovery";
    public const string Smtc = "smtc";
}
