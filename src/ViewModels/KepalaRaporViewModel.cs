/*
 * Loads rapor approval entries for a chosen academic year and semester through the service and
 * lists them by class name. Changing the year or semester starts a reload by itself. A version
 * counter drops results from a load that a newer load has overtaken. Signing and returning a class
 * first check CanKepsekAct and ask for confirmation. Both then call one RPC helper, which reloads
 * the list on success or shows the error.
 */
using System.Collections.ObjectModel;
using System.Windows;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SolleDex.ViewModels;

/// <summary>
/// Dasbor pengawasan rapor untuk kepala sekolah — melihat kelas mana yang sudah
/// mengajukan pengesahan dan yang masih berjalan.
/// </summary>
public partial class KepalaRaporViewModel : ObservableObject
{
    private readonly SupabaseService _service;

    public KepalaRaporViewModel(SupabaseService service)
    {
        _service = service;
        Verifikasi = new VerifikasiRaporViewModel(service);
    }

    public VerifikasiRaporViewModel Verifikasi { get; }

    public string[] SemesterOptions { get; } = new[] { "Ganjil", "Genap" };

    public ObservableCollection<RaporApprovalInfo> Approvals { get; } = new();

    [ObservableProperty] private string _academicYear = "2026-2027";
    [ObservableProperty] private string _semester = "Ganjil";
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _revisionNote = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;

    /// <summary>
    /// The task is discarded, so the property setter does not wait for the reload to finish.
    /// </summary>
    partial void OnAcademicYearChanged(string value) => _ = InitializeAsync();

    partial void OnSemesterChanged(string value) => _ = InitializeAsync();

    private int _loadVersion;

    public async Task InitializeAsync()
    {
        // A blank year skips loading and leaves the previous list shown.
        if (string.IsNullOrWhiteSpace(AcademicYear)) return;
        // Each call takes a new number. If another load starts during the await, this call's
        // result no longer matches _loadVersion and is dropped.
        var version = ++_loadVersion;
        IsLoading = true;
        var items = await _service.GetRaporApprovalsAsync(AcademicYear.Trim(), Semester);
        if (version != _loadVersion) return;
        Approvals.Clear();
        // Sorting by ClassName means, for example, that "X-A" is listed before "X-B" whatever
        // order the service returns.
        foreach (var item in items.OrderBy(a => a.ClassName))
        {
            Approvals.Add(item);
        }
        StatusMessage = Approvals.Count == 0
            ? "Belum ada rapor yang diajukan untuk periode ini."
            : string.Empty;
        IsLoading = false;
    }

    [RelayCommand]
    private Task RefreshAsync() => InitializeAsync();

    [RelayCommand]
    private async Task SignAsync(RaporApprovalInfo item)
    {
        if (item is null) return;
        // Instead of a dialog, the user sees why no action is possible.
        if (!item.CanKepsekAct) { StatusMessage = BlockedReason(item); return; }

        if (MessageBox.Show($"Tanda tangani seluruh rapor siswa {item.ClassName} sekaligus?",
            "Pengesahan Rapor", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            return;

        await RunAsync("rapor_sign_kepsek", item, null);
    }

    [RelayCommand]
    private async Task ReturnAsync(RaporApprovalInfo item)
    {
        if (item is null) return;
        if (!item.CanKepsekAct) { StatusMessage = BlockedReason(item); return; }

        if (MessageBox.Show($"Kembalikan rapor {item.ClassName} ke wali kelas untuk direvisi?",
            "Pengesahan Rapor", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            return;

        await RunAsync("rapor_request_revision", item, RevisionNote.Trim());
        // The note is cleared whether the RPC succeeded or not.
        RevisionNote = string.Empty;
    }

    /// <summary>
    /// Any status other than approved or revision is reported as not yet signed by the homeroom
    /// teacher.
    /// </summary>
    private static string BlockedReason(RaporApprovalInfo item) => item.Status switch
    {
        "approved" => "Rapor ini sudah ditandatangani kepala sekolah.",
        "revision" => "Rapor ini sedang direvisi wali kelas.",
        _ => "Wali kelas belum menandatangani rapor.",
    };

    /// <summary>
    /// fn names the RPC to call. note is null when signing and holds the trimmed revision note when
    /// returning.
    /// </summary>
    private async Task RunAsync(string fn, RaporApprovalInfo item, string? note)
    {
        IsLoading = true;
        var (ok, msg) = await _service.CallRaporRpcAsync(
            fn, item.ClassRoomId, item.AcademicYear, item.Semester, note);
        IsLoading = false;
        if (!ok)
        {
            StatusMessage = $"Gagal: {msg}";
            return;
        }
        // Reloading shows the class's new status after the action.
        await InitializeAsync();
    }
}
