/*
 * Holds bindable title, description and icon for a simple page; a blank description gets a fixed
 * Indonesian message and a null icon becomes empty.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolleDex.ViewModels;

public partial class PlaceholderPageViewModel(string title, string description, string icon) : ObservableObject
{
    [ObservableProperty]
    private string _title = title;

    [ObservableProperty]
    private string _description = string.IsNullOrWhiteSpace(description) ? "Halaman ini sedang disiapkan di aplikasi desktop." : description;

    [ObservableProperty]
    private string _icon = icon ?? string.Empty;
}
