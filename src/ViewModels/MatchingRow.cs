/*
 * Represents one matching row: left text, candidate options and an observable selection that calls
 * OnChanged whenever it changes to a non-null value.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolleDex.ViewModels;

/// <summary>Baris pasangan: teks di kiri, pasangan yang dipilih di kanan.</summary>
public partial class MatchingRow : ObservableObject
{
    public int Index { get; set; }
    public string Left { get; set; } = string.Empty;
    public List<string> Options { get; set; } = [];

    [ObservableProperty] private string? selectedRight;

    public Action? OnChanged { get; set; }

    partial void OnSelectedRightChanged(string? value)
    {
        // Clearing the selection to null stays silent.
        if (value is not null) OnChanged?.Invoke();
    }
}
