/*
 * Describes a class room with its school, academic year, name and optional teachers, and derives a
 * student count for display. The count comes from the nested class_members aggregate when the JSON
 * carries one, otherwise from the in-memory Members list, and StudentCountLabel turns that count
 * into text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Newtonsoft.Json;

namespace SolleDex.Models;

[Table("class_rooms")]
public class ClassRoom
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
    [Column("academic_year_id")]
    [JsonProperty("academic_year_id")]
    public Guid AcademicYearId { get; set; }

    [Required]
    [Column("name")]
    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Blank or whitespace-only names fall back to a fixed label, so a list that shows the object
    /// never renders an empty entry.
    /// </summary>
    public override string ToString()
    {
        if (!string.IsNullOrWhiteSpace(Name))
        {
            return Name;
        }
        return "Kelas";
    }

    [Column("grade_level")]
    [JsonProperty("grade_level")]
    public string? GradeLevel { get; set; }

    [Column("homeroom_teacher_id")]
    [JsonProperty("homeroom_teacher_id")]
    public Guid? HomeroomTeacherId { get; set; }

    [Column("assistant_teacher_id")]
    [JsonProperty("assistant_teacher_id")]
    public Guid? AssistantTeacherId { get; set; }

    [Column("created_at")]
    [JsonProperty("created_at")]
    public DateTime CreatedAt { get; set; }

    [ForeignKey("SchoolId")]
    [NotMapped]
    public School? School { get; set; }

    [ForeignKey("AcademicYearId")]
    [NotMapped]
    public AcademicYear? AcademicYear { get; set; }

    [ForeignKey("HomeroomTeacherId")]
    [NotMapped]
    [JsonProperty("homeroom_teacher")]
    public Profile? HomeroomTeacher { get; set; }

    [ForeignKey("AssistantTeacherId")]
    [NotMapped]
    [JsonProperty("assistant_teacher")]
    public Profile? AssistantTeacher { get; set; }

    // PostgREST embed — aggregate count.
    [NotMapped]
    [JsonProperty("class_members")]
    public List<ClassMemberCountAggregate>? MemberCountAggregate { get; set; }

    [NotMapped]
    [JsonIgnore]
    public int? StudentCount
    {
        // Returns the first aggregate's Count when there is one, even if it is 0; otherwise the
        // number of loaded Members, but null when that list is empty. Example: no aggregate and 3
        // members gives 3; no aggregate and no members gives null.
        get
        {
            var aggregate = MemberCountAggregate?.FirstOrDefault();
            if (aggregate != null)
            {
                return aggregate.Count;
            }
            return Members.Count > 0 ? Members.Count : null;
        }
    }

    [NotMapped]
    [JsonIgnore]
    public string? StudentCountLabel
    {
        // A null count yields the not-loaded text instead of a number, so a class with no
        // aggregate and no loaded members shows that text rather than 0; a count of 5 gives "5
        // siswa".
        get
        {
            var n = StudentCount ?? 0;
            if (StudentCount == null)
            {
                return "Belum dimuat";
            }
            return $"{n} siswa";
        }
    }

    [NotMapped]
    public List<ClassMember> Members { get; set; } = new();
}

public sealed class ClassMemberCountAggregate
{
    [JsonProperty("count")]
    public int Count { get; set; }
}
