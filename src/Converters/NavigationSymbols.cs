/*
 * Supplies vector icons for navigation routes. A route's last path segment picks a symbol name,
 * and that name indexes a table of geometries built once when the class is first used. Each symbol
 * starts as a stroked path drawn in coordinates of roughly 0 to 24. It is widened with a rounded
 * pen into a filled outline, so callers paint it with a Fill brush rather than a stroke. The
 * geometries are frozen, so the same instances are shared by every element that shows them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace SolleDex.Converters;

/// <summary>Stroked navigation glyphs keyed by route, widened into fillable geometries.</summary>
public static class NavigationSymbols
{
    /// <summary>
    /// Built by Create during type initialization. A path string that fails to parse would surface
    /// as a TypeInitializationException on the first use of the class.
    /// </summary>
    private static readonly Dictionary<string, Geometry> Icons = Create();

    /// <summary>
    /// Returns null, hidden from the nullable annotation by the null-forgiving operator, both for a
    /// null route and for any route whose segment has no symbol. Bindings must therefore tolerate
    /// null.
    /// </summary>
    public static Geometry ForRoute(string? route)
    {
        if (route == null)
        {
            return null!;
        }

        // Only the final segment counts, lowercased, after trailing slashes are removed:
        // "/kepala/Guru/" gives "guru" and "/dashboard" gives "dashboard". An empty route or "/"
        // leaves an empty segment, which falls to the default case.
        var leaf = route.TrimEnd('/').Split('/').Last().ToLowerInvariant();
        // Role root segments map to the home symbol. "guru" is both a root and a sub-page segment,
        // so the full route decides: only the exact "/guru" is home, while "/kepala/guru" gets
        // teacher. Several segments share one symbol, and unlisted segments become the empty key.
        var key = leaf switch
                  {
                      "dashboard" or "wali" or "kepala" or "tu" or "siswa" => "home",
                      "guru" => route == "/guru" ? "home" : "teacher",
                      "users" => "users",
                      "teachers" => "teacher",
                      "students" => "student",
                      "kelas" or "classes" => "school",
                      "subjects" => "book",
                      "academic" => "year",
                      "calendar" => "calendar",
                      "jadwal-mapel" or "jadwal-piket" => "schedule",
                      "kehadiran" => "clock",
                      "absensi-siswa" => "attendance",
                      "absensi-guru" => "badge",
                      "status-absensi" => "power",
                      "mesin-absensi" => "fingerprint",
                      "pendataan-guru" => "register",
                      "nilai-sts" or "hasil-asesmen" or "input-nilai" => "scores",
                      "asesmen" => "exam",
                      "live-asesmen" => "broadcast",
                      "persetujuan-ujian" => "shield",
                      "rpm" => "upload",
                      "export-rekap" => "download",
                      "ttd-digital" => "key",
                      "antrian-ttd" => "queue",
                      "akademik" => "report",
                      "mid-semester" => "mid",
                      "bintang-prestasi" => "award",
                      "arsip-rapor" => "archive",
                      "aktivitas-wali" or "monitoring" => "trend",
                      "aktivitas-guru" => "activity",
                      "notifikasi" or "pengingat-monitoring" => "bell",
                      "informasi" => "megaphone",
                      "asesmen-pelatihan" => "graduate",
                      "profil" or "profile" => "person",
                      "settings" => "settings",
                      "data" => "identity",
                      "link-nisn" => "link",
                      _ => ""
                  };

        // Icons never contains the empty key, so unmapped segments get null here.
        return Icons.GetValueOrDefault(key);
    }

    /// <summary>
    /// Builds the symbol table by parsing each string with WPF path markup (M move, L line, Q
    /// quadratic curve, A arc, Z close) and widening the result.
    /// </summary>
    private static Dictionary<string, Geometry> Create()
    {
        // Circles are drawn as two half-arcs between opposite points. For example, "M12,11 A4,4 0
        // 1 0 12,3 A4,4 0 1 0 12,11" runs from (12,11) to (12,3) and back, giving a radius-4
        // circle centred at (12,7).
        var glyphs = new Dictionary<string, string>
        {
            ["home"] = "M2,10 L12,2 22,10 M5,8 L5,22 10,22 10,15 14,15 14,22 19,22 19,8",
            ["person"] = "M12,11 A4,4 0 1 0 12,3 A4,4 0 1 0 12,11 M3,22 Q3,14 12,14 Q21,14 21,22",
            ["users"] = "M8,11 A4,4 0 1 0 8,3 A4,4 0 1 0 8,11 M1,22 L1,19 Q1,14 8,14 Q15,14 15,19 L15,22 M17,4 Q24,4 21,11 M18,15 Q24,15 23,22",
            ["teacher"] = "M1,7 L12,2 23,7 12,12 Z M5,10 L5,14 Q12,19 19,14 L19,10 M22,8 L22,16 M5,23 Q5,18 12,18 Q19,18 19,23",
            ["student"] = "M12,10 A4,4 0 1 0 12,2 A4,4 0 1 0 12,10 M3,23 L3,18 Q3,13 12,13 Q21,13 21,18 L21,23 M9,14 L12,19 15,14 M12,19 L12,23",
            ["register"] = "M4,3 L14,3 20,9 20,13 M14,3 L14,9 20,9 M4,3 L4,23 11,23 M8,13 L12,13 M8,17 L11,17 M18,15 L18,23 M14,19 L22,19",
            ["school"] = "M2,22 L22,22 M4,22 L4,7 12,2 20,7 20,22 M9,22 L9,16 15,16 15,22 M8,9 L8,11 M16,9 L16,11 M12,7 L12,10",
            ["book"] = "M12,5 Q7,1 1,4 L1,21 Q7,18 12,22 Q17,18 23,21 L23,4 Q17,1 12,5 L12,22",
            ["calendar"] = "M3,5 L21,5 21,22 3,22 Z M3,10 L21,10 M7,2 L7,7 M17,2 L17,7 M7,14 L10,14 M14,14 L17,14 M7,18 L10,18",
            ["year"] = "M3,5 L21,5 21,22 3,22 Z M3,10 L21,10 M7,2 L7,7 M17,2 L17,7 M8,16 L11,19 17,13",
            ["schedule"] = "M3,4 L21,4 21,22 3,22 Z M3,10 L21,10 M3,16 L21,16 M9,10 L9,22 M15,10 L15,22 M7,1 L7,6 M17,1 L17,6",
            ["upload"] = "M3,14 L3,22 21,22 21,14 M12,17 L12,2 M6,8 L12,2 18,8",
            ["download"] = "M3,14 L3,22 21,22 21,14 M12,2 L12,17 M6,11 L12,17 18,11",
            ["scores"] = "M3,2 L21,2 21,23 3,23 Z M3,8 L21,8 M9,8 L9,23 M13,12 L18,12 M13,17 L18,17 M5,12 L7,12 M5,17 L7,17",
            ["exam"] = "M8,4 L8,1 16,1 16,4 Z M8,3 L3,3 3,23 21,23 21,3 16,3 M7,10 L9,12 12,8 M15,10 L18,10 M7,18 L9,20 12,16 M15,18 L18,18",
            ["broadcast"] = "M3,8 Q12,-1 21,8 M6,11 Q12,5 18,11 M9,14 Q12,11 15,14 M12,17 A2,2 0 1 0 12,21 A2,2 0 1 0 12,17",
            ["shield"] = "M12,1 L22,5 21,14 Q19,21 12,24 Q5,21 3,14 L2,5 Z M7,12 L11,16 18,8",
            ["key"] = "M8,14 A6,6 0 1 0 8,2 A6,6 0 1 0 8,14 M12,12 L22,22 M18,18 L21,15 M15,15 L18,12 M6,6 L6,7",
            ["clock"] = "M12,23 A11,11 0 1 0 12,1 A11,11 0 1 0 12,23 M12,5 L12,12 17,15",
            ["trend"] = "M3,2 L3,22 23,22 M7,16 L12,11 16,14 23,5 M18,5 L23,5 23,10",
            ["activity"] = "M1,12 L6,12 9,4 14,21 18,12 23,12",
            ["bell"] = "M4,18 L6,15 6,9 Q6,3 12,3 Q18,3 18,9 L18,15 20,18 Z M9,21 Q12,25 15,21 M12,1 L12,3",
            ["queue"] = "M3,2 L18,2 18,19 3,19 Z M7,6 L14,6 M7,10 L14,10 M7,14 L11,14 M7,23 L22,23 22,7",
            ["attendance"] = "M4,3 L20,3 20,23 4,23 Z M8,1 L8,5 M16,1 L16,5 M8,12 L11,15 17,9 M8,19 L16,19",
            ["badge"] = "M9,1 L15,1 15,5 9,5 Z M9,3 L3,3 3,23 21,23 21,3 15,3 M9,13 A3,3 0 1 0 9,7 A3,3 0 1 0 9,13 M5,20 Q5,15 9,15 Q13,15 13,20 M16,15 L18,17 22,12",
            ["power"] = "M12,1 L12,13 M6,4 A10,10 0 1 0 18,4",
            ["fingerprint"] = "M2,10 Q3,1 12,1 Q21,1 22,10 M5,16 L5,11 Q5,4 12,4 Q19,4 19,11 L19,16 M8,21 L8,11 Q8,7 12,7 Q16,7 16,11 L16,18 Q16,22 13,24 M12,10 L12,18 Q12,22 10,24 M2,14 L2,18 M22,14 L22,18",
            ["megaphone"] = "M3,9 L9,9 21,3 21,21 9,15 3,15 Z M6,15 L8,23 12,23 10,16 M9,9 L9,15",
            ["report"] = "M4,2 L15,2 21,8 21,22 4,22 Z M15,2 L15,8 21,8 M8,12 L17,12 M8,16 L11,19 17,14",
            ["mid"] = "M3,4 L21,4 21,22 3,22 Z M7,1 L7,6 M17,1 L17,6 M3,9 L21,9 M7,13 L17,13 M7,17 L12,17",
            ["award"] = "M12,16 A7,7 0 1 0 12,2 A7,7 0 1 0 12,16 M7,14 L4,23 12,20 20,23 17,14 M9,9 L11,11 15,6",
            ["archive"] = "M2,3 L22,3 22,8 2,8 Z M4,8 L4,23 20,23 20,8 M9,13 L15,13",
            ["graduate"] = "M1,7 L12,2 23,7 12,12 Z M5,10 L5,16 Q12,21 19,16 L19,10 M22,8 L22,19 M6,23 L18,23",
            ["identity"] = "M2,4 L22,4 22,21 2,21 Z M8,12 A3,3 0 1 0 8,6 A3,3 0 1 0 8,12 M4,18 Q8,12 12,18 M15,9 L19,9 M15,13 L19,13 M15,17 L19,17",
            ["link"] = "M9,15 L15,9 M8,17 L6,19 A4,4 0 0 1 1,14 L7,8 A4,4 0 0 1 12,8 M16,7 L18,5 A4,4 0 0 1 23,10 L17,16 A4,4 0 0 1 12,16",
            ["settings"] = "M3,6 L21,6 M3,12 L21,12 M3,18 L21,18 M8,3 L8,9 M16,9 L16,15 M10,15 L10,21"
        };

        // The pen sets every icon's line weight: widening replaces each stroke by an outline 1.7
        // units thick, and the round caps and joins give rounded ends and corners. Changing the
        // thickness here changes all symbols at once.
        var pen = new Pen(Brushes.Black, 1.7)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        pen.Freeze();
        return glyphs.ToDictionary(
            pair => pair.Key,
            pair =>
            {
                // The widened result is the outline of the stroke, so it has to be drawn with a
                // Fill. Drawing it with only a Stroke would show the outline's edges, not a solid
                // line.
                var geometry = Geometry.Parse(pair.Value).GetWidenedPathGeometry(pen);
                // Freezing makes the cached instance read-only, which lets it be shared by every
                // element that displays it and read from other threads.
                geometry.Freeze();
                return (Geometry)geometry;
            });
    }
}
