/*
 * A wake family recognizes a device by its IP, queries a state that may come back null, and finds
 * partners for a given identity.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZalreRio.Core.Wake
{
    public interface IWakeFamily
    {
        string Name { get; }
        Task<WakeIdentity> RecognizeAsync(string ip);
        Task<WakeState?> QueryStateAsync(string ip);
        Task<IReadOnlyList<WakePartner>> FindPartnersAsync(string ip, WakeIdentity me);
    }
    public enum WakeState
    {
        Awake,
        Asleep,
        Silent,
        Unknown,
    }
}
