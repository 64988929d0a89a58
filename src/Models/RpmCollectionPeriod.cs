/*
 * Maps a school's collection period, with a title, deadline and active flag, to its table and
 * JSON. It also carries list display state: a formatted deadline, an expiry check, a status label,
 * and a result label and detail. The result label and detail raise change notifications through
 * ObservableObject.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolleDex.Models
{
    [Table("rpm_collection_periods")]
    public class RpmCollectionPeriod : ObservableObject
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
        [Column("title")]
        [JsonProperty("title")]
        public string Title { get; set; } = string.Empty;

        [Column("description")]
        [JsonProperty("description")]
        public string? Description { get; set; }

        [Required]
        [Column("deadline")]
        [JsonProperty("deadline")]
        public DateTime Deadline { get; set; }

        [Column("is_active")]
        [JsonProperty("is_active")]
        public bool IsActive { get; set; } = true;

        [Column("academic_year_id")]
        [JsonProperty("academic_year_id")]
        public Guid? AcademicYearId { get; set; }

        [Required]
        [Column("created_by")]
        [JsonProperty("created_by")]
        public Guid CreatedBy { get; set; }

        [Column("created_at")]
        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }

        [Column("updated_at")]
        [JsonProperty("updated_at")]
        public DateTime UpdatedAt { get; set; }

        [NotMapped]
        [JsonProperty("academic_year")]
        public AcademicYear? AcademicYear { get; set; }

        [NotMapped]
        [JsonProperty("creator")]
        public Profile? Creator { get; set; }

        /// <summary>
        /// DeadlineDisplay uses the current culture for month names, since no format provider is
        /// given.
        /// </summary>
        [NotMapped]
        public string DeadlineDisplay => Deadline.ToString("dd MMM yyyy HH:mm");

        /// <summary>
        /// IsExpired compares local DateTime.Now with Deadline as stored, without looking at
        /// Deadline's Kind. It is recomputed on each read and never raises a change notification.
        /// </summary>
        [NotMapped]
        public bool IsExpired => DateTime.Now > Deadline;

        [NotMapped]
        public string StatusDisplay => IsActive ? "Aktif" : "Nonaktif";

        /// <summary>
        /// ResultLabel starts with a default label and ResultDetail starts empty, so
        /// HasResultDetail is false until a non-blank detail is set.
        /// </summary>
        private string _resultLabel = "Belum dikumpulkan";

        [NotMapped]
        public string ResultLabel
        {
            get => _resultLabel;
            set => SetProperty(ref _resultLabel, value);
        }

        private string _resultDetail = string.Empty;

        [NotMapped]
        public string ResultDetail
        {
            get => _resultDetail;
            set
            {
                // SetProperty returns true only when the value actually changed, so
                // HasResultDetail is announced just then. Without this call, bindings to
                // HasResultDetail would not refresh.
                if (SetProperty(ref _resultDetail, value))
                    OnPropertyChanged(nameof(HasResultDetail));
            }
        }

        [NotMapped]
        public bool HasResultDetail => !string.IsNullOrWhiteSpace(ResultDetail);
    }
}
