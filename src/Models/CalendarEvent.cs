/*
 * Maps a calendar event row, with matching column and JSON names on each stored field. New
 * instances default to an all-day event of type "academic" with the color "#0F5D3A". EventDate is
 * required, and EndDate stays optional.
 */
using Newtonsoft.Json;

namespace SolleDex.Models;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

[Table("calendar_events")]
public class CalendarEvent
{
    [Key]
    [Column("id")]
    [JsonProperty("id")]
    public Guid Id { get; set; }

    [Required]
    [Column("title")]
    [JsonProperty("title")]
    public string Title { get; set; } = string.Empty;

    [Column("description")]
    [JsonProperty("description")]
    public string? Description { get; set; }

    [Column("event_type")]
    [JsonProperty("event_type")]
    public string EventType { get; set; } = "academic";

    [Required]
    [Column("event_date")]
    [JsonProperty("event_date")]
    public DateTime EventDate { get; set; }

    [Column("end_date")]
    [JsonProperty("end_date")]
    public DateTime? EndDate { get; set; }

    [Column("is_all_day")]
    [JsonProperty("is_all_day")]
    public bool IsAllDay { get; set; } = true;

    [Column("location")]
    [JsonProperty("location")]
    public string? Location { get; set; }

    [Column("color")]
    [JsonProperty("color")]
    public string Color { get; set; } = "#0F5D3A";

    /// <summary>
    /// CreatedBy is nullable, so an event can exist with no recorded creator. Creator is NotMapped
    /// and stays null unless something assigns it.
    /// </summary>
    [Column("created_by")]
    [JsonProperty("created_by")]
    public Guid? CreatedBy { get; set; }

    [Column("created_at")]
    [JsonProperty("created_at")]
    public DateTime CreatedAt { get; set; }

    [Column("updated_at")]
    [JsonProperty("updated_at")]
    public DateTime UpdatedAt { get; set; }

    [ForeignKey("CreatedBy")]
    [NotMapped]
    public Profile? Creator { get; set; }
}
