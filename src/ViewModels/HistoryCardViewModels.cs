/*
 * Holds immutable display rows for a recap table and a history grid, plus a card whose
 * teacher-initial flag is its only observable state. When that flag changes, the card also
 * announces ParafText so that bound labels follow.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolleDex.ViewModels
{
    public sealed class RekapRow
    {
        public int Number             { get; init; }
        public System.Guid StudentId  { get; init; }
        public string Name            { get; init; } = "";
        public bool HasData           { get; init; }
        public string StatusText      => HasData ? "Terisi" : "Kosong";
        public string ScoreText       { get; init; } = "—";
        public bool ParafTeacher      { get; init; }
        public string ParafText       => ParafTeacher ? "Paraf" : "—";
        public bool IsAlt             { get; init; }
    }

    public sealed class HistoryLine
    {
        public int Total          { get; init; }
        public string Name        { get; init; } = "";
        /// <summary>
        /// Defaults to an empty array rather than null when an initializer leaves it unset.
        /// </summary>
        public IReadOnlyList<string> Cells { get; init; } = System.Array.Empty<string>();
        public bool IsAlt         { get; init; }
    }

    public partial class HistoryCard : ObservableObject
    {
        public System.Guid RecordId { get; init; }

        public string Title         { get; init; } = "";
        public string ScoreText     { get; init; } = "";
        public string Notes         { get; init; } = "";
        public bool   HasNotes      => !string.IsNullOrWhiteSpace(Notes);

        public IReadOnlyList<string> DayHeaders { get; init; } = System.Array.Empty<string>();
        public IReadOnlyList<HistoryLine> Lines { get; init; } = System.Array.Empty<HistoryLine>();

        public bool CanParaf  { get; init; }

        /// <summary>
        /// The toolkit's source generator turns this field into a public ParafTeacher property and
        /// calls OnParafTeacherChanged after each change of its value.
        /// </summary>
        [ObservableProperty]
        private bool _parafTeacher;

        /// <summary>
        /// ParafText is computed and has no backing field, so without this notification bound views
        /// would keep showing the old label.
        /// </summary>
        partial void OnParafTeacherChanged(bool value) => OnPropertyChanged(nameof(ParafText));

        public string ParafText => ParafTeacher ? "Sudah Diparaf" : "Paraf Guru";
    }
}
