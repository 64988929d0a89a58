/*
 * Backs a page that checks a report-signature verification link or code. VerifyCommand parses the
 * Input text into a token and optional student id, then asks SupabaseService to verify them. It
 * fills IsValid, Verdict and Details from the reply. Parse and service failures go to ErrorMessage
 * instead. HasResult turns true only after a reply has been formatted.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolleDex.Services;
using SolleDex.Models;

namespace SolleDex.ViewModels;

/// <summary>QR/link verification page: paste the verification URL (or the
/// bare code), verify it, and show whether the report signature is valid
/// plus its headline metadata.</summary>
public partial class VerifikasiRaporViewModel : ObservableObject
{
    private readonly SupabaseService _service;

    [ObservableProperty] private string _input = string.Empty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _hasResult;
    [ObservableProperty] private bool _isValid;
    [ObservableProperty] private string _verdict = string.Empty;
    [ObservableProperty] private string _details = string.Empty;
    [ObservableProperty] private string _errorMessage = string.Empty;

    public VerifikasiRaporViewModel(SupabaseService service)
    {
        _service = service;
    }

    [RelayCommand]
    private async Task VerifyAsync()
    {
        // Clears the previous outcome first, so a stale verdict never shows beside a new error.
        ErrorMessage = string.Empty;
        HasResult = false;

        var token = StsLogic.ParseVerifyInput(Input);
        // Unrecognized input stops here, before any service call, and IsBusy is never set.
        if (token is null)
        {
            ErrorMessage = "Tautan atau kode QR tidak dikenali.";
            return;
        }

        IsBusy = true;
        var (result, error) = await _service.VerifyRaporAsync(token.Value.token, token.Value.studentId);
        IsBusy = false;

        // A null result means the call failed. The service's error text is appended to the
        // message.
        if (result is null)
        {
            ErrorMessage = "Verifikasi gagal: " + error;
            return;
        }

        IsValid  = result.Valid;
        Verdict  = result.Valid ? "Tanda tangan SAH" : "Tanda tangan TIDAK VALID";
        if (result.Valid)
        {
            // Missing values print as "-". Any role other than kepala_sekolah is labeled Wali
            // Kelas.
            var lines = new List<string>
            {
                $"Penandatangan: {result.SignerName ?? "-"}",
                $"Sebagai: {(result.Role == "kepala_sekolah" ? "Kepala Sekolah" : "Wali Kelas")}",
                $"Kelas: {result.ClassName ?? "-"}",
                $"Periode: {result.Semester ?? "-"} {result.AcademicYear}",
            };
            if (!string.IsNullOrEmpty(result.StudentName))
                lines.Add("Siswa: " + result.StudentName);
            // SignedAt is shown only if it parses as a date. It is converted to local time, for
            // example "05 Mar 2024 14:30".
            if (DateTime.TryParse(result.SignedAt, out var t))
                lines.Add($"Ditandatangani: {t.ToLocalTime():dd MMM yyyy HH:mm}");
            Details = string.Join(Environment.NewLine, lines);
        }
        else
        {
            Details = "Kode tidak ditemukan, atau rapor belum disahkan kepala sekolah.";
        }
        // Set last, so the result panel appears only after Verdict and Details are filled.
        HasResult = true;
    }
}
