using SolleDex.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolleDex.Services;

/// <summary>
/// Read-only data loaders backing home-page dashboards and reporting flows.
/// </summary>
public partial class SupabaseService
{
    /// <summary>
    /// Per class subject, how many score cells are filled against the number
    /// expected for the class roster — the home page hygiene strip. A subject
    /// where <see cref="ScoreProgressEntry.Filled"/> is below
    /// <see cref="ScoreProgressEntry.Expected"/> has rows still to work.
    /// The four datasets are fetched in parallel.
    /// </summary>
    public async Task<List<ScoreProgressEntry>> GetScoreProgressForSubjectsAsync()
    {
        var result = new List<ScoreProgressEntry>();

        // The four reads are started before any await so they run concurrently; each result is
        // read only after WhenAll.
        var subjectsTask = NativeReadAllAsync("class_subjects?select=id,class_room_id,teacher_id,assistant_teacher_id&order=id");
        var objectiveSetsTask = NativeReadAllAsync("class_learning_objective_sets?select=class_subject_id,objectives&order=class_subject_id");
        var membersTask = NativeReadAllAsync("class_members?select=class_room_id,student_id&order=id");
        var scoresTask = NativeReadAllAsync("scores?select=class_subject_id,category,title&score=not.is.null&order=id");
        await Task.WhenAll(subjectsTask, objectiveSetsTask, membersTask, scoresTask).ConfigureAwait(false);

        var subjects = subjectsTask.Result;

        // Headcount per class.
        var membersPerClass = new Dictionary<Guid, HashSet<Guid>>();
        var members = membersTask.Result;
        // Null results from a read are treated as empty, except subjects, which is enumerated
        // directly below.
        if (members != null)
        {
            foreach (var member in members)
            {
                var classId = G(member["class_room_id"]);
                var studentId = G(member["student_id"]);
                if (!membersPerClass.TryGetValue(classId, out var set))
                {
                    set = new HashSet<Guid>();
                    membersPerClass[classId] = set;
                }
                // The HashSet removes duplicate membership rows so a student counts once per
                // class.
                set.Add(studentId);
            }
        }

        // The flattened plan drives how many Formatif columns to expect.
        var objectivesPerSubject = new Dictionary<Guid, int>();
        var objectiveSets = objectiveSetsTask.Result;
        if (objectiveSets != null)
        {
            foreach (var set in objectiveSets)
            {
                var subjectId = G(set["class_subject_id"]);
                var objectives = set["objectives"] as JArray;
                // A later set for the same subject overwrites an earlier one; a non-array
                // objectives value counts as 0.
                objectivesPerSubject[subjectId] = objectives?.Count ?? 0;
            }
        }

        // Highest Formatif/Sumatif number seen per subject — the fallback column count
        // for subjects without a plan.
        var scores = scoresTask.Result ?? new JArray();
        var formatifCount = new Dictionary<Guid, int>();
        var sumatifCount = new Dictionary<Guid, int>();
        foreach (var score in scores)
        {
            var subjectId = G(score["class_subject_id"]);
            var (kind, itemNumber) = StsLogic.Classify(S(score["category"]) ?? "", S(score["title"]) ?? "");
            if (kind == "formatif" && itemNumber > 0)
            {
                // The column count is the highest item number seen, not the number of rows, e.g.
                // scores for items 1, 2 and 5 give 5 columns.
                formatifCount[subjectId] = Math.Max(formatifCount.GetValueOrDefault(subjectId), itemNumber);
            }
            else if (kind == "sumatif" && itemNumber > 0)
            {
                sumatifCount[subjectId] = Math.Max(sumatifCount.GetValueOrDefault(subjectId), itemNumber);
            }
        }

        var entriesBySubject = new Dictionary<Guid, ScoreProgressEntry>();
        foreach (var subject in subjects)
        {
            var id = G(subject["id"]);
            var classId = G(subject["class_room_id"]);
            var rosterSize = membersPerClass.TryGetValue(classId, out var roster) ? roster.Count : 0;

            int formatifColumns;
            var plannedObjectives = objectivesPerSubject.GetValueOrDefault(id);
            // A plan with objectives overrides observed scores; without one, observed numbers are
            // used, else a default of 6.
            if (plannedObjectives <= 0)
            {
                var seenFormatif = formatifCount.GetValueOrDefault(id);
                formatifColumns = seenFormatif > 0 ? seenFormatif : 6;
            }
            else
            {
                formatifColumns = plannedObjectives;
            }

            var seenSumatif = sumatifCount.GetValueOrDefault(id);
            var sumatifColumns = seenSumatif > 0 ? seenSumatif : 3;
            // The extra 2 are per-student cells outside Formatif and Sumatif. E.g. 6 Formatif and
            // 3 Sumatif columns with a roster of 30 expect 30 × 11 = 330 cells.
            var expectedPerStudent = formatifColumns + sumatifColumns + 2;

            var entry = new ScoreProgressEntry
            {
                ClassSubjectId = id,
                TeacherId = subject["teacher_id"] == null || subject["teacher_id"]!.Type == JTokenType.Null
                    ? null : new Guid?(G(subject["teacher_id"])),
                AssistantTeacherId = subject["assistant_teacher_id"] == null || subject["assistant_teacher_id"]!.Type == JTokenType.Null
                    ? null : new Guid?(G(subject["assistant_teacher_id"])),
                Filled = 0,
                Expected = rosterSize * expectedPerStudent
            };

            // Entries go into the result before counting; Filled is updated through the same
            // object reference.
            entriesBySubject[id] = entry;
            result.Add(entry);
        }

        // Every classified non-null score adds one, including item number 0 and duplicates, so
        // Filled can exceed Expected; scores for unknown subjects are skipped.
        foreach (var score in scores)
        {
            var subjectId = G(score["class_subject_id"]);
            if (StsLogic.Classify(S(score["category"]) ?? "", S(score["title"]) ?? "").Type != null
                && entriesBySubject.TryGetValue(subjectId, out var entry))
            {
                entry.Filled += 1;
            }
        }

        return result;
    }

    /// <summary>
    /// Attendance days a teacher authored in one month, newest first, through
    /// the server's <c>teacher_discipline_days</c> RPC.
    /// </summary>
    public async Task<List<TeacherAttendanceDay>> GetTeacherDaysAsync(DateOnly month, Guid teacherId)
    {
        var data = await NativeRpcAsync("teacher_discipline_days", new
        {
            p_month = month.ToString("yyyy-MM-dd"),
            p_teacher_id = teacherId
        });
        var days = data?.ToObject<List<TeacherAttendanceDay>>();
        // A null RPC result gives an empty list; the sort is done here rather than trusting the
        // server's order.
        return days?.OrderByDescending(d => d.Date).ToList() ?? new List<TeacherAttendanceDay>();
    }
}
