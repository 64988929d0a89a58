/*
 * Maps the rpm_submissions and rpm_grades tables to objects whose columns and JSON names are the
 * same snake_case keys, and adds an rpc stats result and two editable form models. RpmSubmission
 * can carry an embedded teacher and grade that are not table columns, and its computed properties
 * get the display text and the edit and grade rules from Status alone. The two form models copy a
 * stored record into properties that raise change notifications, and IsNew tells apart a form for
 * a record that has no Id yet.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolleDex.Models
{
    /// <summary>
    /// A teacher's lesson-plan file for one collection period. Status runs "pending" → "approved"
    /// or "rejected" by the operator; the head grades approved ones in rpm_grades.
    /// </summary>
    [Table("rpm_submissions")]
    public class RpmSubmission
    {
        [Key]
        [Column("id")]
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [Column("period_id")]
        [JsonProperty("period_id")]
        public Guid PeriodId { get; set; }

        [Column("teacher_id")]
        [JsonProperty("teacher_id")]
        public Guid TeacherId { get; set; }

        [Column("school_id")]
        [JsonProperty("school_id")]
        public Guid SchoolId { get; set; }

        [Column("file_url")]
        [JsonProperty("file_url")]
        public string? FileUrl { get; set; }

        [Column("file_name")]
        [JsonProperty("file_name")]
        public string? FileName { get; set; }

        [Column("notes")]
        [JsonProperty("notes")]
        public string? Notes { get; set; }

        [Column("operator_notes")]
        [JsonProperty("operator_notes")]
        public string? OperatorNotes { get; set; }

        /// <summary>
        /// A new object starts as "pending", so CanEdit is true and CanGrade false until Status
        /// changes; any value other than the three known ones shows as itself in StatusDisplay.
        /// </summary>
        [Column("status")]
        [JsonProperty("status")]
        public string Status { get; set; } = "pending";

        /// <summary>
        /// Not nullable, so a JSON row without submitted_at leaves DateTime.MinValue here rather
        /// than null.
        /// </summary>
        [Column("submitted_at")]
        [JsonProperty("submitted_at")]
        public DateTime SubmittedAt { get; set; }

        /// <summary>
        /// Nullable, so a row with no approver reads as null instead of Guid.Empty.
        /// </summary>
        [Column("approved_by")]
        [JsonProperty("approved_by")]
        public Guid? ApprovedBy { get; set; }

        [Column("approved_at")]
        [JsonProperty("approved_at")]
        public DateTime? ApprovedAt { get; set; }

        [Column("created_at")]
        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }

        [Column("updated_at")]
        [JsonProperty("updated_at")]
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Not a table column; filled only when the JSON carries an embedded "teacher" object,
        /// otherwise null.
        /// </summary>
        [NotMapped]
        [JsonProperty("teacher")]
        public Profile? Teacher { get; set; }

        /// <summary>
        /// Not a table column; when no "grade" object is embedded this stays null and ResultDetail
        /// leaves out the head's feedback.
        /// </summary>
        [NotMapped]
        [JsonProperty("grade")]
        public RpmGrade? Grade { get; set; }

        /// <summary>
        /// A blank or whitespace-only URL counts as no file, and FileLabel relies on this before
        /// its FileUrl! access; for example, "a/b/Modul%20Ajar.pdf?t=1" with no FileName gives
        /// "Modul Ajar.pdf".
        /// </summary>
        [NotMapped]
        public bool HasFile => !string.IsNullOrWhiteSpace(FileUrl);

        /// <summary>
        /// The stored file name, else the last segment of the file URL.
        /// </summary>
        [NotMapped]
        public string? FileLabel => !string.IsNullOrWhiteSpace(FileName) ? FileName
            : HasFile ? Uri.UnescapeDataString(FileUrl!.Split('?')[0].TrimEnd('/').Split('/')[^1]) : null;

        /// <summary>
        /// The head grades only what the operator has approved.
        /// </summary>
        [NotMapped]
        public bool CanGrade => Status == "approved";

        /// <summary>
        /// A teacher may replace the file until the operator approves it.
        /// </summary>
        [NotMapped]
        public bool CanEdit => Status != "approved";

        /// <summary>
        /// Indonesian label for each known status; any other value is shown unchanged.
        /// </summary>
        [NotMapped]
        public string StatusDisplay => Status switch
        {
            "pending" => "Menunggu persetujuan",
            "approved" => "Disetujui",
            "rejected" => "Ditolak",
            _ => Status
        };

        /// <summary>
        /// An unknown status gets the generic note emoji.
        /// </summary>
        [NotMapped]
        public string StatusEmoji => Status switch
        {
            "pending" => "⏳",
            "approved" => "✅",
            "rejected" => "❌",
            _ => "📝"
        };

        /// <summary>
        /// The operator's note and the head's feedback, for the teacher's own list.
        /// </summary>
        [NotMapped]
        public string ResultDetail => string.Join(" · ", new[]
        {
            string.IsNullOrWhiteSpace(OperatorNotes) ? null : "Operator: " + OperatorNotes,
            string.IsNullOrWhiteSpace(Grade?.Feedback) ? null : "Kepala sekolah: " + Grade!.Feedback
        }.Where(part => part != null));
    }

    /// <summary>
    /// The head's grade of one approved submission, linked by SubmissionId and also holding the
    /// teacher and period ids.
    /// </summary>
    [Table("rpm_grades")]
    public class RpmGrade
    {
        [Key]
        [Column("id")]
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [Column("submission_id")]
        [JsonProperty("submission_id")]
        public Guid SubmissionId { get; set; }

        [Column("teacher_id")]
        [JsonProperty("teacher_id")]
        public Guid TeacherId { get; set; }

        [Column("period_id")]
        [JsonProperty("period_id")]
        public Guid PeriodId { get; set; }

        /// <summary>
        /// The grade is free text, not a number, and nullable; nothing here checks its value.
        /// </summary>
        [Column("grade")]
        [JsonProperty("grade")]
        public string? Grade { get; set; }

        [Column("feedback")]
        [JsonProperty("feedback")]
        public string? Feedback { get; set; }

        /// <summary>
        /// Not nullable, so a row read without graded_by holds Guid.Empty.
        /// </summary>
        [Column("graded_by")]
        [JsonProperty("graded_by")]
        public Guid GradedBy { get; set; }

        [Column("graded_at")]
        [JsonProperty("graded_at")]
        public DateTime GradedAt { get; set; }

        [Column("created_at")]
        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// Result of the get_rpm_period_stats rpc: how many teachers stand in each state.
    /// </summary>
    public class RpmPeriodStats
    {
        /// <summary>
        /// The four counts are read as the rpc returns them; nothing here makes them add up to a
        /// total.
        /// </summary>
        [JsonProperty("approved")]
        public int Approved { get; set; }

        [JsonProperty("pending")]
        public int Pending { get; set; }

        [JsonProperty("rejected")]
        public int Rejected { get; set; }

        [JsonProperty("not_submitted")]
        public int NotSubmitted { get; set; }
    }

    /// <summary>
    /// Editable copy of a collection period for the operator's form.
    /// </summary>
    public class RpmPeriodFormModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        /// <summary>
        /// Backing fields for the properties below; SetProperty raises PropertyChanged only when
        /// the new value differs.
        /// </summary>
        private Guid _id;
        private string _title = string.Empty;
        private string? _description;
        /// <summary>
        /// Set when the form object is built, so a new period's deadline starts at the local date
        /// and time of that moment.
        /// </summary>
        private DateTime _deadline = DateTime.Now;
        private Guid? _academicYearId;
        /// <summary>
        /// A new period starts active.
        /// </summary>
        private bool _isActive = true;

        public Guid Id { get => _id; set => SetProperty(ref _id, value); }
        public string Title { get => _title; set => SetProperty(ref _title, value); }
        public string? Description { get => _description; set => SetProperty(ref _description, value); }
        public DateTime Deadline { get => _deadline; set => SetProperty(ref _deadline, value); }
        public Guid? AcademicYearId { get => _academicYearId; set => SetProperty(ref _academicYearId, value); }
        public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }
        /// <summary>
        /// True only while Id is Guid.Empty, as for a form built with new() rather than from a
        /// stored period.
        /// </summary>
        public bool IsNew => Id == Guid.Empty;

        /// <summary>
        /// Copies the stored values through the setters; later edits change only the form, not the
        /// period it came from.
        /// </summary>
        public static RpmPeriodFormModel FromPeriod(RpmCollectionPeriod period) => new()
        {
            Id = period.Id,
            Title = period.Title,
            Description = period.Description,
            Deadline = period.Deadline,
            AcademicYearId = period.AcademicYearId,
            IsActive = period.IsActive
        };
    }

    /// <summary>
    /// Editable copy of a submission for the teacher's upload form.
    /// </summary>
    public class RpmSubmissionFormModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        private Guid _id;
        private Guid _periodId;
        private string? _fileUrl;
        private string? _fileName;
        private string? _notes;

        public Guid Id { get => _id; set => SetProperty(ref _id, value); }
        public Guid PeriodId { get => _periodId; set => SetProperty(ref _periodId, value); }
        public string? FileUrl { get => _fileUrl; set => SetProperty(ref _fileUrl, value); }
        public string? FileName { get => _fileName; set => SetProperty(ref _fileName, value); }
        public string? Notes { get => _notes; set => SetProperty(ref _notes, value); }
        /// <summary>
        /// True only while Id is Guid.Empty, as for a form built with new() rather than from a
        /// stored submission.
        /// </summary>
        public bool IsNew => Id == Guid.Empty;

        /// <summary>
        /// Copies only the fields a teacher edits; status, operator notes and timestamps stay on
        /// the submission.
        /// </summary>
        public static RpmSubmissionFormModel FromSubmission(RpmSubmission submission) => new()
        {
            Id = submission.Id,
            PeriodId = submission.PeriodId,
            FileUrl = submission.FileUrl,
            FileName = submission.FileName,
            Notes = submission.Notes
        };
    }
}
