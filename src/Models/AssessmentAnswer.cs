/*
 * Maps one stored answer to a question within a single attempt, tied by AttemptId and QuestionId.
 * IsCorrect and Score are nullable, so an answer can be stored without a verdict or a score.
 * Attempt and Question are NotMapped, so the ORM does not load them and they stay null unless
 * assigned.
 */
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolleDex.Models;

[Table("assessment_answers")]
public class AssessmentAnswer
{
    [Key]
    [Column("id")]
    [JsonProperty("id")]
    public Guid Id { get; set; }

    [Required]
    [Column("attempt_id")]
    [JsonProperty("attempt_id")]
    public Guid AttemptId { get; set; }

    [Required]
    [Column("question_id")]
    [JsonProperty("question_id")]
    public Guid QuestionId { get; set; }

    [Column("answer")]
    [JsonProperty("answer")]
    public string? Answer { get; set; }

    [Column("is_correct")]
    [JsonProperty("is_correct")]
    public bool? IsCorrect { get; set; }

    [Column("score")]
    [JsonProperty("score")]
    public double? Score { get; set; }

    [Column("created_at")]
    [JsonProperty("created_at")]
    public DateTime CreatedAt { get; set; }

    [Column("updated_at")]
    [JsonProperty("updated_at")]
    public DateTime UpdatedAt { get; set; }

    [ForeignKey("AttemptId")]
    [NotMapped]
    public AssessmentAttempt? Attempt { get; set; }

    [ForeignKey("QuestionId")]
    [NotMapped]
    public AssessmentQuestion? Question { get; set; }
}
