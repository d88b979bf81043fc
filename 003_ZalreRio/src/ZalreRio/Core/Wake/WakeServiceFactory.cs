using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using PRIVIVIK;
using PRIVIVIK.Net;
using ZalreRio.Core.Wake;

namespace ZalreRio.Core.Wake
{
    // ============================================================================
    //  WIRING: the app's actual I/O, behind the function fields DeviceWakeService
    //  takes.
    // ============================================================================

    /// <summary>The wake service a folder's Hub shares, with the app's real I/O wired in.</summary>
    public static class WakeServiceFactory
    {
        static readonly Logger Log = HubLogger.GetLogger("Wake");
        // Speaker GETs: a short timeout, so a sleeping speaker does not hold up a learn.
        static readonly HttpClient Http = new HttpClient(new TimedHttpHandler((slow, line) => { if (slow) Log.Info(line); else Log.Debug(line); }, 2000, null)) { Timeout = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// One service per full folder path, compared case-insensitively, so every caller for a
        /// folder shares one store and one debounce table.
        /// </summary>
        static readonly Dictionary<string, DeviceWakeService> Services = new Dictionary<string, DeviceWakeService>(StringComparer.OrdinalIgnoreCase);

        public static DeviceWakeService For(string folder)
        {
            // A null or empty folder means the current directory.
            var root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            // The lock makes sure each root gets a single service, even when callers arrive
            // together.
            lock (Services)
            {
                if (!Services.TryGetValue(root, out var svc))
                {
                    svc = new DeviceWakeService(new DeviceWakeStore(root, null),
                        new IWakeFamily[] { new DevialetWakeFamily(GetAsync, prefix => ArpTable.NeighborsWithPrefix(prefix, NetLog)) },
                        ip => ArpTable.TryGetMac(ip, NetLog),
                        mac => WakeOnLan.SendAsync(mac, NetLog),
                        TcpProbeAsync, () => DateTime.UtcNow);
                    Services.Add(root, svc);
                    Log.Info("Device wake ready (store {Path})", Path.Combine(root, "device-wake.json"));
                }
                return svc;
            }
        }

        internal static void NetLog(string line)
        {
            // A failed ARP lookup only means the device is not on this NIC, so it
            // goes to Debug; a failing GetIpNetTable call itself is a Warn.
            if (line != null &&
                line.IndexOf("GetIpNetTable", StringComparison.Ordinal) >= 0 &&
                line.IndexOf("Win32 error", StringComparison.Ordinal) >= 0) Log.Warn("{Line}", line);
            else Log.Debug("{Line}", line);
        }

        // Never throws: a family probes speakers that are sometimes asleep or NAT'd.
        internal static async Task<string> GetAsync(string url)
        {
            try
            {
                using (var response = await Http.GetAsync(url).ConfigureAwait(false))
                    return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync().ConfigureAwait(false) : null;
            }
            catch (Exception ex) { Log.Debug("Wake GET {Url}: {Error}", url, ex.GetType().Name); return null; }
        }

        internal static async Task<bool> TcpProbeAsync(string ip, int port, TimeSpan timeout)
        {
            using (var client = new TcpClient())
            {
                try
                {
                    var connect = client.ConnectAsync(ip, port);
                    // On timeout this returns false without waiting. Leaving the using then
                    // disposes the client, which can fault the pending connect.
                    if (await Task.WhenAny(connect, Task.Delay(timeout)).ConfigureAwait(false) != connect)
                    {
                        // Observe the faulting side so the timed-out probe doesn't leave
                        // an unobserved task exception behind.
                        connect.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                        return false;
                    }
                    await connect.ConfigureAwait(false);
                    return client.Connected;
                }
                catch { return false; }
            }
        }
    }
}
