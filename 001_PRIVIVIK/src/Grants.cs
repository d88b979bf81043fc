/*
 * Declares setup modes and port owner sources; None is zero, so a default PortOwnerSource is None.
 */
namespace PRIVIVIK;

using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using ZalreRio.Core;

public enum SetupMode
{
    LocalOnly,
    PrivateNetwork,
    SharedNetwork,
}

public enum PortOwnerSource
{
    None,
    Process,
    HttpSys,
    KernelUnattributed,
}

