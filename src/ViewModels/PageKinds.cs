namespace SolleDex.ViewModels;

/// <summary>Which list the head's directory page shows.</summary>
public enum KepalaDirectoryPage
{
    Teachers,
    Classes,
    TeacherMonitoring,
    GuardianMonitoring
}

/// <summary>Whose attendance the administration page records.</summary>
public enum TuAttendanceKind
{
    Guru,
    Siswa
}

/// <summary>
/// The workspaces of the teacher attendance page, numbered as TeacherWorkspace holds them
/// (0 daily, 1 recap, 2 leaves, 3 holidays).
/// </summary>
public static class AbsensiWorkspace
{
    public const int Perizinan = 2;
}

/// <summary>The tabs of a teacher's weekly monitoring page.</summary>
public enum GuruMonitoringTab
{
    Input,
    Riwayat,
    Rumah
}

/// <summary>Where a student stands with one assessment.</summary>
public enum AssessmentDetailState
{
    New,
    InProgress,
    NotAvailable,
    Paused,
    ResumeApproved,
    Submitted
}
