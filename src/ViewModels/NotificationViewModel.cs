/*
 * Holds one user's notifications for a view and keeps the unread count, empty-state flag, status
 * text and busy flag in step with that list. InitializeAsync, which the refresh command reruns,
 * reloads the list and then counts unread items locally. Marking one item changes that object in
 * place, while marking all calls the service per item and then reloads. Each action turns
 * exceptions into status text and a log entry, and clears IsLoading in finally.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Serilog;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolleDex.Models;
using SolleDex.Services;


namespace SolleDex.ViewModels
{
    public partial class NotificationViewModel : ObservableObject
    {
        private readonly SupabaseService _service;
        private readonly Guid _userId;

        [ObservableProperty]
        private ObservableCollection<Notification> _notifications = new();

        [ObservableProperty]
        private int unreadCount;

        [ObservableProperty]
        private bool isLoading;

        [ObservableProperty]
        private string statusMessage = string.Empty;

        [ObservableProperty]
        private bool hasNotifications;

        public string Title { get; } = "Notifikasi";

        public NotificationViewModel(SupabaseService service, Guid userId)
        {
            _service = service;
            _userId = userId;
        }

        public async Task InitializeAsync()
        {
            try
            {
                IsLoading = true;
                // The unread count is computed from Notifications, so it must run after the list
                // has been reloaded or it would count stale items.
                await LoadNotificationsAsync();
                await UpdateUnreadCountAsync();
                HasNotifications = Notifications.Count > 0;
                StatusMessage = Notifications.Count == 0 ? "Belum ada notifikasi" : string.Empty;
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error: {ex.Message}";
                Log.Error(ex, "Failed to initialize notifications");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Clears and refills the existing collection instead of replacing it, so bindings keep the
        /// same instance; items keep the order the service returns.
        /// </summary>
        private async Task LoadNotificationsAsync()
        {
            var items = await _service.GetNotificationsAsync(_userId, false);
            Notifications.Clear();
            foreach (var notification in items)
            {
                Notifications.Add(notification);
            }
        }

        /// <summary>
        /// Counts locally without a service call and returns an already completed task; for
        /// example, three loaded items with one read give 2.
        /// </summary>
        private Task UpdateUnreadCountAsync()
        {
            UnreadCount = Notifications.Count(n => !n.IsRead);
            return Task.CompletedTask;
        }

        [RelayCommand]
        private async Task RefreshAsync()
        {
            await InitializeAsync();
        }

        [RelayCommand]
        private async Task MarkAsReadAsync(Notification? notification)
        {
            if (notification == null)
                return;

            try
            {
                IsLoading = true;

                // Only a true result changes the local item and the count; on false the service's
                // LastError is shown if set, otherwise a fixed message.
                if (await _service.MarkNotificationAsReadAsync(notification.Id))
                {
                    notification.IsRead = true;
                    await UpdateUnreadCountAsync();
                    StatusMessage = "Notifikasi ditandai sudah dibaca";
                }
                else
                {
                    StatusMessage = _service.LastError ?? "Gagal menandai notifikasi";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error: {ex.Message}";
                Log.Error(ex, "Failed to mark notification as read");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task MarkAllAsReadAsync()
        {
            // Relies on the last computed count and skips every service call when it is zero.
            if (UnreadCount == 0)
            {
                StatusMessage = "Semua notifikasi sudah dibaca";
                return;
            }

            try
            {
                IsLoading = true;
                var failed = 0;

                // Each unread item is sent separately and a failure is only counted, so one failed
                // call does not stop the rest; 5 unread with 2 failures gives a status naming 2.
                foreach (var notification in Notifications.Where(n => !n.IsRead))
                {
                    if (!await _service.MarkNotificationAsReadAsync(notification.Id))
                        failed++;
                }

                // Reloading afterwards makes the list and count reflect what the service returns
                // rather than local flags.
                await LoadNotificationsAsync();
                await UpdateUnreadCountAsync();
                StatusMessage = failed == 0
                    ? "Semua notifikasi ditandai sudah dibaca"
                    : $"{failed} notifikasi gagal ditandai. Silakan coba lagi.";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error: {ex.Message}";
                Log.Error(ex, "Failed to mark all notifications as read");
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
