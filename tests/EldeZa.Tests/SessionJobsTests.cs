/*
 * Runs the program's session, dashboard, sync, maintenance, settings, profile and passkey code
 * against the loopback server from FakeSchoolServer, with a new server per test so routes,
 * recorded requests and the offline mirror folder never carry over between tests. Most tests sign
 * in through SignedInAsAsync, add routes with On, run one job, and then check both the program's
 * state and what the client sent, read back through To. Private members are reached by reflection
 * through Call, which leaves exceptions unwrapped so that Assert.Throws sees their real type. A
 * later On call shadows an earlier route for the same method and path, and some tests use this to
 * change an answer partway through.
 */
using System.Reflection;
using System.Text;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using SolleDex.Models;
using SolleDex.Services;
using SolleDex.ViewModels;

namespace EldeZa.Tests;

/// <summary>
/// Sign-in, session, dashboards, sync, updates, maintenance, settings and profile. The sign-in
/// methods and MainViewModel touch WPF, so those jobs are followed through the members they call.
/// </summary>
public class SessionJobsTests
{
    // Private members that a WPF-bound caller would reach; exceptions come out unwrapped.
    private static object? Call(object? target, Type type, string name, params object?[] args) =>
        type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)!
            .Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);

    /// <summary>
    /// Offline sign-in works only against credentials cached by an earlier online sign-in, and it
    /// never calls the server.
    /// </summary>
    [Fact]
    public async Task SignIn_CachesTheAccount_SoItSignsInOfflineWithThatPasswordOnly()
    {
        using var server = new FakeSchoolServer();
        var service = server.Service;
        var user = new Profile { Id = Guid.NewGuid(), FullName = "Bu Sari", Role = UserRole.Guru };
        // LoginAsync caches this after a server sign-in; its offline fallback reads it back.
        await (Task)Call(service, typeof(SupabaseService), "SaveOfflineCredentialsAsync", "sari@sekolah.test", "rahasia1", user)!;
        Profile? raised = null;
        service.UserStateChanged += (_, p) => raised = p;

        // A wrong password is refused, LastError explains that only offline sign-in was possible,
        // and no user is set.
        Assert.False(await (Task<bool>)Call(service, typeof(SupabaseService), "TryOfflineLoginAsync", "sari@sekolah.test", "rahasia2")!);
        Assert.StartsWith("Tidak terhubung ke server. Login offline", service.LastError);
        Assert.Null(service.CurrentUser);

        // The email has spaces around it and different letter case, yet it still matches the
        // cached account, so the lookup trims the email and ignores case.
        Assert.True(await (Task<bool>)Call(service, typeof(SupabaseService), "TryOfflineLoginAsync", " Sari@Sekolah.test ", "rahasia1")!);
        Assert.Equal(UserRole.Guru, service.CurrentUser?.Role);
        // A successful offline sign-in raises UserStateChanged with the cached profile, just as an
        // online sign-in would.
        Assert.Equal(user.Id, raised?.Id);
        // Requests does not record health probes, so an empty list means no sign-in or data call
        // reached the server.
        Assert.Empty(server.Requests);
    }

    /// <summary>
    /// The operator dashboard builds its totals from three sources: the RPC list of users, the
    /// profiles table and the class_rooms table.
    /// </summary>
    [Fact]
    public async Task OperatorDashboard_CountsUsersStudentsAndClasses_WithContactsMerged()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.Operator);
        var teacher = Guid.NewGuid();
        var student = Guid.NewGuid();
        // The profiles route gives different answers by query: the student list when the query
        // filters role=eq.siswa, and contact rows for any other query.
        server.On("POST", "/rest/v1/rpc/get_all_auth_users_with_profiles", $$"""
                  [{"id":"{{teacher}}","full_name":"Pak Budi","role":"guru","email":"budi@sekolah.test"},
                   {"id":"{{student}}","full_name":"Nadia","role":"siswa","email":"nadia@sekolah.test"},
                   {"id":"{{Guid.NewGuid()}}","full_name":"Bu Ani","role":"operator"}]
                  """)
              .On("GET", "/rest/v1/profiles", r => new(200, r.PathAndQuery.Contains("role=eq.siswa")
                  ? $$"""[{"id":"{{student}}","full_name":"Nadia","role":"siswa"}]"""
                  : $$"""[{"id":"{{teacher}}","phone":"0812"}]"""))
              .On("GET", "/rest/v1/class_rooms", $$"""[{"id":"{{Guid.NewGuid()}}","name":"4A"}]""");
        var dashboard = new OperatorDashboardViewModel(server.Service);

        await dashboard.InitializeAsync();

        // Traced: the RPC returns 3 users, 1 of them with role guru; the siswa query returns 1
        // student; class_rooms returns 1 class. The operator row counts only toward the 3 total
        // users.
        Assert.Equal((3, 1, 1, 1), (dashboard.TotalUsers, dashboard.TotalTeachers, dashboard.TotalStudents, dashboard.TotalClasses));
        // The phone exists only in the separate profiles read, so this checks that the read is
        // merged into the user with the same id.
        Assert.Equal("0812", dashboard.Users.Single(u => u.Id == teacher).Phone);
        Assert.Equal(["4A"], dashboard.Classes.Select(c => c.Name));
    }

    /// <summary>
    /// A child can be linked through student_guardians, through wali_nisn_links, or through both,
    /// and the dashboard must show each child only once.
    /// </summary>
    [Fact]
    public async Task WaliDashboard_ShowsEachChildOnce_FromBothLinkTables_AndSplitsMonitoring()
    {
        using var server = new FakeSchoolServer();
        var wali = await server.SignedInAsAsync(UserRole.WaliMurid);
        var (nadia, fajar) = (Guid.NewGuid(), Guid.NewGuid());
        // Nadia appears in both link tables and Fajar appears only in wali_nisn_links.
        server.On("GET", "/rest/v1/student_guardians", $$"""[{"id":"{{Guid.NewGuid()}}","guardian_id":"{{wali.Id}}","student_id":"{{nadia}}"}]""")
              .On("GET", "/rest/v1/wali_nisn_links", $$$"""
                  [{"id":"{{{Guid.NewGuid()}}}","wali_id":"{{{wali.Id}}}","student_id":"{{{nadia}}}","student":{"id":"{{{nadia}}}","full_name":"Nadia"} },
                   {"id":"{{{Guid.NewGuid()}}}","wali_id":"{{{wali.Id}}}","student_id":"{{{fajar}}}","student":{"id":"{{{fajar}}}","full_name":"Fajar"} }]
                  """)
              .On("GET", "/rest/v1/class_members", """[{"class_room":{"id":"00000000-0000-0000-0000-000000000004","name":"4A"}}]""")
              .On("GET", "/rest/v1/monitoring_records", $$"""
                  [{"id":"{{Guid.NewGuid()}}","student_id":"{{nadia}}","type":"sekolah","notes":"Rajin"},
                   {"id":"{{Guid.NewGuid()}}","student_id":"{{fajar}}","type":"rumah","notes":"Mengaji"}]
                  """);
        var dashboard = new WaliDashboardViewModel(server.Service, wali.Id);

        await dashboard.InitializeAsync();

        // Two children, not three, and in first-seen order, which shows that the duplicate Nadia
        // link was merged.
        Assert.Equal(["Nadia", "Fajar"], dashboard.AnakBinaan.Select(c => c.Student.FullName));
        Assert.All(dashboard.AnakBinaan, c => Assert.Equal("4A", c.ClassRoom?.Name));
        // Monitoring records are split by their type field: sekolah goes to the school list and
        // rumah goes to the home list.
        Assert.Equal(["Rajin"], dashboard.MonitoringSekolah.Select(r => r.Notes));
        Assert.Equal(["Mengaji"], dashboard.MonitoringRumah.Select(r => r.Notes));
        // Monitoring for every child is fetched in a single request with a PostgREST in-list
        // filter, not with one request per child.
        Assert.Contains($"student_id=in.({nadia},{fajar})", server.To("GET", "/rest/v1/monitoring_records").Single().PathAndQuery);
    }

    /// <summary>
    /// Sign-out must revoke the session at the server with the current access token, clear the user
    /// and the saved session, and stop any later read from signing back in.
    /// </summary>
    [Fact]
    public async Task SignOut_RevokesTheSessionAtTheServer_AndForgetsItOnThisComputer()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.Guru);
        server.On("GET", "/rest/v1/profiles", "[]").On("POST", "/auth/v1/logout", "", status: 204);
        // This first read makes the service resume the saved session, which triggers the token
        // grant from SignsIn.
        await server.Service.NativeReadAsync("profiles?select=*");
        // The rotated refresh token can be saved after the read returns, so the test polls up to
        // 50 times at 20 ms each, about one second, until it is saved.
        for (var i = 0; i < 50 && (await server.OfflineDb.GetSessionAsync())?.refreshToken != "refresh-2"; i++) await Task.Delay(20);
        var raised = new Profile();
        server.Service.UserStateChanged += (_, p) => raised = p;

        await server.Service.LogoutAsync();

        // The logout call carries access-1, the access token that the resumed session got from the
        // token grant.
        Assert.Equal("Bearer access-1", server.To("POST", "/auth/v1/logout").Single().Authorization);
        Assert.Null(server.Service.CurrentUser);
        Assert.Null(raised);
        // The saved session can be removed after LogoutAsync returns, so the test polls again
        // before it asserts.
        for (var i = 0; i < 50 && await server.OfflineDb.GetSessionAsync() != null; i++) await Task.Delay(20);
        Assert.Null(await server.OfflineDb.GetSessionAsync());
        // With no session left, a read throws instead of signing in again.
        await Assert.ThrowsAsync<InvalidOperationException>(() => server.Service.NativeReadAsync("profiles?select=*"));
        Assert.Single(server.To("POST", "/auth/v1/token"));
    }

    /// <summary>
    /// A timed sync with no local edits queued only pulls from the server. The test checks that
    /// profiles, classes and questions land in the mirror.
    /// </summary>
    [Fact]
    public async Task TimedSync_WithNothingQueued_PullsTheServerIntoTheOfflineMirror()
    {
        using var server = new FakeSchoolServer();
        var me = await server.SignedInAsAsync(UserRole.Guru);
        var (colleague, assessment, question) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // active_school_period answers null, so the pull runs with no active period. The
        // collaborators route is empty, so only the teacher's own assessment is pulled.
        server.On("POST", "/rest/v1/rpc/active_school_period", "null")
              .On("POST", "/rest/v1/rpc/get_all_auth_users_with_profiles", $$"""[{"id":"{{colleague}}","full_name":"Pak Budi","role":"guru"}]""")
              .On("GET", "/rest/v1/class_rooms", $$"""[{"id":"{{Guid.NewGuid()}}","name":"4A"}]""")
              .On("GET", "/rest/v1/assessment_collaborators", "[]")
              .On("GET", "/rest/v1/assessments", $$"""[{"id":"{{assessment}}","title":"PTS IPA","teacher_id":"{{me.Id}}"}]""")
              .On("GET", "/rest/v1/assessment_questions", $$"""[{"id":"{{question}}","assessment_id":"{{assessment}}","question":"2+2?","question_type":"isian"}]""");
        using var sync = new SyncService(server.OfflineDb, server.Service, server.Network);

        // The timers call the parameterless form; the button's form is covered in SessionAndSyncTests.
        await sync.SyncAsync();

        Assert.Equal("Pak Budi", (await server.OfflineDb.GetProfileAsync(colleague))?.FullName);
        Assert.Contains(await server.OfflineDb.GetAllClassRoomsLocalAsync(), c => c.Name == "4A");
        // This message is what a sync with nothing to push reports.
        Assert.Equal("Data sudah mutakhir.", sync.LastSyncMessage);
        Assert.NotNull(sync.LastSyncAt);
        // What the pull brings from the server is stored as synced, not as a local edit.
        using var mirror = new SqliteConnection((string)typeof(OfflineDatabaseService)
            .GetField("_connectionString", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(server.OfflineDb)!);
        // The mirror's connection string is private, so it is read by reflection and the table is
        // queried directly to see a column that no public method exposes.
        mirror.Open();
        using var read = mirror.CreateCommand();
        read.CommandText = "SELECT is_synced FROM assessment_questions WHERE id = $id";
        read.Parameters.AddWithValue("$id", question.ToString());
        // SQLite returns integers as long, so 1L means the row was marked as synced, and a later
        // sync will not push it back as a local edit.
        Assert.Equal(1L, read.ExecuteScalar());
    }

    /// <summary>
    /// The maintenance flag is read from the school_settings row whose key is maintenance. A review
    /// key is sent only to an https web API host.
    /// </summary>
    [Fact]
    public async Task Maintenance_IsReadFromSchoolSettings_AndTheReviewKeyGoesToNoOtherHost()
    {
        using var server = new FakeSchoolServer();
        server.On("GET", "/rest/v1/school_settings", """[{"value":{"enabled":true}}]""");

        Assert.True(await server.Service.GetMaintenanceEnabledAsync());
        Assert.Contains("key=eq.maintenance", server.To("GET", "/rest/v1/school_settings").Single().PathAndQuery);

        // The web API URL here is the loopback http address, so the review is refused before any
        // request and the key never appears in a request body.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => server.Service.StartMaintenanceReviewAsync("kunci-rahasia"));
        Assert.Equal("Alamat layanan maintenance tidak valid.", error.Message);
        Assert.False(server.Service.MaintenanceReviewAllowed);
        Assert.DoesNotContain(server.Requests, r => r.Body.Contains("kunci-rahasia"));

        // The school's own web API host, the one the report pages use, is the one it goes to.
        typeof(SupabaseService).GetField("_storageApiUrl", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(server.Service, "https://eldeza.my.id");
        // After the private API URL is switched to an https host, the endpoint becomes that host
        // with /api/maintenance appended.
        var endpoint = typeof(SupabaseService).GetMethod("MaintenanceEndpoint", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(server.Service, null);
        Assert.Equal("https://eldeza.my.id/api/maintenance", endpoint?.ToString());
    }

    /// <summary>
    /// Checks when a maintenance setting counts as on. When requested is present it overrides
    /// enabled, so enabled true with requested false is off, and enabled false with requested true
    /// is on. Either way, a startsAt still in the future or an endsAt already past turns it off.
    /// </summary>
    [Theory]
    [InlineData("""{"enabled":true,"requested":false}""", false)]
    [InlineData("""{"enabled":false,"requested":true,"startsAt":"2000-01-01T00:00:00Z"}""", true)]
    [InlineData("""{"enabled":true,"startsAt":"2999-01-01T00:00:00Z"}""", false)]
    [InlineData("""{"enabled":true,"endsAt":"2000-01-01T00:00:00Z"}""", false)]
    public async Task MaintenanceSetting_CountsOnlyWhenRequestedAndInsideItsWindow(string value, bool on)
    {
        using var server = new FakeSchoolServer();
        server.On("GET", "/rest/v1/school_settings", $"[{{\"value\":{value}}}]");

        Assert.Equal(on, await server.Service.GetMaintenanceEnabledAsync());
    }

    /// <summary>
    /// A password change first checks the current password with a token grant, then sends the new
    /// one with the session's access token, and shows the server's message when the server refuses.
    /// </summary>
    [Fact]
    public async Task Settings_ShowsTheAvatar_AndChangesThePasswordWithTheSession_ShowingARefusal()
    {
        using var server = new FakeSchoolServer();
        var me = await server.SignedInAsAsync(UserRole.KepalaSekolah);
        server.On("GET", "/rest/v1/profiles", $$"""[{"id":"{{me.Id}}","full_name":"Bu Sari","role":"kepala_sekolah","avatar_url":"avatars/sari.png"}]""")
              .On("PUT", "/auth/v1/user", """{"message":"Password terlalu lemah"}""", status: 422);
        var settings = new SettingsViewModel(server.Service);
        await settings.InitializeAsync();
        // avatar_url is a relative path, so the view model builds the address by prefixing the
        // server URL.
        Assert.Equal($"{server.Url}/avatars/sari.png", settings.AvatarImageUrl);
        (settings.CurrentPassword, settings.NewPassword, settings.ConfirmPassword) = ("salah1234", "baru12345", "baru12345");
        // This route is added later, so it shadows the SignsIn grant. It refuses only the wrong
        // current password and accepts anything else with 200.
        server.On("POST", "/auth/v1/token", r => new(r.Body.Contains("salah1234") ? 400 : 200, """{"error":"invalid_grant"}"""));

        await settings.ChangePasswordCommand.ExecuteAsync(null);
        Assert.Equal(("Password lama salah.", false), (settings.StatusMessage, settings.IsSuccess));
        // A wrong current password stops the change before the PUT is sent.
        Assert.Empty(server.To("PUT", "/auth/v1/user"));

        settings.CurrentPassword = "lama12345";
        await settings.ChangePasswordCommand.ExecuteAsync(null);
        // The 422 refusal's message field is shown as it stands.
        Assert.Equal(("Password terlalu lemah", false), (settings.StatusMessage, settings.IsSuccess));
        // The check grant uses the email of the saved session, set up by SignedInAsAsync, not an
        // email typed into the form.
        Assert.Equal("guru@sekolah.test", (string?)JObject.Parse(server.To("POST", "/auth/v1/token").Last().Body)["email"]);

        server.On("PUT", "/auth/v1/user", "{}");
        await settings.ChangePasswordCommand.ExecuteAsync(null);

        // On success the new password field is cleared.
        Assert.Equal(("Password berhasil diubah.", true, ""), (settings.StatusMessage, settings.IsSuccess, settings.NewPassword));
        var sent = server.To("PUT", "/auth/v1/user").Last();
        Assert.Equal("Bearer access-1", sent.Authorization);
        Assert.Equal("baru12345", (string?)JObject.Parse(sent.Body)["password"]);
    }

    /// <summary>
    /// Each input row breaks a different rule: a blank current password, a new password under 8
    /// characters, or a confirmation that differs.
    /// </summary>
    [Theory]
    [InlineData("", "baru12345", "baru12345", "Password lama wajib diisi.")]
    [InlineData("lama12345", "baru123", "baru123", "Password baru minimal 8 karakter.")]
    [InlineData("lama12345", "baru12345", "baru12354", "Konfirmasi password tidak cocok.")]
    public async Task PasswordChange_RefusesIncompleteInput_WithoutAnyCall(string current, string next, string confirm, string message)
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.Tu);
        var settings = new SettingsViewModel(server.Service) { CurrentPassword = current, NewPassword = next, ConfirmPassword = confirm };

        await settings.ChangePasswordCommand.ExecuteAsync(null);

        Assert.Equal(message, settings.StatusMessage);
        // The checks run before any call, so not even the current-password grant is sent.
        Assert.Empty(server.Requests);
    }

    /// <summary>
    /// The photo is sent as a multipart upload with the session's token, and the returned path
    /// becomes the avatar both in memory and in the offline mirror.
    /// </summary>
    [Fact]
    public async Task ProfilePhoto_IsUploadedWithTheSession_AndBecomesTheSignedInAvatar()
    {
        using var server = new FakeSchoolServer();
        var me = await server.SignedInAsAsync(UserRole.WaliMurid);
        server.On("POST", "/api/account/photo", """{"url":"avatars/baru.png"}""");
        var photo = Path.Combine(Path.GetTempPath(), $"eldeza-{Guid.NewGuid():N}.png");
        File.WriteAllBytes(photo, [0x89, 0x50, 0x4E, 0x47]);
        try { Assert.Equal("avatars/baru.png", await server.Service.UploadProfilePhotoAsync(me, photo)); }
        finally { File.Delete(photo); }

        var sent = server.To("POST", "/api/account/photo").Single();
        Assert.Equal("Bearer access-1", sent.Authorization);
        // The body carries the image content type, which the upload takes from the .png file
        // extension.
        Assert.Contains("image/png", sent.Body);
        Assert.Equal("avatars/baru.png", server.Service.CurrentUser?.AvatarUrl);
        Assert.Equal("avatars/baru.png", (await server.OfflineDb.GetProfileAsync(me.Id))?.AvatarUrl);
    }

    /// <summary>
    /// The teacher profile is read and saved through the generic NativeReadAsync and
    /// NativeRpcAsync, and a refusal from the RPC surfaces as an exception.
    /// </summary>
    [Fact]
    public async Task TeacherSettings_ReadsOwnProfile_AndSavesThroughTheRpc_ShowingItsRefusal()
    {
        using var server = new FakeSchoolServer();
        var me = await server.SignedInAsAsync(UserRole.Guru);
        server.On("GET", "/rest/v1/profiles", """[{"full_name":"Bu Sari","gelar":"S.Pd","staff_number":"1987"}]""")
              .On("POST", "/rest/v1/rpc/update_own_teacher_profile", """{"message":"NIY sudah dipakai guru lain"}""", status: 400);

        var row = (await server.Service.NativeReadAsync($"profiles?select=full_name,gelar,phone,staff_number,teaching_subjects&id=eq.{me.Id}")).Single();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            server.Service.NativeRpcAsync("update_own_teacher_profile", new { p_full_name = "Bu Sari", p_staff_number = "1988" }));

        Assert.Equal("S.Pd", (string?)row["gelar"]);
        // On a 400 response, NativeRpcAsync throws with the server's message field as the
        // exception message.
        Assert.Equal("NIY sudah dipakai guru lain", error.Message);
        Assert.Equal("1988", (string?)JObject.Parse(server.To("POST", "/rest/v1/rpc/update_own_teacher_profile").Single().Body)["p_staff_number"]);
    }

    /// <summary>
    /// Saving the profile trims the name before it goes into full_name, and updates CurrentUser as
    /// well.
    /// </summary>
    [Fact]
    public async Task TuProfile_LoadsAndSavesTheNameIntoFullName_AndUpdatesTheSignedInUser()
    {
        using var server = new FakeSchoolServer();
        var me = await server.SignedInAsAsync(UserRole.Tu);
        server.On("GET", "/rest/v1/profiles", $$"""[{"id":"{{me.Id}}","full_name":"Bu Sari","role":"tu","phone":"0812"}]""")
              .On("PATCH", "/rest/v1/profiles", $$"""[{"id":"{{me.Id}}","full_name":"Bu Sari Dewi","role":"tu","phone":"0813"}]""");
        var page = new ProfileViewModel(server.Service, me.Id);
        await page.InitializeAsync();
        Assert.Equal(("Bu Sari", "0812"), (page.EditFullName, page.EditPhone));
        (page.EditFullName, page.EditPhone) = (" Bu Sari Dewi ", "0813");

        await page.SaveProfileCommand.ExecuteAsync(null);

        var body = JObject.Parse(server.To("PATCH", "/rest/v1/profiles").Single().Body);
        // The spaces around the edited name are gone in the PATCH body.
        Assert.Equal(("Bu Sari Dewi", "0813"), ((string?)body["full_name"], (string?)body["phone"]));
        Assert.Equal("Profil berhasil diperbarui", page.StatusMessage);
        Assert.Equal("Bu Sari Dewi", server.Service.CurrentUser?.FullName);
    }

    /// <summary>
    /// Checks the passkey helpers without calling Windows Hello: the client data JSON, base64url
    /// encoding and decoding, and how challenges and relying-party ids are validated.
    /// </summary>
    [Fact]
    public void Passkey_ClientDataCarriesTheSchoolOrigin_AndBadRequestsStopBeforeWindowsHello()
    {
        var type = typeof(WindowsPasskeyService);
        // ClientData returns UTF-8 JSON bytes. Its type and challenge come from the arguments, its
        // origin is fixed, and crossOrigin is false.
        var data = JObject.Parse(Encoding.UTF8.GetString((byte[])Call(null, type, "ClientData", "webauthn.get", "-_8")!));
        Assert.Equal(("webauthn.get", "-_8", "https://lms.school.example", false),
            ((string?)data["type"], (string?)data["challenge"], (string?)data["origin"], (bool)data["crossOrigin"]!));
        // The characters - and _ belong to the URL-safe alphabet and no padding is used, so Decode
        // and Encode must round-trip these bytes exactly.
        Assert.Equal([0xFB, 0xFF], (byte[])Call(null, type, "Decode", "-_8")!);
        Assert.Equal("-_8", Call(null, type, "Encode", new byte[] { 0xFB, 0xFF }));

        // A blank challenge and an overlong challenge are both refused with
        // InvalidOperationException before any decoding.
        Assert.Throws<InvalidOperationException>(() => Call(null, type, "ClientData", "webauthn.create", " "));
        Assert.Throws<InvalidOperationException>(() => Call(null, type, "ClientData", "webauthn.create", new string('A', 24004)));
        // A single character cannot be a valid base64url length, so decoding it throws
        // FormatException.
        Assert.Throws<FormatException>(() => Call(null, type, "ClientData", "webauthn.create", "A"));
        Call(null, type, "ValidateRp", "lms.school.example");
        // A host that only begins with the school's domain is rejected, so the relying-party id
        // must match exactly and not just as a prefix.
        Assert.Equal("Domain passkey tidak sesuai dengan sekolah.",
            Assert.Throws<InvalidOperationException>(() => Call(null, type, "ValidateRp", "lms.school.example.evil")).Message);
    }
}
