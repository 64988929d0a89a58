namespace SolleDex.Models;

/// <summary>
/// Stored by name in the "semesters" table.
/// </summary>
public enum SemesterName
{
    Ganjil,
    Genap
}
