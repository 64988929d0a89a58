/*
 * Backs a user-management screen by loading every non-student profile from the Supabase service,
 * together with the pending signing-PIN resets. It keeps the full list in Users and a filtered
 * copy in FilteredUsers, and it recomputes the role counts shown as statistics. Changes to the
 * role filter and the search text re-run ApplyFilters over Users, so FilteredUsers is always
 * derived locally and never fetched from the server. Commands open dialogs to add, edit, view or
 * delete users and to reset passwords or signing PINs. The user dialog and signing-PIN resets
 * reload the whole list afterwards, and IsLoading and StatusMessage report progress for every
 * operation.
 */
using System.Collections.ObjectModel;
using System.Windows;
using SolleDex.Models;
using SolleDex.Services;
using SolleDex.Views.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace SolleDex.ViewModels;

public partial class UsersManagementViewModel : ObservableObject
{
    private readonly SupabaseService _supabaseService;

    [ObservableProperty]
    private ObservableCollection<Profile> _users = new();

    [ObservableProperty]
    private ObservableCollection<Profile> _filteredUsers = new();

    [ObservableProperty]
    private Profile? _selectedUser;

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    /// <summary>
    /// "Semua" means no role filter; any other value must match a label handled by the switch in
    /// ApplyFilters.
    /// </summary>
    [ObservableProperty]
    private string _selectedRoleFilter = "Semua";

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    // Statistics
    [ObservableProperty]
    private int _totalUsers;

    [ObservableProperty]
    private int _totalGuru;

    [ObservableProperty]
    private int _totalStaf;

    [ObservableProperty]
    private int _totalWali;

    /// <summary>
    /// Each label except "Semua" maps to one UserRole in ApplyFilters, so renaming a label here
    /// without changing the switch there would silently disable that role filter.
    /// </summary>
    public ObservableCollection<string> RoleFilters { get; } = new()
    {
        "Semua",
        "Operator",
        "Kepala Sekolah",
        "Tata Usaha",
        "Guru",
        "Wali Murid"
    };

    public UsersManagementViewModel(SupabaseService supabaseService)
    {
        _supabaseService = supabaseService;
    }

    public async Task InitializeAsync()
    {
        await LoadUsersAsync();
    }

