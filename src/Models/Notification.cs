/*
 * Maps a per-user notification row to its table and JSON. Type is written by enum name through
 * StringEnumConverter and Payload is kept as a free-form JToken. Two computed properties give an
 * icon and a display time.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolleDex.Models
{
    [Table("notifications")]
    public class Notification
    {
        [Key]
        [Column("id")]
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [Required]
        [Column("user_id")]
        [JsonProperty("user_id")]
        public Guid UserId { get; set; }

        [Required]
        [Column("type")]
        [JsonProperty("type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public NotificationType Type { get; set; }

        [Required]
        [Column("title")]
        [JsonProperty("title")]
        public string Title { get; set; } = string.Empty;

        [Column("body")]
        [JsonProperty("body")]
        public string Body { get; set; }

        [Column("payload")]
        [JsonProperty("payload")]
        public JToken Payload { get; set; }

        [Column("is_read")]
        [JsonProperty("is_read")]
        public bool IsRead { get; set; }

        /// <summary>
        /// CreatedAt is set to UTC now when the object is built, and a created_at value read from
        /// JSON replaces it.
        /// </summary>
        [Column("created_at")]
        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Any type not listed, including ones added to the enum later, falls back to the info
        /// icon.
        /// </summary>
        [NotMapped]
        public string TypeIcon => Type switch
        {
            NotificationType.Grade => "📊",
            NotificationType.Assignment => "📝",
            NotificationType.Message => "💬",
            NotificationType.Attendance => "✅",
            _ => "ℹ️"
        };

        /// <summary>
        /// FormattedTime formats CreatedAt as stored, with no UTC-to-local conversion, and takes
        /// its month names from the id-ID culture.
        /// </summary>
        [NotMapped]
        public string FormattedTime => CreatedAt.ToString("dd MMM HH:mm",
            System.Globalization.CultureInfo.GetCultureInfo("id-ID"));
    }
}
