using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalreRio.Core
{
    public static class JsonOptions
    {
        /// <summary>
        /// Indented output for files people read. Nesting deeper than MaxDepth 32 throws
        /// JsonException.
        /// </summary>
        public static readonly JsonSerializerOptions Default = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true,
            MaxDepth = 32,
            Converters = { new ShortestDoubleConverter(), new ShortestSingleConverter() }
        };

        /// <summary>
        /// For data serialised many times a second, where nothing but a program reads the
        /// documents and indentation is only wasted bytes.
        ///
        /// NOT for the settings file: that should stay readable in a text editor, so it keeps
        /// using Default.
        /// </summary>
        public static readonly JsonSerializerOptions Compact = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            MaxDepth = 32,
            Converters = { new ShortestDoubleConverter(), new ShortestSingleConverter() }
        };

        /// <summary>
        /// Lenient towards hand edits: case-insensitive names, trailing commas and skipped
        /// comments. It has none of the custom converters that the writing options use.
        /// </summary>
        public static readonly JsonSerializerOptions Read = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            AllowTrailingCommas = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            MaxDepth = 32
        };
    }
}
