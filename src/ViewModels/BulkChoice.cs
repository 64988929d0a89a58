/*
 * Selectable item with an id, label and level; each IsSelected change calls the Changed callback
 * supplied at creation.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolleDex.ViewModels;

public partial class BulkChoice : ObservableObject
{
    public Guid Id { get; init; }
    public string Label { get; init; } = "";
    public string Level { get; init; } = "";
    public Action? Changed { get; init; }

    [ObservableProperty] private bool _isSelected;

    partial void OnIsSelectedChanged(bool value) => Changed?.Invoke();
}
