/*
 * Holds one attempt's review data and the rules for manual grading, and defines the source that
 * loads reviews, saves scores and releases results. Editing is allowed only for a manager, on a
 * submitted attempt, before it is released. ValidScore checks typed input, while ValidateGrade
 * rejects a grade with a user-facing InvalidOperationException before it is saved.
 */
using System.Globalization;
using SolleDex.Models;

namespace SolleDex.Services;

public sealed record AssessmentReviewSheet(
    Assessment Assessment,
    AssessmentAttempt Attempt,
    List<AssessmentQuestion> Questions,
    List<AssessmentAnswer> Answers,
    bool CanManage)
{
    public bool CanEdit => CanManage && Attempt.Status == "submitted" && Attempt.ReleasedAt == null;

    /// <summary>
    /// Returns the first answer for the question, or null when there is none.
    /// </summary>
    public AssessmentAnswer? Answer(Guid questionId) => Answers.FirstOrDefault(a => a.QuestionId == questionId);

    public static bool IsManual(AssessmentQuestion question) =>
        question.QuestionType is "isian" or "uraian";

    /// <summary>
    /// Accepts a comma as the decimal mark, so "7,5" parses as 7.5. AllowDecimalPoint permits no
    /// sign, exponent or thousands separator, so "-1" and "1.000,5" fail. The range is 0 to max
    /// inclusive.
    /// </summary>
    public static bool ValidScore(string value, double max, out double score) =>
        double.TryParse(value.Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out score) &&
        double.IsFinite(score) && score >= 0 && score <= max;

    public void ValidateGrade(Guid questionId, double score)
    {
        var question = Questions.FirstOrDefault(q => q.Id == questionId);
        // Editability is checked first, so a locked sheet reports view-only even for an unknown
        // question.
        if (!CanEdit)
            throw new InvalidOperationException("Hasil ini hanya dapat dilihat. Koreksi tersedia sebelum nilai dirilis.");
        if (question == null || !IsManual(question) || !AssessmentAnalysis.HasAnswer(Answer(questionId)?.Answer))
            throw new InvalidOperationException("Hanya jawaban isian atau uraian yang terisi dapat dikoreksi manual.");
        // The upper bound is the question's own point weight, which the message shows with up to
        // two decimals.
        if (!double.IsFinite(score) || score < 0 || score > question.Score)
            throw new InvalidOperationException($"Nilai harus antara 0 dan {question.Score:0.##} poin.");
    }
}

public interface IAssessmentReviewSource
{
    Task<AssessmentReviewSheet> LoadReviewAsync(Guid assessmentId, Guid attemptId);
    Task SaveReviewScoreAsync(Guid assessmentId, Guid attemptId, Guid questionId, double score);
    Task ReleaseReviewAsync(Guid assessmentId, Guid attemptId);

    /// <summary>
    /// Saves scores one at a time in dictionary order and calls saved after each one succeeds. If a
    /// save throws, the remaining scores are not attempted, and those already saved stay saved.
    /// </summary>
    async Task SaveReviewScoresAsync(Guid assessmentId, Guid attemptId, IReadOnlyDictionary<Guid, double> scores, Action<Guid> saved)
    {
        foreach (var item in scores)
        {
            await SaveReviewScoreAsync(assessmentId, attemptId, item.Key, item.Value);
            saved(item.Key);
        }
    }
}
