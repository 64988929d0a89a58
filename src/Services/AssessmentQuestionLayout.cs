/*
 * Orders questions for display so that each reading passage (type "stimulus") is followed directly
 * by the questions linked to it. It then numbers every non-passage question from 1 upward and
 * gives each linked question the passage text plus an instruction naming the question numbers.
 * ForEditor derives the order from SortOrder; Annotate can also be called on its own with an order
 * taken from elsewhere. Annotate writes DisplayNumber, StimulusText and StimulusInstruction
 * directly onto the question objects. A question whose StimulusId points to no passage in the list
 * is treated as a standalone question.
 */
using System.Globalization;
using SolleDex.Models;

namespace SolleDex.Services;

/// <summary>
/// Susunan tampil teks bacaan beserta soal-soalnya. Teks bacaan tidak diberi nomor;
/// nomor soal dimulai dari satu tanpa menghitung teks bacaan.
/// </summary>
public static class AssessmentQuestionLayout
{
    public static List<AssessmentQuestion> ForEditor(IEnumerable<AssessmentQuestion> source)
    {
        // OrderBy is stable, so questions with equal SortOrder keep their source order.
        var ordered = source.OrderBy(q => q.SortOrder).ToList();
        var passages = ordered.Where(q => q.QuestionType == "stimulus")
            .ToDictionary(q => q.Id);
        var children = ordered
            .Where(q => q.QuestionType != "stimulus" && q.StimulusId.HasValue && passages.ContainsKey(q.StimulusId.Value))
            .ToLookup(q => q.StimulusId!.Value);
        var display = new List<AssessmentQuestion>(ordered.Count);
        foreach (var question in ordered)
        {
            if (question.QuestionType == "stimulus")
            {
                display.Add(question);
                // Linked questions are pulled up to sit right after their passage, whatever their
                // own SortOrder. For example, sorted [B (linked to P), A, P] displays as [A, P,
                // B]. A passage with no linked questions gets an empty group from the lookup.
                display.AddRange(children[question.Id]);
            }
            else if (!question.StimulusId.HasValue || !passages.ContainsKey(question.StimulusId.Value))
            {
                // Linked questions are skipped at their own sorted position because they were
                // already added under their passage.
                display.Add(question);
            }
        }
        Annotate(display, ordered);
        return display;
    }

    /// <summary>Memerlukan urutan tampil aktual dari jawaban siswa atau hasil dinilai.</summary>
    public static void Annotate(IReadOnlyList<AssessmentQuestion> displayed, IReadOnlyList<AssessmentQuestion> source)
    {
        // Passages are looked up from source rather than from displayed, so a passage missing from
        // the display still receives an instruction.
        var passages = source.Where(q => q.QuestionType == "stimulus").ToDictionary(q => q.Id);
        foreach (var question in source)
        {
            // Every source question is reset first, so a question absent from displayed ends with
            // number 0 and no passage text.
            question.DisplayNumber = 0;
            question.StimulusText = null;
            question.StimulusInstruction = null;
        }

        var number = 0;
        foreach (var question in displayed)
        {
            // Passages get number 0 and do not advance the counter. The order [P, B, C, D] numbers
            // B=1, C=2, D=3.
            question.DisplayNumber = question.QuestionType == "stimulus" ? 0 : ++number;
            question.StimulusText = null;
            question.StimulusInstruction = null;
        }

        // For each passage, collects the display numbers of its linked questions in ascending
        // order.
        var childNumbers = displayed
            .Where(q => q.QuestionType != "stimulus" && q.StimulusId.HasValue && passages.ContainsKey(q.StimulusId.Value))
            .GroupBy(q => q.StimulusId!.Value)
            .ToDictionary(g => g.Key, g => g.Select(q => q.DisplayNumber).OrderBy(n => n).ToArray());
        foreach (var passage in passages.Values)
        {
            // Produces, for example, "…soal nomor 1, 2, dan 3." When no displayed question links
            // to the passage, it gets the unlinked message instead.
            passage.StimulusInstruction = childNumbers.TryGetValue(passage.Id, out var numbers)
                ? "Teks bacaan untuk menjawab soal nomor " + NumberList(numbers) + "."
                : "Teks bacaan ini belum terhubung dengan soal.";
        }
        // This runs after the passage loop because each child copies the instruction that loop
        // just computed.
        foreach (var child in displayed.Where(q => q.QuestionType != "stimulus" &&
                                                   q.StimulusId.HasValue &&
                                                   passages.TryGetValue(q.StimulusId.Value, out _)))
        {
            if (!passages.TryGetValue(child.StimulusId!.Value, out var passage)) continue;
            child.StimulusText = passage.Question;
            child.StimulusInstruction = passage.StimulusInstruction;
        }
    }

    /// <summary>
    /// Joins numbers in Indonesian list style: none gives "", [4] gives "4", [1,2] gives "1 dan 2",
    /// and [1,2,3] gives "1, 2, dan 3".
    /// </summary>
    public static string NumberList(IReadOnlyList<int> numbers) => numbers.Count switch
    {
        0 => "",
        1 => numbers[0].ToString(CultureInfo.InvariantCulture),
        2 => $"{numbers[0]} dan {numbers[1]}",
        _ => string.Join(", ", numbers.Take(numbers.Count - 1)) + ", dan " + numbers[^1]
    };
}
