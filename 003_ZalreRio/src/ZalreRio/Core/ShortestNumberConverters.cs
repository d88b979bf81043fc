/*
 * Supplies System.Text.Json converters that write double and float values as their shortest
 * round-trip text and read them with the reader's own parsing. Each Write formats the value with
 * "R", parses that text back, and falls back to a fixed 17- or 9-digit form when the two differ.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalreRio.Core
{
    /// <summary>
    /// Writes a double as the shortest text that reads back to the same value ("R"), where
    /// System.Text.Json on .NET Framework writes up to 17 digits (0.1 as 0.10000000000000001).
    /// </summary>
    public sealed class ShortestDoubleConverter : JsonConverter<double>
    {
        public override double Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => reader.GetDouble();

        public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options)
        {
            // NaN and the infinities have no JSON number text, so they go to WriteNumberValue and
            // the writer's own handling.
            if (double.IsNaN(value) || double.IsInfinity(value)) { writer.WriteNumberValue(value); return; }
            string text = value.ToString("R", CultureInfo.InvariantCulture);
            // "R" can fail to round-trip on .NET Framework, whereas G17 always reads back as the
            // same double.
            if (double.Parse(text, CultureInfo.InvariantCulture) != value) text = value.ToString("G17", CultureInfo.InvariantCulture);
            // Raw text is written verbatim, which is why both formats use the invariant culture:
            // 0.1 must appear as 0.1, never as 0,1.
            writer.WriteRawValue(text);
        }
    }

    /// <summary>The float counterpart of <see cref="ShortestDoubleConverter"/>.</summary>
    public sealed class ShortestSingleConverter : JsonConverter<float>
    {
        public override float Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => reader.GetSingle();

        public override void Write(Utf8JsonWriter writer, float value, JsonSerializerOptions options)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) { writer.WriteNumberValue(value); return; }
            string text = value.ToString("R", CultureInfo.InvariantCulture);
            // G9 is the float counterpart of G17: nine significant digits always read back as the
            // same float.
            if (float.Parse(text, CultureInfo.InvariantCulture) != value) text = value.ToString("G9", CultureInfo.InvariantCulture);
            writer.WriteRawValue(text);
        }
    }
}
