/*
 * Backs a dialog that creates or edits one assessment question, keeping a working copy of the
 * question and separate editor state for each answer style: a single correct letter, multi-answer
 * flags, matching pairs, true/false statements and a stimulus link. The constructor clones the
 * existing question or builds a new one, then fills the stimulus list and derives the editor state
 * from the stored answer fields. Changing QuestionType writes per-type defaults and re-raises the
 * computed Show* properties. Image commands upload files through the service and store the
 * returned URLs in the working copy. SaveAsync calls BuildPayload to validate and write the editor
 * state back into the question, then saves it through the service and raises RequestClose on
 * success.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace SolleDex.ViewModels;

public partial class QuestionDialogViewModel : ObservableObject
{
    /// <summary>
    /// Used to resolve preview URLs, upload images and save; after a failed call its LastError
    /// supplies the message shown to the user.
    /// </summary>
    private readonly SupabaseService _service;

    /// <summary>
    /// Working copy that the editor fields and BuildPayload write into. Because the constructor
    /// clones an existing question, the caller's object stays unchanged until a save succeeds.
    /// </summary>
    [ObservableProperty] private AssessmentQuestion _question;
    [ObservableProperty] private string _title;
    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private bool _isUploadingImage;
    [ObservableProperty] private string? _imagePreviewUrl;

    /// <summary>
    /// Preset values for the score input. TryReadScore accepts any text that matches its pattern,
    /// so a score does not have to come from this list.
    /// </summary>
    public IReadOnlyList<string> ScoreChoices { get; } = new[] { "0.5", "1", "1.25", "2", "2.5", "3", "5", "10" };

    /// <summary>
    /// Parsed only in BuildPayload. The constructor fills it from Score with the "0.##" format, so
    /// 1.25 becomes "1.25" and 3 becomes "3".
    /// </summary>
    [ObservableProperty] private string _scoreText = "1";
    /// <summary>
    /// Setting this runs OnQuestionTypeChanged, which copies the value into Question and applies
    /// that type's defaults.
    /// </summary>
    [ObservableProperty] private string _questionType = "pilihan_ganda";
    [ObservableProperty] private string _statusMessage = string.Empty;

    /// <summary>
    /// Letter of the option image being uploaded, or null when none is. Together with
    /// IsUploadingImage and IsSaving it blocks overlapping uploads and saves.
    /// </summary>
    [ObservableProperty] private string? _uploadingOptionImage;
    [ObservableProperty] private string? _optionAImagePreview;
    [ObservableProperty] private string? _optionBImagePreview;
    [ObservableProperty] private string? _optionCImagePreview;
    [ObservableProperty] private string? _optionDImagePreview;
    /// <summary>
    /// Result messages per image slot. They are cleared when a new upload starts and whenever the
    /// question type changes.
    /// </summary>
    [ObservableProperty] private UploadStatus? _imageUploadStatus;
    [ObservableProperty] private UploadStatus? _optionAUploadStatus;
    [ObservableProperty] private UploadStatus? _optionBUploadStatus;
    [ObservableProperty] private UploadStatus? _optionCUploadStatus;
    [ObservableProperty] private UploadStatus? _optionDUploadStatus;

    // Pilihan ganda
    [ObservableProperty] private string _correctOption = "a"; // single
    /// <summary>
    /// Used only by the multi-answer type. SelectedCorrectLetters turns these flags into the saved
    /// letter list in a-d order.
    /// </summary>
    [ObservableProperty] private bool _isCorrectA;
    [ObservableProperty] private bool _isCorrectB;
    [ObservableProperty] private bool _isCorrectC;
    [ObservableProperty] private bool _isCorrectD;

    /// <summary>
    /// Editable rows that are converted into MatchPair and TfStatement lists only at save. The
    /// remove commands never let either list drop below two rows.
    /// </summary>
    public ObservableCollection<PairEditItem> Pairs { get; } = new();
    public ObservableCollection<StatementEditItem> Statements { get; } = new();
    /// <summary>
    /// The letter values "a"-"d" are what gets stored in CorrectOption; the second argument is only
    /// the displayed label.
    /// </summary>
    public IReadOnlyList<OptionLetterChoice> CorrectOptionChoices { get; } =
        new[]
        {
            new OptionLetterChoice("a", "A"),
            new OptionLetterChoice("b", "B"),
            new OptionLetterChoice("c", "C"),
            new OptionLetterChoice("d", "D")
        };

    /// <summary>
    /// Benar and Salah map to "a" and "b", which match the OptionA = "Benar" and OptionB = "Salah"
    /// written for the benar_salah type.
    /// </summary>
    public IReadOnlyList<OptionLetterChoice> BenarSalahChoices { get; } =
        new[]
        {
            new OptionLetterChoice("a", "Benar"),
            new OptionLetterChoice("b", "Salah")
        };

    // Stimulus
    [ObservableProperty] private StimulusChoice? _selectedStimulus;

    /// <summary>
    /// The first value of each pair is the code stored in Question.QuestionType and compared
    /// throughout this class; the second is the display text.
    /// </summary>
    public IReadOnlyList<QuestionTypeChoice> QuestionTypes { get; } =
        new[]
        {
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

    /// <summary>
    /// The first entry is always the "no stimulus" choice with a null Id, added by
    /// LoadStimulusChoices.
    /// </summary>
    public ObservableCollection<StimulusChoice> StimulusChoices { get; } = new();

    /// <summary>
    /// Raised by Cancel and by a successful save so the view can close the dialog.
    /// </summary>
    public event Action? RequestClose;

    /// <summary>
    /// These computed flags depend on QuestionType but are not notified automatically;
    /// RefreshVisibility raises them after each type change.
    /// </summary>
    public bool ShowOptions => QuestionType is "pilihan_ganda" or "pilihan_ganda_multiple" or "bergambar";
    public bool ShowSingleCorrect => QuestionType is "pilihan_ganda" or "bergambar";
    public bool ShowMultiCorrect => QuestionType == "pilihan_ganda_multiple";
    public bool ShowBenarSalah => QuestionType == "benar_salah";
    public bool ShowIsianKey => QuestionType == "isian";
    public bool ShowUraianKey => QuestionType == "uraian";
    public bool ShowMenjodohkan => QuestionType == "menjodohkan";
    public bool ShowTabel => QuestionType == "tabel_benar_salah";
    public bool ShowImageUrl => QuestionType == "bergambar";
    /// <summary>
    /// Reads Question.ImageUrl, which does not raise change notifications here, so
    /// RefreshImagePreview raises this property by hand.
    /// </summary>
    public bool HasQuestionImage => !string.IsNullOrWhiteSpace(Question.ImageUrl);

    public string ImageButtonText => IsUploadingImage
        ? "Mengunggah…"
        : (HasQuestionImage ? "Ganti gambar" : "Unggah gambar");

    public bool ShowOptionImages => ShowOptions;
    public bool IsStimulus => QuestionType == "stimulus";
    /// <summary>
    /// The question image section appears for the bergambar type and for stimulus texts, whose
    /// image is optional.
    /// </summary>
    public bool ShowImageSection => ShowImageUrl || IsStimulus;
    public string ImageSectionLabel => IsStimulus ? "Gambar Stimulus (opsional)" : "Gambar Soal";
    public bool ShowScore => !IsStimulus;
    public bool ShowStimulusLink => !IsStimulus;
    /// <summary>
    /// True only when a real stimulus is picked, not the null placeholder, and the question is not
    /// a stimulus itself. Both type and selection changes re-raise it.
    /// </summary>
    public bool ShowStimulusPreview => ShowStimulusLink && SelectedStimulus?.Id is not null;
    /// <summary>
    /// Greater than one because the first entry is the placeholder, so at least one real stimulus
    /// must exist.
    /// </summary>
    public bool HasStimuli => StimulusChoices.Count > 1;

    /// <summary>
    /// Accepts digits with an optional one- or two-place fraction after a dot or comma. For
    /// example, " 2,5 " trims to "2,5" and gives 2.5; "2.555" fails the pattern; "0" passes the
    /// pattern but fails the greater-than-zero check.
    /// </summary>
    public static bool TryReadScore(string text, out double score)
    {
        score = 0;
        var trimmed = text.Trim();
        // The pattern runs first, so signs, exponents and thousands separators are rejected before
        // any parsing is attempted.
        if (!Regex.IsMatch(trimmed, "^[0-9]+([.,][0-9]{1,2})?$"))
            return false;

        // The comma is swapped for a dot so invariant-culture parsing reads both forms. Decimal
        // keeps the bounds check exact before the value is converted to double.
        if (!decimal.TryParse(trimmed.Replace(',', '.'), NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var value)
            || value <= 0m || value > 99_999_999.99m)
            return false;

        score = (double)value;
        return true;
    }

    /// <summary>
    /// Order matters: Question must exist before the score text, the type, the stimulus list and
    /// the editor state are derived from it.
    /// </summary>
    public QuestionDialogViewModel(
        SupabaseService service,
        Guid assessmentId,
        AssessmentQuestion? existing,
        string title,
        IEnumerable<AssessmentQuestion>? siblings = null)
    {
        _service = service;
        Title = title;
        // A new question starts as single-answer multiple choice worth 1 point at sort position 1.
        Question = existing is not null
            ? Clone(existing)
            : new AssessmentQuestion
            {
                AssessmentId = assessmentId,
                QuestionType = "pilihan_ganda",
                Score = 1,
                SortOrder = 1,
                CreatedAt = DateTime.UtcNow
            };

        // Formatted with the invariant culture so the text always uses a dot, e.g. 2.5 becomes
        // "2.5".
        ScoreText = Question.Score.ToString("0.##", CultureInfo.InvariantCulture);
        // When the stored type differs from the default "pilihan_ganda", this runs
        // OnQuestionTypeChanged and its defaults. For example, multi-answer would tick A and B,
        // but LoadEditorState below then overwrites those flags from the stored answers.
        QuestionType = NormalizeType(Question.QuestionType);
        // Passing the edited question's Id keeps a stimulus from being offered as a link to
        // itself.
        LoadStimulusChoices(siblings, existing?.Id);
        LoadEditorState();
        RefreshImagePreview();
        RefreshOptionImagePreviews();
    }

    /// <summary>
    /// Besides the preview URL, it re-raises the two properties that read Question.ImageUrl
    /// directly.
    /// </summary>
    private void RefreshImagePreview()
    {
        ImagePreviewUrl = _service.ResolveMediaUrl(Question.ImageUrl);
        OnPropertyChanged(nameof(HasQuestionImage));
        OnPropertyChanged(nameof(ImageButtonText));
    }

    private void RefreshOptionImagePreviews()
    {
        OptionAImagePreview = _service.ResolveMediaUrl(Question.OptionAImage);
        OptionBImagePreview = _service.ResolveMediaUrl(Question.OptionBImage);
        OptionCImagePreview = _service.ResolveMediaUrl(Question.OptionCImage);
        OptionDImagePreview = _service.ResolveMediaUrl(Question.OptionDImage);
    }

    /// <summary>
    /// The letter comes from the command parameter. Only one upload of any kind may run at a time,
    /// and none may start while saving.
    /// </summary>
    [RelayCommand]
    private async Task PickOptionImageAsync(string? letter)
    {
        if (string.IsNullOrEmpty(letter)) return;
        if (IsUploadingImage || UploadingOptionImage is not null || IsSaving) return;

        var dialog = new OpenFileDialog
        {
            Title = $"Pilih gambar opsi {letter.ToUpperInvariant()}",
            Filter = "Gambar|*.jpg;*.jpeg;*.png;*.webp",
            CheckFileExists = true
        };
        if (dialog.ShowDialog() != true) return;

        // Set before the await so repeated clicks return early; the finally block always clears it
        // again.
        UploadingOptionImage = letter;
        SetOptionUploadStatus(letter, null);
        try
        {
            // A null or empty URL counts as failure, and the service's LastError, if any, becomes
            // the status message.
            var url = await _service.UploadAssessmentImageAsync(Question.AssessmentId, dialog.FileName);
            if (string.IsNullOrEmpty(url))
            {
                SetOptionUploadStatus(letter, new UploadStatus(
                    _service.LastError ?? "Gagal mengunggah gambar.", false));
                return;
            }

            // The URL is stored only in the working copy and is persisted when the question is
            // saved.
            SetOptionImage(letter, url);
            RefreshOptionImagePreviews();
            SetOptionUploadStatus(letter, new UploadStatus("Berhasil diunggah.", true));
        }
        catch (Exception ex)
        {
            SetOptionUploadStatus(letter, new UploadStatus(ex.Message, false));
        }
        finally
        {
            UploadingOptionImage = null;
        }
    }

    [RelayCommand]
    private void ClearOptionImage(string? letter)
    {
        if (string.IsNullOrEmpty(letter)) return;
        SetOptionImage(letter, null);
        RefreshOptionImagePreviews();
        SetOptionUploadStatus(letter, null);
    }

    /// <summary>
    /// Letters other than a-d match no case and change nothing; SetOptionUploadStatus follows the
    /// same rule.
    /// </summary>
    private void SetOptionImage(string letter, string? url)
    {
        switch (letter)
        {
            case "a": Question.OptionAImage = url; break;
            case "b": Question.OptionBImage = url; break;
            case "c": Question.OptionCImage = url; break;
            case "d": Question.OptionDImage = url; break;
        }
    }

    private void SetOptionUploadStatus(string letter, UploadStatus? status)
    {
        switch (letter)
        {
            case "a": OptionAUploadStatus = status; break;
            case "b": OptionBUploadStatus = status; break;
            case "c": OptionCUploadStatus = status; break;
            case "d": OptionDUploadStatus = status; break;
        }
    }

    [RelayCommand]
    private async Task PickImageAsync()
    {
        if (IsUploadingImage || IsSaving) return;

        var dialog = new OpenFileDialog
        {
            Title = "Pilih gambar soal",
            Filter = "Gambar|*.jpg;*.jpeg;*.png;*.webp",
            CheckFileExists = true
        };

        if (dialog.ShowDialog() != true)
            return;

        IsUploadingImage = true;
        ImageUploadStatus = null;
        try
        {
            var url = await _service.UploadAssessmentImageAsync(Question.AssessmentId, dialog.FileName);
            if (string.IsNullOrEmpty(url))
            {
                ImageUploadStatus = new UploadStatus(
                    _service.LastError ?? "Gagal mengunggah gambar.", IsSuccess: false);
                return;
            }

            Question.ImageUrl = url;
            RefreshImagePreview();
            ImageUploadStatus = new UploadStatus("Gambar berhasil diunggah.", IsSuccess: true);
        }
        catch (Exception ex)
        {
            ImageUploadStatus = new UploadStatus(ex.Message, IsSuccess: false);
        }
        finally
        {
            IsUploadingImage = false;
        }
    }

    [RelayCommand]
    private void ClearImage()
    {
        Question.ImageUrl = null;
        RefreshImagePreview();
        ImageUploadStatus = null;
    }

    /// <summary>
    /// Builds the choices from the placeholder plus every sibling of type stimulus that has a
    /// non-empty Id and is not the edited question, ordered by SortOrder.
    /// </summary>
    private void LoadStimulusChoices(IEnumerable<AssessmentQuestion>? siblings, Guid? editingId)
    {
        StimulusChoices.Add(new StimulusChoice(null, "Tidak gunakan stimulus", null));
        foreach (var stim in (siblings ?? Array.Empty<AssessmentQuestion>())
                     .Where(q => q.QuestionType == "stimulus" && q.Id != Guid.Empty && q.Id != editingId)
                     .OrderBy(q => q.SortOrder))
        {
            var text = stim.Question?.Trim() ?? string.Empty;
            // Labels are cut to 80 characters plus an ellipsis; a 100-character text shows its
            // first 80. The full text is kept separately for the preview.
            var label = text.Length <= 80 ? text : text[..80] + "…";
            if (string.IsNullOrWhiteSpace(label)) label = "Teks bacaan";
            StimulusChoices.Add(new StimulusChoice(stim.Id, label, text));
        }

        // A linked stimulus missing from the siblings still gets an entry, so the selection keeps
        // its Id and saving does not drop the link.
        if (Question.StimulusId is { } linked &&
            StimulusChoices.All(c => c.Id != linked))
        {
            StimulusChoices.Add(new StimulusChoice(linked, "Teks bacaan tersimpan", null));
        }

        // Picks the entry whose Id matches the stored link; when nothing matches, it falls back to
        // the placeholder at index 0.
        SelectedStimulus = StimulusChoices.FirstOrDefault(c =>
                               c.Id == Question.StimulusId
                               || (c.Id is null && Question.StimulusId is null))
                           ?? StimulusChoices[0];
    }

    /// <summary>
    /// Prefers the full text and falls back to the label, which covers the "Teks bacaan tersimpan"
    /// entry whose full text is null.
    /// </summary>
    public string SelectedStimulusText => SelectedStimulus?.FullText ?? SelectedStimulus?.Label ?? string.Empty;

    /// <summary>
    /// Blank input becomes "pilihan_ganda" and "essay" becomes "uraian"; every other value passes
    /// through unchanged.
    /// </summary>
    private static string NormalizeType(string? type) =>
        string.IsNullOrWhiteSpace(type) ? "pilihan_ganda" : (type == "essay" ? "uraian" : type);

    /// <summary>
    /// Rebuilds the editor fields from the stored answer forms. A single answer such as " A "
    /// becomes "a"; anything outside a-d defaults to "a".
    /// </summary>
    private void LoadEditorState()
    {
        var correct = Question.CorrectAnswer?.Trim().ToLowerInvariant();
        CorrectOption = correct is "a" or "b" or "c" or "d" ? correct : "a";

        // Prefers the CorrectAnswers list, otherwise tries CorrectAnswer as a JSON array. For
        // example, "[\"a\",\"c\"]" ticks A and C, and unparsable text leaves all four flags off.
        var multi = Question.CorrectAnswers ?? ParseJson<List<string>>(Question.CorrectAnswer) ?? new();
        IsCorrectA = multi.Contains("a");
        IsCorrectB = multi.Contains("b");
        IsCorrectC = multi.Contains("c");
        IsCorrectD = multi.Contains("d");

        Pairs.Clear();
        // Pairs come from the Pairs list or from the JSON that BuildPayload also writes into
        // CorrectAnswer.
        foreach (var pair in Question.Pairs ?? ParseJson<List<MatchPair>>(Question.CorrectAnswer) ?? new())
            Pairs.Add(new PairEditItem {Left = pair.Left, Right = pair.Right});
        // Two blank rows match the two-pair minimum that BuildPayload enforces.
        if (QuestionType == "menjodohkan" && Pairs.Count == 0)
        {
            Pairs.Add(new PairEditItem());
            Pairs.Add(new PairEditItem());
        }

        Statements.Clear();
        foreach (var item in Question.Statements ?? new List<TfStatement>())
            Statements.Add(new StatementEditItem {Text = item.Text, Correct = item.Correct == "salah" ? "salah" : "benar"});
        if (QuestionType == "tabel_benar_salah" && Statements.Count == 0)
        {
            Statements.Add(new StatementEditItem());
            Statements.Add(new StatementEditItem());
        }
    }

    /// <summary>
    /// Every computed property that depends on QuestionType must be listed here, or the view will
    /// not update it after a type change.
    /// </summary>
    private void RefreshVisibility()
    {
        OnPropertyChanged(nameof(ShowOptions));
        OnPropertyChanged(nameof(ShowSingleCorrect));
        OnPropertyChanged(nameof(ShowMultiCorrect));
        OnPropertyChanged(nameof(ShowBenarSalah));
        OnPropertyChanged(nameof(ShowIsianKey));
        OnPropertyChanged(nameof(ShowUraianKey));
        OnPropertyChanged(nameof(ShowMenjodohkan));
        OnPropertyChanged(nameof(ShowTabel));
        OnPropertyChanged(nameof(ShowImageUrl));
        OnPropertyChanged(nameof(ShowOptionImages));
        OnPropertyChanged(nameof(ShowImageSection));
        OnPropertyChanged(nameof(ImageSectionLabel));
        OnPropertyChanged(nameof(IsStimulus));
        OnPropertyChanged(nameof(ShowScore));
        OnPropertyChanged(nameof(ShowStimulusLink));
        OnPropertyChanged(nameof(ShowStimulusPreview));
    }

    /// <summary>
    /// Stores the type in Question at once and resets upload messages. Answer fields belonging to
    /// other types are left as they are here; BuildPayload clears them at save.
    /// </summary>
    partial void OnQuestionTypeChanged(string value)
    {
        Question.QuestionType = value;
        ImageUploadStatus = null;
        OptionAUploadStatus = null;
        OptionBUploadStatus = null;
        OptionCUploadStatus = null;
        OptionDUploadStatus = null;

        switch (value)
        {
            case "pilihan_ganda":
            case "bergambar":
                CorrectOption = "a";
                break;
            case "pilihan_ganda_multiple":
                // Two flags are ticked because the multi-answer type requires at least two correct
                // letters.
                IsCorrectA = true;
                IsCorrectB = true;
                IsCorrectC = false;
                IsCorrectD = false;
                break;
            case "benar_salah":
                Question.OptionA = "Benar";
                Question.OptionB = "Salah";
                Question.OptionC = null;
                Question.OptionD = null;
                CorrectOption = "a";
                break;
            case "menjodohkan":
                // Rows are seeded only when empty, so switching away and back keeps what was
                // typed.
                if (Pairs.Count == 0)
                {
                    Pairs.Add(new PairEditItem());
                    Pairs.Add(new PairEditItem());
                }
                break;
            case "tabel_benar_salah":
                if (Statements.Count == 0)
                {
                    Statements.Add(new StatementEditItem());
                    Statements.Add(new StatementEditItem());
                }
                break;
        }

        RefreshVisibility();
    }

    /// <summary>
    /// The button text depends on IsUploadingImage, so it is re-raised on every change of that
    /// flag.
    /// </summary>
    partial void OnIsUploadingImageChanged(bool value) => OnPropertyChanged(nameof(ImageButtonText));

    partial void OnSelectedStimulusChanged(StimulusChoice? value)
    {
        OnPropertyChanged(nameof(ShowStimulusPreview));
        OnPropertyChanged(nameof(SelectedStimulusText));
    }

    /// <summary>
    /// Nothing is written back to the caller; the cloned working copy is simply discarded.
    /// </summary>
    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke();

    [RelayCommand]
    private void AddPair() => Pairs.Add(new PairEditItem());

    /// <summary>
    /// Removal is ignored at two rows, which keeps the menjodohkan minimum.
    /// </summary>
    [RelayCommand]
    private void RemovePair(PairEditItem? item)
    {
        if (item is not null && Pairs.Count > 2) Pairs.Remove(item);
    }

    [RelayCommand]
    private void AddStatement() => Statements.Add(new StatementEditItem());

    [RelayCommand]
    private void RemoveStatement(StatementEditItem? item)
    {
        // Removal is ignored at two statements, which keeps the tabel_benar_salah minimum.
        if (item is not null && Statements.Count > 2) Statements.Remove(item);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // BuildPayload runs before IsSaving is set and writes straight into Question, so a failed
        // validation can leave Question partly rewritten; the next save rebuilds it from the
        // editor state again. A running question or option image upload blocks saving.
        if (IsSaving || IsUploadingImage || UploadingOptionImage is not null) return;

        var error = BuildPayload();
        if (error is not null)
        {
            StatusMessage = error;
            return;
        }

        IsSaving = true;
        try
        {
            // On success the dialog closes at once; on a false result the service's LastError is
            // shown, or a generic message if there is none.
            var ok = await _service.SaveQuestionAsync(Question);
            if (ok)
            {
                RequestClose?.Invoke();
                return;
            }

            StatusMessage = _service.LastError ?? "Gagal menyimpan soal.";
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// Returns the first validation message, or null when the question is ready. The checks run in
    /// this order: assessment, question text, sort order, score for non-stimulus types, then the
    /// type-specific rules, which write into Question as they pass.
    /// </summary>
    private string? BuildPayload()
    {
        if (Question.AssessmentId == Guid.Empty)
            return "Asesmen tidak valid.";

        if (string.IsNullOrWhiteSpace(Question.Question))
            return "Pertanyaan wajib diisi.";

        if (Question.SortOrder < 1)
            return "Urutan tampil harus minimal 1.";

        if (QuestionType != "stimulus")
        {
            if (!TryReadScore(ScoreText, out var score))
                return "Isi skor lebih dari 0, maksimal 2 angka desimal. Contoh: 2.5 atau 2,5.";
            Question.Score = score;
        }

        Question.QuestionType = QuestionType;
        // A stimulus cannot itself link to a stimulus. Choosing the placeholder stores a null
        // link.
        Question.StimulusId = QuestionType == "stimulus" ? null : SelectedStimulus?.Id;
        // All answer fields are cleared first so a type change never saves a leftover key from the
        // previous type; each case below fills only the field its type uses. Short-answer and essay
        // keys are typed straight into CorrectAnswer, so for those types it is kept.
        if (QuestionType is not ("isian" or "uraian"))
            Question.CorrectAnswer = null;
        Question.CorrectAnswers = null;
        Question.Pairs = null;
        Question.Statements = null;

        // Types other than benar_salah and the option-based ones lose all option texts and option
        // images.
        if (QuestionType != "benar_salah" && !ShowOptions)
        {
            Question.OptionA = null;
            Question.OptionB = null;
            Question.OptionC = null;
            Question.OptionD = null;
            Question.OptionAImage = null;
            Question.OptionBImage = null;
            Question.OptionCImage = null;
            Question.OptionDImage = null;
        }

        // True/false keeps its fixed option texts but never carries option images.
        if (QuestionType == "benar_salah")
        {
            Question.OptionAImage = null;
            Question.OptionBImage = null;
            Question.OptionCImage = null;
            Question.OptionDImage = null;
        }

        switch (QuestionType)
        {
            case "pilihan_ganda":
            case "bergambar":
                var pgError = ReadPgOptions();
                // Bergambar errors get a prefix so the message names the question type.
                if (pgError is not null) return QuestionType == "bergambar" ? $"Opsi soal bergambar: {pgError}" : pgError;
                if (QuestionType == "bergambar" && string.IsNullOrWhiteSpace(Question.ImageUrl))
                    return "Unggah gambar terlebih dahulu untuk soal bergambar.";
                Question.CorrectAnswer = CorrectOption;
                break;
            case "pilihan_ganda_multiple":
                var multiError = ReadPgOptions();
                if (multiError is not null) return multiError;
                var selected = SelectedCorrectLetters();
                if (selected.Count < 2) return "Minimal 2 jawaban benar untuk soal multi-jawaban.";
                if (selected.Count > 4) return "Maksimal 4 jawaban benar (A-D).";
                // Maps each letter to its option text after ReadPgOptions has trimmed the options
                // and turned blank C and D into null. For example, ticking A and C with C empty
                // returns "Opsi C … belum diisi teksnya."
                var optionMap = new Dictionary<string, string?>
                {
                    ["a"] = Question.OptionA,
                    ["b"] = Question.OptionB,
                    ["c"] = Question.OptionC,
                    ["d"] = Question.OptionD
                };
                var unfilled = selected.Where(x => string.IsNullOrWhiteSpace(optionMap[x])).ToList();
                if (unfilled.Count > 0)
                    return $"Opsi {string.Join(", ", unfilled.Select(x => x.ToUpperInvariant()))} dipilih sebagai jawaban benar tapi belum diisi teksnya.";
                // Multi-answer keys are saved only in CorrectAnswers; CorrectAnswer stays null
                // from the clearing above.
                Question.CorrectAnswers = selected;
                break;
            case "benar_salah":
                Question.OptionA = "Benar";
                Question.OptionB = "Salah";
                Question.OptionC = null;
                Question.OptionD = null;
                // Any value other than "a" or "b" falls back to "a", meaning Benar.
                Question.CorrectAnswer = CorrectOption is "a" or "b" ? CorrectOption : "a";
                break;
            case "isian":
                // For "isian" the key is typed straight into CorrectAnswer, which the clearing
                // above leaves in place for this type.
                if (string.IsNullOrWhiteSpace(Question.CorrectAnswer))
                    return "Kunci jawaban wajib diisi untuk soal isian.";
                Question.CorrectAnswer = Question.CorrectAnswer!.Trim();
                break;
            case "uraian":
                // The essay key is optional, so blank text is saved as null and other text is
                // trimmed.
                Question.CorrectAnswer = string.IsNullOrWhiteSpace(Question.CorrectAnswer)
                    ? null
                    : Question.CorrectAnswer!.Trim();
                break;
            case "menjodohkan":
                if (Pairs.Count < 2)
                    return "Minimal 2 pasangan untuk soal menjodohkan.";
                if (Pairs.Any(p => string.IsNullOrWhiteSpace(p.Left) || string.IsNullOrWhiteSpace(p.Right)))
                    return "Semua sisi kiri & kanan pasangan wajib diisi.";
                // The trimmed pairs are stored both as a list and as JSON in CorrectAnswer, the
                // second form being the one LoadEditorState can fall back to.
                var pairs = Pairs.Select(p => new MatchPair {Left = p.Left.Trim(), Right = p.Right.Trim()}).ToList();
                Question.Pairs = pairs;
                Question.CorrectAnswer = JsonConvert.SerializeObject(pairs);
                break;
            case "tabel_benar_salah":
                if (Statements.Count < 2)
                    return "Minimal 2 pernyataan untuk soal tabel benar/salah.";
                if (Statements.Any(s => string.IsNullOrWhiteSpace(s.Text)))
                    return "Semua pernyataan wajib diisi.";
                if (Statements.Any(s => s.Correct is not ("benar" or "salah")))
                    return "Jawaban benar harus \"benar\" atau \"salah\".";
                // The statement texts are trimmed; the verdicts have already been checked to be
                // exactly "benar" or "salah".
                Question.Statements = Statements
                    .Select(s => new TfStatement {Text = s.Text.Trim(), Correct = s.Correct})
                    .ToList();
                break;
            case "stimulus":
                // A stimulus always has a score of 0, and its ScoreText was skipped during
                // validation. An optional image URL is trimmed, and blank becomes null.
                Question.Score = 0;
                Question.ImageUrl = string.IsNullOrWhiteSpace(Question.ImageUrl)
                    ? null
                    : Question.ImageUrl.Trim();
                break;
        }

        return null;
    }

    /// <summary>
    /// Options A and B are required while C and D are optional. A blank C or D becomes null and
    /// also loses its image, so no image is left without option text.
    /// </summary>
    private string? ReadPgOptions()
    {
        if (string.IsNullOrWhiteSpace(Question.OptionA) || string.IsNullOrWhiteSpace(Question.OptionB))
            return "Opsi A dan B wajib diisi.";

        // Only the single-answer types need a correct letter here; the multi-answer type checks
        // its flags separately.
        if (ShowSingleCorrect && CorrectOption is not ("a" or "b" or "c" or "d"))
            return "Pilih jawaban benar (A/B/C/D).";

        Question.OptionA = Question.OptionA!.Trim();
        Question.OptionB = Question.OptionB!.Trim();
        Question.OptionC = string.IsNullOrWhiteSpace(Question.OptionC) ? null : Question.OptionC!.Trim();
        Question.OptionD = string.IsNullOrWhiteSpace(Question.OptionD) ? null : Question.OptionD!.Trim();

        if (Question.OptionC is null) Question.OptionCImage = null;
        if (Question.OptionD is null) Question.OptionDImage = null;

        return null;
    }

    /// <summary>
    /// Returns the letters in fixed a-d order, whatever order the boxes were ticked in.
    /// </summary>
    private List<string> SelectedCorrectLetters()
    {
        var letters = new List<string>();
        if (IsCorrectA) letters.Add("a");
        if (IsCorrectB) letters.Add("b");
        if (IsCorrectC) letters.Add("c");
        if (IsCorrectD) letters.Add("d");
        return letters;
    }

    /// <summary>
    /// Returns default for blank or malformed input without throwing, so a plain letter such as "a"
    /// in CorrectAnswer yields null and callers fall back to an empty list.
    /// </summary>
    private static T? ParseJson<T>(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return default;
        try { return JsonConvert.DeserializeObject<T>(raw); }
        catch { return default; }
    }

    /// <summary>
    /// Copies the answer lists and their pair and statement items as new objects, so edits to the
    /// working copy never change the caller's lists.
    /// </summary>
    private static AssessmentQuestion Clone(AssessmentQuestion s) => new()
    {
        Id = s.Id,
        AssessmentId = s.AssessmentId,
        Question = s.Question,
        QuestionType = s.QuestionType,
        OptionA = s.OptionA,
        OptionB = s.OptionB,
        OptionC = s.OptionC,
        OptionD = s.OptionD,
        OptionAImage = s.OptionAImage,
        OptionBImage = s.OptionBImage,
        OptionCImage = s.OptionCImage,
        OptionDImage = s.OptionDImage,
        CorrectAnswer = s.CorrectAnswer,
        CorrectAnswers = s.CorrectAnswers is null ? null : new List<string>(s.CorrectAnswers),
        Pairs = s.Pairs?.Select(p => new MatchPair {Left = p.Left, Right = p.Right}).ToList(),
        Statements = s.Statements?.Select(t => new TfStatement {Text = t.Text, Correct = t.Correct}).ToList(),
        Score = s.Score,
        SortOrder = s.SortOrder,
        ImageUrl = s.ImageUrl,
        CustomInstruction = s.CustomInstruction,
        StimulusId = s.StimulusId,
        CreatedAt = s.CreatedAt,
        UpdatedAt = s.UpdatedAt
    };
}
