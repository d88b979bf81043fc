using System;

namespace ZalreRio.Core
{
    /// <summary>
    /// What the hub has seen of one device (a row of device-wake.json, keyed by MAC):
    /// where it was last, what it is called, and the wake family and group it belongs to.
    /// </summary>
    public sealed class DeviceWakeRecord
    {
        public string Mac { get; set; }
        public string Ip { get; set; }
        public string Name { get; set; }
        /// <summary>Cast receiver id; held by one MAC at a time.</summary>
        public string ReceiverId { get; set; }
        /// <summary>Name of the wake family that recognised the device, if any.</summary>
        public string Family { get; set; }
        public string DeviceId { get; set; }
        public string GroupId { get; set; }
        public DateTime LastSeenUtc { get; set; }
    }
}
