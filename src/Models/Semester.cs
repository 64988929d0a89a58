/*
 * Maps a semester of an academic year, with optional start and end dates and an active flag, to
 * table columns and snake_case JSON keys.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace SolleDex.Models;

[Table("semesters")]
public class Semester
{
    [Key]
    [Column("id")]
    [JsonProperty("id")]
    public Guid Id { get; set; }

    [Required]
    [Column("academic_year_id")]
    [JsonProperty("academic_year_id")]
    public Guid AcademicYearId { get; set; }

    /// <summary>
    /// StringEnumConverter writes the SemesterName member name as a JSON string rather than its
    /// number. Reading a string that matches no member throws during deserialization.
    /// </summary>
    [Column("name")]
    [JsonProperty("name")]
    [JsonConverter(typeof(StringEnumConverter))]
    public SemesterName Name { get; set; }

    [Column("start_date")]
    [JsonProperty("start_date")]
    public DateTime? StartDate { get; set; }

    [Column("end_date")]
    [JsonProperty("end_date")]
    public DateTime? EndDate { get; set; }

    [Column("is_active")]
    [JsonProperty("is_active")]
    public bool IsActive { get; set; }

    [Column("created_at")]
    [JsonProperty("created_at")]
    public DateTime CreatedAt { get; set; }

    [ForeignKey("AcademicYearId")]
    [NotMapped]
    public AcademicYear? AcademicYear { get; set; }
}
