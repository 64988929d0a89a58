using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolvoVelData.Models
{
    /// <summary>
    /// Akun login aplikasi TEPAT SATU per profil (invariant INV-11).
    /// FK langsung ke satu profil; bukan GURU/SISWA via pivot.
    /// </summary>
    [Table("Pengguna")]
    public sealed class Pengguna
    {
        /// <summary>
        /// Kept across the table rebuild in the migration, so the Id values stay fixed once an
        /// account exists.
        /// </summary>
        [Key]
        public long Id { get; set; }

        /// <summary>Username login.</summary>
        [Required]
        [MaxLength(100)]
        public string Username { get; set; } = null!;

        /// <summary>
        /// bcrypt(BCrypt.Net-Next, work=12). NULL = akun belum diaktivasi
        /// (wali/siswa). Bukan plaintext, bukan MD5/SHA1 (spek §2.2.1).
        /// </summary>
        [MaxLength(200)]
        public string? PasswordHash { get; set; }

        /// <summary>
        /// Hak akses (menentukan data yang dilihat):
        /// operator_guru / guru / kepala_tahfizh / bendahara / wakasek / admin / wali / siswa.
        /// </summary>
        [Required]
        [MaxLength(30)]
        public string Peran { get; set; } = null!;

        /// <summary>
        /// Tipe profil guru: guru / operator_guru / kepala_tahfizh (memperbaiki
        /// BL-01: kepala tahfizh yang juga guru akan punya peran kepala_tahfizh
        /// tapi TipePengguna=guru).
        /// </summary>
        [MaxLength(20)]
        public string? TipePengguna { get; set; }

        /// <summary>Diisi jika Peran guru → identitas profil guru.</summary>
        public long? AsatidzId { get; set; }
        /// <summary>
        /// AsatidzId is expected to be set for guru roles; the migration's foreign key uses ON
        /// DELETE RESTRICT, so an Asatidz row cannot be deleted while an account points at it.
        /// </summary>
        [ForeignKey(nameof(AsatidzId))]
        public Asatidz? Asatidz { get; set; }

        /// <summary>Diisi jika Peran siswa → identitas profil siswa.</summary>
        public long? SiswaId { get; set; }
        [ForeignKey(nameof(SiswaId))]
        public Siswa? Siswa { get; set; }

        /// <summary>Diisi jika Peran wali → identitas profil walisantri.</summary>
        public long? WalisantriId { get; set; }
        [ForeignKey(nameof(WalisantriId))]
        public Walisantri? Walisantri { get; set; }

        /// <summary>
        /// Identitas profil non-guru/non-siswa (admin/wali/bendahara/tata_usaha) —
        /// kolom unik entitas terkait, dikonversi ke string di EF (v1.1.89):
        /// wali = Walisantri.NoSeriKeluarga; tata_usaha = Tatausaha.Nip.
        /// NULL jika tidak ada profil khusus.
        /// </summary>
        [MaxLength(20)]
        public string? RefId { get; set; }

        /// <summary>
        /// New accounts are active unless set otherwise; the column is NOT NULL in the table.
        /// </summary>
        public bool IsActive { get; set; } = true;

        /// <summary>
        /// Defaults use UTC; UpdatedAt has to be set again by the caller on every change.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }
}
