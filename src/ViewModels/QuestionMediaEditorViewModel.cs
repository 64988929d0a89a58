/*
 * Holds the choice records and editable row items for a question media editor. The generated
 * observable properties raise change notifications, so bound views update when a pair side, a
 * statement's text or its correct answer changes.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace SolleDex.ViewModels;

public sealed record UploadStatus(string Message, bool IsSuccess);

public sealed record StimulusChoice(Guid? Id, string Label, string FullText);

public sealed record QuestionTypeChoice(string Value, string Label);

public sealed record OptionLetterChoice(string Value, string Label);

public partial class PairEditItem : ObservableObject
{
    [ObservableProperty]
    private string _left = string.Empty;

    [ObservableProperty]
    private string _right = string.Empty;
}

public partial class StatementEditItem : ObservableObject
{
    [ObservableProperty]
    private string _text = string.Empty;

    /// <summary>
    /// The default "benar" equals the Value of the first entry in CorrectChoices, so a new
    /// statement starts with that choice selected.
    /// </summary>
    [ObservableProperty]
    private string _correct = "benar";

    public IReadOnlyList<OptionLetterChoice> CorrectChoices { get; } =
    [
        new("benar", "Benar"),
        new("salah", "Salah")
    ];
}
