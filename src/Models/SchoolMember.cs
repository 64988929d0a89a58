/*
 * Maps a user's membership and role in one school to table columns and JSON keys, reading and
 * writing the role through UserRoleConverter. School and User are not mapped to columns and have
 * no JSON key attribute.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SolleDex.Converters;
using Newtonsoft.Json;

namespace SolleDex.Models;

[Table("school_members")]
public class SchoolMember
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
    [Column("user_id")]
    [JsonProperty("user_id")]
    public Guid UserId { get; set; }

    [Column("role")]
    [JsonProperty("role")]
    [JsonConverter(typeof(UserRoleConverter))]
    public UserRole Role { get; set; }

    [Column("created_at")]
    [JsonProperty("created_at")]
    public DateTime CreatedAt { get; set; }

    [ForeignKey("SchoolId")]
    [NotMapped]
    public School? School { get; set; }

    [ForeignKey("UserId")]
    [NotMapped]
    public Profile? User { get; set; }
}
