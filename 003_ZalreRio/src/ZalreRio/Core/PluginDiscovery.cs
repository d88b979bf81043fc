/*
 * Finds two optional plugin APIs among the assemblies already loaded in the AppDomain and returns
 * wrappers or fallbacks. The first read of either property runs Discover once. Discover matches
 * assembly names and file names, reads a public static Instance from a known type in each match,
 * and wraps it for reflective calls. MBXQueueApi falls back to Native and then to a stub.
 * ClouseauApi gets one extra scan on first demand before falling back to a stub. After those two
 * scans no further lookup happens, so an API that was not ready then stays unavailable.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ZalreRio.Core
{
    public class PluginDiscovery
    {
        private IMBXQueueApi _mbxqApi;
        private IClouseauApi _clouseauApi;
        /// <summary>
        /// Set at the start of Discover, so discovery runs once even if it fails partway.
        /// </summary>
        private bool _discovered = false;
        /// <summary>
        /// Limits RetryClouseau to a single attempt for the lifetime of this object.
        /// </summary>
        private bool _clouseauRetryDone = false;
        private readonly Action<string> _log;

        public PluginDiscovery(Action<string> log = null)
        {
            // A no-op logger lets every method log unconditionally.
            _log = log ?? (_ => { });
        }

        public IMBXQueueApi MBXQueueApi
        {
            get
            {
                if (!_discovered) Discover();
                // When neither the plugin API nor Native is available, each read returns a new
                // stub instance.
                return _mbxqApi ?? Native ?? new MBXQueueApiStub();
            }
        }

        /// <summary>The hub's own queue API (JALMEVIOQueueApiNative), used when no MBXQ plugin is loaded.</summary>
        public IMBXQueueApi Native { get; set; }

        public IClouseauApi ClouseauApi
        {
            get
            {
                if (!_discovered) Discover();
                
                // The plugin loads async - retry once if not found
                if (_clouseauApi == null && !_clouseauRetryDone) RetryClouseau();
                
                return _clouseauApi ?? new ClouseauApiStub();
            }
        }

        public void Discover()
        {
            if (_discovered) return;
            _discovered = true;

            _log("PluginDiscovery: Starting discovery...");
            
            try
            {
                // Only assemblies loaded at this moment are seen; later-loaded plugins are found
                // only by the Clouseau retry.
                var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
                _log($"PluginDiscovery: Found {loadedAssemblies.Length} loaded assemblies");
                
                foreach (var assembly in loadedAssemblies)
                {
                    // The per-assembly try keeps one unreadable assembly from stopping the scan.
                    try 
                    {
                        var name = assembly.GetName().Name;
                        // Name tests are case-sensitive; only the file-name comparison below
                        // ignores case.
                        if (name.StartsWith("System") || name.StartsWith("Microsoft") || 
                            name.StartsWith("mscorlib") || name.StartsWith("netstandard"))
                            continue;
                            
                        // Each matching assembly assigns its own lookup result, so with several
                        // matches the last one's result is kept, even if it is null.
                        if (name.Contains("MBXQ") || name.Contains("MBXQueue") || name.Contains("MBXShuffle"))
                        {
                            _log($"PluginDiscovery: Checking {name} for MBXQApiProvider...");
                            _mbxqApi = FindMBXQApi(assembly);
                            if (_mbxqApi != null) _log($"PluginDiscovery: Found MBXQApiProvider in {name}");
                        }
                        
                        // Match by name OR by file name (plugin DLLs are named mb_clouseau.dll)
                        var fileName = !assembly.IsDynamic ? System.IO.Path.GetFileName(assembly.Location) : "";
                        if (name.Contains("clouseau") || name.Contains("Clouseau") || 
                            fileName.Equals("mb_clouseau.dll", StringComparison.OrdinalIgnoreCase))
                        {
                            _log($"PluginDiscovery: Checking {name} ({fileName}) for ClouseauApi...");
                            _clouseauApi = FindClouseauApi(assembly);
                            if (_clouseauApi != null) _log($"PluginDiscovery: Found ClouseauApi in {name}");
                        }
                    }
                    catch (Exception ex)
                    {
                        _log($"PluginDiscovery: Error checking assembly: {ex.Message}");
                    }
                }
                
                _log($"PluginDiscovery: Complete. MBXQ={_mbxqApi != null}, Clouseau={_clouseauApi != null}");
            }
            catch (Exception ex)
            {
                _log($"PluginDiscovery: Discovery failed: {ex.Message}");
            }
        }

        /// <summary>
        /// The plugin loads asynchronously after ZalreRio. It sets its
        /// singleton Instance property shortly after its DLL is loaded, so a
        /// discovery that ran too early found null. Re-check once, the first
        /// time the API is actually needed.
        /// </summary>
        private void RetryClouseau()
        {
            // The flag is set before scanning, so even a failing retry is not repeated.
            _clouseauRetryDone = true;
            try
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        if (asm.IsDynamic) continue;
                        var name = asm.GetName().Name;
                        var fileName = System.IO.Path.GetFileName(asm.Location);
                        // The first matching assembly ends the retry, whether or not its Instance
                        // is ready yet.
                        if (name.Contains("clouseau") || name.Contains("Clouseau") ||
                            fileName.Equals("mb_clouseau.dll", StringComparison.OrdinalIgnoreCase))
                        {
                            _clouseauApi = FindClouseauApi(asm);
                            if (_clouseauApi != null)
                            {
                                _log("PluginDiscovery: ClouseauApi connected on retry");
                                return;
                            }
                            _log("PluginDiscovery: Clouseau assembly found but Instance not available");
                            return;
                        }
                    }
                    catch { }
                }
                _log("PluginDiscovery: Clouseau assembly not loaded");
            }
            catch { }
        }

        /// <summary>
        /// Tries each concrete type assignable to T in assembly order: a static Instance, then a
        /// static Current, then a public parameterless constructor, and the first non-null result
        /// wins. If GetTypes throws, for example a ReflectionTypeLoadException when some types
        /// cannot load, the whole assembly yields null.
        /// </summary>
        private T FindImplementation<T>(Assembly assembly) where T : class
        {
            try 
            {
                Type interfaceType = typeof(T);
                foreach (var type in assembly.GetTypes())
                {
                    if (interfaceType.IsAssignableFrom(type) && !type.IsInterface && !type.IsAbstract)
                    {
                        _log($"PluginDiscovery: Found type {type.Name} implementing {interfaceType.Name}");
                        var instanceProp = type.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                        if (instanceProp != null)
                        {
                            var instance = instanceProp.GetValue(null) as T;
                            if (instance != null)
                            {
                                _log($"PluginDiscovery: Got singleton instance from {type.Name}.Instance");
                                return instance;
                            }
                        }

                        var currentProp = type.GetProperty("Current", BindingFlags.Public | BindingFlags.Static);
                        if (currentProp != null)
                        {
                            var instance = currentProp.GetValue(null) as T;
                            if (instance != null)
                            {
                                _log($"PluginDiscovery: Got singleton instance from {type.Name}.Current");
                                return instance;
                            }
                        }

                        // A failing constructor is logged and the scan moves on to the next type.
                        var ctor = type.GetConstructor(Type.EmptyTypes);
                        if (ctor != null)
                        {
                            try 
                            {
                                var instance = ctor.Invoke(null) as T;
                                if (instance != null)
                                {
                                    _log($"PluginDiscovery: Created instance via {type.Name}()");
                                    return instance;
                                }
                            }
                            catch (Exception ex) 
                            {
                                _log($"PluginDiscovery: Failed to create {type.Name}: {ex.Message}");
                            }
                        }
                    }
                }
            }
            catch (ReflectionTypeLoadException ex)
            {
                _log($"PluginDiscovery: Type load error: {ex.Message}");
            }
            catch (Exception ex)
            {
                _log($"PluginDiscovery: Error finding implementation: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Looks up the provider by full type name and a public static Instance; a null Instance
        /// means the plugin has not set it yet. The object is not cast to IMBXQueueApi but returned
        /// inside MBXQApiReflectionWrapper, which gets the instance, its type and the logger.
        /// </summary>
        private IMBXQueueApi FindMBXQApi(Assembly assembly)
        {
            try
            {
                var instanceType = assembly.GetType("MusicBeePlugin.MBXQApiProvider");
                if (instanceType == null)
                {
                    _log($"PluginDiscovery: MBXQApiProvider type not found");
                    return null;
                }

                var instanceProp = instanceType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                if (instanceProp == null)
                {
                    _log($"PluginDiscovery: MBXQApiProvider.Instance property not found");
                    return null;
                }

                var instance = instanceProp.GetValue(null);
                if (instance == null)
                {
                    _log($"PluginDiscovery: MBXQApiProvider.Instance is null (not initialized yet)");
                    return null;
                }

                var proxy = new MBXQApiReflectionWrapper(instance, instanceType, _log);
                return proxy;
            }
            catch (Exception ex)
            {
                _log($"PluginDiscovery: Error finding MBXQApiProvider: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Same lookup as FindMBXQApi, for the Clouseau type. Every failure path logs and returns
        /// null, which leaves the ClouseauApi getter free to make its one retry.
        /// </summary>
        private IClouseauApi FindClouseauApi(Assembly assembly)
        {
            try
            {
                var instanceType = assembly.GetType("MusicBeePlugin.Clouseau.ClouseauApi");
                if (instanceType == null)
                {
                    _log($"PluginDiscovery: ClouseauApi type not found");
                    return null;
                }

                var instanceProp = instanceType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                if (instanceProp == null)
                {
                    _log($"PluginDiscovery: ClouseauApi.Instance property not found");
                    return null;
                }

                var instance = instanceProp.GetValue(null);
                if (instance == null)
                {
                    _log($"PluginDiscovery: ClouseauApi.Instance is null (not initialized yet)");
                    return null;
                }

                return new ClouseauApiReflectionWrapper(instance, instanceType, _log);
            }
            catch (Exception ex)
            {
                _log($"PluginDiscovery: Error finding ClouseauApi: {ex.Message}");
            }
            return null;
        }
    }
}
