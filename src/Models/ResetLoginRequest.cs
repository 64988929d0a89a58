/*
 * Maps a request tied to an assessment, a student and a teacher. It has a string status that
 * starts as pending, and a decision time and decider that stay null until set. The related objects
 * have JSON names but no columns. The name and title properties fall back to Unknown, N/A or a
 * dash when those objects are absent.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolleDex.Models
{
    [Table("assessment_reset_login_requests")]
    public class ResetLoginRequest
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

        [Required]
        [Column("teacher_id")]
        [JsonProperty("teacher_id")]
        public Guid TeacherId { get; set; }

        [Column("reason")]
        [JsonProperty("reason")]
        public string? Reason { get; set; }

        /// <summary>
        /// Status is a free string. StatusDisplay maps pending, approved and rejected only when
        /// written exactly in lower case, and shows any other value, including different casing,
        /// unchanged.
        /// </summary>
        [Column("status")]
        [JsonProperty("status")]
        public string Status { get; set; } = "pending";

        /// <summary>
        /// RequestedAt takes UTC now when the object is built, not when a row is stored, and a
        /// requested_at value read from JSON replaces it.
        /// </summary>
        [Column("requested_at")]
        [JsonProperty("requested_at")]
        public DateTime RequestedAt { get; set; } = DateTime.UtcNow;

        [Column("decided_at")]
        [JsonProperty("decided_at")]
        public DateTime? DecidedAt { get; set; }

        [Column("decided_by")]
        [JsonProperty("decided_by")]
        public Guid? DecidedBy { get; set; }

        [ForeignKey("AssessmentId")]
        [NotMapped]
        [JsonProperty("assessment")]
        public Assessment? Assessment { get; set; }

        [ForeignKey("StudentId")]
        [NotMapped]
        [JsonProperty("student")]
        public Profile? Student { get; set; }

        [ForeignKey("TeacherId")]
        [NotMapped]
        [JsonProperty("teacher")]
        public Profile? Teacher { get; set; }

        [NotMapped]
        public string StudentName => Student?.FullName ?? "Unknown";

        [NotMapped]
        public string AssessmentTitle => Assessment?.Title ?? "N/A";

        [NotMapped]
        public string TeacherName => Teacher?.FullName ?? "-";

        [NotMapped]
        public string StatusDisplay => Status switch
        {
            "pending" => "Menunggu",
            "approved" => "Disetujui",
            "rejected" => "Ditolak",
            _ => Status
        };
    }
}
