using System.Text.Json;

namespace PRIVIVIK;

/// <summary>
/// The body of a plugin's POST /meta/notify (SacNotifyContract): a toast ("Kind" and "Message", or a
/// port conflict by "Port"), or a "grant-prompt" carrying the charm's capability request.
/// </summary>
public sealed class NotifyPayload
{
    public string Kind { get; set; }
    public string Message { get; set; }
    public int Port { get; set; }
    public int TimeoutMs { get; set; }
    public string Tier { get; set; }
    public string CharmId { get; set; }
    public string CharmLabel { get; set; }
    public string Capability { get; set; }
    public string CapabilityName { get; set; }
    public string Agreeing { get; set; }
    public string Target { get; set; }
    public string Rationale { get; set; }
    public string Nonce { get; set; }

    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

    /// <summary>Reads a notify body. A body that is not a JSON object gives an empty payload and false.</summary>
    public static bool TryParse(string json, out NotifyPayload payload)
    {
        payload = null;
        if (!string.IsNullOrWhiteSpace(json))
        {
            try { payload = JsonSerializer.Deserialize<NotifyPayload>(json, Options); }
            catch (JsonException) { payload = null; }
        }
        if (payload != null) return true;
        payload = new NotifyPayload();
        return false;
    }
}
