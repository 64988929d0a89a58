/*
 * Maps a monitoring indicator, with its name, type, active flag, sort order and week number, to
 * table columns and snake_case JSON keys.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SolleDex.Converters;
using Newtonsoft.Json;

namespace SolleDex.Models;

[Table("monitoring_indicators")]
public class MonitoringIndicator
{
    [Key]
    [Column("id")]
    [JsonProperty("id")]
    public Guid Id { get; set; }

    [Required]
    [Column("name")]
    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The type is read and written through MonitoringTypeConverter instead of the default enum
    /// handling, so JSON for this key has to be in the form that converter expects.
    /// </summary>
    [Column("type")]
    [JsonProperty("type")]
    [JsonConverter(typeof(MonitoringTypeConverter))]
    public MonitoringType Type { get; set; }

    /// <summary>
    /// Starts as true, so JSON without an is_active key gives an active indicator.
    /// </summary>
    [Column("is_active")]
    [JsonProperty("is_active")]
    public bool IsActive { get; set; } = true;

    [Column("sort_order")]
    [JsonProperty("sort_order")]
    public int SortOrder { get; set; }

    [Column("week_number")]
    [JsonProperty("week_number")]
    public int WeekNumber { get; set; }

    /// <summary>
    /// Kind of indicator shown in the recap: "academic", "health" or "action".
    /// </summary>
    [Column("indicator_type")]
    [JsonProperty("indicator_type")]
    public string? IndicatorType { get; set; }

    [Column("created_at")]
    [JsonProperty("created_at")]
    public DateTime CreatedAt { get; set; }
}
