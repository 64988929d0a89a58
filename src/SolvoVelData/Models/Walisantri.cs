using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolvoVelData.Models
{
    /// <summary>
    /// Guardian profile that Pengguna.WalisantriId points at; only the key its foreign key needs.
    /// </summary>
    [Table("Walisantri")]
    public sealed class Walisantri
    {
        [Key]
        public long Id { get; set; }
    }
}
