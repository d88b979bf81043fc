/*
 * Declares an internal three-value enum: None, Info and Debug.
 */
using System.Diagnostics;

namespace ZalreRio.Shell.Cast;

internal enum ConversionLine { None, Info, Debug }
