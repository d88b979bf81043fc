/*
 * A plain settable description of a node, with its capability list.
 */
using System.Collections.Generic;
namespace PRIVIVIK;

public class NodeInfo
{
    public string NodeType { get; set; }
    public string Version { get; set; }
    public string BaseUrl { get; set; }
    public string Host { get; set; }
    public int Port { get; set; }
    public bool IsLocal { get; set; }

    /// <summary>
    /// Returns false when Capabilities was set to null; matching is exact and case-sensitive.
    /// </summary>
    public bool HasCapability(string capability)
        => Capabilities != null && Capabilities.Contains(capability);

    public List<string> Capabilities { get; set; } = new List<string>();
}
