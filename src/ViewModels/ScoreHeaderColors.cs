/*
 * Maps a score-table column header name to a frozen background and foreground brush pair. For
 * checks the exact names STS and SAS first, then names with an F or S prefix followed by a digit.
 * Any other name, null included, gets the name-column colours. Every brush is built once in a
 * static field and frozen, so callers all share the same immutable instances.
 */
using System.Windows.Media;

namespace SolleDex.ViewModels;

// Palet warna bersama untuk header tabel nilai:
// kolom nama = hijau solid, F1, F2, ... = hijau muda, S1, S2, ... = biru muda, STS/SAS.
public static class ScoreHeaderColors
{
    public static readonly SolidColorBrush NamaBg   = Brush(15, 93, 58);   // #0F5D3A
    public static readonly SolidColorBrush NamaFg   = Brush(255, 255, 255); // #FFFFFF
    public static readonly SolidColorBrush CornerBg = Brush(15, 93, 58);   // #0F5D3A
    public static readonly SolidColorBrush FormatifBg = Brush(183, 228, 199); // #B7E4C7
    public static readonly SolidColorBrush FormatifFg = Brush(11, 79, 50);    // #0B4F32
    public static readonly SolidColorBrush SumatifBg  = Brush(197, 217, 247); // #C5D9F7
    public static readonly SolidColorBrush SumatifFg  = Brush(30, 58, 138);   // #1E3A8A
    public static readonly SolidColorBrush StsBg      = Brush(248, 212, 138); // #F8D48A
    public static readonly SolidColorBrush StsFg      = Brush(122, 62, 0);    // #7A3E00
    public static readonly SolidColorBrush SasBg      = Brush(221, 208, 247); // #DDD0F7
    public static readonly SolidColorBrush SasFg      = Brush(76, 29, 149);   // #4C1D95
    public static readonly SolidColorBrush FormatifBandBg = Brush(26, 143, 88);   // #1A8F58
    public static readonly SolidColorBrush FormatifBandFg = Brush(255, 255, 255); // #FFFFFF
    public static readonly SolidColorBrush SumatifBandBg  = Brush(37, 99, 181);   // #2563B5
    public static readonly SolidColorBrush SumatifBandFg  = Brush(255, 255, 255); // #FFFFFF
    public static readonly SolidColorBrush StsBandBg      = Brush(232, 163, 23);  // #E8A317
    public static readonly SolidColorBrush StsBandFg      = Brush(74, 48, 4);     // #4A3004
    public static readonly SolidColorBrush SasBandBg      = Brush(109, 75, 209);  // #6D4BD1
    public static readonly SolidColorBrush SasBandFg      = Brush(255, 255, 255); // #FFFFFF

    /// <summary>
    /// STS and SAS match case-insensitively, but the prefix tests are case-sensitive. For example,
    /// "S2" gives the Sumatif pair, "s2" falls through to the Nama pair, and "sas" gives the SAS
    /// pair.
    /// </summary>
    public static (SolidColorBrush Bg, SolidColorBrush Fg) For(string name)
    {
        if (string.Equals(name, "STS", StringComparison.OrdinalIgnoreCase)) return (StsBg, StsFg);
        if (string.Equals(name, "SAS", StringComparison.OrdinalIgnoreCase)) return (SasBg, SasFg);
        if (IsIndexed(name, 'F')) return (FormatifBg, FormatifFg);
        if (IsIndexed(name, 'S')) return (SumatifBg, SumatifFg);
        return (NamaBg, NamaFg);
    }

    /// <summary>
    /// Only the first two characters are checked, so "F10" and "F1x" both count as Formatif. A null
    /// name or a one-letter name like "F" returns false.
    /// </summary>
    private static bool IsIndexed(string name, char prefix)
        => name != null && name.Length > 1 && name[0] == prefix && name[1] is >= '0' and <= '9';

    private static SolidColorBrush Brush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Freezing makes the brush read-only and usable from any thread, which these static shared
        // instances need.
        brush.Freeze();
        return brush;
    }
}
