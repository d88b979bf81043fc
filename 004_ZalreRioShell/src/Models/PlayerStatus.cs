using System.Text.Json.Serialization;

namespace ZalreRio.Shell.Models;

/// <summary>The hub's GET /player/status answer, as far as the Shell reads it.</summary>
public sealed class PlayerStatus
{
    /// <summary>"playing", "paused", "stopped", …</summary>
    [JsonPropertyName("state")] public string? State { get; set; }
}
