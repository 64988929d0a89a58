/*
 * Defines the stored shapes for student monitoring. A MonitoringRecord marks one period (week,
 * month, year) for a student in a class room and academic year. Each MonitoringEntry links to a
 * record through MonitoringRecordId and holds one indicator's scores for each day. Every stored
 * property has matching snake_case Column and JsonProperty names, so the same class serves both
 * the table mapping and JSON payloads. NotMapped members, meaning the related objects and the
 * computed total, stay out of the column mapping.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolleDex.Models
{
    /// <summary>
    /// StudentId, ClassRoomId and AcademicYearId are Required, but WeekNumber, Month and Year are
    /// plain ints with no range check here, so an unset period reads as 0.
    /// </summary>
    [Table("monitoring_records")]
    public class MonitoringRecord
    {
        [Key]
        [Column("id")]
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [Required]
        [Column("student_id")]
        [JsonProperty("student_id")]
        public Guid StudentId { get; set; }

        [Required]
        [Column("class_room_id")]
        [JsonProperty("class_room_id")]
        public Guid ClassRoomId { get; set; }

        [Required]
        [Column("academic_year_id")]
        [JsonProperty("academic_year_id")]
        public Guid AcademicYearId { get; set; }

        /// <summary>
        /// Type goes to and from JSON through MonitoringTypeConverter instead of Json.NET's default
        /// enum handling.
        /// </summary>
        [Column("type")]
        [JsonProperty("type")]
        [JsonConverter(typeof(SolleDex.Converters.MonitoringTypeConverter))]
        public MonitoringType Type { get; set; }

        [Column("week_number")]
        [JsonProperty("week_number")]
        public int WeekNumber { get; set; }

        [Column("month")]
        [JsonProperty("month")]
        public int Month { get; set; }

        [Column("year")]
        [JsonProperty("year")]
        public int Year { get; set; }

        [Column("notes")]
        [JsonProperty("notes")]
        public string? Notes { get; set; }

        /// <summary>
        /// NotedBy is optional, so a record can exist with no Guid in it, just as Notes can be
        /// null.
        /// </summary>
        [Column("noted_by")]
        [JsonProperty("noted_by")]
        public Guid? NotedBy { get; set; }

        [Column("paraf_teacher")]
        [JsonProperty("paraf_teacher")]
        public bool ParafTeacher { get; set; }

        [Column("paraf_parent")]
        [JsonProperty("paraf_parent")]
        public bool ParafParent { get; set; }

        [Column("created_at")]
        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }

        [Column("updated_at")]
        [JsonProperty("updated_at")]
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// These navigation properties pair a ForeignKey that names the Guid property they follow
        /// with NotMapped, so they are not columns. They carry no JsonProperty, so Json.NET uses
        /// their C# names.
        /// </summary>
        [ForeignKey("StudentId")]
        [NotMapped]
        public Profile? Student { get; set; }

        [ForeignKey("ClassRoomId")]
        [NotMapped]
        public ClassRoom? ClassRoom { get; set; }

        [ForeignKey("AcademicYearId")]
        [NotMapped]
        public AcademicYear? AcademicYear { get; set; }

        // Navigation properties (not mapped)
        [NotMapped]
        public List<MonitoringEntry> Entries { get; set; } = new();
    }

    /// <summary>
    /// TotalScore adds the seven nullable day columns and reads null as 0. For example, Senin 3 and
    /// Rabu 2 with the rest null give 5, and all null gives the same 0 as all zeros.
    /// </summary>
    [Table("monitoring_entries")]
    public class MonitoringEntry
    {
        [Key]
        [Column("id")]
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [Required]
        [Column("monitoring_record_id")]
        [JsonProperty("monitoring_record_id")]
        public Guid MonitoringRecordId { get; set; }

        [Required]
        [Column("indicator_id")]
        [JsonProperty("indicator_id")]
        public Guid IndicatorId { get; set; }

        [Column("senin")]
        [JsonProperty("senin")]
        public int? Senin { get; set; }

        [Column("selasa")]
        [JsonProperty("selasa")]
        public int? Selasa { get; set; }

        [Column("rabu")]
        [JsonProperty("rabu")]
        public int? Rabu { get; set; }

        [Column("kamis")]
        [JsonProperty("kamis")]
        public int? Kamis { get; set; }

        [Column("jumat")]
        [JsonProperty("jumat")]
        public int? Jumat { get; set; }

        [Column("sabtu")]
        [JsonProperty("sabtu")]
        public int? Sabtu { get; set; }

        [Column("ahad")]
        [JsonProperty("ahad")]
        public int? Ahad { get; set; }

        [Column("created_at")]
        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }

        [Column("updated_at")]
        [JsonProperty("updated_at")]
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// ClassId uses the class_room_id column and JSON key, the same names MonitoringRecord
        /// gives ClassRoomId. WeekNumber also repeats a record-level field on each entry.
        /// </summary>
        [Column("class_room_id")]
        [JsonProperty("class_room_id")]
        public Guid ClassId { get; set; }

        [Column("week_number")]
        [JsonProperty("week_number")]
        public int WeekNumber { get; set; }

        [ForeignKey("MonitoringRecordId")]
        [NotMapped]
        public MonitoringRecord? MonitoringRecord { get; set; }

        [ForeignKey("IndicatorId")]
        [NotMapped]
        public MonitoringIndicator? Indicator { get; set; }

        /// <summary>Total score across the week (sum of non-null days). Kalau semua null → 0.</summary>
        [NotMapped]
        public int TotalScore =>
            (Senin ?? 0) + (Selasa ?? 0) + (Rabu ?? 0) + (Kamis ?? 0) +
            (Jumat ?? 0) + (Sabtu ?? 0) + (Ahad ?? 0);
    }

}
