/*
 * Describes a user profile row and three shapes built on it: the table mapping with its JSON
 * names, a slim ProfileDto, and UserFormModel, an editable form that raises change notifications.
 * Role is read and written through UserRoleConverter and defaults to Siswa, and RoleDisplayName
 * and UsesSigningPin derive a label and a flag from it. FromProfile copies a Profile into a form
 * and keeps the guardian name it started with, so GuardianNameChanged can tell whether the edit
 * altered it.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolleDex.Models
{
    [Table("profiles")]
    public class Profile
    {
        [Key]
        [Column("id")]
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [Required]
        [Column("full_name")]
        [JsonProperty("full_name")]
        public string FullName { get; set; } = string.Empty;

        [Column("role")]
        [JsonProperty("role")]
        [JsonConverter(typeof(SolleDex.Converters.UserRoleConverter))]
        public UserRole Role { get; set; } = UserRole.Siswa;

        [Column("phone")]
        [JsonProperty("phone")]
        public string? Phone { get; set; }

        [Column("staff_number")]
        [JsonProperty("staff_number")]
        public string? StaffNumber { get; set; }

        [Column("teaching_subjects")]
        [JsonProperty("teaching_subjects")]
        public string? TeachingSubjects { get; set; }

        [Column("email")]
        [JsonProperty("email")]
        public string? Email { get; set; }

        /// <summary>Alias untuk Phone.</summary>
        [NotMapped]
        public string? PhoneNumber => Phone;

        [Column("nisn")]
        [JsonProperty("nisn")]
        public string? Nisn { get; set; }

        [Column("nis")]
        [JsonProperty("nis")]
        public string? Nis { get; set; }

        [Column("avatar_url")]
        [JsonProperty("avatar_url")]
        public string? AvatarUrl { get; set; }

        [Column("created_at")]
        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }

        [Column("updated_at")]
        [JsonProperty("updated_at")]
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Display name untuk role (Indonesian labels).
        /// Named "RoleDisplayName" agar tidak konflik dengan Role property.
        /// </summary>
        [NotMapped]
        public string RoleDisplayName => Role switch
        {
            UserRole.SuperAdmin => "Super Admin",
            UserRole.Operator => "Operator",
            UserRole.KepalaSekolah => "Kepala Sekolah",
            UserRole.Tu => "Tata Usaha",
            UserRole.Guru => "Guru",
            UserRole.GuruPendamping => "Guru Pendamping",
            UserRole.Siswa => "Siswa",
            UserRole.WaliMurid => "Wali Murid",
            UserRole.StafSekolah => "Staf sekolah",
            _ => Role.ToString()
        };

        /// <summary>
        /// GuardianName starts as an empty string rather than null, and FromProfile copies it into
        /// both the editable and the original guardian name.
        /// </summary>
        [Column("guardian_name")]
        [JsonProperty("guardian_name")]
        public string GuardianName { get; set; } = string.Empty;

        /// <summary>
        /// SchoolMemberships and StudentGuardians are not columns and start as empty lists, so
        /// callers can enumerate them without a null check.
        /// </summary>
        [NotMapped]
        public List<SchoolMember> SchoolMemberships { get; set; } = new();

        [NotMapped]
        public List<StudentGuardian> StudentGuardians { get; set; } = new();

        /// <summary>
        /// UsesSigningPin is true only for KepalaSekolah, Operator and Tu. JsonIgnore keeps both it
        /// and HasPendingPinReset out of JSON in both directions.
        /// </summary>
        [JsonIgnore]
        public bool UsesSigningPin => Role is UserRole.KepalaSekolah
            or UserRole.Operator or UserRole.Tu;

        [JsonIgnore]
        public bool HasPendingPinReset { get; set; }

        /// <summary>
        /// ToString shows the word Siswa for any role whenever FullName is null, empty or
        /// whitespace.
        /// </summary>
        public override string ToString() => !string.IsNullOrWhiteSpace(FullName) ? FullName : "Siswa";
    }

    public class ProfileDto
    {
        public Guid Id { get; set; }
        public string FullName { get; set; } = string.Empty;
        public UserRole Role { get; set; }
        public string? Phone { get; set; }
        public string? Nisn { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class UserFormModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        private Guid _id;
        private string _fullName = string.Empty;
        private string _email = string.Empty;
        private string _password = string.Empty;
        private string? _phone;
        private string? _nisn;
        private string? _guardianName = string.Empty;
        /// <summary>
        /// OriginalGuardianName is init-only and raises no change notification, since it holds the
        /// value the form was loaded with.
        /// </summary>
        public string OriginalGuardianName { get; init; } = string.Empty;
        private UserRole _role;
        private Guid? _schoolId;

        public Guid Id { get => _id; set => SetProperty(ref _id, value); }
        public string FullName { get => _fullName; set => SetProperty(ref _fullName, value); }
        public string Email { get => _email; set => SetProperty(ref _email, value); }
        public string Password { get => _password; set => SetProperty(ref _password, value); }
        public string? Phone { get => _phone; set => SetProperty(ref _phone, value); }
        public string? Nisn { get => _nisn; set => SetProperty(ref _nisn, value); }
        public string? GuardianName { get => _guardianName; set => SetProperty(ref _guardianName, value); }
        /// <summary>
        /// Both names are trimmed and null is read as empty, so changing only surrounding spaces,
        /// or going from null to empty, does not count as a change. The value is computed on each
        /// read and raises no notification of its own.
        /// </summary>
        public Boolean GuardianNameChanged => (GuardianName ?? string.Empty).Trim() != (OriginalGuardianName ?? string.Empty).Trim();
        public UserRole Role { get => _role; set => SetProperty(ref _role, value); }
        public Guid? SchoolId { get => _schoolId; set => SetProperty(ref _schoolId, value); }
        /// <summary>
        /// IsNew is true while Id is Guid.Empty, which also holds for FromProfile given a profile
        /// whose Id was never set.
        /// </summary>
        public bool IsNew => Id == Guid.Empty;

        /// <summary>
        /// A null Email becomes an empty string. Password and SchoolId are not copied and keep
        /// their defaults.
        /// </summary>
        public static UserFormModel FromProfile(Profile profile) => new()
        {
            Id = profile.Id,
            FullName = profile.FullName,
            Email = profile.Email ?? string.Empty,
            Phone = profile.Phone,
            Nisn = profile.Nisn,
            GuardianName = profile.GuardianName,
            OriginalGuardianName = profile.GuardianName,
            Role = profile.Role
        };
    }
}
