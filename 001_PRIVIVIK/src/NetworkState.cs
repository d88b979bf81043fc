/*
 * Lists network states; Off is zero, so a default NetworkState is Off.
 */
namespace PRIVIVIK;

public enum NetworkState
{
    Off,
    ReservedButNotAnswering,
    On,
}
