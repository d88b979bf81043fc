/*
 * Assembles the Source/Conditions XML string in a single pass. It XML-escapes every attribute
 * value and substitutes "All" and "Is" for an empty combine method or comparison.
 */
using System.Collections.Generic;
using System.Security;
using System.Text;

namespace MBXU.Search
{
    /// <summary>
    /// Builds the XML query MusicBee's Library_QueryFilesEx takes:
    /// <c>&lt;Source Type="1"&gt;&lt;Conditions CombineMethod="Any"&gt;&lt;Condition Field=".." Comparison=".." Value=".."/&gt;…</c>.
    /// </summary>
    public static class XmlQueryBuilder
    {
        public static string BuildXmlQuery(
            IEnumerable<(string field, string value)> conditions,
            string combineMethod,
            string comparison,
            int sourceType)
        {
            var sb = new StringBuilder();
            sb.Append("<Source Type=\"").Append(sourceType).Append("\">");
            sb.Append("<Conditions CombineMethod=\"").Append(Escape(string.IsNullOrEmpty(combineMethod) ? "All" : combineMethod)).Append("\">");
            if (conditions != null)
            {
                // One Comparison applies to every condition, and a null value becomes an empty
                // Value attribute. For example ("Artist", "AC/DC & Co") with "Contains" gives
                // Field="Artist" Comparison="Contains" Value="AC/DC &amp; Co".
                foreach (var (field, value) in conditions)
                {
                    if (string.IsNullOrEmpty(field)) continue;
                    sb.Append("<Condition Field=\"").Append(Escape(field))
                      .Append("\" Comparison=\"").Append(Escape(string.IsNullOrEmpty(comparison) ? "Is" : comparison))
                      .Append("\" Value=\"").Append(Escape(value ?? string.Empty)).Append("\" />");
                }
            }
            // With null or empty conditions the string still holds an empty Conditions element
            // inside Source.
            sb.Append("</Conditions></Source>");
            return sb.ToString();
        }

        /// <summary>
        /// SecurityElement.Escape replaces &lt;, &gt;, &amp;, " and ' with entities and returns
        /// null for null input, which the fallback turns into an empty string.
        /// </summary>
        internal static string Escape(string s) => SecurityElement.Escape(s) ?? string.Empty;
    }
}
