/*
 * Maps a school's subject, with its name, optional code and category, to table columns and
 * snake_case JSON keys.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace SolleDex.Models;

[Table("subjects")]
public class Subject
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
    [Column("name")]
    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;

    [Column("code")]
    [JsonProperty("code")]
    public string? Code { get; set; }

    /// <summary>
    /// A plain string rather than an enum. It defaults to "wajib" when the JSON omits category, the
    /// same default SchoolSubject uses.
    /// </summary>
    [Column("category")]
    [JsonProperty("category")]
    public string Category { get; set; } = "wajib";

    [Column("created_at")]
    [JsonProperty("created_at")]
    public DateTime CreatedAt { get; set; }
}
