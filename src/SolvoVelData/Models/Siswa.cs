using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolvoVelData.Models
{
    /// <summary>
    /// Student profile that Pengguna.SiswaId points at; only the key its foreign key needs.
    /// </summary>
    [Table("Siswa")]
    public sealed class Siswa
    {
        [Key]
        public long Id { get; set; }
    }
}
