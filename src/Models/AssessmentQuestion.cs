/*
 * Maps one question row of an assessment and holds the fields for several answer formats side by
 * side: four text options with optional images, a single CorrectAnswer, a CorrectAnswers list,
 * matching Pairs and true/false Statements. Nothing here ties a format to QuestionType, which
 * defaults to "pilihan_ganda". Only the JsonIgnore display properties at the end branch on it, and
 * they format a "stimulus" row differently from a numbered question.
 */
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;

namespace SolleDex.Models;

[Table("assessment_questions")]
public class AssessmentQuestion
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
    [Column("question")]
    [JsonProperty("question")]
    public string Question { get; set; } = string.Empty;

    [Column("option_a")]
    [JsonProperty("option_a")]
    public string? OptionA { get; set; }

    [Column("option_b")]
    [JsonProperty("option_b")]
    public string? OptionB { get; set; }

    [Column("option_c")]
    [JsonProperty("option_c")]
    public string? OptionC { get; set; }

    [Column("option_d")]
    [JsonProperty("option_d")]
    public string? OptionD { get; set; }

    [Column("option_a_image")]
    [JsonProperty("option_a_image")]
    public string? OptionAImage { get; set; }

    [Column("option_b_image")]
    [JsonProperty("option_b_image")]
    public string? OptionBImage { get; set; }

    [Column("option_c_image")]
    [JsonProperty("option_c_image")]
    public string? OptionCImage { get; set; }

    [Column("option_d_image")]
    [JsonProperty("option_d_image")]
    public string? OptionDImage { get; set; }

    [Column("correct_answer")]
    [JsonProperty("correct_answer")]
    public string? CorrectAnswer { get; set; }

    [Column("question_type")]
    [JsonProperty("question_type")]
    public string QuestionType { get; set; } = "pilihan_ganda";

    /// <summary>
    /// Defaults to one point when no score is set.
    /// </summary>
    [Column("score")]
    [JsonProperty("score")]
    public double Score { get; set; } = 1;

    [Column("correct_answers")]
    [JsonProperty("correct_answers")]
    public List<string>? CorrectAnswers { get; set; }

    [Column("pairs")]
    [JsonProperty("pairs")]
    public List<MatchPair>? Pairs { get; set; }

    [Column("statements")]
    [JsonProperty("statements")]
    public List<TfStatement>? Statements { get; set; }

    [Column("sort_order")]
    [JsonProperty("sort_order")]
    public int SortOrder { get; set; }

    [Column("image_url")]
    [JsonProperty("image_url")]
    public string? ImageUrl { get; set; }

    [Column("custom_instruction")]
    [JsonProperty("custom_instruction")]
    public string? CustomInstruction { get; set; }

    [Column("stimulus_id")]
    [JsonProperty("stimulus_id")]
    public Guid? StimulusId { get; set; }

    [Column("created_at")]
    [JsonProperty("created_at")]
    public DateTime CreatedAt { get; set; }

    [Column("updated_at")]
    [JsonProperty("updated_at")]
    public DateTime UpdatedAt { get; set; }

    [ForeignKey("AssessmentId")]
    [NotMapped]
    public Assessment? Assessment { get; set; }

    /// <summary>
    /// Not stored or serialized, and it stays 0 until assigned, so DisplayNumberLabel shows "0" for
    /// a question that was never numbered.
    /// </summary>
    [JsonIgnore]
    [NotMapped]
    public int DisplayNumber { get; set; }

    /// <summary>
    /// Stimulus rows show a fixed label instead of a number. Other rows format with the invariant
    /// culture, so DisplayNumber 12 is always "12" whatever the locale settings are.
    /// </summary>
    [JsonIgnore]
    [NotMapped]
    public string DisplayNumberLabel =>
        QuestionType == "stimulus"
            ? "Bacaan"
            : DisplayNumber.ToString(CultureInfo.InvariantCulture);

    [JsonIgnore]
    [NotMapped]
    public string? StimulusInstruction { get; set; }

    /// <summary>
    /// Exposes StimulusInstruction only on stimulus rows and returns null for ordinary questions
    /// even if it was set.
    /// </summary>
    [JsonIgnore]
    [NotMapped]
    public string? ReadingInstruction =>
        QuestionType == "stimulus" ? StimulusInstruction : null;

    [JsonIgnore]
    [NotMapped]
    public string? StimulusText { get; set; }
}
