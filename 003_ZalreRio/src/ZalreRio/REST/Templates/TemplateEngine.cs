/*
 * Renders HTML from templates embedded as assembly resources, using a small mustache-like syntax.
 * LoadTemplate reads a resource by file name and caches its text. Render expands includes, then
 * sections and inverse sections, then raw and encoded variables, each as one regex pass over the
 * whole string. Each pass sees the output of the one before, so the order matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ZalreRio.REST.Templates
{
    internal static class TemplateEngine
    {
        /// <summary>
        /// Keyed by file name, ignoring case; entries are never removed.
        /// </summary>
        private static readonly Dictionary<string, string> _cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _cacheLock = new object();
        private const string ResourcePrefix = "ZalreRio.REST.Templates.";

        private static readonly Regex IncludePattern = new Regex(
            @"\{\{>([a-zA-Z0-9_.\-]+)\}\}",
            RegexOptions.Compiled);

        /// <summary>
        /// The lazy body and the backreference close a section at the first end tag with the same
        /// name, across lines. An inner section with the same name therefore ends the outer one.
        /// </summary>
        private static readonly Regex SectionPattern = new Regex(
            @"\{\{#(\w+)\}\}(.*?)\{\{/\1\}\}",
            RegexOptions.Compiled | RegexOptions.Singleline);

        private static readonly Regex InverseSectionPattern = new Regex(
            @"\{\{\^(\w+)\}\}(.*?)\{\{/\1\}\}",
            RegexOptions.Compiled | RegexOptions.Singleline);

        private static readonly Regex TripleBracePattern = new Regex(
            @"\{\{\{(\w+)\}\}\}",
            RegexOptions.Compiled);

        private static readonly Regex DoubleBracePattern = new Regex(
            @"\{\{(\w+)\}\}",
            RegexOptions.Compiled);

        /// <summary>
        /// On a cache miss the resource is read outside the lock, so concurrent callers may each
        /// load it. A missing resource throws InvalidOperationException and nothing is cached.
        /// </summary>
        public static string LoadTemplate(string filename)
        {
            lock (_cacheLock)
            {
                if (_cache.TryGetValue(filename, out var cached))
                    return cached;
            }

            var assembly = Assembly.GetExecutingAssembly();
            string resourceName = ResourcePrefix + filename;

            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    throw new InvalidOperationException("Template not found: " + resourceName);

                using (var reader = new StreamReader(stream))
                {
                    string content = reader.ReadToEnd();

                    lock (_cacheLock)
                    {
                        _cache[filename] = content;
                    }

                    return content;
                }
            }
        }

        public static string Render(string template, Dictionary<string, object> vars)
        {
            // With no variables the template comes back untouched, so includes and sections are
            // not expanded either.
            if (vars == null || vars.Count == 0)
                return template;

            string result = template;

            // Included text is inserted once and then goes through the section and variable
            // passes, but any includes inside it are left as written.
            result = IncludePattern.Replace(result, m =>
                LoadTemplate(m.Groups[1].Value));

            result = SectionPattern.Replace(result, m =>
            {
                string key = m.Groups[1].Value;
                if (!vars.TryGetValue(key, out var val) || !IsTruthy(val))
                    return string.Empty;
                return m.Groups[2].Value;
            });

            result = InverseSectionPattern.Replace(result, m =>
            {
                string key = m.Groups[1].Value;
                if (vars.TryGetValue(key, out var val) && IsTruthy(val))
                    return string.Empty;
                return m.Groups[2].Value;
            });

            // Triple braces run before double ones; otherwise {{{x}}} would have its inner {{x}}
            // replaced and keep a stray pair of braces. Unknown keys keep their tag text in both
            // passes.
            result = TripleBracePattern.Replace(result, m =>
            {
                string key = m.Groups[1].Value;
                if (!vars.TryGetValue(key, out var val))
                    return m.Value;
                return val?.ToString() ?? "";
            });

            result = DoubleBracePattern.Replace(result, m =>
            {
                string key = m.Groups[1].Value;
                if (!vars.TryGetValue(key, out var val))
                    return m.Value;
                return HtmlEncode(val?.ToString() ?? "");
            });

            return result;
        }

        /// <summary>
        /// Only null, false and the empty string are falsy; 0 and empty collections count as true.
        /// </summary>
        private static bool IsTruthy(object val)
        {
            if (val == null) return false;
            if (val is bool b) return b;
            if (val is string s) return s.Length > 0;
            return true;
        }

        private static string HtmlEncode(string s)
        {
            // The ampersand is replaced first so the ampersands in the later entities are not
            // encoded again.
            return s.Replace("&", "&amp;")
                    .Replace("<", "&lt;")
                    .Replace(">", "&gt;")
                    .Replace("\"", "&quot;");
        }
    }
}
