/*
 * Keeps a case-insensitive map from endpoint id to live endpoint objects, rebuilt from the
 * settings' endpoint configs and kept in step with that list by Add and Remove under one shared
 * lock. Each config goes through CreateEndpoint, which builds an object only for the type
 * "devialet". ScanForEndpointsAsync runs one mDNS scan over four service types and marks each
 * found service as registered when a mapped endpoint has the same IP. Reads go straight to the
 * concurrent map without taking the lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using MediaBrowser.Model.Logging;
using SsdpCore;

namespace ZalreRio.Core
{
    /// <summary>
    /// Registry of network endpoints. Thread-safe CRUD and lifecycle management.
    /// </summary>
    public class EndpointRegistry
    {
        /// <summary>
        /// Ids compare ignoring case, so "Kitchen" and "kitchen" are one entry, matching the
        /// OrdinalIgnoreCase checks on the settings list in Add and Remove.
        /// </summary>
        private readonly ConcurrentDictionary<string, INetworkEndpoint> _endpoints = new ConcurrentDictionary<string, INetworkEndpoint>(StringComparer.OrdinalIgnoreCase);
        private readonly HubSettings _settings;
        /// <summary>
        /// Guards the map and _settings.Endpoints together so both change as one step; Get, GetAll
        /// and FindByIp do not take it.
        /// </summary>
        private readonly object _settingsLock = new object();

        private static readonly Logger _logger = HubLogger.GetLogger("EndpointRegistry");
        private static readonly string[] DevialetServiceTypes = { "_devialet._tcp.local.", "_phantom._tcp.local.", "_http._tcp.local.", "_airplay._tcp.local." };

        public EndpointRegistry(HubSettings settings)
        {
            _settings = settings;
            // A new registry already holds the configured endpoints once construction returns.
            LoadFromSettings();
        }

        /// <summary>Load endpoints from HubSettings config and instantiate endpoint objects.</summary>
        public void LoadFromSettings()
        {
            lock (_settingsLock)
            {
                // A reload replaces the whole map, so entries whose config is gone from settings
                // disappear.
                _endpoints.Clear();

                if (_settings.Endpoints == null || _settings.Endpoints.Count == 0)
                {
                    _logger.Info("No endpoints configured");
                    return;
                }

                foreach (var config in _settings.Endpoints)
                {
                    // Configs without Id or Ip are skipped here but stay in the settings list.
                    if (string.IsNullOrWhiteSpace(config.Id) || string.IsNullOrWhiteSpace(config.Ip))
                    {
                        _logger.Warn("Skipping endpoint config with empty Id or Ip");
                        continue;
                    }

                    var endpoint = CreateEndpoint(config);
                    if (endpoint != null)
                    {
                        // A later config with the same id, such as "A" after "a", overwrites the
                        // earlier endpoint, so the map can hold fewer entries than the list.
                        _endpoints[config.Id] = endpoint;
                    }
                }

                // The count covers only configs that produced an endpoint; skipped and
                // unknown-type configs are not counted.
                _logger.Info($"Loaded {_endpoints.Count} endpoint(s) from settings");
            }
        }

        /// <summary>Get endpoint by id, null if not found.</summary>
        public INetworkEndpoint Get(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            _endpoints.TryGetValue(id, out var e);
            return e;
        }

        /// <summary>Get all registered endpoints.</summary>
        public List<INetworkEndpoint> GetAll()
        {
            return _endpoints.Values.ToList();
        }

        /// <summary>Add endpoint to registry and persist to settings.</summary>
        public bool Add(EndpointConfig config)
        {
            if (string.IsNullOrWhiteSpace(config?.Id) || string.IsNullOrWhiteSpace(config.Ip))
                return false;

            // The endpoint is built before the lock, so an unknown type returns false and leaves
            // settings untouched.
            var endpoint = CreateEndpoint(config);
            if (endpoint == null)
                return false;

            lock (_settingsLock)
            {
                // Remove existing config with same Id if present
                _settings.Endpoints.RemoveAll(c => string.Equals(c.Id, config.Id, StringComparison.OrdinalIgnoreCase));
                // Older configs with the same id were just removed, so adding an id twice replaces
                // it instead of duplicating it.
                _settings.Endpoints.Add(config);
                _endpoints[config.Id] = endpoint;
            }

            _logger.Info($"Added endpoint '{config.Id}' ({config.Type}) at {config.Ip}");
            return true;
        }

        /// <summary>Remove endpoint by id.</summary>
        public bool Remove(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return false;

            int removed;
            bool endpointRemoved;
            lock (_settingsLock)
            {
                // Both removals always run, so an id present only in settings, such as one skipped
                // at load for an unknown type, is still purged and the call returns true.
                endpointRemoved = _endpoints.TryRemove(id, out _);
                removed = _settings.Endpoints.RemoveAll(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
            }

            if (endpointRemoved || removed > 0)
            {
                _logger.Info($"Removed endpoint '{id}'");
                return true;
            }
            return false;
        }

        /// <summary>Scan for endpoints on the network via mDNS. Returns discovered endpoints.</summary>
        public async Task<List<object>> ScanForEndpointsAsync()
        {
            // Passed to ScanAsync as its timeout in milliseconds.
            const int ScanTimeoutMs = 4000;

            // Single mDNS scan for all Devialet service types
            List<MdnsService> services;
            try
            {
                // Wire SsdpCore's trace listener into HubLogger.
                using (var ssdp = new MdnsScanner((level, msg) =>
                {
                    // Error and Warning both log as Warn, Info as Info, and every other level as
                    // Debug.
                    if (level == TraceLevel.Error || level == TraceLevel.Warning) _logger.Warn(msg);
                    else if (level == TraceLevel.Info) _logger.Info(msg);
                    else _logger.Debug(msg);
                }))
                {
                    services = await ssdp.ScanAsync(DevialetServiceTypes, ScanTimeoutMs);
                }
            }
            catch (Exception ex)
            {
                _logger.Warn($"mDNS scan failed: {ex.Message}");
                // Any scan failure returns an empty list, so callers see the same result as
                // finding no devices; only the log tells them apart.
                return new List<object>();
            }

            _logger.Info($"Scan results: {services.Count} service(s)");

            var results = new List<object>();
            foreach (var asset in services)
            {
                // A service is matched only by IP; registeredId holds the matching endpoint's id,
                // or null when none matches.
                var existing = FindByIp(asset.IPAddress);
                results.Add(new
                {
                    name = asset.Name,
                    ip = asset.IPAddress,
                    port = asset.Port,
                    host = asset.HostName,
                    serviceType = asset.ServiceType,
                    registered = existing != null,
                    registeredId = existing
                });
            }
            return results;
        }

        private string FindByIp(string ip)
        {
            foreach (var endpoint in _endpoints.Values)
            {
                // Returns the first match in map enumeration order, which is not fixed, so with
                // two endpoints on one IP the returned id can vary.
                if (string.Equals(endpoint.IPAddress, ip, StringComparison.OrdinalIgnoreCase))
                    return endpoint.Id;
            }
            return null;
        }

        private INetworkEndpoint CreateEndpoint(EndpointConfig config)
        {
            // A null type becomes "" and falls to default; lowercasing lets "Devialet" or
            // "DEVIALET" match.
            var type = config.Type?.ToLowerInvariant() ?? "";
            switch (type)
            {
                case "devialet":
                    return new DevialetEndpoint(config.Id, config.Ip, config.Name, groupsFile: "groups");
                default:
                    _logger.Warn($"Unknown endpoint type '{config.Type}' for endpoint '{config.Id}'");
                    return null;
            }
        }
    }
}
