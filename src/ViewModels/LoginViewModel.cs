using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using SolleDex.Services;

namespace SolleDex.ViewModels;

/// <summary>
/// The sign-in screen. Staff, teachers and guardians sign in with email and password; students
/// sign in with their NISN and a 6-digit PIN, which they create on their first sign-in.
/// </summary>
public partial class LoginViewModel : ObservableObject
{
    private readonly SupabaseService _supabaseService;
    private readonly AppUpdateService _updates;

    /// <summary>Raised once the service holds the signed-in user; MainViewModel then opens the dashboard.</summary>
    public event EventHandler? LoginSuccessful;

    /// <summary>The email in staff mode, or the NISN in student mode.</summary>
    [ObservableProperty]
    private string _identifier = string.Empty;

    /// <summary>The password, or the student's PIN. The view copies it in from its PasswordBox.</summary>
    [ObservableProperty]
    private string _password = string.Empty;

    /// <summary>The repeated PIN, needed only when a student creates a PIN on the first sign-in.</summary>
    [ObservableProperty]
    private string _confirmPin = string.Empty;

    [ObservableProperty]
    private bool _loginAsStudent;

    /// <summary>True when the server said this NISN has no PIN yet, so the view shows the confirmation box.</summary>
    [ObservableProperty]
    private bool _isFirstPinSetup;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    private bool _isLoading;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    /// <summary>Empty when no newer version is known; otherwise the notice shown under the form.</summary>
    [ObservableProperty]
    private string _updateNotice = string.Empty;

    public LoginViewModel(SupabaseService supabaseService, AppUpdateService updates)
    {
        _supabaseService = supabaseService;
        _updates = updates;
    }

    /// <summary>
    /// Asks the update server whether a newer version exists. The download itself is offered
    /// after sign-in, so the login screen only announces it.
    /// </summary>
    public async Task RefreshUpdateAsync()
    {
        try
        {
            var release = await _updates.CheckAsync();
            if (release is null)
            {
                UpdateNotice = string.Empty;
                return;
            }
            var message = string.IsNullOrWhiteSpace(release.Message) ? "" : " " + release.Message;
            UpdateNotice = $"Versi {release.Version} tersedia.{message} Pembaruan dapat dipasang setelah masuk.";
        }
        catch (Exception ex)
        {
            // A failed check says nothing about the version, and before sign-in an offline
            // machine is normal, so the previous notice stays and no error is shown.
            Log.Warning(ex, "Pemeriksaan pembaruan di layar masuk gagal");
        }
    }

    partial void OnLoginAsStudentChanged(bool value)
    {
        // The view clears both password boxes on this switch, so a pending PIN setup and its
        // message no longer apply.
        IsFirstPinSetup = false;
        ErrorMessage = string.Empty;
    }

    private bool CanLogin() => !IsLoading;

    [RelayCommand(CanExecute = nameof(CanLogin))]
    private async Task LoginAsync()
    {
        ErrorMessage = string.Empty;
        var identifier = Identifier.Trim();
        if (LoginAsStudent)
            await LoginStudentAsync(identifier);
        else
            await LoginWithEmailAsync(identifier);
    }

    private async Task LoginWithEmailAsync(string email)
    {
        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(Password))
        {
            ErrorMessage = "Masukkan email dan password.";
            return;
        }
        // Students have no email account; a NISN typed here would only be rejected by the server
        // with a confusing credential error.
        if (DesktopLoginPolicy.IsNisn(email))
        {
            ErrorMessage = "Untuk masuk dengan NISN, centang \"Masuk sebagai siswa\".";
            return;
        }
        if (!email.Contains('@'))
        {
            ErrorMessage = "Format email tidak valid.";
            return;
        }

        IsLoading = true;
        try
        {
            // LoginAsync itself falls back to the offline sign-in when the server cannot be
            // reached, so no separate offline path is needed here.
            var success = await _supabaseService.LoginAsync(email, Password);
            CompleteLogin(success);
        }
        catch (Exception ex)
        {
            ErrorMessage = "Gagal masuk. Coba lagi.";
            Log.Error(ex, "Login with email failed");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task LoginStudentAsync(string nisn)
    {
        if (string.IsNullOrEmpty(nisn) || string.IsNullOrEmpty(Password))
        {
            ErrorMessage = "Masukkan NISN dan PIN.";
            return;
        }
        if (!DesktopLoginPolicy.IsNisn(nisn))
        {
            ErrorMessage = "NISN harus 10 digit angka.";
            return;
        }
        if (!IsSixDigitPin(Password))
        {
            ErrorMessage = "PIN harus 6 digit angka.";
            return;
        }

        IsLoading = true;
        try
        {
            // The status is asked on every attempt, because whether a PIN exists belongs to the
            // NISN, which may have changed since the last attempt.
            var pinSet = await _supabaseService.GetStudentPinStatusAsync(nisn);
            if (pinSet is null)
            {
                ErrorMessage = "Server tidak dapat dihubungi. Periksa koneksi internet lalu coba lagi.";
                return;
            }

            var setup = pinSet == false;
            IsFirstPinSetup = setup;
            if (setup)
            {
                // The first press only reveals the confirmation box; the PIN is created once the
                // student has typed it twice the same.
                if (string.IsNullOrEmpty(ConfirmPin))
                {
                    ErrorMessage = "Ini masuk pertama Anda. Ulangi PIN di kolom konfirmasi untuk membuat PIN.";
                    return;
                }
                if (!string.Equals(ConfirmPin, Password, StringComparison.Ordinal))
                {
                    ErrorMessage = "Konfirmasi PIN tidak sama dengan PIN.";
                    return;
                }
            }

            var success = await _supabaseService.LoginWithStudentPinAsync(nisn, Password, setup);
            CompleteLogin(success);
        }
        catch (Exception ex)
        {
            ErrorMessage = "Gagal masuk. Coba lagi.";
            Log.Error(ex, "Student PIN login failed");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void CompleteLogin(bool success)
    {
        if (!success || _supabaseService.CurrentUser is null)
        {
            ErrorMessage = _supabaseService.LastError ?? "Gagal masuk. Periksa data Anda lalu coba lagi.";
            return;
        }

        // The secrets are not kept after sign-in, so whoever uses this computer after a logout
        // cannot sign in again with them.
        Password = string.Empty;
        ConfirmPin = string.Empty;
        IsFirstPinSetup = false;
        LoginSuccessful?.Invoke(this, EventArgs.Empty);
    }

    // Only ASCII digits count, as in DesktopLoginPolicy.IsNisn.
    private static bool IsSixDigitPin(string pin) =>
        pin.Length == 6 && pin.All(c => c is >= '0' and <= '9');
}
