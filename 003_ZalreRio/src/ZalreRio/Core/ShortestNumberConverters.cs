using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalreRio.Core
{
    /// <summary>
    /// Writes a double as the shortest text that reads back to the same value
    /// (net48's serializer writes up to 17 digits, e.g. 0.38 as 0.38000000000000000).
    /// </summary>
    public sealed class ShortestDoubleConverter : JsonConverter<double>
    {
        public override double Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => reader.GetDouble();

        public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) { writer.WriteNumberValue(value); return; }
            string text = value.ToString("G15", CultureInfo.InvariantCulture);
            if (double.Parse(text, CultureInfo.InvariantCulture) != value)
                text = value.ToString("G17", CultureInfo.InvariantCulture);
            writer.WriteRawValue(text, skipInputValidation: true);
        }
    }

    /// <summary>The float counterpart of <see cref="ShortestDoubleConverter"/>.</summary>
    public sealed class ShortestSingleConverter : JsonConverter<float>
    {
        public override float Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => reader.GetSingle();

        public override void Write(Utf8JsonWriter writer, float value, JsonSerializerOptions options)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) { writer.WriteNumberValue(value); return; }
            string text = value.ToString("G7", CultureInfo.InvariantCulture);
            if (float.Parse(text, CultureInfo.InvariantCulture) != value)
                text = value.ToString("G9", CultureInfo.InvariantCulture);
            writer.WriteRawValue(text, skipInputValidation: true);
        }
    }
}
