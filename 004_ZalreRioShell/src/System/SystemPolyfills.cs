/*
 * Supplies, for .NET Framework 4.8, extension methods shaped like newer .NET instance members. It
 * also adds a NativeLibrary class whose Load, Free and GetExport sit on kernel32's LoadLibraryW,
 * FreeLibrary and GetProcAddress. Declaring them in the namespaces System and
 * System.Runtime.InteropServices lets call sites written for newer .NET bind to them through the
 * usings they already have.
 */
using System.Collections.Generic;

namespace System
{
    // Instance members the Shell calls that net48 lacks (its static ones are written as plain net48 calls in place).
    internal static class SystemPolyfills
    {
        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }

        /// <summary>
        /// An empty value matches any text, because IndexOf returns 0 for it.
        /// </summary>
        public static bool Contains(this string text, string value, StringComparison comparison)
            => text.IndexOf(value, comparison) >= 0;

        /// <summary>
        /// An empty text gives false rather than an index error.
        /// </summary>
        public static bool StartsWith(this string text, char value) => text.Length > 0 && text[0] == value;

        public static System.Threading.Tasks.Task WaitForExitAsync(this System.Diagnostics.Process process)
        {
            var exited = new System.Threading.Tasks.TaskCompletionSource<bool>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            // Exited fires only with EnableRaisingEvents on. The handler is attached before
            // HasExited is read, so an exit between the two still completes the task, and
            // TrySetResult makes a second signal harmless.
            process.EnableRaisingEvents = true;
            process.Exited += (_, _) => exited.TrySetResult(true);
            if (process.HasExited) exited.TrySetResult(true);
            return exited.Task;
        }

        public static bool Remove<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, out TValue value)
            => dictionary.TryGetValue(key, out value) && dictionary.Remove(key);

        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
            => dictionary.TryGetValue(key, out var value) ? value : default;

        public static async System.Threading.Tasks.Task<string> GetStringAsync(this System.Net.Http.HttpClient client, string url, System.Threading.CancellationToken cancellationToken)
        {
            // GetAsync with no completion option buffers the whole body, so the token covers the
            // download. A non-success status throws HttpRequestException instead of returning the
            // body.
            using var response = await client.GetAsync(url, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
    }
}

namespace System.Runtime.InteropServices
{
    // NativeLibrary (.NET Core 3+) over the Win32 loader; where there is no kernel32 the call throws and the caller's fallback runs.
    internal static class NativeLibrary
    {
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryW(string path);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr module);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Ansi, BestFitMapping = false)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);

        public static IntPtr Load(string path)
        {
            var module = LoadLibraryW(path);
            // Zero means failure; SetLastError on the import keeps the Win32 error code for the
            // exception message.
            return module != IntPtr.Zero ? module : throw new DllNotFoundException(path + " could not be loaded (" + Marshal.GetLastWin32Error() + ")");
        }

        public static void Free(IntPtr module) => FreeLibrary(module);

        public static IntPtr GetExport(IntPtr module, string name)
        {
            var address = GetProcAddress(module, name);
            return address != IntPtr.Zero ? address : throw new EntryPointNotFoundException(name);
        }
    }
}
