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
    public void RoleJson_ReadsSnakeCase_WritesAliasUnderItsRole_RefusesUnknown()
    {
        Assert.Equal(UserRole.KepalaSekolah, JsonConvert.DeserializeObject<Profile>("{\"role\":\"KEPALA_SEKOLAH\"}")!.Role);
        Assert.Equal(UserRole.Siswa, JsonConvert.DeserializeObject<Profile>("{}")!.Role);
        Assert.Equal("{\"Role\":\"super_admin\"}", JsonConvert.SerializeObject(new RoleBox { Role = UserRole.Admin }));
        Assert.Equal("{\"Role\":\"guru\"}", JsonConvert.SerializeObject(new RoleBox { Role = UserRole.Teacher }));
        Assert.Equal("{\"Role\":\"wali_murid\"}", JsonConvert.SerializeObject(new RoleBox { Role = UserRole.Guardian }));
        Assert.Throws<JsonSerializationException>(() => JsonConvert.DeserializeObject<RoleBox>("{\"Role\":\"kepala\"}"));
    }

    [Fact]
    public void MonitoringTypeJson_ReadsNullAsSekolah_RefusesUnknown()
    {
        Assert.Equal(MonitoringType.Rumah, JsonConvert.DeserializeObject<TypeBox>("{\"Type\":\"Rumah\"}")!.Type);
        Assert.Equal(MonitoringType.Sekolah, JsonConvert.DeserializeObject<TypeBox>("{\"Type\":null}")!.Type);
        Assert.Throws<JsonSerializationException>(() => JsonConvert.DeserializeObject<TypeBox>("{\"Type\":\"kantor\"}"));
    }

    [Fact]
    public void EachRoleGetsTheMenuOfItsCode_StafSekolahGetsNone()
    {
        // The menu is chosen by the role's snake_case code, the name the converter writes.
        string FirstRoute(UserRole role) => MenuConstants.GetMenuByRole(
            JsonConvert.DeserializeObject<Dictionary<string, string>>(JsonConvert.SerializeObject(new RoleBox { Role = role }))!["Role"])
            .FirstOrDefault()?.Items[0].Route ?? "";

        Assert.Equal("/dashboard", FirstRoute(UserRole.SuperAdmin));
        Assert.Equal("/dashboard", FirstRoute(UserRole.Operator));
        Assert.Equal("/kepala", FirstRoute(UserRole.KepalaSekolah));
        Assert.Equal("/tu", FirstRoute(UserRole.Tu));
        Assert.Equal("/guru", FirstRoute(UserRole.GuruPendamping));
        Assert.Equal("/siswa", FirstRoute(UserRole.Siswa));
        Assert.Equal("/wali", FirstRoute(UserRole.WaliMurid));
        Assert.Equal("", FirstRoute(UserRole.StafSekolah));
    }
}
