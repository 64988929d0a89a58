/*
 * Carries one teacher's slot-filling progress for display, deriving the percentage, its label and
 * a status text from the Filled and Expected counts.
 */
using System;
using System.Windows;
using Serilog;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolleDex.Models;
using SolleDex.Services;
using System.Net.Http;

namespace SolleDex.ViewModels
{
    public class OperatorTeacherPick
    {
        public Guid Id { get; init; }
        public string FullName { get; init; } = "";
        public string RoleLabel { get; init; } = "";
        public int Percent { get; set; }
        public string PercentLabel => $"{ExactPercent:0.#}%";
        public int Filled { get; init; }
        public int Expected { get; init; }
        /// <summary>
        /// Zero or negative Expected gives 0; otherwise the ratio is clamped to 0–100, so 3 of 4
        /// gives 75 and 2 of 3 gives about 66.67, which PercentLabel shows with at most one
        /// decimal.
        /// </summary>
        public double ExactPercent => Expected > 0
            ? Math.Clamp(Filled * 100d / Expected, 0, 100)
            : 0;
        public string ProgressStatus => Expected <= 0
            ? "Belum ada slot"
            : Filled >= Expected
                ? "Selesai"
                : Filled <= 0 ? "Belum dimulai" : "Sedang diisi";
        public int SubjectCount { get; set; }
        public string SubjectCountLabel => $"{SubjectCount} mapel";
    }
}
