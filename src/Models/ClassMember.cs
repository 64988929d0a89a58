/*
 * Describes one student's membership in one class room, keyed by both ids, with table column names
 * and matching snake_case JSON keys. The two navigation properties are not mapped to columns and
 * are filled from JSON only when the nested class_room or student object is present.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace SolleDex.Models;

[Table("class_members")]
public class ClassMember
{
    [Key]
    [Column("id")]
    [JsonProperty("id")]
    public Guid Id { get; set; }

    [Required]
    [Column("class_room_id")]
    [JsonProperty("class_room_id")]
    public Guid ClassRoomId { get; set; }

    [Required]
    [Column("student_id")]
    [JsonProperty("student_id")]
    public Guid StudentId { get; set; }

    [Column("roll_number")]
    [JsonProperty("roll_number")]
    public int? RollNumber { get; set; }

    [Column("created_at")]
    [JsonProperty("created_at")]
    public DateTime CreatedAt { get; set; }

    [ForeignKey("ClassRoomId")]
    [NotMapped]
    [JsonProperty("class_room")]
    public ClassRoom? ClassRoom { get; set; }

    [ForeignKey("StudentId")]
    [NotMapped]
    [JsonProperty("student")]
    public Profile? Student { get; set; }
}
