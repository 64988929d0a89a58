/*
 * Backs a screen where a guardian, identified by the Guid given at construction, links children by
 * a ten-digit number and sees the current links. InitializeAsync and the refresh command load the
 * links through the service into the bound collection and set the status text. The link command
 * validates the input locally, calls the service, and on success clears the input and reloads the
 * collection. IsLoading is raised around each service call and reset in finally blocks, so a
 * failed call still clears it.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace SolleDex.ViewModels;

public partial class LinkNisnViewModel : ObservableObject
{
    private readonly SupabaseService _service;
    /// <summary>
    /// Every service call here is scoped to this id, which is fixed for the object's lifetime.
    /// </summary>
    private readonly Guid _waliId;

    public string Title { get; } = "Link NISN Anak";

    [ObservableProperty]
    private string _nisnInput = string.Empty;

    [ObservableProperty]
    private ObservableCollection<WaliNisnLink> _linkedStudents = new();

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _hasLinkedStudents;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _isSuccess;

    public LinkNisnViewModel(SupabaseService service, Guid waliId)
    {
        _service = service;
        _waliId = waliId;
    }

    public async Task InitializeAsync()
    {
        IsLoading = true;
        try
        {
            await LoadLinkedStudentsAsync();
            // HasLinkedStudents is not tied to the collection automatically, so it must be
            // recomputed after each reload.
            HasLinkedStudents = LinkedStudents.Count > 0;
            StatusMessage = LinkedStudents.Count == 0 
                ? "Belum ada anak yang terhubung. Masukkan NISN anak Anda di bawah." 
                : $"✅ {LinkedStudents.Count} anak terhubung dengan akun Anda";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
            Log.Error(ex, "Failed to initialize link NISN");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task LoadLinkedStudentsAsync()
    {
        var links = await _service.GetWaliLinkedStudentsAsync(_waliId);
        // Refills the existing collection instead of replacing it, so bindings to LinkedStudents
        // stay attached. If the service call throws, the old items remain because Clear only runs
        // after it returns.
        LinkedStudents.Clear();
        foreach (var link in links)
        {
            LinkedStudents.Add(link);
        }
    }

    [RelayCommand]
    private async Task LinkNisnAsync()
    {
        // Trimming lets pasted input such as " 0012345678 " pass the ten-digit check below.
        var nisn = NisnInput.Trim();
        
        if (string.IsNullOrEmpty(nisn))
        {
            StatusMessage = "Silakan masukkan NISN anak Anda (10 digit).";
            IsSuccess = false;
            return;
        }

        // Validate NISN format (10 digits)
        if (nisn.Length != 10 || !System.Text.RegularExpressions.Regex.IsMatch(nisn, @"^\d{10}$"))
        {
            StatusMessage = "NISN harus 10 digit angka.";
            IsSuccess = false;
            return;
        }

        IsLoading = true;
        // Cleared before the call so a success flag left from an earlier link does not show while
        // this one runs.
        IsSuccess = false;

        try
        {
            var result = await _service.LinkWaliToStudentAsync(_waliId, nisn);
            
            // The service's message is shown as-is on both outcomes; only success clears the input
            // and reloads the list.
            StatusMessage = result.Message;
            IsSuccess = result.Success;

            if (result.Success)
            {
                NisnInput = string.Empty;
                await LoadLinkedStudentsAsync();
                HasLinkedStudents = LinkedStudents.Count > 0;
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
            IsSuccess = false;
            Log.Error(ex, "Failed to link NISN");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Reusing initialization means a refresh also replaces StatusMessage with the count
        // summary, while IsSuccess keeps its previous value.
        await InitializeAsync();
    }
}
