/*
 * Holds view-side shapes for monitoring reminders: a period that formats its own label and key, a
 * selectable person with a pending count, and a tally from one reminder send.
 */
using System;
using System.Collections.Generic;
using SolleDex.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolleDex.Models
{
    public class MonitoringPeriod
    {
        public int Week { get; set; }
        public int Month { get; set; }
        public int Year { get; set; }

        [NotMapped]
        public string DisplayText => $"Pekan {Week} · {Month}/{Year}";

        /// <summary>
        /// ReminderKey joins Year, Month and Week without padding, so Year 1, Month 2 and Week 3
        /// give monitoring-1-2-3.
        /// </summary>
        [NotMapped]
        public string ReminderKey => $"monitoring-{Year}-{Month}-{Week}";
    }

    public class PendingMonitoringTarget : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        private bool _isSelected;

        public Guid Id { get; set; }
        public string FullName { get; set; } = string.Empty;
        public UserRole Role { get; set; }
        public int PendingCount { get; set; }
        /// <summary>
        /// IsSelected is the only property here that raises change notifications through
        /// SetProperty. The others are plain setters, so bound views do not refresh when those
        /// values change.
        /// </summary>
        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

        [NotMapped]
        public string RoleDisplay => Role switch
        {
            UserRole.Guru => "👨‍🏫 Guru",
            UserRole.GuruPendamping => "👨‍🏫 Guru Pendamping",
            UserRole.WaliMurid => "👩‍👧‍👦 Wali Murid",
            _ => Role.ToString()
        };

        [NotMapped]
        public string StatusText => $"{PendingCount} monitoring belum diisi";
    }

    public class ReminderSendResult
    {
        public int Sent { get; set; }
        public int Skipped { get; set; }
        public List<string> Errors { get; set; } = new();
    }
}
