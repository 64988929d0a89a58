/*
 * Wraps one student profile for a pick dialog, with display strings and an observable IsSelected
 * flag whose every change, on or off, calls the constructor's callback.
 */
using System;
using SolleDex.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolleDex.ViewModels;

/// <summary>Baris satu siswa di dialog pilih siswa.</summary>
public partial class StudentPickRow : ObservableObject
{
    private readonly Action _onChanged;

    public StudentPickRow(Profile student, string currentClassName, Action onChanged)
    {
        Student = student;
        CurrentClassName = currentClassName;
        _onChanged = onChanged;
    }

    public Profile Student { get; }
    /// <summary>Nama kelas siswa saat ini, atau kosong kalau belum ada.</summary>
    public string CurrentClassName { get; }

    public string FullName => Student.FullName;

    /// <summary>
    /// A dash stands in for a NISN that is null, empty or whitespace.
    /// </summary>
    public string NisnLabel => string.IsNullOrWhiteSpace(Student.Nisn) ? "—" : Student.Nisn!;

    /// <summary>
    /// With no current class only the NISN label shows; otherwise the class name follows it.
    /// </summary>
    public string Hint =>
        string.IsNullOrWhiteSpace(CurrentClassName)
            ? NisnLabel
            : $"{NisnLabel} · sudah di {CurrentClassName}";

    [ObservableProperty] private bool isSelected;

    partial void OnIsSelectedChanged(bool value) => _onChanged();
}
