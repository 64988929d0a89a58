/*
 * Holds the sidebar menu for each user role as static lists of headed groups, each group holding
 * items with a label, route, icon and description. GetMenuByRole passes a role string to
 * BaseMenuByRole, whose switch picks one of the six static menu lists, and returns a new list over
 * that menu's group objects. Two pairs of role strings share a menu, and any string without a
 * match yields an empty list. Group order, and item order within each group, follow the order
 * written in the collection expressions, so editing that order changes what callers receive.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolleDex.Constants
{
    /// <summary>
    /// One sidebar entry: Label is the shown text, Route the path the entry points to, Icon a short
    /// string (an emoji in most entries) and Description an optional subtitle that is null when
    /// omitted. Every entry in the menus below passes a description, but code that reads
    /// Description should still allow null. As a positional record it compares by value, so two
    /// items with the same four strings are equal. Within one role's menu the routes share a
    /// prefix: /dashboard for the operator menu, and /kepala, /tu, /guru, /siswa and /wali for the
    /// others.
    /// </summary>
    public record MenuItem(string Label, string Route, string Icon, string? Description = null);

    /// <summary>
    /// A headed section of the sidebar; Label is the heading, written in capitals throughout the
    /// menus below. Record equality compares Items by reference, not by content, so two groups with
    /// identical entries held in different list instances are not equal. The Items list is mutable
    /// and is the same instance every caller of GetMenuByRole receives for that role, so adding or
    /// removing items through it changes the static menu for all later calls.
    /// </summary>
    public record MenuGroup(string Label, List<MenuItem> Items);

    /// <summary>
    /// Definisi menu sidebar per role.
    /// </summary>
    public static class MenuConstants
    {
        /// <summary>
        /// Returns the sidebar groups for a role string such as "guru" or "wali_murid". Matching is
        /// exact and case-sensitive: "Guru", " guru" or null fall through to an empty list rather
        /// than throwing. For example, GetMenuByRole("guru_pendamping") yields the same six groups
        /// as GetMenuByRole("guru"), from UTAMA through AKUN, while GetMenuByRole("super_admin")
        /// yields the operator's six groups from UTAMA through SISTEM.
        /// </summary>
        public static List<MenuGroup> GetMenuByRole(string role)
        {
            // ToList copies the chosen list into a new List, so a caller may add, remove or
            // reorder groups in the result without touching the static field. The copy is shallow:
            // the MenuGroup records and their Items lists are shared with the static menu, so
            // changes made to a group's Items still reach every later caller.
            return BaseMenuByRole(role).ToList();
        }

        /// <summary>
        /// super_admin and operator both map to OperatorMenu, kepala_sekolah to KepalaMenu, tu to
        /// TuMenu, guru and guru_pendamping both to GuruMenu, siswa to SiswaMenu and wali_murid to
        /// WaliMenu. The discard arm catches every other value, including null, and its empty
        /// collection expression builds a fresh empty List each call, so GetMenuByRole never
        /// returns null. A new menu field is only reachable once an arm here returns it. The fields
        /// are first read when this runs, after static initialization, so their position below this
        /// method does not matter.
        /// </summary>
        private static List<MenuGroup> BaseMenuByRole(string role) => role switch
        {
            "super_admin" or "operator" => OperatorMenu,
            "kepala_sekolah"             => KepalaMenu,
            "tu"                         => TuMenu,
            "guru" or "guru_pendamping"  => GuruMenu,
            "siswa"                      => SiswaMenu,
            "wali_murid"                 => WaliMenu,
            _                            => []
        };

        // ─── Operator ─────────────────────────────────────────
        public static readonly List<MenuGroup> OperatorMenu =
        [
            new MenuGroup("UTAMA",
                [new MenuItem("Dashboard", "/dashboard", "📊", "Ringkasan & statistik"),
                 new MenuItem("Kehadiran", "/dashboard/kehadiran", "📅", "Rekap bulanan & pengajuan izin")]),
            new MenuGroup("DATA SEKOLAH",
                [new MenuItem("Pengguna",  "/dashboard/users",    "👥", "Staf, admin, wali murid"),
                 new MenuItem("Guru",      "/dashboard/teachers", "👨‍🏫", "Data tenaga pengajar"),
                 new MenuItem("Pendataan Guru", "/dashboard/pendataan-guru", "📋", "Periksa pengajuan dan buat akun guru"),
                 new MenuItem("Siswa",     "/dashboard/students", "👨‍🎓", "Data peserta didik"),
                 new MenuItem("Daftar Alumni",  "/dashboard/alumni",   "👨‍🎓", "Lulusan dan riwayat pendidikan"),
                 new MenuItem("Ekskul",    "/dashboard/ekskul",   "🏅", "Kelola daftar ekstrakurikuler sekolah"),
                 new MenuItem("Kelas",     "/dashboard/classes",  "🏫", "Ruang kelas & siswa"),
                 new MenuItem("Mapel",     "/dashboard/subjects", "📚", "Mapel wajib & muatan lokal")]),
            new MenuGroup("AKADEMIK",
                [new MenuItem("Tahun Ajaran", "/dashboard/academic", "📅", "Periode & semester"),
                 new MenuItem("Persetujuan Kenaikan Kelas", "/dashboard/promotions", "📋", "Tinjau pengajuan otomatis sistem"),
                 new MenuItem("Kalender Akademik", "/dashboard/calendar", "📆", "Agenda & event"),
                 new MenuItem("Jadwal Mapel", "/dashboard/jadwal-mapel", "📅", "Hari dan jam pelajaran setiap kelas"),
                 new MenuItem("Pengumpulan RPM", "/dashboard/rpm", "📋", "Kelola periode & persetujuan RPM")]),
            new MenuGroup("PENILAIAN & ASESMEN",
                [new MenuItem("Input Nilai",       "/dashboard/input-nilai",    "✏️", "Cek nilai per guru dan mapel"),
                 new MenuItem("Bank Soal & Asesmen", "/dashboard/asesmen", "📝", "Buat & kelola asesmen guru"),
                 new MenuItem("Live & Hasil Asesmen", "/dashboard/live-asesmen", "👁️", "Pantau live & hasil ujian guru"),
                 new MenuItem("Persetujuan Reset Login",  "/dashboard/persetujuan-ujian", "🛡️", "Setujui reset login asesmen guru")]),
            new MenuGroup("RAPORT",
                [new MenuItem("Export Rekap", "/dashboard/export-rekap", "📥", "Unduh rekap seluruh kelas")]),
            new MenuGroup("SISTEM",
                [new MenuItem("Pengaturan", "/dashboard/settings", "⚙️", "Konfigurasi sistem")])
        ];

        // ─── Kepala Sekolah ───────────────────────────────────
        public static readonly List<MenuGroup> KepalaMenu =
        [
            new MenuGroup("UTAMA",
                [new MenuItem("Dashboard", "/kepala", "📊", "Ringkasan sekolah"),
                 new MenuItem("Kehadiran", "/kepala/kehadiran", "📅", "Rekap bulanan & pengajuan izin")]),
            new MenuGroup("DATA SEKOLAH",
                [new MenuItem("Guru",  "/kepala/guru",  "👨‍🏫", "Daftar guru"),
                 new MenuItem("Kelas", "/kepala/kelas", "🏫", "Daftar kelas")]),
            new MenuGroup("MONITORING",
                [new MenuItem("Aktivitas Guru",	 "/kepala/aktivitas-guru",	"⚡", "Pantau aktivitas guru"),
				 new MenuItem("Progres Input Nilai", "/kepala/progres-nilai", "✏️", "Pantau prosentase capaian input nilai guru"),
				 new MenuItem("Aktivitas Wali",		"/kepala/aktivitas-wali",	"⚡", "Pantau wali kelas"),
                 new MenuItem("Progres RPM",        "/kepala/rpm",              "⭐", "Pantau pengumpulan dan kinerja guru"),
                 new MenuItem("Pengingat Monitoring", "/kepala/pengingat-monitoring", "🔔", "Kirim pengingat monitoring")]),
            new MenuGroup("RAPORT",
                [new MenuItem("Antrian TTD", "/kepala/antrian-ttd", "✍️", "Tinjau pengajuan rapor per kelas"),
                 new MenuItem("PIN TTD",  "/kepala/ttd-digital",    "✍️", "Buat dan ganti PIN TTD pribadi")]),
            new MenuGroup("AKUN",
                [new MenuItem("Profil Pribadi", "/kepala/profile", "👤", "Lihat profil saya")])
        ];

        // ─── Tata Usaha ───────────────────────────────────────
        public static readonly List<MenuGroup> TuMenu =
        [
            new MenuGroup("UTAMA",
                [new MenuItem("Beranda",          "/tu",                   "📊", "Ringkasan kehadiran sekolah"),
                 new MenuItem("Agenda Kegiatan",  "/tu/agenda-kegiatan",   "",   "Buat kegiatan, buka absensi, dan rekap peserta")]),
            new MenuGroup("ABSENSI HARIAN",
                [new MenuItem("Absensi Siswa",    "/tu/absensi-siswa",  "👨‍🎓", "Catat dan pantau kehadiran siswa"),
                 new MenuItem("Absensi Guru & Staf",   "/tu/absensi-guru",  "👨‍🏫", "Absensi harian, rekap bulanan, izin dan hari libur")]),
            new MenuGroup("PENGATURAN",
                [new MenuItem("Jadwal Guru",  "/tu/jadwal-piket",   "📅", "Atur jam harian dan jadwal piket guru"),
                 new MenuItem("Hari Libur Guru",            "/tu/hari-libur",        "",  "Kelola hari besar dan libur absensi guru"),
                 new MenuItem("Status Absensi Guru",        "/tu/status-absensi",    "⚙️", "Aktifkan atau nonaktifkan absensi"),
                 new MenuItem("Mesin Absensi",               "/tu/mesin-absensi",     "📋", "Kelola pengguna dan sinkronisasi mesin")]),
            new MenuGroup("AKUN",
                [new MenuItem("Profil Saya",      "/tu/profil",        "👤", "Data diri dan akun saya")])
        ];

        // ─── Guru ─────────────────────────────────────────────
        public static readonly List<MenuGroup> GuruMenu =
        [
            new MenuGroup("UTAMA",
	            [new MenuItem("Dashboard", "/guru", "📊", "Ringkasan kelas saya"),
                 new MenuItem("Kehadiran", "/guru/kehadiran", "📅", "Rekap bulanan & pengajuan izin"),
                 new MenuItem("Agenda Kegiatan", "/guru/agenda-kegiatan", "", "Absensi kegiatan dan riwayat kehadiran saya"),
                 new MenuItem("Jadwal Piket Saya", "/guru/jadwal-piket", "📅", "Hari piket serta jam datang dan pulang saya"),
                 new MenuItem("Absen Siswa", "/guru/absensi-siswa", "📋", "Absensi kelas dan rekap raport")]),
            new MenuGroup("MENGAJAR",
                [new MenuItem("Kelas Saya",    "/guru/classes",  "🏫", "Daftar kelas saya"),
                 new MenuItem("Data Siswa Kelas",   "/guru/data-siswa", "👥", "Edit nama wali murid"),
                 new MenuItem("Monitoring", "/guru/monitoring", "📊", "Catatan kemajuan siswa"),
                 new MenuItem("Pengumpulan RPM", "/guru/rpm", "📋", "Unggah dan pantau RPM"),
                 new MenuItem("Informasi", "/guru/informasi", "ℹ️", "Berita & pengumuman")]),
            new MenuGroup("PENILAIAN & CBT",
                [new MenuItem("Nilai Siswa", "/guru/nilai-sts", "🧮", "Input nilai mapel siswa"),
                 new MenuItem("Bank Soal & Asesmen", "/guru/asesmen", "📋", "Kelola bank soal dan CBT siswa"),
                 new MenuItem("Live & Hasil Asesmen", "/guru/live-asesmen", "👁️", "Pantau ujian dan hasil siswa"),
                 new MenuItem("Persetujuan Ujian", "/guru/persetujuan-ujian", "✅", "Setujui reset login")]),
            new MenuGroup("RAPORT",
                [new MenuItem("PIN TTD",        "/guru/ttd-digital",       "✍️", "Buat dan ganti PIN TTD pribadi"),
                 new MenuItem("Raport Akademik", "/guru/raport/akademik", "📄", "Akhir semester & TTD digital"),
                 new MenuItem("Raport Mid Semester", "/guru/raport/mid-semester", "✍️", "Tengah semester & TTD digital"),
                 new MenuItem("Raport Bintang Prestasi", "/guru/raport/bintang-prestasi", "⭐", "Pengisian manual poin dan catatan siswa"),
                 new MenuItem("Export Rekap",   "/guru/export-rekap",      "📥", "Unduh rekap kelas yang diampu")]),
            new MenuGroup("PELATIHAN GURU",
	            [new MenuItem("Asesmen Pelatihan", "/guru/asesmen-pelatihan", "🎓", "Asesmen dari operator sekolah")]),
            new MenuGroup("AKUN",
                [new MenuItem("Notifikasi",	 "/guru/notifikasi", "🔔", "Pengingat dan pemberitahuan"),
                 new MenuItem("Profil Pribadi",	 "/guru/profile",	   "👤", "Data akun"),
                 new MenuItem("Pengaturan",		 "/guru/settings",	   "⚙️", "Pengaturan akun")])
        ];

        // ─── Siswa ────────────────────────────────────────────
        public static readonly List<MenuGroup> SiswaMenu =
        [
            new MenuGroup("UTAMA",
                [new MenuItem("Dashboard", "/siswa",       "📊", "Ringkasan hasil belajar"),
                 new MenuItem("Data Pribadi", "/siswa/data", "📄", "Informasi siswa")])
        ];

        // ─── Wali Murid ───────────────────────────────────────
        public static readonly List<MenuGroup> WaliMenu =
        [
            new MenuGroup("UTAMA",
                [new MenuItem("Dashboard", "/wali", "📊", "Ringkasan hasil belajar anak")]),
            new MenuGroup("PENDAMPINGAN ANAK",
                [new MenuItem("Arsip Rapor", "/wali/arsip-rapor", "📄", "Lihat, unduh dan cetak rapor anak"),
                 new MenuItem("Hasil Asesmen", "/wali/hasil-asesmen", "📋", "Lihat nilai anak"),
                 new MenuItem("Monitoring", "/wali/monitoring", "👁️", "Catatan kemajuan anak"),
                 new MenuItem("Link NISN Anak", "/wali/link-nisn", "🔗", "Hubungkan NISN anak")]),
            new MenuGroup("AKUN",
                [new MenuItem("Notifikasi", "/wali/notifikasi", "🔔", "Pengingat & pemberitahuan"),
                 new MenuItem("Profil Pribadi", "/wali/profile", "👤", "Lihat profil saya"),
                 new MenuItem("Pengaturan", "/wali/settings", "⚙️", "Pengaturan akun")])
        ];
    }
}
