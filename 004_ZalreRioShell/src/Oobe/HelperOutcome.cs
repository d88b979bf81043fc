/*
 * Declares an internal three-value enum: Proceed, Cancelled and StillWaiting.
 */
namespace ZalreRio.Shell.Oobe;

internal enum HelperOutcome { Proceed, Cancelled, StillWaiting }
