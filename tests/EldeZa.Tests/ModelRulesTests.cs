/*
 * Pins the JSON rules of the role and monitoring-type converters and the link from a role's
 * written code to its menu. Known codes are read and unknown codes throw. A null role throws,
 * while a null monitoring type reads as Sekolah.
 */
using Newtonsoft.Json;
using SolleDex.Constants;
using SolleDex.Converters;
using SolleDex.Models;

namespace EldeZa.Tests;

public class ModelRulesTests
{
    private sealed class RoleBox
    {
        [JsonConverter(typeof(UserRoleConverter))] public UserRole Role { get; set; }
    }

    private sealed class TypeBox
    {
        [JsonConverter(typeof(MonitoringTypeConverter))] public MonitoringType Type { get; set; }
    }

    [Fact]
    public void RoleJson_ReadsSnakeCase_RefusesUnknownOrNull()
    {
        // Upper-case KEPALA_SEKOLAH is read, and a Profile without a role key comes out as Siswa.
        Assert.Equal(UserRole.KepalaSekolah, JsonConvert.DeserializeObject<Profile>("{\"role\":\"KEPALA_SEKOLAH\"}")!.Role);
        Assert.Equal(UserRole.Siswa, JsonConvert.DeserializeObject<Profile>("{}")!.Role);
        Assert.Throws<JsonSerializationException>(() => JsonConvert.DeserializeObject<RoleBox>("{\"Role\":\"kepala\"}"));
        // Unlike a missing key, an explicit null role is an error.
        Assert.Throws<JsonSerializationException>(() => JsonConvert.DeserializeObject<Profile>("{\"role\":null}"));
    }

    [Fact]
    public void MonitoringTypeJson_ReadsNullAsSekolah_RefusesUnknown()
    {
        Assert.Equal(MonitoringType.Rumah, JsonConvert.DeserializeObject<TypeBox>("{\"Type\":\"Rumah\"}")!.Type);
        // Null is accepted here and falls back to Sekolah.
        Assert.Equal(MonitoringType.Sekolah, JsonConvert.DeserializeObject<TypeBox>("{\"Type\":null}")!.Type);
        Assert.Throws<JsonSerializationException>(() => JsonConvert.DeserializeObject<TypeBox>("{\"Type\":\"kantor\"}"));
    }

    [Fact]
    public void ARoleGetsTheMenuOfItsCode_StafSekolahGetsNone()
    {
        // The menu is chosen by the role's snake_case code, the name the converter writes.
        string FirstRoute(UserRole role) => MenuConstants.GetMenuByRole(
            JsonConvert.DeserializeObject<Dictionary<string, string>>(JsonConvert.SerializeObject(new RoleBox { Role = role }))!["Role"])
            .FirstOrDefault()?.Items[0].Route ?? "";

        // FirstRoute round-trips the role through the converter to get its written code, looks
        // that string up in the menus, and yields "" when no group comes back.
        Assert.Equal("/kepala", FirstRoute(UserRole.KepalaSekolah));
        // StafSekolah gets no menu group at all.
        Assert.Equal("", FirstRoute(UserRole.StafSekolah));
    }
}
