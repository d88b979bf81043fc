/*
 * Lists native cast open results; a default value is Opened, not Unknown.
 */
namespace PRIVIVIK;

public enum NativeCastOpenResult
{
    Opened,
    Unavailable,
    Unknown
}
