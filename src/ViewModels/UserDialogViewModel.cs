/*
 * Backs a dialog for creating, viewing or editing a user, working on a UserFormModel built from an
 * existing profile or from a default role. The constructor fills the selectable roles from the
 * page's context role and moves the form's role into that list if needed. Saving runs Validate,
 * which for new students fills in a derived email and a generated password, then passes the form
 * to SupabaseService.SaveUserAsync and raises RequestClose on success. The computed flags depend
 * on the form's role and IsNew, and are re-announced when the form raises PropertyChanged.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace SolleDex.ViewModels;

public partial class UserDialogViewModel : ObservableObject
{
    private readonly SupabaseService _supabaseService;

    public bool IsNew => User.IsNew;
    /// <summary>
    /// Email and password are typed in only when creating a non-student user; for new students
    /// Validate derives both.
    /// </summary>
    public bool CanEditEmail => IsNew && !IsStudentMode;
    public bool EmailLocked => IsReadOnly || !CanEditEmail;
    public bool CanEditPassword => IsNew && !IsStudentMode;
    public bool IsStudentMode => User.Role == UserRole.Siswa;
    public bool ShowStudentLoginNote => IsStudentMode && IsNew;
    public bool ShowNisn => User.Role == UserRole.Siswa;
    public bool ShowStandardFields => User.Role != UserRole.Siswa;

    /// <summary>
    /// Raised by Cancel and by a successful save with no argument, so a listener cannot tell which
    /// of the two happened.
    /// </summary>
    public event Action? RequestClose;

    [ObservableProperty]
    private UserFormModel _user = new();

    [ObservableProperty]
    private string _title = "Pengguna";

    [ObservableProperty]
    private bool _isReadOnly;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _isSaving;

    [ObservableProperty]
    private ObservableCollection<UserRole> _availableRoles = new();

    public UserDialogViewModel(SupabaseService supabaseService, Profile? existing, UserRole defaultRole, string title, bool readOnly = false)
    {
        _supabaseService = supabaseService;
        Title = title;
        IsReadOnly = readOnly;

        // An edit copies the profile into a form model, while a new user starts with only the
        // default role, which InitializeAvailableRoles may still replace.
        if (existing != null)
        {
            User = UserFormModel.FromProfile(existing);
        }
        else
        {
            User = new UserFormModel { Role = defaultRole };
        }

        // This has to run after User is assigned, because it checks User.Role against the list it
        // builds.
        InitializeAvailableRoles(defaultRole);
    }

    private void InitializeAvailableRoles(UserRole contextRole)
    {
        AvailableRoles.Clear();

        // Roles yang bisa dibuat berdasarkan konteks halaman
        var rolesToAdd = contextRole switch
        {
            UserRole.Siswa => new[] { UserRole.Siswa },
            UserRole.Guru or UserRole.GuruPendamping => new[] { UserRole.Guru, UserRole.GuruPendamping },
            _ => new[] { UserRole.Operator, UserRole.KepalaSekolah, UserRole.Tu, UserRole.Guru, UserRole.GuruPendamping, UserRole.Siswa, UserRole.WaliMurid }
        };

        foreach (var role in rolesToAdd)
        {
            AvailableRoles.Add(role);
        }

        // Pastikan role yang dipilih ada di list, jika tidak, pilih yang pertama
        if (!AvailableRoles.Contains(User.Role) && AvailableRoles.Any())
        {
            User.Role = AvailableRoles.First();
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        RequestClose?.Invoke();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Blocks a second save while one is in progress and blocks saving from a read-only dialog.
        if (IsSaving || IsReadOnly) return;

        // Validate may change the form by filling in a student's email and password before the
        // save call.
        if (!Validate(out string error))
        {
            StatusMessage = error;
            return;
        }

        IsSaving = true;
        StatusMessage = IsNew ? "Membuat pengguna baru..." : "Menyimpan perubahan...";

        try
        {
            // A null result means the service failed without throwing, and its LastError is shown
            // instead.
            var saved = await _supabaseService.SaveUserAsync(User);

            if (saved is not null)
            {
                StatusMessage = IsNew ? "Pengguna berhasil dibuat." : "Perubahan berhasil disimpan.";
                // The dialog closes only on success, and failures leave it open with the message.
                RequestClose?.Invoke();
            }
            else
            {
                StatusMessage = _supabaseService.LastError ?? "Gagal menyimpan pengguna.";
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error saving user from dialog");
            StatusMessage = "Error: " + ex.Message;
        }
        finally
        {
            // Reset in finally so the IsSaving guard lets the user retry after an exception.
            IsSaving = false;
        }
    }

    private bool CanSave()
    {
        if (IsReadOnly) return false;
        if (string.IsNullOrWhiteSpace(User.FullName)) return false;
        if (IsStudentMode)
        {
            return !IsNew || !string.IsNullOrWhiteSpace(User.Nisn);
        }
        return !IsNew || (!string.IsNullOrWhiteSpace(User.Email) && !string.IsNullOrWhiteSpace(User.Password));
    }

    private bool Validate(out string errorMessage)
    {
        errorMessage = string.Empty;

        if (string.IsNullOrWhiteSpace(User.FullName))
        {
            errorMessage = "Nama lengkap wajib diisi.";
            return false;
        }

        if (IsStudentMode)
        {
            // This runs for edits as well as new students and needs exactly ten ASCII digits, so
            // "0012345678" passes and "00-1234567" fails.
            if (!Regex.IsMatch(User.Nisn ?? "", @"^[0-9]{10}$"))
            {
                errorMessage = "NISN untuk login harus 10 digit angka. Tanda - hanya digunakan pada identitas rapor.";
                return false;
            }
        }

        // Only the trimmed length counts, so surrounding spaces don't push a name past 200.
        if (IsStudentMode && User.GuardianName.Trim().Length > 200)
        {
            errorMessage = "Nama wali murid maksimal 200 karakter.";
            return false;
        }

        if (IsNew)
        {
            if (IsStudentMode)
            {
                if (string.IsNullOrWhiteSpace(User.Nisn))
                {
                    errorMessage = "NISN wajib diisi untuk siswa.";
                    return false;
                }
                // A blank email becomes the NISN followed by a fixed student domain suffix, which
                // is why the NISN must be valid first.
                if (string.IsNullOrWhiteSpace(User.Email))
                    User.Email = User.Nisn + "@siswa.solvovel.sch.id";
                if (string.IsNullOrWhiteSpace(User.Password))
                    User.Password = SupabaseService.NewInternalStudentPassword();
            }
            else
            {
                if (string.IsNullOrWhiteSpace(User.Email))
                {
                    errorMessage = "Email wajib diisi.";
                    return false;
                }

                var emailValidator = new EmailAddressAttribute();
                // The format check uses the trimmed email, but the untrimmed value stays in the
                // form that gets saved.
                if (!emailValidator.IsValid(User.Email.Trim()))
                {
                    errorMessage = "Format email tidak valid.";
                    return false;
                }

                // Every character counts, spaces included, so "abc12" fails and "abc123" passes.
                if (string.IsNullOrWhiteSpace(User.Password) || User.Password.Length < 6)
                {
                    errorMessage = "Password minimal 6 karakter.";
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Each assigned form gets a handler, so any change to one of its properties refreshes Save's
    /// can-execute state and every role- and IsNew-dependent flag the view binds to.
    /// </summary>
    partial void OnUserChanged(UserFormModel value)
    {
        value.PropertyChanged += (_, __) =>
        {
            SaveCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(IsStudentMode));
            OnPropertyChanged(nameof(ShowNisn));
            OnPropertyChanged(nameof(ShowStandardFields));
            OnPropertyChanged(nameof(CanEditEmail));
            OnPropertyChanged(nameof(EmailLocked));
            OnPropertyChanged(nameof(CanEditPassword));
            OnPropertyChanged(nameof(ShowStudentLoginNote));
        };
    }
}
