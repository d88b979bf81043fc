using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZalreRio.Core
{
    /// <summary>A network speaker driven over its own API: volume, mute, input source and reachability.</summary>
    public interface INetworkEndpoint
    {
        string Id { get; }
        string Name { get; set; }
        string Model { get; set; }
        string Type { get; }
        string IPAddress { get; }
        Task<(int volume, bool isMuted)> GetVolumeAsync();
        Task<bool> SetVolumeAsync(int volume);
        Task<bool> SetMuteAsync(bool mute);
        Task<List<EndpointSource>> GetSourcesAsync();
        Task<bool> SetSourceAsync(string sourceId);
        Task<bool> IsReachableAsync();
    }
}
