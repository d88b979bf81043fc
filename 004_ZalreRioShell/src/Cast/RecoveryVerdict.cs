/*
 * Declares a public enum of five verdicts, from Accepted to Unreachable.
 */
namespace ZalreRio.Shell.Cast;

public enum RecoveryVerdict { Accepted, Vacant, HeldByOther, OursButRefused, Unreachable }
