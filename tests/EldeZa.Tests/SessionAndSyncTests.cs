/*
 * Runs the data service against a fake server to check three flows: resuming a stored session with
 * its refresh token, ending the session when a refresh is refused, and queuing writes made while
 * the server is unreachable. The queued writes are then replayed through SyncService once the
 * network check sees the server again. Each test builds its own server, offline store and service.
 */
using Newtonsoft.Json.Linq;
using SolleDex.Models;
using SolleDex.Services;

namespace EldeZa.Tests;

public class SessionAndSyncTests
{
    [Fact]
    public async Task SavedSession_IsResumedWithItsRefreshToken_AndTheNewTokenIsKept()
    {
        using var server = new FakeSchoolServer();
        var userId = Guid.NewGuid();
        server.SignsIn(userId, accessToken: "access-9", refreshToken: "refresh-10")
              .On("GET", "/rest/v1/profiles", $$"""[{"id":"{{userId}}","full_name":"Pak Budi","role":"guru"}]""");
        // The stored refresh token differs from the one the server hands back, so the assertions
        // can tell which token was sent and which was kept.
        await server.OfflineDb.SaveSessionAsync("budi@sekolah.test", "refresh-1");

        var rows = await server.Service.NativeReadAsync($"profiles?id=eq.{userId}&select=*");

        Assert.Equal("Pak Budi", (string?)rows[0]["full_name"]);
        Assert.Equal("refresh-1", (string?)JObject.Parse(server.To("POST", "/auth/v1/token?grant_type=refresh_token").Single().Body)["refresh_token"]);
        Assert.Equal("Bearer access-9", server.To("GET", "/rest/v1/profiles").Single().Authorization);
        // Polls up to 50 times with 20 ms pauses, about one second, so the check still passes if
        // the new token is saved after the read returns.
        for (var i = 0; i < 50 && (await server.OfflineDb.GetSessionAsync())?.refreshToken != "refresh-10"; i++) await Task.Delay(20);
        Assert.Equal("refresh-10", (await server.OfflineDb.GetSessionAsync())?.refreshToken);
    }

    [Fact]
    public async Task RefusedRefresh_EndsTheSession_AndTheReadAsksToSignInAgain()
    {
        using var server = new FakeSchoolServer();
        // A 400 with invalid_grant is the refusal that must end the session.
        server.On("POST", "/auth/v1/token", """{"error":"invalid_grant"}""", status: 400);
        await server.OfflineDb.SaveSessionAsync("budi@sekolah.test", "refresh-old");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => server.Service.NativeReadAsync("profiles?select=*"));

        Assert.Contains("Sesi server sudah berakhir", error.Message);
        // No profiles request may go out once the refresh has failed.
        Assert.Empty(server.To("GET", "/rest/v1/profiles"));
    }

    [Fact]
    public async Task OfflineWrite_IsQueued_ThenReplayedInOrderWhenTheServerIsBack_StoppingAtAFailure()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.KepalaSekolah);
        server.On("POST", "/rest/v1/rpc/active_school_period", "null");
        // The network check must run after Healthy changes, because the service only sees the
        // status recorded by that check.
        server.Healthy = false;
        await server.Network.CheckAsync();
        var sync = new SyncService(server.OfflineDb, server.Service, server.Network);
        var first = Guid.NewGuid();
        var second = Guid.NewGuid();

        // The update reports success even though nothing reaches the server, since it is only
        // queued.
        Assert.True(await server.Service.UpdateRpmGradeAsync(first, "A", "Rapi"));
        Assert.True(await server.Service.UpdateRpmGradeAsync(second, "B", "Lengkapi"));
        Assert.Empty(server.To("PATCH", "/rest/v1/rpm_grades"));
        Assert.Equal(2, await server.OfflineDb.PendingCountAsync());

        server.Healthy = true;
        await server.Network.CheckAsync();
        server.On("PATCH", "/rest/v1/rpm_grades", "{}", status: 409);
        await sync.SyncAsync(interactive: true);

        // A 409 on the first queued write stops the replay, so the second write is never sent and
        // both stay pending.
        Assert.Single(server.To("PATCH", "/rest/v1/rpm_grades"));
        Assert.Equal(2, await server.OfflineDb.PendingCountAsync());

        server.On("PATCH", "/rest/v1/rpm_grades", "", status: 204);
        await sync.SyncAsync(interactive: true);

        // Skip(1) drops the refused attempt from the earlier sync, leaving only the replay that
        // succeeded.
        var sent = server.To("PATCH", "/rest/v1/rpm_grades").Skip(1).ToList();
        Assert.Equal([$"/rest/v1/rpm_grades?id=eq.{first}", $"/rest/v1/rpm_grades?id=eq.{second}"], sent.Select(r => r.PathAndQuery));
        Assert.Equal("A", (string?)JObject.Parse(sent[0].Body)["grade"]);
        Assert.Equal(0, await server.OfflineDb.PendingCountAsync());
        sync.Dispose();
    }
}