    [RelayCommand]
    private async Task LoadUsersAsync()
    {
        IsLoading = true;
        StatusMessage = "Memuat data pengguna...";

        try
        {
            // Both requests are started before anything is awaited, so they run concurrently. If
            // either fails, WhenAll throws into the catch block before Users.Clear runs, so the
            // previous list stays on screen.
            var usersTask = _supabaseService.GetAllUsersAsync();
            var pendingResetsTask = _supabaseService.GetPendingSigningPinResetsAsync();
            await Task.WhenAll(usersTask, pendingResetsTask);
            // Reading Result cannot block here because WhenAll has already completed both tasks.
            var users = usersTask.Result;
            var pendingResets = pendingResetsTask.Result;

            // Student accounts are not listed on this page.
            Users.Clear();
            foreach (var user in users.Where(u => u.Role != UserRole.Siswa))
            {
                // Marks each profile whose id appears in the pending-reset collection.
                // ResetSigningPinAsync uses this flag to choose its confirmation text.
                user.HasPendingPinReset = pendingResets.Contains(user.Id);
                Users.Add(user);
            }

            // Statistics count every loaded user, while ApplyFilters only narrows what is
            // displayed.
            UpdateStatistics();
            ApplyFilters();
            StatusMessage = $"Berhasil memuat {Users.Count} pengguna";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load users");
            StatusMessage = "Gagal memuat data pengguna. Periksa koneksi Anda.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Search()
    {
        ApplyFilters();
    }

    /// <summary>
    /// These generated change hooks re-filter on every keystroke or role selection, so the Search
    /// command is only an explicit extra trigger.
    /// </summary>
    partial void OnSearchQueryChanged(string value)
    {
        ApplyFilters();
    }

    partial void OnSelectedRoleFilterChanged(string value)
    {
        ApplyFilters();
    }

    private void ApplyFilters()
    {
        var query = Users.AsEnumerable();

        // Filter by role
        if (SelectedRoleFilter != "Semua")
        {
            // For example, "Tata Usaha" becomes UserRole.Tu. An unrecognised label gives null, and
            // then no role filtering is applied at all.
            var targetRole = SelectedRoleFilter switch
            {
                "Operator" => UserRole.Operator,
                "Kepala Sekolah" => UserRole.KepalaSekolah,
                "Tata Usaha" => UserRole.Tu,
                "Guru" => UserRole.Guru,
                "Wali Murid" => UserRole.WaliMurid,
                _ => (UserRole?)null
            };

            if (targetRole.HasValue)
            {
                query = query.Where(u => u.Role == targetRole.Value);
            }
        }

        // Filter by search
        if (!string.IsNullOrWhiteSpace(SearchQuery))
        {
            // Name and email are lower-cased, so they match case-insensitively. Nisn and Phone are
            // compared as stored against the lower-cased query; for example, "0812" matches a
            // phone number beginning "0812…".
            var searchLower = SearchQuery.ToLower();
            query = query.Where(u =>
                u.FullName.ToLower().Contains(searchLower) ||
                (u.Email?.ToLower().Contains(searchLower) ?? false) ||
                (u.Nisn?.Contains(searchLower) ?? false) ||
                (u.Phone?.Contains(searchLower) ?? false));
        }

        // The collection is cleared and refilled instead of replaced, so the bound view gets
        // change notifications on the same instance. The lazy query is only evaluated by this
        // loop.
        FilteredUsers.Clear();
        foreach (var user in query)
        {
            FilteredUsers.Add(user);
        }
    }

    private void UpdateStatistics()
    {
        TotalUsers = Users.Count;
        // GuruPendamping counts toward teachers, and Admin counts toward staff, even though
        // neither has its own entry in RoleFilters.
        TotalGuru = Users.Count(u => u.Role == UserRole.Guru || u.Role == UserRole.GuruPendamping);
        TotalStaf = Users.Count(u => u.Role == UserRole.Operator || u.Role == UserRole.Admin || u.Role == UserRole.KepalaSekolah || u.Role == UserRole.Tu);
        TotalWali = Users.Count(u => u.Role == UserRole.WaliMurid);
    }

    [RelayCommand]
    private async Task DeleteUserAsync(Profile? user)
    {
        if (user == null) return;

        // Anything other than Yes leaves the user and the lists untouched.
        if (MessageBox.Show($"Apakah Anda yakin ingin menghapus pengguna {user.FullName}?", 
                "Konfirmasi Hapus", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        IsLoading = true;
        StatusMessage = $"Menghapus {user.FullName}...";
        
        try
        {
            if (await _supabaseService.DeleteUserAsync(user.Id))
            {
                // A successful delete updates the lists locally instead of reloading, and the
                // statistics are then recomputed from the remaining users.
                Users.Remove(user);
                FilteredUsers.Remove(user);
                UpdateStatistics();
                StatusMessage = $"Berhasil menghapus {user.FullName}";
            }
            else
            {
                StatusMessage = "Gagal menghapus pengguna.";
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to delete user {UserId}", user.Id);
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadUsersAsync();
    }

    [RelayCommand]
    private void AddUser()
    {
        // A new user starts with the Operator role preselected, and a null profile tells the
        // dialog to create rather than edit.
        OpenUserDialog(null, UserRole.Operator, "Tambah Pengguna");
    }

    [RelayCommand]
    private void EditUser(Profile? user)
    {
        if (user == null) return;
        SelectedUser = user;
        OpenUserDialog(user, user.Role, $"Edit {user.FullName}");
    }

    [RelayCommand]
    private void ViewUser(Profile? user)
    {
        if (user == null) return;
        SelectedUser = user;
        OpenUserDialog(user, user.Role, $"Detail {user.FullName}", readOnly: true);
    }

    [RelayCommand]
    private void ResetPassword(Profile? user)
    {
        if (user == null) return;

        // Students sign in with a PIN that is reset on the web operator portal.
        if (user.Role == UserRole.Siswa)
        {
            StatusMessage = "Akun siswa memakai PIN. Gunakan Reset PIN pada portal web operator.";
            return;
        }

        // The password boxes are created here so the validation callback below can read them. That
        // callback returns null when the reset succeeds and an error text when validation or the
        // service call fails.
        var password = new System.Windows.Controls.PasswordBox { MinHeight = 44 };
        var confirmation = new System.Windows.Controls.PasswordBox { MinHeight = 44 };
        System.Windows.Automation.AutomationProperties.SetName(password, "Password baru minimal 8 karakter");
        System.Windows.Automation.AutomationProperties.SetName(confirmation, "Ulangi password baru");
        var dialog = new EditorDialog($"Reset password {user.FullName}", async () =>
        {
            // Length is checked before the two entries are compared, so "abc" typed in both boxes
            // still gets the too-short message.
            if (password.Password.Length < 8)
            {
                return "Password baru minimal 8 karakter.";
            }
            if (password.Password != confirmation.Password)
            {
                return "Konfirmasi password belum sama.";
            }

            IsLoading = true;
            StatusMessage = $"Mereset password {user.FullName}…";
            try
            {
                if (await _supabaseService.ResetUserPasswordAsync(user.Id, password.Password))
                {
                    return null;
                }

                // The service's own LastError is preferred, and the generic text is used only when
                // that is null.
                StatusMessage = _supabaseService.LastError ?? "Reset password belum berhasil.";
                return StatusMessage;
            }
            finally
            {
                IsLoading = false;
            }
        })
        {
            Width = 520,
            Height = 440
        };

        dialog.Add("Pengguna", new System.Windows.Controls.TextBlock
        {
            Text = user.FullName,
            TextWrapping = TextWrapping.Wrap
        });
        dialog.Add("Password baru (minimal 8 karakter)", password);
        dialog.Add("Ulangi password baru", confirmation);
        try
        {
            if (dialog.ShowDialog() == true)
            {
                StatusMessage = $"Password {user.FullName} berhasil direset. Gunakan password baru untuk login berikutnya.";
            }
        }
        finally
        {
            // Both boxes are cleared in finally, so the typed password is removed from the
            // controls whether the dialog succeeded, was cancelled or threw.
            password.Clear();
            confirmation.Clear();
        }
    }

    [RelayCommand]
    private async Task ResetSigningPinAsync(Profile? user)
    {
        // Profiles that do not use a signing PIN make this command do nothing.
        if (user == null || !user.UsesSigningPin) return;

        // A user who has requested a reset gets wording confirming that request. Otherwise the
        // text explains that a new PIN must be created before signing again.
        var message = user.HasPendingPinReset
            ? $"{user.FullName} mengajukan reset PIN TTD karena lupa. Reset sekarang? {user.FullName} akan langsung bisa membuat PIN TTD baru tanpa PIN lama."
            : $"Reset PIN TTD {user.FullName}? Dipakai bila {user.FullName} lupa PIN TTD; setelah direset, {user.FullName} wajib membuat PIN TTD baru sebelum bisa menandatangani rapor lagi.";
        if (!Views.NativeUi.Confirm(message, "Reset PIN TTD")) return;

        IsLoading = true;
        StatusMessage = $"Mereset PIN TTD {user.FullName}…";
        try
        {
            if (await _supabaseService.ResetSigningPinAsync(user.Id))
            {
                StatusMessage = $"PIN TTD {user.FullName} berhasil direset.";
                // The reload refreshes the HasPendingPinReset flags. It also overwrites the
                // success message with the load summary and sets IsLoading back to false on its
                // own.
                await LoadUsersAsync();
            }
            else
            {
                StatusMessage = _supabaseService.LastError ?? "Reset PIN TTD belum berhasil.";
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void OpenUserDialog(Profile? user, UserRole defaultRole, string title, bool readOnly = false)
    {
        // Each open builds a fresh dialog view model, and readOnly is used for the detail view.
        var vm = new UserDialogViewModel(_supabaseService, user, defaultRole, title, readOnly);
        var dialog = new UserDialog(vm)
        {
            Owner = Application.Current.MainWindow
        };
        if (dialog.ShowDialog() == true)
        {
            // The reload is started without awaiting. LoadUsersAsync catches and logs its own
            // failures, so nothing is lost by discarding the task.
            _ = LoadUsersAsync();
        }
    }
}
