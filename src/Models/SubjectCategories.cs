/*
 * Turns a stored subject category into one of two canonical codes and a display label.
 */
namespace SolleDex.Models;

/// <summary>Kategori mata pelajaran untuk tampilan Desktop (mulok = Muatan Lokal).</summary>
public static class SubjectCategories
{
    public const string Wajib = "wajib";
    public const string Mulok = "mulok";

    public static bool IsMulok(string? category) =>
        string.Equals(category, Mulok, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The match ignores case, so "MULOK" becomes "mulok", while null, empty or unknown values all
    /// become "wajib".
    /// </summary>
    public static string Normalize(string? category) =>
        IsMulok(category) ? Mulok : Wajib;

    public static string Label(string? category) =>
        IsMulok(category) ? "Muatan Lokal" : "Mapel Wajib";
}
