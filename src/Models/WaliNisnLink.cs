/*
 * Maps a link between a wali account and a student, with a status string, and defines the input
 * and outcome of a NISN link request. StatusDisplay turns known statuses into icon labels, and the
 * annotations on LinkNisnRequest check the NISN format.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace SolleDex.Models;

[Table("wali_nisn_links")]
public class WaliNisnLink
{
    [Column("id")]
    [JsonProperty("id")]
    [System.ComponentModel.DataAnnotations.Key]
    public Guid Id { get; set; }

    [Column("wali_id")]
    [JsonProperty("wali_id")]
    public Guid WaliId { get; set; }

    [Column("student_id")]
    [JsonProperty("student_id")]
    public Guid StudentId { get; set; }

    [NotMapped] public Profile? Student { get; set; }

    [Column("status")]
    [JsonProperty("status")]
    public string Status { get; set; } = "active";

    [Column("created_at")]
    [JsonProperty("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    [NotMapped]
    public string StatusDisplay => Status switch
    {
        "active" => "✅ Aktif",
        "pending" => "⏳ Menunggu",
        "rejected" => "❌ Ditolak",
        _ => Status
    };
}

public class LinkNisnRequest
{
    /// <summary>
    /// Together these attributes accept exactly ten digits: empty input fails Required, "12345"
    /// fails the length check, and "12345abcde" passes the length check but fails the pattern.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "NISN harus diisi")]
    [System.ComponentModel.DataAnnotations.StringLength(10, MinimumLength = 10, ErrorMessage = "NISN harus 10 digit")]
    [System.ComponentModel.DataAnnotations.RegularExpression(@"^\d{10}$", ErrorMessage = "NISN harus berupa 10 angka")]
    public string Nisn { get; set; } = string.Empty;
}

public class LinkNisnResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public Guid? StudentId { get; set; }
    public string? StudentName { get; set; }
}
