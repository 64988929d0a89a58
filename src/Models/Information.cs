/*
 * Maps an information post by a teacher, with title, content, a pinned flag and creation and
 * update times, to table columns and snake_case JSON keys.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace SolleDex.Models;

[Table("informations")]
public class Information
{
    [Key]
    [Column("id")]
    [JsonProperty("id")]
    public Guid Id { get; set; }

    [Required]
    [Column("teacher_id")]
    [JsonProperty("teacher_id")]
    public Guid TeacherId { get; set; }

    /// <summary>
    /// Nullable, so a post can exist without a class room id; a missing or null class_room_id key
    /// leaves it null.
    /// </summary>
    [Column("class_room_id")]
    [JsonProperty("class_room_id")]
    public Guid? ClassRoomId { get; set; }

    [Required]
    [Column("title")]
    [JsonProperty("title")]
    public string Title { get; set; } = string.Empty;

    [Required]
    [Column("content")]
    [JsonProperty("content")]
    public string Content { get; set; } = string.Empty;

    [Column("is_pinned")]
    [JsonProperty("is_pinned")]
    public bool IsPinned { get; set; }

    [Column("created_at")]
    [JsonProperty("created_at")]
    public DateTime CreatedAt { get; set; }

    [Column("updated_at")]
    [JsonProperty("updated_at")]
    public DateTime UpdatedAt { get; set; }
}
