namespace SolleDex.Models;

/// <summary>
/// The nine roles that UserRoleConverter reads and writes. The names after StafSekolah are
/// aliases that older call sites use; each equals the role it stands for, so it is written under
/// that role's name.
/// </summary>
public enum UserRole
{
    SuperAdmin,
    Operator,
    KepalaSekolah,
    Tu,
    Guru,
    GuruPendamping,
    Siswa,
    WaliMurid,
    StafSekolah,

    Admin = SuperAdmin,
    Super = SuperAdmin,
    MasterAdmin = SuperAdmin,
    Developer = SuperAdmin,
    Principal = KepalaSekolah,
    Teacher = Guru,
    Wali_Kelas = Guru,
    Pendamping = GuruPendamping,
    Mentor = GuruPendamping,
    Guardian = WaliMurid
}
