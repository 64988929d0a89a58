/*
 * Maps one row of the academic_years table to a model through column, key and required attributes,
 * and gives each value a snake_case JSON name. The School, Semesters and ClassRooms members are
 * marked NotMapped, so they are neither read from nor written to that table and hold only what
 * calling code assigns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace SolleDex.Models;

[Table("academic_years")]
public class AcademicYear
{
    [Key]
    [Column("id")]
    [JsonProperty("id")]
    public Guid Id { get; set; }

    [Required]
    [Column("school_id")]
    [JsonProperty("school_id")]
    public Guid SchoolId { get; set; }

    [Required]
    [Column("name")]
    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;

    [Column("start_date")]
    [JsonProperty("start_date")]
    public DateTime? StartDate { get; set; }

    [Column("end_date")]
    [JsonProperty("end_date")]
    public DateTime? EndDate { get; set; }

    /// <summary>
    /// Defaults to false, so a new year stays inactive unless a caller sets it.
    /// </summary>
    [Column("is_active")]
    [JsonProperty("is_active")]
    public bool IsActive { get; set; } = false;

    [Column("created_at")]
    [JsonProperty("created_at")]
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// NotMapped overrides the mapping, so this stays null until assigned in code.
    /// </summary>
    [ForeignKey("SchoolId")]
    [NotMapped]
    public School? School { get; set; }

    /// <summary>
    /// Both lists start empty rather than null, so callers can enumerate or add without a null
    /// check.
    /// </summary>
    [NotMapped]
    public List<Semester> Semesters { get; set; } = [];

    [NotMapped]
    public List<ClassRoom> ClassRooms { get; set; } = [];
}
