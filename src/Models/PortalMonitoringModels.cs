/*
 * Holds display data for score input events, a teacher's subject duties, score progress per
 * subject assignment and filled scores, plus a mapped student and guardian link. Most string
 * fields start with placeholder text, so an item that is never filled in still shows something.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Newtonsoft.Json;

namespace SolleDex.Models;

public class ScoreInputEvent
{
    public Guid Id { get; set; }
    public string TeacherName { get; set; } = "Guru";
    public string ClassName { get; set; } = "Kelas";
    public string SubjectName { get; set; } = "Mapel";
    public string StudentName { get; set; } = "Siswa";
    public string CategoryLabel { get; set; } = "Nilai";
    public string Title { get; set; } = "";
    public string ScoreText { get; set; } = "";
    public DateTime UpdatedAt { get; set; }
}

public class TeacherSubjectDuty
{
    public Guid Id { get; set; }
    public Guid ClassRoomId { get; set; }
    public string SubjectName { get; set; } = "Mapel";
    public string ClassName { get; set; } = "Kelas";
    public bool IsAssistant { get; set; }
    /// <summary>
    /// Depends only on IsAssistant: true picks the assistant label and false picks the
    /// subject-teacher label.
    /// </summary>
    public string RoleLabel => IsAssistant ? "Guru pendamping" : "Guru mapel";

    public int Percent { get; set; }
    public string PercentLabel => $"{Percent}%";
}

/// <summary>Hitung cepat progres nilai (per penugasan mapel).</summary>
public class ScoreProgressEntry
{
    public Guid ClassSubjectId { get; set; }
    public Guid? TeacherId { get; set; }
    public Guid? AssistantTeacherId { get; set; }
    public int Filled { get; set; }
    public int Expected { get; set; }
    /// <summary>
    /// Gives Filled as a percentage of Expected, capped at 100, and returns 0 when Expected is 0 or
    /// less so there is no division by zero. Math.Round rounds halves to even, so 1 of 8 is 12.5
    /// and gives 12; 7 of 9 gives 78; 12 of 10 gives 100.
    /// </summary>
    public int Percent => Expected > 0 ? Math.Min(100, (int)Math.Round(Filled * 100.0 / Expected)) : 0;
}

public class FilledScore
{
    public Guid StudentId { get; set; }
    public string StudentName { get; set; } = "Siswa";
    public string Nisn { get; set; } = "—";
    public string Category { get; set; } = "";
    public string Title { get; set; } = "";
    public string ScoreText { get; set; } = "";

    /// <summary>
    /// Joins category and title with a bar, so scores that share both fall into one column;
    /// category "UH" with an empty title gives "UH|".
    /// </summary>
    public string ColumnKey => Category + "|" + Title;

    /// <summary>Judul tampilan.</summary>
    public string Header
    {
        // Uses the title and falls back to the category when the title is blank or whitespace.
        get
        {
            if (!string.IsNullOrWhiteSpace(Title))
            {
                return Title;
            }
            return Category;
        }
    }
}

[Table("student_guardians")]
public class StudentGuardian
{
    [Key]
    [Column("id")]
    [JsonProperty("id")]
    public Guid Id { get; set; }
    [Required]
    [Column("guardian_id")]
    [JsonProperty("guardian_id")]
    public Guid GuardianId { get; set; }
    [Required]
    [Column("student_id")]
    [JsonProperty("student_id")]
    public Guid StudentId { get; set; }
    [Column("relationship")]
    [JsonProperty("relationship")]
    public string? Relationship { get; set; }
    [Column("created_at")]
    [JsonProperty("created_at")]
    public DateTime CreatedAt { get; set; }

    [ForeignKey("GuardianId")]
    [NotMapped]
    [JsonProperty("guardian")]
    public Profile? Guardian { get; set; }
    [ForeignKey("StudentId")]
    [NotMapped]
    [JsonProperty("student")]
    public Profile? Student { get; set; }
}
