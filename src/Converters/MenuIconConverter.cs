/*
 * Maps a navigation route string to an icon resource for WPF bindings. The route is looked up
 * case-insensitively in a fixed table of route-to-resource-key pairs. A miss or a non-string value
 * falls back to one shared key, and the chosen key is then resolved against the running
 * application's resources. Conversion is one-way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SolleDex.Converters;

public partial class MenuIconConverter : IValueConverter
{
    /// <summary>
    /// Keys compare with OrdinalIgnoreCase, so "/Guru/Profile" matches "/guru/profile". Trailing
    /// slashes are not stripped, so "/guru/" misses and gets the fallback. Several routes share a
    /// key; for example, each role's root route maps to IconDashboard. Entries use indexer
    /// assignment, so a repeated route would overwrite the earlier entry rather than throw.
    /// </summary>
    private static readonly Dictionary<string, string> RouteToIcon = new(StringComparer.OrdinalIgnoreCase)
    {
        ["/dashboard"] = "IconDashboard",
        ["/dashboard/users"] = "IconUsers",
        ["/dashboard/teachers"] = "IconTeacher",
        ["/dashboard/students"] = "IconPerson",
        ["/dashboard/classes"] = "IconClass",
        ["/dashboard/subjects"] = "IconNote",
        ["/dashboard/input-nilai"] = "IconBolt",
        ["/dashboard/academic"] = "IconCalendar",
        ["/dashboard/calendar"] = "IconCalendarMonth",
        ["/dashboard/asesmen"] = "IconClipboard",
        ["/dashboard/live-asesmen"] = "IconEye",
        ["/dashboard/persetujuan-ujian"] = "IconShield",
        ["/dashboard/rpm"] = "IconClipboardCheck",
        ["/dashboard/export-rekap"] = "IconDownload",
        ["/dashboard/settings"] = "IconSettings",
        ["/kepala"] = "IconDashboard",
        ["/kepala/guru"] = "IconTeacher",
        ["/kepala/aktivitas-guru"] = "IconBolt",
        ["/kepala/rpm"] = "IconStar",
        ["/kepala/rapor"] = "IconStar",
        ["/guru/nilai-sts"] = "IconChart",
        ["/guru/rapor"] = "IconClass",
        ["/kepala/pengingat-monitoring"] = "IconBell",
        ["/kepala/kelas"] = "IconClass",
        ["/kepala/aktivitas-wali"] = "IconBolt",
        ["/kepala/profile"] = "IconPerson",
        ["/tu/hari-libur"] = "IconCalendar",
        ["/tu/agenda-kegiatan"] = "IconCalendar",
        ["/guru/agenda-kegiatan"] = "IconCalendar",
        ["/guru"] = "IconDashboard",
        ["/guru/classes"] = "IconClass",
        ["/guru/asesmen"] = "IconClipboard",
        ["/guru/live-asesmen"] = "IconEye",
        ["/guru/riwayat-asesmen"] = "IconEye",
        ["/guru/persetujuan-ujian"] = "IconCheck",
        ["/guru/rpm"] = "IconClipboardCheck",
        ["/guru/monitoring"] = "IconChart",
        ["/guru/informasi"] = "IconInfo",
        ["/guru/export-rekap"] = "IconDownload",
        ["/guru/notifikasi"] = "IconBell",
        ["/guru/profile"] = "IconPerson",
        ["/guru/settings"] = "IconSettings",
        ["/siswa"] = "IconDashboard",
        ["/siswa/data"] = "IconNote",
        ["/wali"] = "IconDashboard",
        ["/wali/hasil-asesmen"] = "IconClipboard",
        ["/wali/monitoring"] = "IconEye",
        ["/wali/link-nisn"] = "IconLink",
        ["/wali/notifikasi"] = "IconBell",
        ["/wali/profile"] = "IconPerson",
        ["/wali/settings"] = "IconSettings"
    };

    /// <summary>
    /// Used for null, for non-string values and for unlisted routes alike.
    /// </summary>
    private const string FallbackKey = "IconNote";

    /// <summary>
    /// Turns a menu route into the icon resource of its key, or of FallbackKey for an unknown
    /// route.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // For example, "/wali/link-nisn" gives IconLink, while "/tu" is not listed and gives
        // IconNote.
        var key = value is string route && RouteToIcon.TryGetValue(route, out var icon) ? icon : FallbackKey;
        // TryFindResource returns null when the key is not among the application's resources, and
        // Application.Current is null when no Application instance exists. Either case yields
        // UnsetValue, so the binding uses its own fallback instead of a null icon.
        return Application.Current?.TryFindResource(key) ?? DependencyProperty.UnsetValue;
    }

    /// <summary>
    /// Only one-way bindings are supported, and writing a value back through this converter throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
