/*
 * Flat display record for one monitoring entry, with student, class and teacher carried as plain
 * strings.
 */
using System;

namespace SolleDex.ViewModels
{
    public class MonitoringItem
    {
        public Guid Id { get; set; }
        public string StudentName { get; set; } = string.Empty;
        public string ClassName { get; set; } = string.Empty;
        public SolleDex.Models.MonitoringType Type { get; set; }
        /// <summary>
        /// Any Type other than School shows the home label.
        /// </summary>
        public string TypeDisplay => Type == SolleDex.Models.MonitoringType.School ? "Sekolah" : "Rumah";
        public DateTime Date { get; set; }
        public string Notes { get; set; } = string.Empty;
        public string TeacherName { get; set; } = string.Empty;
    }
}
