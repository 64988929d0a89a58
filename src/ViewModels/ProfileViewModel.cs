/*
 * Backs a profile page for one user id: it loads that profile through SupabaseService, keeps the
 * edit form fields in step with it, and saves edits or a new photo back. TU users are read with a
 * direct profiles query and saved with a TU-specific update. Guru and Mentor users edit in a
 * separate admin dialog, and other roles use the inline form and SaveUserAsync. InitializeAsync
 * should run first so that UserProfile is set, because saving and uploading return early while it
 * is null. Every change to UserProfile raises notifications for the derived display properties.
 */
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace SolleDex.ViewModels;

public partial class ProfileViewModel : ObservableObject
{
    private readonly SupabaseService _service;
    private readonly Guid _userId;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private Profile? _userProfile;

    [ObservableProperty]
    private bool _isEditMode;

    public string Title { get; } = "Profil Pribadi";

    /// <summary>True jika user yang sedang login adalah TU.</summary>
    public bool IsTuProfile => _service.CurrentUser?.Role == UserRole.Tu;

    /// <summary>
    /// Converts to UTC and adds a fixed 8 hours before formatting with the Indonesian culture, so
    /// an instant at 20:00 UTC is shown as the following day.
    /// </summary>
    public string CreatedAtText =>
        UserProfile is not null && UserProfile.CreatedAt != default
            ? UserProfile.CreatedAt.ToUniversalTime().AddHours(8).ToString("dd MMMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("id-ID"))
            : "—";

    public string AvatarImageUrl => _service.ResolveMediaUrl(UserProfile?.AvatarUrl);

    public bool HasAvatar => !string.IsNullOrWhiteSpace(AvatarImageUrl);

    /// <summary>
    /// Falls back from the profile email to the logged-in account email, then to the "Belum diisi"
    /// placeholder, which other code compares against to keep it out of the edit field.
    /// </summary>
    public string DisplayEmail
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(UserProfile?.Email))
                return UserProfile.Email;
            if (!string.IsNullOrWhiteSpace(_service.CurrentUserEmail))
                return _service.CurrentUserEmail;
            return "Belum diisi";
        }
    }

    public string DisplayPhone => string.IsNullOrWhiteSpace(UserProfile?.Phone) ? "Belum diisi" : UserProfile.Phone;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private string _editFullName = string.Empty;

    [ObservableProperty]
    private string _editEmail = string.Empty;

    [ObservableProperty]
    private string _editPhone = string.Empty;

    public ProfileViewModel(SupabaseService service, Guid userId)
    {
        _service = service;
        _userId = userId;
    }

    public async Task InitializeAsync()
    {
        IsLoading = true;
        try
        {
            await LoadProfileAsync();
            StatusMessage = UserProfile is null ? "Profil tidak ditemukan." : string.Empty;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Exceptions from either read propagate to the caller; InitializeAsync and RefreshDataAsync
    /// catch them. SingleOrDefault throws if the query returns more than one row.
    /// </summary>
    private async Task LoadProfileAsync()
    {
        if (_service.CurrentUser?.Role == UserRole.Tu)
        {
            var response = await _service.NativeReadAsync($"profiles?select=*&id=eq.{_userId}");
            var profiles = response.ToObject<List<Profile>>();
            UserProfile = profiles?.SingleOrDefault();
        }
        else
        {
            UserProfile = await _service.GetUserByIdAsync(_userId);
        }

        // When the lookup returns nothing but the requested id is the logged-in user, the
        // session's own user object is shown instead.
        if (UserProfile == null && _service.CurrentUser?.Id == _userId)
        {
            UserProfile = _service.CurrentUser;
        }

        // Isi data form jika data tidak null
        if (UserProfile != null)
        {
            EditFullName = UserProfile.FullName;
            EditEmail = DisplayEmail == "Belum diisi" ? string.Empty : DisplayEmail;
            EditPhone = UserProfile.Phone ?? string.Empty;
        }
    }

    [RelayCommand]
    private async Task EnableEditModeAsync()
    {
        // Guru and Mentor profiles are edited in a modal admin view. ShowDialog blocks until that
        // window closes, and the reload afterwards picks up whatever it saved.
        if (UserProfile?.Role is UserRole.Guru or UserRole.Mentor)
        {
            var window = new System.Windows.Window
            {
                Title = "Pengaturan Profil Guru",
                Width = 900,
                Height = 760,
                Owner = System.Windows.Application.Current.MainWindow,
                Content = new Views.NativeAdminView
                {
                    DataContext = new NativeAdminViewModel(_service, "teacherSettings", "Pengaturan Profil Guru", null)
                }
            };
            window.ShowDialog();
            await LoadProfileAsync();
        }
        else
        {
            // All other roles, TU included, use the inline form. The fields are refilled from the
            // profile so that leftovers from an earlier cancelled edit are discarded.
            IsEditMode = true;
            if (UserProfile != null)
            {
                EditFullName = UserProfile.FullName;
                EditEmail = DisplayEmail == "Belum diisi" ? string.Empty : DisplayEmail;
                EditPhone = UserProfile.Phone ?? string.Empty;
            }
        }
    }

    [RelayCommand]
    private void CancelEdit()
    {
        // The edit fields keep their values here; they are overwritten the next time edit mode
        // starts.
        IsEditMode = false;
        StatusMessage = "Perubahan dibatalkan";
    }

    [RelayCommand]
    private async Task SaveProfileAsync()
    {
        // IsLoading is shared with the photo upload, so this check also stops a save from starting
        // while another operation is running.
        if (UserProfile == null || IsLoading)
            return;

        if (string.IsNullOrWhiteSpace(EditFullName))
        {
            StatusMessage = "Nama wajib diisi.";
            return;
        }

        try
        {
            IsLoading = true;
            Profile? result;
            // The TU update sends only the name and phone, and the name is not trimmed. The other
            // path trims the name, sends the edited email and carries Nisn and Role over
            // unchanged.
            if (UserProfile.Role == UserRole.Tu)
            {
                result = await _service.UpdateTuProfileAsync(EditFullName, EditPhone);
            }
            else
            {
                result = await _service.SaveUserAsync(new UserFormModel
                {
                    Id = UserProfile.Id,
                    FullName = EditFullName.Trim(),
                    Email = EditEmail,
                    Phone = EditPhone,
                    Nisn = UserProfile.Nisn,
                    Role = UserProfile.Role
                });
            }

            if (result != null)
            {
                // Assigning the result runs OnUserProfileChanged, which refreshes the display
                // properties and EditEmail.
                UserProfile = result;
                IsEditMode = false;
                StatusMessage = "Profil berhasil diperbarui";
            }
            else
            {
                // A null result leaves edit mode on so the user can retry with the same input.
                StatusMessage = "Gagal menyimpan profil";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error menyimpan profil: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task UploadPhotoAsync()
    {
        if (UserProfile == null || IsLoading)
            return;

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Pilih foto profil",
            Filter = "Gambar|*.jpg;*.jpeg;*.png;*.webp",
            CheckFileExists = true
        };

        // ShowDialog returns a nullable bool; both cancel and null exit before IsLoading is
        // touched.
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            IsLoading = true;
            StatusMessage = "Mengunggah foto…";
            var url = await _service.UploadProfilePhotoAsync(UserProfile, dialog.FileName);
            if (string.IsNullOrEmpty(url))
            {
                // The service's LastError is shown when it has one, otherwise a generic message.
                StatusMessage = _service.LastError ?? "Gagal mengunggah foto.";
                return;
            }

            // Changing a member of the existing profile does not replace the UserProfile
            // reference, so OnUserProfileChanged does not run and the avatar notifications are
            // raised by hand.
            UserProfile.AvatarUrl = url;
            OnPropertyChanged(nameof(AvatarImageUrl));
            OnPropertyChanged(nameof(HasAvatar));
            StatusMessage = "Foto profil berhasil disimpan.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Gagal mengunggah foto: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RefreshDataAsync()
    {
        // Unlike InitializeAsync, this neither sets IsLoading nor clears an earlier status message
        // on success.
        try
        {
            await LoadProfileAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
        }
    }

    partial void OnUserProfileChanged(Profile? value)
    {
        OnPropertyChanged(nameof(CreatedAtText));
        OnPropertyChanged(nameof(IsTuProfile));
        OnPropertyChanged(nameof(AvatarImageUrl));
        OnPropertyChanged(nameof(HasAvatar));
        OnPropertyChanged(nameof(DisplayEmail));
        OnPropertyChanged(nameof(DisplayPhone));
        // EditEmail is reset on every profile change, which discards any email typed but not yet
        // saved.
        EditEmail = DisplayEmail == "Belum diisi" ? string.Empty : DisplayEmail;
    }
}
