/*
 * Observable subject entry whose Category drives IsMulok and CategoryLabel, both computed through
 * SubjectCategories; Label adds the code in parentheses when one is set.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolleDex.Models;

public partial class SchoolSubject : ObservableObject
{
    public Guid Id { get; set; }

    public string Name { get; set; } = "";

    public string? Code { get; set; }

    /// <summary>
    /// The generated Category property also raises change notices for IsMulok and CategoryLabel, so
    /// bound views refresh both.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMulok))]
    [NotifyPropertyChangedFor(nameof(CategoryLabel))]
    private string _category = "wajib";

    public bool IsMulok => SubjectCategories.IsMulok(Category);
    public string CategoryLabel => SubjectCategories.Label(Category);

    public string Label =>
        string.IsNullOrWhiteSpace(Code) ? Name : $"{Name} ({Code})";
}
