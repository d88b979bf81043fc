/*
 * Finds display names and MAC addresses for client IP addresses in the background, and separately
 * turns interface byte counters into per-second rates. Callers Start discovery and then pass the
 * current client addresses to Observe. Observe prunes the cache and launches at most one
 * background DiscoverAsync run at a time, and Get and GetMacAddress read the results under the
 * shared lock. Each run refreshes the neighbor MAC map, scans mDNS services, and then tries
 * reverse DNS and NetBIOS for up to 16 unnamed addresses, storing each found name or miss with an
 * expiry. InterfaceRateTracker keeps the last sample per id and derives rates from the difference.
 */
using ZalreRio.Core;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using SsdpCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MusicBeePlugin
{
    sealed class ClientNameDiscovery : IDisposable
    {
        static readonly Logger Log = HubLogger.GetLogger("ClientNames");
        /// <summary>
        /// mDNS service types queried together in one scan; a responder advertising any of them can
        /// supply a name.
        /// </summary>
        static readonly string[] Services = new[] {
            "_workstation._tcp", "_smb._tcp", "_device-info._tcp", "_http._tcp",
            "_rdp._tcp", "_ms-wbt-server._tcp", "_rfb._tcp", "_ssh._tcp",
            "_googlecast._tcp", "_airplay._tcp", "_raop._tcp", "_hap._tcp" };
        /// <summary>
        /// Guards the cache, the MAC map and the flags, which background runs and callers both
        /// touch.
        /// </summary>
        readonly object _gate = new();
        readonly Dictionary<string, Result> _cache = new();
        readonly CancellationTokenSource _stop = new();
        /// <summary>
        /// Caps concurrent DNS and NetBIOS lookups at four; a lookup that finds no free slot gets
        /// no name rather than waiting.
        /// </summary>
        readonly SemaphoreSlim _lookupSlots = new(4);
        Dictionary<string, string> _macs = new();
        /// <summary>
        /// No new mDNS scan starts before this time; it is set before the scan begins, so a failed
        /// scan also waits a full minute.
        /// </summary>
        DateTime _nextScan;
        /// <summary>
        /// MACs are served only until this time, 30 seconds after the last refresh, and
        /// GetMacAddress returns null after that until a run refreshes them.
        /// </summary>
        DateTime _nextMacScan;
        bool _started;
        /// <summary>
        /// True while a DiscoverAsync run is in flight; Observe starts no second run, and Dispose
        /// leaves disposing the token source to that run.
        /// </summary>
        bool _running;
        bool _disposed;

        internal void Start()
        {
            // Until this runs, Observe ignores every call; it has no effect after Dispose.
            lock (_gate) if (!_disposed) _started = true;
        }

        internal Result Get(string? address)
        {
            // Expired entries are not returned, but they stay in the cache until Observe replaces
            // or prunes them.
            lock (_gate)
                return address != null && _cache.TryGetValue(address, out Result? cached) &&
                       cached.Expires > DateTime.UtcNow ? cached : null;
        }

        internal string? GetMacAddress(string? address)
        {
            lock (_gate)
                return address != null && DateTime.UtcNow < _nextMacScan &&
                       _macs.TryGetValue(address, out string? mac) ? mac : null;
        }

        internal void Observe(IEnumerable<string> addresses)
        {
            lock (_gate)
            {
                // While a run is in progress, the addresses passed here are ignored and are only
                // considered on a later call.
                if (!_started || _disposed || _running) return;
                // At most 4096 parseable addresses are kept. mDNS results are matched in
                // ClientAccessRules.Canonical form, so only targets given in that form can be
                // named by mDNS.
                var targets = new HashSet<string>(addresses
                    .Where(a => IPAddress.TryParse(a, out _)).Take(4096));
                // Drops entries for clients no longer observed, so the cache never outgrows the
                // target set.
                foreach (var stale in _cache.Keys.Where(a => !targets.Contains(a)).ToArray()) _cache.Remove(stale);
                // At most 16 missing or expired addresses are resolved per run; the rest wait for
                // later calls.
                var due = targets.Where(a => !_cache.TryGetValue(a, out Result? cached) ||
                                             cached.Expires <= DateTime.UtcNow).Take(16).ToArray();
                // A run still starts with nothing due when the MAC map has gone stale.
                if (due.Length == 0 && DateTime.UtcNow < _nextMacScan) return;
                _running = true;
                _ = Task.Run(() =>
                    DiscoverAsync(targets, due));
            }
        }

        void Store(string address, string? name, string source)
        {
            name = CleanName(name);
            lock (_gate) if (!_disposed) _cache[address] = new Result { Name = name, Source = source,
                Expires = DateTime.UtcNow.AddMinutes(name == null ? 1 : 5) };
            Log.Debug("Client {Address} name lookup: {Name}, source {Source}",
                address, name ?? "not found", source);
        }

        static string? CleanName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            // Keeps the first 255 characters, strips control characters, then trims spaces and
            // trailing dots, so " host.local. " becomes "host.local".
            name = new string(name.Take(255).Where(c => !char.IsControl(c)).ToArray())
                .Trim().TrimEnd('.');
            // A result that is empty or parses as an IP address counts as no name.
            return name.Length > 0 && !IPAddress.TryParse(name, out _) ? name : null;
        }

        async Task DiscoverAsync(HashSet<string> targets, string[] due)
        {
            try
            {
                if (DateTime.UtcNow >= _nextMacScan)
                {
                    var macs = ClientNetworkInfo.ReadNeighborMacs();
                    lock (_gate)
                    {
                        // Abandons the run once disposed, so the cleared maps are not refilled.
                        if (_disposed) return;
                        _macs = macs.Where(p => targets.Contains(p.Key)).ToDictionary(
                            p => p.Key, p => p.Value);
                        _nextMacScan = DateTime.UtcNow.AddSeconds(30);
                    }
                }

                if (DateTime.UtcNow >= _nextScan)
                {
                    _nextScan = DateTime.UtcNow.AddMinutes(1);
                    using var scanner = new MdnsScanner((level, message) =>
                        Log.Debug("mDNS {Level}: {Message}", level, message));
                    // Waits up to 3000 ms for responses; cancellation from Dispose ends the run
                    // quietly through the OperationCanceledException handler.
                    foreach (var found in await scanner.ScanAsync(Services, 3000,
                        _stop.Token).ConfigureAwait(false))
                        if (IPAddress.TryParse(found.IPAddress, out var ip) &&
                            ClientAccessRules.Canonical(ip) is { } key && targets.Contains(key))
                        {
                            var name = CleanName(found.HostName) ?? CleanName(found.Name);
                            if (name != null) Store(key, name, "mDNS / " + found.ServiceType);
                        }
                }

                foreach (var address in due)
                {
                    _stop.Token.ThrowIfCancellationRequested();
                    // Skips addresses that the mDNS scan has just named.
                    if (Get(address)?.Name != null) continue;
                    var ip = IPAddress.Parse(address);
                    // A loopback client is this machine, so its own name is used without a lookup.
                    if (IPAddress.IsLoopback(ip)) { Store(address, Environment.MachineName, "Local computer"); continue; }
                    var hostName = await LookupAsync(async () =>
                        (await Dns.GetHostEntryAsync(ip).ConfigureAwait(false)).HostName).ConfigureAwait(false);
                    // CleanName rejects a null, timed-out or address-like resolver result, and
                    // NetBIOS is tried next.
                    if (CleanName(hostName) != null) { Store(address, hostName, "Windows DNS resolver"); continue; }
                    _stop.Token.ThrowIfCancellationRequested();
                    if (ip.AddressFamily == AddressFamily.InterNetwork &&
                        await LookupAsync(() => NetBiosAsync(ip)).ConfigureAwait(false) is { } netbiosName &&
                        CleanName(netbiosName) != null)
                    { Store(address, netbiosName, "NetBIOS workstation"); continue; }
                    // Caches the miss so the address is not retried for a minute.
                    Store(address, null, "No network name found");
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Log.Error(ex, "Client name discovery failed"); }
            finally
            {
                lock (_gate)
                {
                    _running = false;
                    // When Dispose ran during this run, it left the token source undisposed, so it
                    // is disposed here.
                    if (_disposed) _stop.Dispose();
                }
            }
        }

        async Task<string?> LookupAsync(Func<Task<string?>> lookup)
        {
            // Wait(0) never blocks: with four lookups outstanding, including ones that outlived
            // their deadline, null comes back at once.
            if (!_lookupSlots.Wait(0)) return null;
            var task = FinishLookupAsync(lookup);
            // A result counts only if it arrives within two seconds, and a cancelled delay also
            // wins the race and yields null. The abandoned lookup keeps running and frees its slot
            // when it ends.
            if (await Task.WhenAny(task, Task.Delay(2000, _stop.Token)).ConfigureAwait(false) == task)
                return await task.ConfigureAwait(false);
            Log.Debug("Client name lookup exceeded its two-second display deadline");
            return null;
        }

        async Task<string?> FinishLookupAsync(Func<Task<string?>> lookup)
        {
            // Any exception becomes null, and the slot is released however the lookup ends.
            try { return await lookup().ConfigureAwait(false); }
            catch (Exception ex) { Log.Debug("Client name lookup unavailable: {Message}", ex.Message); return null; }
            finally { _lookupSlots.Release(); }
        }

        static async Task<string?> NetBiosAsync(IPAddress address)
        {
            using var process = new Process { StartInfo = new ProcessStartInfo {
                FileName = Path.Combine(Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Sysnative")
                    : Environment.SystemDirectory, "nbtstat.exe"),
                Arguments = "-A " + address, UseShellExecute = false,
                CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true } };
            process.Start();
            // Both pipes are drained together, so a full stderr buffer cannot stall the child
            // while stdout is read.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await Task.WhenAll(output, error).ConfigureAwait(false);
            foreach (var line in output.Result.Split('\n'))
            {
                // The first line whose "<00>" marker is followed by "UNIQUE" gives the name before
                // the marker, so "  PC1   <00>  UNIQUE" yields "PC1". A marker at column zero is
                // ignored.
                var marker = line.IndexOf("<00>", StringComparison.Ordinal);
                if (marker > 0 && line.IndexOf("UNIQUE", marker, StringComparison.OrdinalIgnoreCase) >= 0)
                    return CleanName(line.Substring(0, marker));
            }
            return null;
        }

        internal sealed class Result
        {
            /// <summary>
            /// Null records that no name was found.
            /// </summary>
            internal string? Name;
            internal string? Source;
            internal DateTime Expires;
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
                _stop.Cancel();
                if (!_running) _stop.Dispose();
                _cache.Clear();
                _macs.Clear();
            }
        }
    }

    sealed class InterfaceRateTracker
    {
        readonly Dictionary<string, SampleValue> _previous = new();
        internal SampleValue Sample(string id, long received, long sent, DateTime now)
        {
            var value = new SampleValue { Received = received, Sent = sent, Time = now };
            if (_previous.TryGetValue(id, out SampleValue? previous))
            {
                double seconds = (now - previous.Time).TotalSeconds;
                // Rates stay zero on the first sample, when time has not advanced, or when a
                // counter went down; 1000 to 4000 bytes over 2 s gives 1500 per second.
                if (seconds > 0 && received >= previous.Received && sent >= previous.Sent)
                {
                    value.ReceivedPerSecond = (received - previous.Received) / seconds;
                    value.SentPerSecond = (sent - previous.Sent) / seconds;
                }
            }
            // Replaces the stored sample even when no rate was computed, so the next call measures
            // from here.
            _previous[id] = value;
            return value;
        }

        internal void Retain(IEnumerable<string> ids)
        {
            var live = new HashSet<string>(ids);
            // Removes ids missing from the given set, so an interface that reappears starts
            // without a previous sample.
            foreach (var stale in _previous.Keys.Where(id => !live.Contains(id)).ToArray())
                _previous.Remove(stale);
        }

        internal sealed class SampleValue
        {
            internal long Received;
            internal long Sent;
            internal DateTime Time;
            internal double ReceivedPerSecond;
            internal double SentPerSecond;
        }
    }
}
