/*
 * Reads and writes UserRole with Newtonsoft.Json as a fixed set of snake_case strings. Unlike
 * MonitoringTypeConverter, it has no default: null, empty and unknown role values all throw, so a
 * payload with a bad role fails to deserialize as a whole.
 */
using System;
using SolleDex.Models;
using Newtonsoft.Json;

namespace SolleDex.Converters;

/// <summary>
/// Maps the backend's snake_case role names to <see cref="UserRole"/> and back.
/// </summary>
public class UserRoleConverter : JsonConverter<UserRole>
{
    public override UserRole ReadJson(JsonReader reader, Type objectType, UserRole existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        // A JSON null or an empty role throws rather than mapping to any role.
        if (reader.TokenType == JsonToken.Null)
        {
            throw new JsonSerializationException("Role value is null");
        }

        // A non-string token is turned into text first; for example, the number 3 becomes "3" and
        // then throws as an unknown role.
        var str = reader.Value?.ToString();
        if (string.IsNullOrEmpty(str))
        {
            throw new JsonSerializationException("Role value is empty");
        }

        // Input is lowercased invariantly before matching, so "Kepala_Sekolah" reads as
        // KepalaSekolah, while variants such as "kepala-sekolah" or a padded " guru " throw.
        return str.ToLowerInvariant() switch
        {
            "super_admin" => UserRole.SuperAdmin,
            "operator" => UserRole.Operator,
            "kepala_sekolah" => UserRole.KepalaSekolah,
            "tu" => UserRole.Tu,
            "guru" => UserRole.Guru,
            "guru_pendamping" => UserRole.GuruPendamping,
            "siswa" => UserRole.Siswa,
            "wali_murid" => UserRole.WaliMurid,
            "staf_sekolah" => UserRole.StafSekolah,
            _ => throw new JsonSerializationException("Unknown role value: " + str)
        };
    }

    public override void WriteJson(JsonWriter writer, UserRole value, JsonSerializer serializer)
    {
        // Each member listed here writes the same string its read case accepts, so a written role
        // reads back unchanged. A value outside these nine, such as an integer cast to UserRole,
        // throws.
        var str = value switch
        {
            UserRole.SuperAdmin => "super_admin",
            UserRole.Operator => "operator",
            UserRole.KepalaSekolah => "kepala_sekolah",
            UserRole.Tu => "tu",
            UserRole.Guru => "guru",
            UserRole.GuruPendamping => "guru_pendamping",
            UserRole.Siswa => "siswa",
            UserRole.WaliMurid => "wali_murid",
            UserRole.StafSekolah => "staf_sekolah",
            _ => throw new JsonSerializationException($"Unknown role enum: {value}")
        };
        writer.WriteValue(str);
    }
}
