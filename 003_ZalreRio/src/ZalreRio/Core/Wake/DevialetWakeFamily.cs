using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZalreRio.Core.Wake
{
    /// <summary>The Devialet wake family, recognised and interrogated over the IpControl REST API.</summary>
    public sealed class DevialetWakeFamily : IWakeFamily
    {
        public string Name => "devialet";

        /// <summary>The vendor OUI used to pick neighbour candidates when looking for partners.</summary>
        public const string MacPrefix = "7C:C4:EF";

        private readonly Func<string, Task<string>> _get;
        private readonly Func<string, IReadOnlyList<(string Ip, string Mac)>> _neighbors;

        public DevialetWakeFamily(Func<string, Task<string>> httpGet,
                                  Func<string, IReadOnlyList<(string Ip, string Mac)>> neighbors)
            => (_get, _neighbors) = (httpGet, neighbors);

        public async Task<WakeIdentity?> RecognizeAsync(string ip)
        {
            // Recognition is stated, not inferred: the vendor answers for itself on its own API.
            var device = Device(await _get($"http://{ip}/ipcontrol/v1/devices/current").ConfigureAwait(false));
            // GroupId and Name may still be null on a recognised device.
            return device is { DeviceId: not null } ? device : null;
        }

        public async Task<WakeState?> QueryStateAsync(string ip)
        {
            // No answer is "the speaker is silenced"; an answer is a real state.
            var power = await _get($"http://{ip}/ipcontrol/v1/systems/current/settings/powerManagement")
                .ConfigureAwait(false);
            // Only a null reply is Silent. A body that is not a JSON object, or lacks a string
            // powerState, falls through to Awake.
            if (power is null) return WakeState.Silent;

            // `playback` is never read as "asleep". Only `standby`/`off` are.
            return Str(power, "powerState")?.ToLowerInvariant() switch
            {
                "playback" or "idle" => WakeState.Awake,
                "standby" or "off"   => WakeState.Asleep,
                _                    => WakeState.Awake,
            };
        }

        public async Task<IReadOnlyList<WakePartner>> FindPartnersAsync(string ip, WakeIdentity? me)
        {
            // Candidates are queried one at a time, and an exception from httpGet is not caught
            // here, so it ends the whole search.
            var partners = new List<WakePartner>();
            // Without a group there is nothing to match, so no neighbour is queried.
            if (me?.GroupId is null) return partners;

            // OUI-known candidates only.
            foreach (var n in _neighbors(MacPrefix).Where(n => n.Ip != ip))
            {
                // The same read with another host's address.
                var device = Device(await _get($"http://{n.Ip}/ipcontrol/v1/devices/current")
                    .ConfigureAwait(false));
                // Group ids match ordinally, ignoring case. A partner needs no DeviceId, unlike
                // recognition.
                if (device is not null
                    && string.Equals(device.GroupId, me.GroupId, StringComparison.OrdinalIgnoreCase))
                {
                    partners.Add(new WakePartner { Ip = n.Ip, Mac = n.Mac, Identity = device });
                }
            }
            return partners;
        }

        /// <summary>The recognition and room-existence document. Nothing invented for a reply that
        /// does not carry it — an absent field is absent, not defaulted.</summary>
        private static WakeIdentity? Device(string? json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                using var doc = JsonDocument.Parse(json!);
                // TryGetProperty throws on anything but an object, so an array or scalar body is
                // treated as no identity instead.
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
                var r = doc.RootElement;
                return new WakeIdentity
                {
                    DeviceId = S(r, "deviceId"),
                    GroupId  = S(r, "groupId"),
                    Name     = S(r, "deviceName"),
                };
            }
            catch (JsonException) { return null; }
        }

        private static string? Str(string json, string name)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                return doc.RootElement.ValueKind == JsonValueKind.Object ? S(doc.RootElement, name) : null;
            }
            catch (JsonException) { return null; }
        }

        /// <summary>
        /// Only string values count; a numeric or null field reads as absent, so a numeric deviceId
        /// fails recognition.
        /// </summary>
        private static string? S(JsonElement e, string name)
            => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
    }
}
