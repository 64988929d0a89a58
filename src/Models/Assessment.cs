/*
 * Describes an assessment row for both the ORM annotations and Newtonsoft.Json, so each stored
 * field carries a matching column name and JSON name. Availability, IsAvailable and
 * AvailabilityLabel derive a schedule state from IsActive, StartsAt and EndsAt each time they are
 * read, so the result changes with the clock and is never serialized. QuestionCount reads the
 * embedded count aggregate, not the Questions list. MatchPair and TfStatement are the JSON shapes
 * for matching pairs and true/false statements.
 */
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolleDex.Models;

[Table("assessments")]
public class Assessment
{
    [Key]
    [Column("id")]
    [JsonProperty("id")]
    public Guid Id { get; set; }

    [Required]
    [Column("title")]
    [JsonProperty("title")]
    public string Title { get; set; } = string.Empty;

    [Required]
    [Column("teacher_id")]
    [JsonProperty("teacher_id")]
    public Guid TeacherId { get; set; }

    [Column("class_room_id")]
    [JsonProperty("class_room_id")]
    public Guid? ClassRoomId { get; set; }

    [Column("academic_year_id")]
    [JsonProperty("academic_year_id")]
    public Guid? AcademicYearId { get; set; }

    [Column("description")]
    [JsonProperty("description")]
    public string? Description { get; set; }

    [Column("subject")]
    [JsonProperty("subject")]
    public string? Subject { get; set; }

    [Column("duration_minutes")]
    [JsonProperty("duration_minutes")]
    public int? DurationMinutes { get; set; }

    [Column("passing_score")]
    [JsonProperty("passing_score")]
    public double? PassingScore { get; set; }

    /// <summary>
    /// Checks run in a fixed order. IsActive false wins over any schedule, and a future StartsAt is
    /// reported before a past EndsAt is looked at. A null StartsAt or EndsAt leaves that side of
    /// the window open, so with both null an active assessment is always available.
    /// </summary>
    [JsonIgnore]
    [NotMapped]
    public string Availability
    {
        get
        {
            if (!IsActive)
                return "inactive";
            // Compared against DateTime.UtcNow after conversion, since the server's timestamps are
            // read as local time.
            if (StartsAt.HasValue && StartsAt.Value.ToUniversalTime() > DateTime.UtcNow)
                return "not_started";
            if (EndsAt.HasValue && EndsAt.Value.ToUniversalTime() < DateTime.UtcNow)
                return "closed";
            return "available";
        }
    }

    /// <summary>
    /// Depends on the exact string Availability returns, so renaming a state there silently makes
    /// this false.
    /// </summary>
    [JsonIgnore]
    [NotMapped]
    public bool IsAvailable => Availability == "available";

    /// <summary>
    /// The default arm covers "available", so any new Availability state needs its own arm or it
    /// gets the same label as "available".
    /// </summary>
    [JsonIgnore]
    [NotMapped]
    public string AvailabilityLabel => Availability switch
    {
        "inactive" => "Nonaktif",
        "not_started" => "Belum dibuka",
        "closed" => "Jadwal berakhir",
        _ => "Terbuka",
    };

    [Column("is_active")]
    [JsonProperty("is_active")]
    public bool IsActive { get; set; } = true;

    [Column("assessment_type")]
    [JsonProperty("assessment_type")]
    public string AssessmentType { get; set; } = "ulangan_harian";

    [Column("token")]
    [JsonProperty("token")]
    public string? Token { get; set; }

    [Column("token_updated_at")]
    [JsonProperty("token_updated_at")]
    public DateTime? TokenUpdatedAt { get; set; }

    [Column("starts_at")]
    [JsonProperty("starts_at")]
    public DateTime? StartsAt { get; set; }

    [Column("ends_at")]
    [JsonProperty("ends_at")]
    public DateTime? EndsAt { get; set; }

    [Column("semester_id")]
    [JsonProperty("semester_id")]
    public Guid? SemesterId { get; set; }

    [Column("target_role")]
    [JsonProperty("target_role")]
    public string TargetRole { get; set; } = "siswa";

    [Column("created_at")]
    [JsonProperty("created_at")]
    public DateTime CreatedAt { get; set; }

    [Column("updated_at")]
    [JsonProperty("updated_at")]
    public DateTime UpdatedAt { get; set; }

    [ForeignKey("TeacherId")]
    [NotMapped]
    public Profile? Teacher { get; set; }

    /// <summary>
    /// Filled from the nested "class_rooms" JSON object, while NotMapped keeps the ORM from
    /// treating it as a relation.
    /// </summary>
    [ForeignKey("ClassRoomId")]
    [NotMapped]
    [JsonProperty("class_rooms")]
    public ClassRoom? ClassRoom { get; set; }

    [ForeignKey("SemesterId")]
    [NotMapped]
    public Semester? Semester { get; set; }

    [NotMapped]
    public List<AssessmentQuestion> Questions { get; set; } = new();

    [NotMapped]
    public List<AssessmentAttempt> Attempts { get; set; } = new();

    /// <summary>
    /// Holds the aggregate list returned under "assessment_questions", and only the first element's
    /// Count is used.
    /// </summary>
    [JsonProperty("assessment_questions")]
    public List<QuestionCountAggregate>? AssessmentQuestionsAggregate { get; set; }

    /// <summary>
    /// A payload of [{count: 12}] gives 12, and a null or empty list gives 0 instead of throwing.
    /// </summary>
    [NotMapped]
    public int QuestionCount => AssessmentQuestionsAggregate?.FirstOrDefault()?.Count ?? 0;

    [JsonIgnore]
    public string SharingPermission { get; set; } = "";
}

public class QuestionCountAggregate
{
    [JsonProperty("count")]
    public int Count { get; set; }
}

public class MatchPair
{
    [JsonProperty("left")]
    public string Left { get; set; } = string.Empty;

    [JsonProperty("right")]
    public string Right { get; set; } = string.Empty;
}

public class TfStatement
{
    [JsonProperty("text")]
    public string Text { get; set; } = string.Empty;

    [JsonProperty("correct")]
    public string Correct { get; set; } = "benar";
}
