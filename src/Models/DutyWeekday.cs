namespace SolleDex.Models;

/// <summary>
/// A weekday as the duty rota numbers it: 1 is Monday (Senin) through 7, Sunday, the weekly day
/// off.
/// </summary>
public sealed record DutyWeekday(int Code, string Label)
{
    public static DutyWeekday[] All { get; } =
    [
        new(1, "Senin"), new(2, "Selasa"), new(3, "Rabu"), new(4, "Kamis"),
        new(5, "Jumat"), new(6, "Sabtu"), new(7, "Minggu")
    ];
}
