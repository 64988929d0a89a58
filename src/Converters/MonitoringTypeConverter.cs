/*
 * Reads and writes MonitoringType as lowercase JSON strings with Newtonsoft.Json, treating a
 * missing value as Sekolah and rejecting unknown text.
 */
using System;
using SolleDex.Models;
using Newtonsoft.Json;

namespace SolleDex.Converters;

public class MonitoringTypeConverter : JsonConverter<MonitoringType>
{
    public override MonitoringType ReadJson(JsonReader reader, Type objectType, MonitoringType existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        // A JSON null and, below, an empty string both default to Sekolah instead of failing.
        if (reader.TokenType == JsonToken.Null)
        {
            return MonitoringType.Sekolah;
        }

        var str = reader.Value?.ToString();
        if (string.IsNullOrEmpty(str))
        {
            return MonitoringType.Sekolah;
        }

        // Matching ignores case, so "RUMAH" reads as Rumah. Any other text throws, which aborts
        // deserialization of the enclosing object.
        return str.ToLowerInvariant() switch
        {
            "sekolah" => MonitoringType.Sekolah,
            "rumah" => MonitoringType.Rumah,
            _ => throw new JsonSerializationException("Unknown monitoring type value: " + str)
        };
    }

    public override void WriteJson(JsonWriter writer, MonitoringType value, JsonSerializer serializer)
    {
        // Writes lowercase only, so a value read from "Rumah" is written back as "rumah". An enum
        // value outside the two members throws.
        var str = value switch
        {
            MonitoringType.Sekolah => "sekolah",
            MonitoringType.Rumah => "rumah",
            _ => throw new JsonSerializationException($"Unknown monitoring type enum: {value}")
        };
        writer.WriteValue(str);
    }
}
