/*
 * Lists assessments from SupabaseService, newest first, and shows the questions of the selected
 * assessment through a filtered collection view. The selection drives the rest: changing it hands
 * the assessment to AssessmentAccess, raises the computed permission properties and starts a
 * question load. Commands open modal dialogs or ask for delete confirmation, then reload the
 * affected list after a dialog returns true or a delete succeeds. Loads run without being awaited
 * from the constructor and change handlers, and they report through IsLoading and StatusMessage
 * instead of throwing.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using SolleDex.Models;
using SolleDex.Services;
using SolleDex.Views.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SolleDex.ViewModels
{
    public partial class BankSoalViewModel : ObservableObject
    {
        private readonly SupabaseService _service;
        /// <summary>
        /// When null, all assessments are loaded and ownership does not limit editing or deleting.
        /// </summary>
        private readonly Guid? _teacherId;

        [ObservableProperty]
        private bool _isLoading;

        /// <summary>
        /// Fixed at construction; when false, the edit, delete and share checks are all false
        /// whatever the ownership.
        /// </summary>
        public bool CanManage { get; }

        public AssessmentAccessViewModel AssessmentAccess { get; }

        [ObservableProperty]
        private Assessment? _selectedAssessment;

        /// <summary>
        /// Editing is allowed when there is no teacher scope, the teacher owns the assessment, or
        /// it was shared with "edit"; an assessment owned by someone else and shared with any other
        /// permission gives false.
        /// </summary>
        public bool CanEditSelected => CanManage
            && SelectedAssessment != null
            && (!_teacherId.HasValue
                || SelectedAssessment.TeacherId == _teacherId
                || SelectedAssessment.SharingPermission == "edit");

        /// <summary>
        /// Stricter than editing: an "edit" share does not grant deletion, only ownership or no
        /// teacher scope does.
        /// </summary>
        public bool CanDeleteSelected => CanManage
            && SelectedAssessment != null
            && (!_teacherId.HasValue || SelectedAssessment.TeacherId == _teacherId);

        /// <summary>
        /// Compares against the signed-in user from the service rather than _teacherId, so only the
        /// user's own assessments can be shared.
        /// </summary>
        public bool CanShareSelected => CanManage
            && SelectedAssessment != null
            && SelectedAssessment.TeacherId == _service.CurrentUser?.Id;

        /// <summary>
        /// Computed from the permission properties, so it is raised by hand in
        /// OnSelectedAssessmentChanged.
        /// </summary>
        public string AssessmentAccessLabel
        {
            get
            {
                if (SelectedAssessment == null) return "Pilih asesmen";
                if (!CanShareSelected)
                    return "Asesmen dibagikan · " + (CanEditSelected ? "Lihat & edit" : "Lihat saja");
                return "Asesmen saya";
            }
        }

        [RelayCommand]
        private void ShareAssessment()
        {
            // Rechecked here because the command can run without the UI having reread
            // CanShareSelected.
            if (!CanShareSelected || SelectedAssessment == null) return;
            var dialog = new AssessmentShareDialog(_service,
                SelectedAssessment.Id, SelectedAssessment.Title)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            // Nothing is reloaded afterwards; the access list reloads through
            // AssessmentAccess.AccessChanged.
            dialog.ShowDialog();
        }

        public ObservableCollection<Assessment> Assessments { get; } = new();
        public ObservableCollection<AssessmentQuestion> Questions { get; } = new();
        /// <summary>
        /// Default view over Questions with FilterQuestions attached, refreshed when the search
        /// text or type changes.
        /// </summary>
        public ICollectionView QuestionsView { get; }

        [ObservableProperty]
        private string _searchText = string.Empty;

        /// <summary>
        /// "Semua" is the value that turns the type filter off; other values must equal a
        /// question's QuestionType.
        /// </summary>
        [ObservableProperty]
        private string _selectedQuestionType = "Semua";

        [ObservableProperty]
        private string _statusMessage = string.Empty;

        /// <summary>
        /// The first argument of each choice is the value compared with QuestionType, the second
        /// the text shown.
        /// </summary>
        public ObservableCollection<QuestionTypeChoice> QuestionTypes { get; } = new()
        {
            new QuestionTypeChoice("Semua", "Semua tipe"),
            new QuestionTypeChoice("pilihan_ganda", "Pilihan Ganda (Satu Jawaban)"),
            new QuestionTypeChoice("pilihan_ganda_multiple", "Pilihan Ganda (Multi-Jawaban)"),
            new QuestionTypeChoice("benar_salah", "Benar / Salah"),
            new QuestionTypeChoice("tabel_benar_salah", "Tabel Benar/Salah"),
            new QuestionTypeChoice("isian", "Isian"),
            new QuestionTypeChoice("uraian", "Uraian"),
            new QuestionTypeChoice("menjodohkan", "Menjodohkan"),
            new QuestionTypeChoice("bergambar", "Bergambar"),
            new QuestionTypeChoice("stimulus", "Teks Bacaan (Stimulus)")
        };

        public BankSoalViewModel(SupabaseService service, Guid? teacherId = null,
                                 bool canManage = true)
        {
            _service = service;
            _teacherId = teacherId;
            CanManage = canManage;
            AssessmentAccess = new AssessmentAccessViewModel(service, canManage);
            // The list's access column shows the state on the server, so it is read again after
            // access was opened or closed.
            AssessmentAccess.AccessChanged += () => _ = LoadAssessmentsAsync();
            // WPF returns the same default view for the same collection, so the filter also
            // applies to other bindings that use Questions' default view.
            QuestionsView = CollectionViewSource.GetDefaultView(Questions);
            QuestionsView.Filter = FilterQuestions;
            // Not awaited; LoadAssessmentsAsync catches its own errors into StatusMessage.
            _ = InitializeAsync();
        }

        public async Task InitializeAsync()
        {
            await LoadAssessmentsAsync();
        }

        /// <summary>
        /// With search "paris" and type "isian", a question of type "isian" whose answer is "Paris"
        /// passes even if its text lacks the word.
        /// </summary>
        private bool FilterQuestions(object obj)
        {
            if (obj is not AssessmentQuestion question) return false;
            // Search is case-insensitive over the question text and the correct answer; a null
            // answer counts as no match.
            var matchesSearch = string.IsNullOrWhiteSpace(SearchText)
                || question.Question.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
                || (question.CorrectAnswer?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false);
            var matchesType = SelectedQuestionType == "Semua" || question.QuestionType == SelectedQuestionType;
            return matchesSearch && matchesType;
        }

        [RelayCommand]
        private async Task RefreshAsync() => await LoadAssessmentsAsync();

        private async Task LoadAssessmentsAsync()
        {
            IsLoading = true;
            try
            {
                var assessments = _teacherId.HasValue
                    ? await _service.GetAssessmentsByTeacherAsync(_teacherId.Value)
                    : await _service.GetAllAssessmentsAsync();
                // The list is cleared only after the fetch returns, so a failed fetch keeps the
                // old entries.
                Assessments.Clear();
                foreach (var assessment in assessments.OrderByDescending(x => x.CreatedAt))
                    Assessments.Add(assessment);
                // Setting the selection fires OnSelectedAssessmentChanged, which loads questions;
                // after any reload the newest assessment is selected, not the previous one, and an
                // empty list leaves the selection null.
                SelectedAssessment = Assessments.FirstOrDefault();
                StatusMessage = assessments.Count == 0 ? "Belum ada asesmen." : string.Empty;
            }
            catch (Exception ex)
            {
                StatusMessage = "Gagal memuat asesmen: " + ex.Message;
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task LoadQuestionsAsync()
        {
            // Cleared before the selection check, so with no selection the question list ends up
            // empty.
            Questions.Clear();
            if (SelectedAssessment is not { } assessment) return;
            IsLoading = true;
            try
            {
                // The assessment is captured before awaiting, so a selection change during the
                // fetch can be detected below.
                var questions = await _service.GetQuestionsByAssessmentAsync(assessment.Id);
                // A load whose assessment is no longer the selected one adds nothing, so
                // overlapping loads do not mix or repeat their questions.
                if (!ReferenceEquals(assessment, SelectedAssessment)) return;
                // Questions are added in the order AssessmentQuestionLayout.ForEditor returns, not
                // the order fetched.
                foreach (var question in AssessmentQuestionLayout.ForEditor(questions))
                    Questions.Add(question);
                StatusMessage = questions.Count == 0 ? "Belum ada soal untuk asesmen ini." : string.Empty;
            }
            catch (Exception ex)
            {
                StatusMessage = "Gagal memuat soal: " + ex.Message;
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private void AddAssessment() => OpenAssessmentDialog(null, "Tambah Asesmen");

        [RelayCommand]
        private void EditAssessment(Assessment? item)
        {
            // Permission is judged on the selected assessment, not on the item passed in.
            if (!CanEditSelected || item == null) return;
            OpenAssessmentDialog(item, "Edit Asesmen");
        }

        [RelayCommand]
        private async Task DeleteAssessmentAsync(Assessment? item)
        {
            if (!CanDeleteSelected || item == null) return;
            if (MessageBox.Show($"Hapus asesmen {item.Title}?", "Konfirmasi Hapus",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // On success the whole list reloads, which also moves the selection to the newest
            // assessment.
            if (await _service.DeleteAssessmentAsync(item.Id))
                await LoadAssessmentsAsync();
            else
                StatusMessage = _service.LastError ?? "Gagal menghapus asesmen.";
        }

        [RelayCommand]
        private void AddQuestion()
        {
            // The message is set here because, unlike edit and delete, adding is also reached when
            // nothing is selected.
            if (!CanEditSelected || SelectedAssessment == null)
            {
                StatusMessage = "Pilih asesmen sebelum menambah soal.";
                return;
            }
            OpenQuestionDialog(null, "Tambah Soal");
        }

        [RelayCommand]
        private void EditQuestion(AssessmentQuestion? item)
        {
            if (!CanEditSelected || item == null) return;
            OpenQuestionDialog(item, "Edit Soal");
        }

        [RelayCommand]
        private async Task DeleteQuestionAsync(AssessmentQuestion? item)
        {
            if (!CanEditSelected || item == null) return;
            if (MessageBox.Show("Hapus soal ini?", "Konfirmasi Hapus",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            if (await _service.DeleteQuestionAsync(item.Id))
                await LoadQuestionsAsync();
            else
                StatusMessage = _service.LastError ?? "Gagal menghapus soal.";
        }

        private void OpenAssessmentDialog(Assessment? item, string title)
        {
            var dialog = new AssessmentDialog(new AssessmentDialogViewModel(_service, item, title))
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            // A cancelled or closed dialog returns false or null and triggers no reload.
            if (dialog.ShowDialog() == true)
                _ = LoadAssessmentsAsync();
        }

        private void OpenQuestionDialog(AssessmentQuestion? item, string title)
        {
            // An empty Guid would attach questions to no real assessment, so the dialog is not
            // opened.
            if (SelectedAssessment == null || SelectedAssessment.Id == Guid.Empty)
            {
                StatusMessage = "Pilih asesmen yang valid sebelum mengelola soal.";
                return;
            }
            // The dialog receives the live Questions collection along with the assessment id.
            var dialog = new QuestionDialog(new QuestionDialogViewModel(
                _service, SelectedAssessment.Id, item, title, Questions))
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            if (dialog.ShowDialog() == true)
                _ = LoadQuestionsAsync();
        }

        partial void OnSearchTextChanged(string value) => QuestionsView.Refresh();
        partial void OnSelectedQuestionTypeChanged(string value) => QuestionsView.Refresh();
        /// <summary>
        /// Access is updated first, then the computed properties are raised, then questions load
        /// for the new selection.
        /// </summary>
        partial void OnSelectedAssessmentChanged(Assessment? value)
        {
            AssessmentAccess.Assessment = value;
            OnPropertyChanged(nameof(CanEditSelected));
            OnPropertyChanged(nameof(CanDeleteSelected));
            OnPropertyChanged(nameof(CanShareSelected));
            OnPropertyChanged(nameof(AssessmentAccessLabel));
            _ = LoadQuestionsAsync();
        }
    }
}
