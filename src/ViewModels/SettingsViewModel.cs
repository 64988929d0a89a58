/*
 * Backs a WPF settings screen where the signed-in user can replace their profile photo and change
 * their password through SupabaseService. InitializeAsync reloads the user so the newest avatar is
 * shown, and both it and the upload command route the URL through ApplyAvatar. Each command blocks
 * re-entry with its own busy flag, reports progress and outcome through its own status text and
 * success flag, and clears the busy flag in finally. Editing any password field clears the
 * password status through the generated change hooks.
 */
using System.Windows;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace SolleDex.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private readonly SupabaseService _supabaseService;

    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private bool _isSuccess;
    [ObservableProperty] private string? _avatarImageUrl;
    [ObservableProperty] private bool _hasAvatar;
    [ObservableProperty] private bool _isUploadingPhoto;
    [ObservableProperty] private bool _photoSuccess;

    [ObservableProperty]
    private string _currentPassword = string.Empty;

    [ObservableProperty]
    private string _newPassword = string.Empty;

    [ObservableProperty]
    private string _confirmPassword = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private string _photoStatus = string.Empty;

    public SettingsViewModel(SupabaseService supabaseService)
    {
        _supabaseService = supabaseService;
    }

    public async Task InitializeAsync()
    {
        var user = _supabaseService.CurrentUser;
        // Without a signed-in user nothing is loaded, so AvatarImageUrl stays null and HasAvatar
        // stays false.
        if (user == null) return;

        // Muat ulang dulu untuk mendapatkan avatar terbaru
        var refreshed = await _supabaseService.GetUserByIdAsync(user.Id) ?? user;

        ApplyAvatar(refreshed.AvatarUrl);
    }

    [RelayCommand]
    private async Task UploadPhotoAsync()
    {
        // A second invocation while an upload is running returns at once and leaves the current
        // status untouched.
        if (IsUploadingPhoto) return;

        var user = _supabaseService.CurrentUser;
        if (user == null)
        {
            PhotoStatus = "Sesi masuk tidak ada.";
            PhotoSuccess = false;
            return;
        }

        // Buka dialog pilih file gambar
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Pilih foto profil",
            Filter = "Gambar|*.jpg;*.jpeg;*.png;*.webp",
            CheckFileExists = true
        };

        // ShowDialog returns a nullable bool, so a cancelled or closed dialog returns here without
        // changing status or busy state.
        if (dialog.ShowDialog() != true) return;

        IsUploadingPhoto = true;
        PhotoStatus = "Mengunggah foto…";
        PhotoSuccess = false;

        try
        {
            var url = await _supabaseService.UploadProfilePhotoAsync(user, dialog.FileName);
            // A null or empty URL counts as failure, and the service's LastError is shown in
            // preference to the generic message.
            if (string.IsNullOrEmpty(url))
            {
                PhotoStatus = _supabaseService.LastError ?? "Gagal mengunggah foto.";
                PhotoSuccess = false;
                return;
            }

            ApplyAvatar(url);
            PhotoStatus = "Foto profil berhasil disimpan.";
            PhotoSuccess = true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error uploading profile photo from settings");
            PhotoStatus = $"Gagal mengunggah foto: {ex.Message}";
            PhotoSuccess = false;
        }
        finally
        {
            // Runs on success, on early return and on exception, so the upload command always
            // becomes usable again.
            IsUploadingPhoto = false;
        }
    }

    // ================================================================
    // Avatar helpers
    // ================================================================

    private void ApplyAvatar(string? avatarUrl)
    {
        AvatarImageUrl = _supabaseService.ResolveMediaUrl(avatarUrl);
        // HasAvatar is derived from the resolved URL rather than the raw input.
        HasAvatar = !string.IsNullOrWhiteSpace(AvatarImageUrl);
    }

    // ================================================================
    // Ganti password
    // ================================================================

    [RelayCommand]
    private async Task ChangePasswordAsync()
    {
        if (IsSaving) return;

        if (string.IsNullOrWhiteSpace(CurrentPassword))
        {
            StatusMessage = "Password lama wajib diisi.";
            IsSuccess = false;
            return;
        }

        if (string.IsNullOrWhiteSpace(NewPassword))
        {
            StatusMessage = "Password baru wajib diisi.";
            IsSuccess = false;
            return;
        }

        // Length counts UTF-16 code units, so "abc12345" passes with 8 while "abc1234" fails with
        // 7.
        if (NewPassword.Length < 8)
        {
            StatusMessage = "Password baru minimal 8 karakter.";
            IsSuccess = false;
            return;
        }

        // Plain string equality is case-sensitive, so "Secret12" and "secret12" do not match.
        if (NewPassword != ConfirmPassword)
        {
            StatusMessage = "Konfirmasi password tidak cocok.";
            IsSuccess = false;
            return;
        }

        IsSaving = true;
        StatusMessage = "Mengubah password...";
        IsSuccess = false;

        try
        {
            var (success, err) = await _supabaseService.ChangePasswordAsync(CurrentPassword, NewPassword);

            if (success)
            {
                // Clearing the fields fires the change hooks, which wipe StatusMessage, so the
                // success message has to be set after this point or it would be erased.
                CurrentPassword = string.Empty;
                NewPassword = string.Empty;
                ConfirmPassword = string.Empty;
                StatusMessage = "Password berhasil diubah.";
                IsSuccess = true;
                Log.Information("Password changed successfully via desktop settings");
            }
            else
            {
                // A failure with no error text from the service falls back to the generic message.
                StatusMessage = err ?? "Gagal mengubah password.";
                IsSuccess = false;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error changing password from settings");
            StatusMessage = $"Error: {ex.Message}";
            IsSuccess = false;
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// Bersihkan status saat user mulai mengetik ulang (field password berubah).
    /// </summary>
    private void ClearStatus()
    {
        // The check skips redundant property notifications when there is no message; because of
        // it, a validation message stays visible only until the next keystroke in a password
        // field.
        if (!string.IsNullOrEmpty(StatusMessage))
        {
            StatusMessage = string.Empty;
            IsSuccess = false;
        }
    }

    // Partial method OnXChanged dipanggil otomatis oleh ObservableProperty source generator
    partial void OnCurrentPasswordChanged(string value) => ClearStatus();
    partial void OnNewPasswordChanged(string value) => ClearStatus();
    partial void OnConfirmPasswordChanged(string value) => ClearStatus();
}
