/*
 * Defines a volume target with an active flag, name, nullable level and mute readings, and async
 * setters.
 */
namespace ZalreRio.Shell.Input;

public interface ICastVolumeTarget
{
    bool Active { get; }
    string Name { get; }
    double? Level { get; }
    bool? Muted { get; }
    Task SetLevelAsync(double level);
    Task SetMutedAsync(bool muted);
}
