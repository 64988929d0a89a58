/*
 * Turns answers from submitted attempts into one statistics row per non-stimulus question. Build
 * keeps only answers from submitted attempts and one answer per attempt for each question, then
 * counts it as correct, incorrect, partial or pending. HasAnswer decides which answers count as
 * given, and any attempt without one is unanswered.
 */
using SolleDex.Models;

namespace SolleDex.Services;

public sealed class QuestionStatRow
{
    public int No { get; set; }
    public string QuestionText { get; set; } = string.Empty;
    public string QuestionType { get; set; } = string.Empty;
    public int Correct { get; set; }
    public int Incorrect { get; set; }
    public int Partial { get; set; }
    public int PendingManual { get; set; }
    public int Unanswered { get; set; }
    public int TotalSubmitted { get; set; }
    /// <summary>
    /// The percentage is taken over every submitted attempt, not only answered ones: 2 correct out
    /// of 3 gives 66.67, shown as 67%.
    /// </summary>
    public string PercentCorrectText => TotalSubmitted <= 0 ? "0%" : $"{Math.Round(Correct * 100.0 / TotalSubmitted, MidpointRounding.AwayFromZero)}%";
}

public static class AssessmentAnalysis
{
    /// <summary>
    /// Blank text and the JSON literals [], {} and null all count as no answer.
    /// </summary>
    public static bool HasAnswer(string? answer) => !string.IsNullOrWhiteSpace(answer) && answer.Trim() is not ("[]" or "{}" or "null");

    public static List<QuestionStatRow> Build(IEnumerable<AssessmentQuestion> questions, IEnumerable<Guid> submittedAttemptIds, IEnumerable<AssessmentAnswer> answers)
    {
        var submitted = submittedAttemptIds.ToHashSet();
        var byQuestion = answers.Where(a => submitted.Contains(a.AttemptId))
            .GroupBy(a => a.QuestionId)
            .ToDictionary(g => g.Key, g => g.GroupBy(a => a.AttemptId).Select(a => a.Last()).ToList());
        var result = new List<QuestionStatRow>();
        foreach (var question in questions.Where(q => q.QuestionType != "stimulus").OrderBy(q => q.SortOrder))
        {
            var row = new QuestionStatRow
            {
                No = result.Count + 1,
                QuestionText = System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(question.Question ?? "", "<[^>]*>", " ")).Trim(),
                QuestionType = question.QuestionType,
                TotalSubmitted = submitted.Count
            };
            var submittedAnswers = byQuestion.GetValueOrDefault(question.Id)?.Where(a => HasAnswer(a.Answer)).ToList() ?? [];
            foreach (var answer in submittedAnswers)
            {
                // Scored isian and uraian answers are graded against the question's maximum: with
                // a maximum of 10, a score of 0 is incorrect, 4 is partial and 10 is correct.
                if ((question.QuestionType is "isian" or "uraian") && answer.Score is not null)
                {
                    if (answer.Score <= 0) row.Incorrect++;
                    else if (answer.Score < question.Score) row.Partial++;
                    else row.Correct++;
                    continue;
                }
                if (answer.IsCorrect == true) row.Correct++;
                else if (answer.IsCorrect == false) row.Incorrect++;
                else row.PendingManual++;
            }
            // Attempts without a kept non-empty answer count as unanswered: 30 submitted with 27
            // answers leaves 3.
            row.Unanswered = submitted.Count - submittedAnswers.Count;
            result.Add(row);
        }
        return result;
    }
}
