namespace ZalreRio.Core
{
    /// <summary>Where a hub module (e.g. <see cref="DiscoveryModule"/>) is in its life.</summary>
    public enum ModuleStatus
    {
        Stopped,
        Starting,
        Running,
        Error
    }

    /// <summary>A part of the hub that its host starts and stops as a unit.</summary>
    public interface IModule
    {
        string Name { get; }
        bool Enabled { get; set; }
        ModuleStatus Status { get; }
        void Start();
        void Stop();
    }
}
