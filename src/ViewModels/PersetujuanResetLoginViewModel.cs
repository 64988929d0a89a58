/*
 * Shows reset-login requests that are waiting for approval, newest first, and lets the user
 * approve or reject them one at a time. Loading starts from the constructor and can be repeated
 * with the Load or Refresh commands. Approve and reject each call the service, and only on success
 * do they remove the request from the local list, without reloading it. IsLoading is both the busy
 * indicator and the guard that stops an approve or reject from starting while another operation is
 * running.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolleDex.Models;
using SolleDex.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Serilog;

namespace SolleDex.ViewModels
{
    public partial class PersetujuanResetLoginViewModel : ObservableObject
    {
        private readonly SupabaseService _supabaseService;
        /// <summary>
        /// Passed unchanged to the service when fetching pending requests, and may be null.
        /// </summary>
        private readonly Guid? _teacherId;

        /// <summary>
        /// The toolkit generates the public Requests property from this field. The list is refilled
        /// in place rather than replaced.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ResetLoginRequest> _requests = new();

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private string _statusMessage = string.Empty;

        public PersetujuanResetLoginViewModel(SupabaseService supabaseService, Guid? teacherId = null)
        {
            _supabaseService = supabaseService;
            _teacherId = teacherId;
            
            // Initialize
            LoadRequestsAsync();
        }

        [RelayCommand]
        private async Task LoadRequestsAsync()
        {
            // This method does not check IsLoading itself, so a load can start while an approve or
            // reject is still running.
            IsLoading = true;
            StatusMessage = "Memuat permintaan reset login...";

            try
            {
                var requests = await _supabaseService.GetPendingResetLoginRequestsAsync(_teacherId);
                
                Requests.Clear();
                // Sorted by RequestedAt in descending order, so the newest request comes first.
                foreach (var request in requests.OrderByDescending(r => r.RequestedAt))
                {
                    Requests.Add(request);
                }

                StatusMessage = Requests.Count > 0 
                    ? $"{Requests.Count} permintaan menunggu persetujuan" 
                    : "Tidak ada permintaan reset login";

                Log.Information("Loaded {Count} pending reset login requests", Requests.Count);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error loading reset login requests");
                StatusMessage = "Gagal memuat permintaan reset login";
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task ApproveRequestAsync(ResetLoginRequest request)
        {
            // Returning while IsLoading is true blocks a second approve, reject or overlapping
            // load-driven action until the current one finishes.
            if (request == null || IsLoading) return;

            IsLoading = true;
            StatusMessage = $"Menyetujui permintaan untuk {request.StudentName}...";

            try
            {
                var success = await _supabaseService.ApproveResetLoginRequestAsync(request.Id);
                
                if (success)
                {
                    // Remove from list
                    Requests.Remove(request);
                    StatusMessage = $"Permintaan untuk {request.StudentName} disetujui";
                    Log.Information("Approved reset login request {RequestId} for {StudentName}", request.Id, request.StudentName);
                }
                else
                {
                    // When the service reports failure, its LastError text is shown if present;
                    // otherwise a generic message is used. The request stays in the list.
                    StatusMessage = _supabaseService.LastError ?? "Gagal menyetujui permintaan";
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error approving reset login request {RequestId}", request.Id);
                StatusMessage = $"Error: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task RejectRequestAsync(ResetLoginRequest request)
        {
            // Same guard as approve: a null request or a busy state makes the command do nothing.
            if (request == null || IsLoading) return;

            IsLoading = true;
            StatusMessage = $"Menolak permintaan untuk {request.StudentName}...";

            try
            {
                var success = await _supabaseService.RejectResetLoginRequestAsync(request.Id);
                
                if (success)
                {
                    // Remove from list
                    Requests.Remove(request);
                    StatusMessage = $"Permintaan untuk {request.StudentName} ditolak";
                    Log.Information("Rejected reset login request {RequestId} for {StudentName}", request.Id, request.StudentName);
                }
                else
                {
                    // Mirrors approve: the service's LastError is preferred, and the request is
                    // kept in the list so it can be tried again.
                    StatusMessage = _supabaseService.LastError ?? "Gagal menolak permintaan";
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error rejecting reset login request {RequestId}", request.Id);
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
            // Just reruns the full load, which also resets the status text.
            await LoadRequestsAsync();
        }
    }
}
