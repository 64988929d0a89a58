/*
 * Loads the figures and lists for an operator dashboard: all users, registered students and class
 * rooms are fetched at the same time, then counted and copied into the bound collections. The
 * refresh command simply reruns InitializeAsync. Failures are only logged, so earlier values stay
 * on screen.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Serilog;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolleDex.Models;
using SolleDex.Services;

namespace SolleDex.ViewModels
{
    public partial class OperatorDashboardViewModel : ObservableObject
    {
        private readonly SupabaseService _supabaseService;

        [ObservableProperty]
        private int _totalUsers = 0;

        [ObservableProperty]
        private int _totalTeachers = 0;

        [ObservableProperty]
        private int _totalStudents = 0;

        [ObservableProperty]
        private int _totalClasses = 0;

        [ObservableProperty]
        private ObservableCollection<Profile> _users = new();

        [ObservableProperty]
        private ObservableCollection<ClassRoom> _classes = new();

        [ObservableProperty]
        private bool _isLoading = false;

        public OperatorDashboardViewModel(SupabaseService supabaseService)
        {
            _supabaseService = supabaseService;
        }

        public async Task InitializeAsync()
        {
            IsLoading = true;
            try
            {
                // All three requests start before any await, so they run concurrently; if any
                // throws, WhenAll rethrows and nothing below is assigned, leaving every total and
                // list as it was.
                var usersTask = _supabaseService.GetAllUsersAsync();
                var studentsTask = _supabaseService.GetRegisteredStudentsAsync();
                var classesTask = _supabaseService.GetClassRoomsAsync();

                await Task.WhenAll(usersTask, studentsTask, classesTask);

                // Reading Result here does not block because WhenAll has already completed every
                // task.
                var users = usersTask.Result;
                // Guardians are counted together with teachers; for example, 4 teachers and 2
                // guardians give TotalTeachers 6.
                var teachers = users
                    .Where(x => x.Role == UserRole.Teacher || x.Role == UserRole.Guardian)
                    .ToList();
                // The student total comes from its own query rather than from filtering the users
                // list.
                var students = studentsTask.Result;
                var classRooms = classesTask.Result;

                TotalTeachers = teachers.Count;
                TotalStudents = students.Count;
                TotalClasses = classRooms.Count;
                TotalUsers = users.Count;

                Users.Clear();
                foreach (var user in users) Users.Add(user);

                Classes.Clear();
                foreach (var classRoom in classRooms) Classes.Add(classRoom);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to load Operator Dashboard data");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task RefreshAsync()
        {
            await InitializeAsync();
        }
    }
}
