/*
 * Maps a student's attempt at an assessment and adds read-only display properties computed from
 * Status, SubmitReason, the scores and the timestamps. IsSubmitted drives most of them:
 * ScoreDisplay, ReleaseLabel, CanRelease and RankText each fall back to a placeholder until Status
 * is "submitted". PendingManualCount and Rank are plain NotMapped values with no logic here, so
 * they must be assigned before the labels that read them are shown. AssessmentResult reuses the
 * same shape under another name.
 */
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolleDex.Models;

[Table("assessment_attempts")]
public class AssessmentAttempt
{
    [Key]
    [Column("id")]
    [JsonProperty("id")]
    public Guid Id { get; set; }

    [Required]
    [Column("assessment_id")]
    [JsonProperty("assessment_id")]
    public Guid AssessmentId { get; set; }

    [Required]
    [Column("student_id")]
    [JsonProperty("student_id")]
    public Guid StudentId { get; set; }

    /// <summary>
    /// New attempts start as "in_progress", and StatusLabel and IsSubmitted compare against these
    /// exact strings.
    /// </summary>
    [Column("status")]
    [JsonProperty("status")]
    public string Status { get; set; } = "in_progress";

    [Column("submit_reason")]
    [JsonProperty("submit_reason")]
    public string? SubmitReason { get; set; }

    [Column("score")]
    [JsonProperty("score")]
    public double Score { get; set; }

    [Column("total_score")]
    [JsonProperty("total_score")]
    public double TotalScore { get; set; }

    /// <summary>
    /// Defaults to the UTC time at construction, and a stored or deserialized value overwrites it.
    /// </summary>
    [Column("started_at")]
    [JsonProperty("started_at")]
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;

    [Column("submitted_at")]
    [JsonProperty("submitted_at")]
    public DateTime? SubmittedAt { get; set; }

    [Column("released_at")]
    [JsonProperty("released_at")]
    public DateTime? ReleasedAt { get; set; }

    [JsonProperty("resume_status")]
    public string ResumeStatus { get; set; } = "none";

    [Column("paused_total_seconds")]
    [JsonProperty("paused_total_seconds")]
    public int PausedTotalSeconds { get; set; }

    [Column("created_at")]
    [JsonProperty("created_at")]
    public DateTime CreatedAt { get; set; }

    [Column("updated_at")]
    [JsonProperty("updated_at")]
    public DateTime UpdatedAt { get; set; }

    [ForeignKey("AssessmentId")]
    [NotMapped]
    public Assessment? Assessment { get; set; }

    [ForeignKey("StudentId")]
    [NotMapped]
    public Profile? Student { get; set; }

    [NotMapped]
    public string StudentName =>
        !string.IsNullOrWhiteSpace(Student?.FullName) ? Student!.FullName : "Peserta";

    /// <summary>
    /// SubmitReason matters only once Status is "submitted", and any unknown Status is shown as its
    /// raw value.
    /// </summary>
    [NotMapped]
    public string StatusLabel => Status switch
    {
        "paused" => "Dijeda (keluar aplikasi)",
        "in_progress" => "Sedang mengerjakan",
        "submitted" => SubmitReason switch
        {
            "auto_exit" => "Keluar tiba-tiba",
            "timeout" => "Waktu habis",
            _ => "Sudah selesai",
        },
        _ => Status,
    };

    [NotMapped]
    public bool IsSubmitted => Status == "submitted";

    [NotMapped]
    public string ScoreDisplay
    {
        get
        {
            if (!IsSubmitted)
                return "Belum selesai";

            // Guards the percentage, since a zero TotalScore would give NaN or infinity, so only
            // the raw score is shown then. Example: Score 7.5 of 8 gives 93.75, which rounds away
            // from zero to 94 and is shown as "94 (7.5/8)".
            if (TotalScore > 0)
            {
                var percent = Math.Round(Score / TotalScore * 100.0, MidpointRounding.AwayFromZero);
                return $"{percent} ({Score:0.#}/{TotalScore:0.#})";
            }

            return $"{Score:0.#}";
        }
    }

    [NotMapped]
    public int PendingManualCount { get; set; }

    /// <summary>
    /// Checks in order: unfinished, already released, waiting on manual grading, then ready.
    /// </summary>
    [NotMapped]
    public string ReleaseLabel
    {
        get
        {
            if (!IsSubmitted) return "Mengerjakan";
            if (ReleasedAt is not null) return "Dirilis";
            if (PendingManualCount > 0) return $"Perlu koreksi ({PendingManualCount})";
            return "Siap rilis";
        }
    }

    /// <summary>
    /// True in the same state ReleaseLabel reports as ready, when PendingManualCount is zero, and
    /// false once ReleasedAt is set.
    /// </summary>
    [NotMapped]
    public bool CanRelease => IsSubmitted && ReleasedAt is null && PendingManualCount == 0;

    [NotMapped]
    public string DurationText
    {
        get
        {
            // Keyed on SubmittedAt, not on Status. Both times are converted to local time and
            // shown as hours and minutes, for example "08:00 – 09:30".
            if (SubmittedAt is null)
                return "Sedang berlangsung";
            return $"{StartedAt.ToLocalTime():HH:mm} – {SubmittedAt.Value.ToLocalTime():HH:mm}";
        }
    }

    [NotMapped]
    public int Rank { get; set; }

    [NotMapped]
    public string RankText => IsSubmitted && Rank > 0 ? Rank.ToString() : "—";

    [NotMapped]
    public List<AssessmentAnswer> Answers { get; set; } = new();
}

public class AssessmentResult : AssessmentAttempt
{
}
