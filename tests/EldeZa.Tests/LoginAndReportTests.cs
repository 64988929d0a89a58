/*
 * Drives LoginViewModel against FakeSchoolServer. It checks that bad or empty input gives a
 * message before any request is made. It also checks that a student's first sign-in asks for a new
 * PIN and refuses a confirmation that differs.
 */
using Newtonsoft.Json.Linq;
using SolleDex.Services;
using SolleDex.ViewModels;

namespace EldeZa.Tests;

public class LoginAndReportTests
{
    private static LoginViewModel Login(FakeSchoolServer server) => new(server.Service, new AppUpdateService());

    /// <summary>
    /// Cases: an empty identifier, a NISN-shaped identifier without the student box, a five-digit
    /// NISN, and a PIN with letters.
    /// </summary>
    [Theory]
    [InlineData(false, "", "rahasia", "Masukkan email dan password.")]
    [InlineData(false, "0012345678", "rahasia", "Untuk masuk dengan NISN, centang \"Masuk sebagai siswa\".")]
    [InlineData(true, "12345", "123456", "NISN harus 10 digit angka.")]
    [InlineData(true, "0012345678", "12ab56", "PIN harus 6 digit angka.")]
    public async Task WrongOrEmptyInput_GivesAMessage_WithoutAnyCall(bool student, string identifier, string password, string message)
    {
        using var server = new FakeSchoolServer();
        var login = Login(server);
        login.LoginAsStudent = student;
        login.Identifier = identifier;
        login.Password = password;

        await login.LoginCommand.ExecuteAsync(null);

        Assert.Equal(message, login.ErrorMessage);
        // The server records every request except health checks, so an empty list means validation
        // stopped before any call.
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task StudentFirstSignIn_AsksToSetThePin_AndRefusesAConfirmationThatDiffers()
    {
        using var server = new FakeSchoolServer();
        server.On("POST", "/api/student-pin", """{"pinSet":false}""");
        var login = Login(server);
        login.LoginAsStudent = true;
        // The padded NISN is expected to reach the server trimmed.
        login.Identifier = " 0012345678 ";
        login.Password = "123456";

        await login.LoginCommand.ExecuteAsync(null);
        Assert.True(login.IsFirstPinSetup);
        Assert.StartsWith("Ini masuk pertama Anda", login.ErrorMessage);

        // The confirmation swaps the last two digits of the PIN.
        login.ConfirmPin = "123465";
        await login.LoginCommand.ExecuteAsync(null);

        Assert.Equal("Konfirmasi PIN tidak sama dengan PIN.", login.ErrorMessage);
        Assert.All(server.To("POST", "/api/student-pin"), r =>
        {
            Assert.Equal("status", (string?)JObject.Parse(r.Body)["mode"]);
            Assert.Equal("0012345678", (string?)JObject.Parse(r.Body)["nisn"]);
        });
        // Both attempts sent only a status query, so the mismatch is caught after asking whether a
        // PIN is set and before any request to set one.
        Assert.Equal(2, server.To("POST", "/api/student-pin").Count());
    }
}
