/*
 * Holds the System.Text.Json options used to turn a ServiceConnection into JSON. Converters map
 * the DeviceType, RecordingMode and ServerType enums to upper-case string tokens and turn DateOnly
 * values into text. ToJson passes Converter.Settings to JsonSerializer, which applies these
 * converters to matching property types. Each enum converter reads a JSON string and matches it
 * exactly, case included. An unknown token, or an enum value with no case, throws a plain
 * Exception instead of falling back. Write emits the token by serializing the literal string with
 * the same options.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HealthMonitor.Shared.Persistence.Models
{
    public static class Serialize
    {
        /// <summary>
        /// Extension method, called as connection.ToJson(). General defaults keep property names as
        /// declared and match them case-sensitively on read.
        /// </summary>
        public static string ToJson(this ServiceConnection self) =>
            JsonSerializer.Serialize(self, HealthMonitor.Shared.Persistence.Models.Converter.Settings);
    }

    internal static class Converter
    {
        /// <summary>
        /// Static options shared by all callers. The enum converters are stateless singletons, and
        /// the DateOnly converter uses its default yyyy-MM-dd format.
        /// </summary>
        public static readonly JsonSerializerOptions Settings = new JsonSerializerOptions(JsonSerializerDefaults.General)
        {
            Converters =
            {
                DeviceTypeConverter.Singleton,
                RecordingModeConverter.Singleton,
                ServerTypeConverter.Singleton,
                new DateOnlyConverter(),
                new TimeOnlyConverter(),
                IsoDateTimeOffsetConverter.Singleton
            },
        };
    }

    internal class DeviceTypeConverter : JsonConverter<DeviceType>
    {
        /// <summary>
        /// Matches only the DeviceType type itself.
        /// </summary>
        public override bool CanConvert(Type t) => t == typeof(DeviceType);

        public override DeviceType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // GetString throws InvalidOperationException on a token that is not a string. A JSON
            // null yields null, which matches no case and reaches the throw.
            var value = reader.GetString();
            // The match is exact and case-sensitive, so "camera" or "Camera" is rejected.
            switch (value)
            {
                case "CAMERA":
                    return DeviceType.Camera;
                case "FISH_EYE":
                    return DeviceType.FishEye;
                case "LINUX_NVR":
                    return DeviceType.LinuxNvr;
                case "PTZ":
                    return DeviceType.Ptz;
                case "VSS":
                    return DeviceType.Vss;
                case "WINDOWS_NVR":
                    return DeviceType.WindowsNvr;
            }
            throw new Exception("Cannot unmarshal type DeviceType");
        }

        public override void Write(Utf8JsonWriter writer, DeviceType value, JsonSerializerOptions options)
        {
            switch (value)
            {
                case DeviceType.Camera:
                    // Serializing the literal string writes a quoted JSON string; Camera becomes
                    // "CAMERA".
                    JsonSerializer.Serialize(writer, "CAMERA", options);
                    return;
                case DeviceType.FishEye:
                    JsonSerializer.Serialize(writer, "FISH_EYE", options);
                    return;
                case DeviceType.LinuxNvr:
                    JsonSerializer.Serialize(writer, "LINUX_NVR", options);
                    return;
                case DeviceType.Ptz:
                    JsonSerializer.Serialize(writer, "PTZ", options);
                    return;
                case DeviceType.Vss:
                    JsonSerializer.Serialize(writer, "VSS", options);
                    return;
                case DeviceType.WindowsNvr:
                    JsonSerializer.Serialize(writer, "WINDOWS_NVR", options);
                    return;
            }
            // An enum value with no case above, such as an undefined integer cast to DeviceType,
            // falls through to this exception.
            throw new Exception("Cannot marshal type DeviceType");
        }

        /// <summary>
        /// One shared instance is enough because the converter holds no state.
        /// </summary>
        public static readonly DeviceTypeConverter Singleton = new DeviceTypeConverter();
    }

    /// <summary>
    /// Uses the same scheme as DeviceTypeConverter over nine recording-mode tokens. Each token is
    /// the member name in upper case with no separators, so Motiondetection maps to
    /// "MOTIONDETECTION".
    /// </summary>
    internal class RecordingModeConverter : JsonConverter<RecordingMode>
    {
        public override bool CanConvert(Type t) => t == typeof(RecordingMode);

        public override RecordingMode Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Tokens that are not strings throw in GetString, and null or unknown text throws
            // after the switch.
            var value = reader.GetString();
            switch (value)
            {
                case "ALARM":
                    return RecordingMode.Alarm;
                case "CONTINUOUS":
                    return RecordingMode.Continuous;
                case "CUSTOM":
                    return RecordingMode.Custom;
                case "DEFAULTSCHEDULE":
                    return RecordingMode.Defaultschedule;
                case "EVENT":
                    return RecordingMode.Event;
                case "MANUAL":
                    return RecordingMode.Manual;
                case "MOTIONDETECTION":
                    return RecordingMode.Motiondetection;
                case "OFF":
                    return RecordingMode.Off;
                case "SCHEDULED":
                    return RecordingMode.Scheduled;
            }
            throw new Exception("Cannot unmarshal type RecordingMode");
        }

        public override void Write(Utf8JsonWriter writer, RecordingMode value, JsonSerializerOptions options)
        {
            switch (value)
            {
                case RecordingMode.Alarm:
                    JsonSerializer.Serialize(writer, "ALARM", options);
                    return;
                case RecordingMode.Continuous:
                    JsonSerializer.Serialize(writer, "CONTINUOUS", options);
                    return;
                case RecordingMode.Custom:
                    JsonSerializer.Serialize(writer, "CUSTOM", options);
                    return;
                case RecordingMode.Defaultschedule:
                    JsonSerializer.Serialize(writer, "DEFAULTSCHEDULE", options);
                    return;
                case RecordingMode.Event:
                    JsonSerializer.Serialize(writer, "EVENT", options);
                    return;
                case RecordingMode.Manual:
                    JsonSerializer.Serialize(writer, "MANUAL", options);
                    return;
                case RecordingMode.Motiondetection:
                    JsonSerializer.Serialize(writer, "MOTIONDETECTION", options);
                    return;
                case RecordingMode.Off:
                    JsonSerializer.Serialize(writer, "OFF", options);
                    return;
                case RecordingMode.Scheduled:
                    JsonSerializer.Serialize(writer, "SCHEDULED", options);
                    return;
            }
            throw new Exception("Cannot marshal type RecordingMode");
        }

        public static readonly RecordingModeConverter Singleton = new RecordingModeConverter();
    }

    /// <summary>
    /// Maps four server-type tokens. LINUX_NVR, VSS and WINDOWS_NVR use the same text as
    /// DeviceTypeConverter, and DEVICEMANAGER matches the default serviceType of
    /// AddOBMServiceRequest.
    /// </summary>
    internal class ServerTypeConverter : JsonConverter<ServerType>
    {
        public override bool CanConvert(Type t) => t == typeof(ServerType);

        public override ServerType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var value = reader.GetString();
            switch (value)
            {
                case "DEVICEMANAGER":
                    return ServerType.Devicemanager;
                case "LINUX_NVR":
                    return ServerType.LinuxNvr;
                case "VSS":
                    return ServerType.Vss;
                case "WINDOWS_NVR":
                    return ServerType.WindowsNvr;
            }
            throw new Exception("Cannot unmarshal type ServerType");
        }

        public override void Write(Utf8JsonWriter writer, ServerType value, JsonSerializerOptions options)
        {
            switch (value)
            {
                case ServerType.Devicemanager:
                    JsonSerializer.Serialize(writer, "DEVICEMANAGER", options);
                    return;
                case ServerType.LinuxNvr:
                    JsonSerializer.Serialize(writer, "LINUX_NVR", options);
                    return;
                case ServerType.Vss:
                    JsonSerializer.Serialize(writer, "VSS", options);
                    return;
                case ServerType.WindowsNvr:
                    JsonSerializer.Serialize(writer, "WINDOWS_NVR", options);
                    return;
            }
            throw new Exception("Cannot marshal type ServerType");
        }

        public static readonly ServerTypeConverter Singleton = new ServerTypeConverter();
    }

    /// <summary>
    /// Public, unlike the enum converters, and its format can be set, though the format only
    /// affects Write.
    /// </summary>
    public class DateOnlyConverter : JsonConverter<DateOnly>
    {
        private readonly string serializationFormat;
        public DateOnlyConverter() : this(null) { }

        public DateOnlyConverter(string serializationFormat)
        {
            // A null format, including the one passed by the parameterless constructor, falls back
            // to yyyy-MM-dd.
            this.serializationFormat = serializationFormat ?? "yyyy-MM-dd";
        }

        /// <summary>
        /// Parses with DateOnly.Parse under the current culture, not with serializationFormat, so
        /// reading is not tied to the write format. A null or malformed string throws.
        /// </summary>
        public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => DateOnly.Parse(reader.GetString());

        public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString(serializationFormat));
    }
}
