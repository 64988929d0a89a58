/*
 * Maps a row of the schools table, its id and name, for both the table attributes and Newtonsoft
 * JSON.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace SolleDex.Models;

[Table("schools")]
public class School
{
    [Key]
    [Column("id")]
    [JsonProperty("id")]
    public Guid Id { get; set; }

    [Column("name")]
    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;
}
