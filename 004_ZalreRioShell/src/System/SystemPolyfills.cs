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

        public static bool Contains(this string text, string value, StringComparison comparison)
            => text.IndexOf(value, comparison) >= 0;

        public static bool StartsWith(this string text, char value) => text.Length > 0 && text[0] == value;

        public static System.Threading.Tasks.Task WaitForExitAsync(this System.Diagnostics.Process process)
        {
            var exited = new System.Threading.Tasks.TaskCompletionSource<bool>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            process.EnableRaisingEvents = true;
            process.Exited += (_, _) => exited.TrySetResult(true);
            if (process.HasExited) exited.TrySetResult(true);
            return exited.Task;
        }
    }
}
