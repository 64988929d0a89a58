/*
 * Backs a weekly score grid in which each indicator row has five weekday cells. Every cell holds
 * one of three shared ScoreChoice instances: blank, 0 or 1. Changing any cell recomputes the row's
 * Total and raises ScoreChanged so a listener can refresh weekly totals. PeriodOption is a
 * separate value and label pair for a dropdown.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolleDex.ViewModels;

/// <summary>Opsi dropdown penilaian (0-1).</summary>
public sealed class ScoreChoice
{
    public ScoreChoice(int? value, string label) { Value = value; Label = label; }
    public int? Value { get; }
    public string Label { get; }
    public override string ToString() => Label;
}

/// <summary>Baris indikator pada tabel penilaian mingguan, satu sel per hari (Senin-Jumat).</summary>
public partial class MonitoringScoreRow : ObservableObject
{
    /// <summary>
    /// The day cells and From all use these same instances, and Options holds them too. A cell's
    /// selected item therefore matches an entry in its Options list by reference.
    /// </summary>
    public static IReadOnlyList<ScoreChoice> Choices { get; } = new[]
    {
        new ScoreChoice(null, "-"),
        new ScoreChoice(0, "0"),
        new ScoreChoice(1, "1")
    };

    public Guid IndicatorId { get; init; }
    public string Name { get; init; } = "";
    public int Number { get; init; }
    public bool IsAlt { get; init; }
    public IReadOnlyList<ScoreChoice> Options { get; } = Choices.ToArray();

    [ObservableProperty] private ScoreChoice _senin = Choices[0];
    [ObservableProperty] private ScoreChoice _selasa = Choices[0];
    [ObservableProperty] private ScoreChoice _rabu = Choices[0];
    [ObservableProperty] private ScoreChoice _kamis = Choices[0];
    [ObservableProperty] private ScoreChoice _jumat = Choices[0];

    /// <summary>
    /// A blank cell counts as 0, so Total ranges from 0 to 5; for example, Senin=1, Rabu=0 and the
    /// rest blank gives 1.
    /// </summary>
    public int Total => Day(Senin) + Day(Selasa) + Day(Rabu) + Day(Kamis) + Day(Jumat);

    /// <summary>Dipanggil tiap perubahan pilihan hari apa pun, agar total mingguan terbarui.</summary>
    public event Action? ScoreChanged;

    /// <summary>
    /// Total is computed from the day cells, so it must be announced by hand whenever any cell
    /// changes.
    /// </summary>
    private void Changed()
    {
        OnPropertyChanged(nameof(Total));
        ScoreChanged?.Invoke();
    }

    partial void OnSeninChanged(ScoreChoice value) => Changed();
    partial void OnSelasaChanged(ScoreChoice value) => Changed();
    partial void OnRabuChanged(ScoreChoice value) => Changed();
    partial void OnKamisChanged(ScoreChoice value) => Changed();
    partial void OnJumatChanged(ScoreChoice value) => Changed();

    /// <summary>
    /// Both a null choice and the blank choice yield 0.
    /// </summary>
    public static int Day(ScoreChoice? choice) => choice?.Value ?? 0;
    /// <summary>
    /// A value with no matching choice, such as 2, falls back to the blank "-" choice, and so does
    /// null.
    /// </summary>
    public static ScoreChoice From(int? value) => Choices.FirstOrDefault(c => c.Value == value) ?? Choices[0];
}

public sealed class PeriodOption
{
    public PeriodOption(int value, string label) { Value = value; Label = label; }
    public int Value { get; }
    public string Label { get; }
    public override string ToString() => Label;
}
