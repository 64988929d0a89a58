namespace SolleDex.Models;

/// <summary>
/// Where a monitoring record is filled in: at school by the teacher, or at home by the guardian.
/// School, GuruMonitoring and Wali are aliases used by older call sites.
/// </summary>
public enum MonitoringType
{
    Sekolah,
    Rumah,

    School = Sekolah,
    GuruMonitoring = Sekolah,
    Wali = Rumah
}
