namespace ZalreRio.REST;

using System;
using System.Collections.Generic;
using ZalreRio.Core;

/// <summary>
/// Pure listener-binding policy. No HttpListener, no native calls.
///
/// Prefix ladder: http://+:PORT/ → http://*:PORT/ → http://localhost + http://127.0.0.1 + http://[::1]:PORT/ →
/// http://localhost + http://127.0.0.1:PORT/ → http://localhost:PORT/ (last resort).
/// </summary>
public static class ListenerBinding
{
    /// <summary>Ordered prefix sets. Later entries are localhost-only fallbacks.</summary>
    public static IReadOnlyList<string[]> Ladder(int port, bool allowRemote) => Ladder(port);

    /// <summary>
    /// Ordered from widest exposure to narrowest. Each later set binds fewer loopback forms, down
    /// to localhost alone.
    /// </summary>
    public static IReadOnlyList<string[]> Ladder(int port)
    {
        // Invariant culture keeps the port as plain ASCII digits in the prefix.
        var p = port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return new[]
        {
            new[] { $"http://+:{p}/" },                                    // strong wildcard (all interfaces)
            new[] { $"http://*:{p}/" },                                    // weak wildcard
            new[] { $"http://localhost:{p}/", $"http://127.0.0.1:{p}/", $"http://[::1]:{p}/" },   // all loopback incl. IPv6
            new[] { $"http://localhost:{p}/", $"http://127.0.0.1:{p}/" }, // IPv4-only loopback
            new[] { $"http://localhost:{p}/" },                          // last resort
        };
    }

    /// <summary>
    /// Classify a prefix string. http://+:PORT/ is a strong wildcard, http://*:PORT/ a weak wildcard,
    /// anything else localhost.
    /// </summary>
    public static BindKind Classify(string prefix)
    {
        // Null or empty is treated as localhost, the non-remote kind.
        if (string.IsNullOrEmpty(prefix)) return BindKind.Localhost;
        if (prefix.Contains("//+:")) return BindKind.StrongWildcard;
        if (prefix.Contains("//*:")) return BindKind.WeakWildcard;
        return BindKind.Localhost;
    }

    /// <summary>True when the kind can accept non-loopback connections (so a peer-IP gate is mandatory).</summary>
    public static bool ServesRemoteCallers(BindKind kind) =>
        kind == BindKind.StrongWildcard || kind == BindKind.WeakWildcard;

    /// <summary>
    /// True when the bind cannot accept non-loopback connections.
    /// </summary>
    public static bool IsLocalFallback(BindKind kind, bool allowRemote) =>
        !ServesRemoteCallers(kind);

    /// <summary>Human-readable bind description.</summary>
    public static string Describe(BindKind kind, int port) => kind switch
    {
        BindKind.StrongWildcard => "all interfaces",
        BindKind.WeakWildcard => $"all interfaces, weak wildcard — no reservation for http://+:{port}/",
        _ => "localhost only",
    };

    /// <summary>
    /// Bind description plus a caveat when the bind serves remote traffic but Allow remote is off.
    /// </summary>
    public static string Describe(BindKind kind, int port, bool allowRemote)
    {
        var basis = Describe(kind, port);
        // The caveat is added only when a wildcard bind serves remote callers and allowRemote is
        // false.
        if (allowRemote || !ServesRemoteCallers(kind)) return basis;
        return basis + ", remote callers refused (Allow remote connections is off)";
    }
}
