using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolleDex.ViewModels;

/// <summary>
/// The report pages that NativeReportWorkspace draws. The flag a route sets picks the
/// workspace's mode; with none set it is the end-of-semester academic report.
/// </summary>
public partial class AcademicReportViewModel : ObservableObject
{
    public SupabaseService Service { get; }
    public string Mode { get; }

    public AcademicReportViewModel(SupabaseService service, bool promotions = false, bool alumni = false,
        bool midSemester = false, bool uploadSignature = false, bool signatureQueue = false,
        bool studentReportArchive = false, bool lessonSchedule = false, bool starAwards = false)
    {
        Service = service;
        Mode = promotions ? "promotions"
            : alumni ? "alumni"
            : midSemester ? "mid"
            : uploadSignature ? "keys"
            : signatureQueue ? "queue"
            : studentReportArchive ? "archive"
            : lessonSchedule ? "schedule"
            : starAwards ? "star"
            : "academic";
    }
}
