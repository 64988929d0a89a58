/*
 * Represents one statement row whose observable Choice calls OnChanged when it changes to a
 * non-null value, letting an owner react to each answer.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolleDex.ViewModels;

/// <summary>Baris pernyataan: teks di kiri, pilihan jawaban di kanan.</summary>
public partial class StatementRow : ObservableObject
{
    public int Index { get; set; }
    public string Text { get; set; } = string.Empty;

    [ObservableProperty] private string? choice;

    public Action? OnChanged { get; set; }

    partial void OnChoiceChanged(string? value)
    {
        if (value is not null) OnChanged?.Invoke();
    }
}
