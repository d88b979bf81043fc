/*
 * One verified peer's hub id, host, port, mode and pairing time, stored as JSON.
 */
using System.Text.Json.Serialization;

namespace PRIVIVIK
{
    // One verified peer, recorded for the other process to read.
    public class SacPeerRecord
    {
        /// <summary>
        /// Each attribute fixes its JSON key, so renaming a property keeps stored records readable.
        /// </summary>
        [JsonPropertyName("hubId")]
        public string HubId { get; set; }

        [JsonPropertyName("host")]
        public string Host { get; set; }

        [JsonPropertyName("port")]
        public int Port { get; set; }

        [JsonPropertyName("mode")]
        public string Mode { get; set; }

        [JsonPropertyName("pairedUtc")]
        public string PairedUtc { get; set; }
    }
}
