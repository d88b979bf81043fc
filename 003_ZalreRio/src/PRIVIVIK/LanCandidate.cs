/*
 * Holds one IP address with three yes/no flags, all set once by the constructor and read-only
 * afterwards.
 */
using System.Net;

namespace PRIVIVIK
{
    /// <summary>One local network interface candidate.</summary>
    public sealed class LanCandidate
    {
        public IPAddress Address { get; }
        public bool Up { get; }
        public bool Physical { get; }
        public bool HasGateway { get; }

        /// <summary>
        /// Stores each argument as given; a null address is not rejected.
        /// </summary>
        public LanCandidate(IPAddress address, bool up, bool physical, bool hasGateway)
        {
            Address = address;
            Up = up;
            Physical = physical;
            HasGateway = hasGateway;
        }
    }
}
