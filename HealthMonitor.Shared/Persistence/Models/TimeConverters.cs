/*
 * Provides System.Text.Json converters that read and write TimeOnly and DateTimeOffset as JSON
 * strings.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HealthMonitor.Shared.Persistence.Models
{
    /// <summary>
    /// Writes TimeOnly as "HH:mm:ss.fff", beside DateOnlyConverter.
    /// </summary>
    public class TimeOnlyConverter : JsonConverter<TimeOnly>
    {
        /// <summary>
        /// This format is used only by Write; Read accepts any text that TimeOnly.Parse accepts
        /// under the current culture.
        /// </summary>
        private readonly string serializationFormat;

        public TimeOnlyConverter() : this(null) { }

        public TimeOnlyConverter(string serializationFormat)
        {
            // A null format picks the default. For example, 13:05:09.25 is written as
            // "13:05:09.250".
            this.serializationFormat = serializationFormat ?? "HH:mm:ss.fff";
        }

        /// <summary>
        /// A non-string token makes GetString throw, and a JSON null makes Parse throw.
        /// </summary>
        public override TimeOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => TimeOnly.Parse(reader.GetString());

        public override void Write(Utf8JsonWriter writer, TimeOnly value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString(serializationFormat));
    }

    /// <summary>
    /// Reads and writes DateTimeOffset as ISO 8601 text.
    /// </summary>
    public class IsoDateTimeOffsetConverter : JsonConverter<DateTimeOffset>
    {
        public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => DateTimeOffset.Parse(reader.GetString(), CultureInfo.InvariantCulture);

        /// <summary>
        /// The "O" format writes seven fraction digits and the offset, so Read gets back the same
        /// instant and offset.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString("O", CultureInfo.InvariantCulture));

        /// <summary>
        /// The converter holds no state, so a single shared instance can serve every serializer.
        /// </summary>
        public static readonly IsoDateTimeOffsetConverter Singleton = new IsoDateTimeOffsetConverter();
    }
}
