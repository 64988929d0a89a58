/*
 * Holds one row of a bulk student import: NISN, name and phone are fixed when the row is created,
 * Status raises change notifications so its display updates, and CanCreate and CreatedUserId are
 * set afterwards.
 */
using System;
using System.Text.Json;
using System.Windows;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace SolleDex.ViewModels
{
    public partial class BulkStudentDraft : ObservableObject
    {
        public string Nisn { get; init; } = string.Empty;
        public string FullName { get; init; } = string.Empty;
        public string Phone { get; init; } = string.Empty;
        [ObservableProperty] private string _status = string.Empty;
        public bool CanCreate { get; set; }
        public Guid? CreatedUserId { get; set; }
    }
}
