/*
 * Declares a public enum of six pairing results, from Paired to NotStored.
 */
namespace ZalreRio.Shell.Sac;

public enum PairResult { Paired, Closed, Refused, Unreachable, Unusable, NotStored }
