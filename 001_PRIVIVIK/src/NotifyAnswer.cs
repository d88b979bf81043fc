namespace PRIVIVIK;

/// <summary>
/// The Shell's answer to a "grant-prompt" notify: the answer ("trust", "not-asked", ...), the nonce
/// it answers and, when the Shell holds the SAC secret, the MAC over both (SacMac.ComputeAnswer).
/// </summary>
public sealed class NotifyAnswer
{
    public string Answer { get; set; }
    public string Nonce { get; set; }
    public string Mac { get; set; }
}
