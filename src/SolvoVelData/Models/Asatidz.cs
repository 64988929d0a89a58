using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolvoVelData.Models
{
    /// <summary>
    /// Teacher profile that Pengguna.AsatidzId points at; only the key its foreign key needs.
    /// </summary>
    [Table("Asatidz")]
    public sealed class Asatidz
    {
        [Key]
        public long Id { get; set; }
    }
}
