/*
 * Holds a Supabase service, mode, title and a NativeApiService, building the API service from the
 * Supabase service when none is passed. LearningObjectiveInput is an editable description labelled
 * by its number.
 */
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolleDex.ViewModels;

public sealed class NativeAdminViewModel : ObservableObject
{
    public NativeAdminViewModel(SupabaseService service, string mode, string title, NativeApiService? api = null)
    {
        Service = service; Mode = mode; Title = title; Api = api ?? new NativeApiService(service);
    }

    public SupabaseService Service { get; }
    public string Mode { get; }
    public string Title { get; }
    public NativeApiService Api { get; }
}

public partial class LearningObjectiveInput : ObservableObject
{
    public int Number { get; init; }
    public string Label => $"TP {Number}";
    [ObservableProperty] private string _description = "";
}
