using SolleDex.Models;

namespace SolleDex.ViewModels;

/// <summary>
/// Pilihan entri kelas di combo.
/// </summary>
public sealed class ClassChoice
{
    /// <summary>
    /// Id is nullable so a choice can exist with no class behind it; Room then may be null too.
    /// </summary>
    public ClassChoice(Guid? id, string name, ClassRoom? room = null)
    {
        Id = id;
        Name = name;
        Room = room;
    }

    public Guid? Id { get; }
    public string Name { get; }

    /// <summary>Entri kelas aslinya (bisa null).</summary>
    public ClassRoom? Room { get; }

    /// <summary>
    /// ToString drives the combo's display text when no template or display path is set, so Name is
    /// what the user sees.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// Satu baris di format lembar nilai.
/// </summary>
public sealed class ScoreSheetLine
{
    public int Number { get; init; }
    public string Kegiatan { get; init; } = "";
    /// <summary>
    /// Unfilled day cells show "-" rather than an empty string.
    /// </summary>
    public string Senin { get; init; } = "-";
    public string Selasa { get; init; } = "-";
    public string Rabu { get; init; } = "-";
    public string Kamis { get; init; } = "-";
    public string Jumat { get; init; } = "-";
    public int Total { get; init; }
    public bool IsAlt { get; init; }
}

/// <summary>
/// Lembaran nilai satu minggu = daftar baris + catatan mingguan.
/// </summary>
public sealed class WeekSheet
{
    public string Caption { get; init; } = "";
    public string Notes { get; init; } = "";
    /// <summary>
    /// Whitespace-only notes count as none.
    /// </summary>
    public bool HasNotes => !string.IsNullOrWhiteSpace(Notes);
    public IReadOnlyList<ScoreSheetLine> Lines { get; init; } = Array.Empty<ScoreSheetLine>();
    public int TotalSenin { get; init; }
    public int TotalSelasa { get; init; }
    public int TotalRabu { get; init; }
    public int TotalKamis { get; init; }
    public int TotalJumat { get; init; }
    public int GrandTotal { get; init; }
}

/// <summary>
/// Pilihan siswa di combo: nama + label yang ditampilkan.
/// </summary>
public sealed class StudentChoice
{
    public StudentChoice(Guid id, string name, string label)
    {
        Id = id;
        Name = name;
        Label = label;
    }

    public Guid Id { get; }
    public string Name { get; }
    public string Label { get; }

    /// <summary>
    /// The combo shows Label, not Name, so two students with the same name can still be told apart.
    /// </summary>
    public override string ToString() => Label;
}
