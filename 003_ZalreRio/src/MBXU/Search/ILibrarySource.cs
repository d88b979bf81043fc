/*
 * Declares read access to a music library: queries that return file lists, tag and property reads
 * for one file, lookup-table queries and a basic-info map.
 */
using System.Collections.Generic;

namespace MBXU.Search
{
    public interface ILibrarySource
    {
        IReadOnlyList<string> QueryFiles(string mbXmlQuery);
        string GetTag(string fileUrl, string field);
        string GetProperty(string fileUrl, string property);
        /// <summary>
        /// The list form and the raw-string form of the same lookup-table query, with the same key,
        /// value and query arguments.
        /// </summary>
        IReadOnlyList<string> QueryLookupTable(string keyTags, string valueTags, string query);
        string QueryLookupTableRaw(string keyTags, string valueTags, string query);
        string[] GetTags(string fileUrl, string[] fields);
        Dictionary<string, object> GetBasicInfo(string fileUrl);
    }
}
