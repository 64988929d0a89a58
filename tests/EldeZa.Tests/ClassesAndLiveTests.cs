/*
 * Checks the class pages and the live assessment page against FakeSchoolServer's canned responses,
 * and also parses one timetable row. Each view model is built from the server's service and run
 * through its initialise method or its commands. It is then judged by what it exposes and by the
 * query strings and RPC bodies the server received.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;
using SolleDex.Models;
using SolleDex.ViewModels;
using SolleDex.ViewModels.Collections;
using SolleDex.Views;

namespace EldeZa.Tests;

public class ClassesAndLiveTests
{
    [Fact]
    public async Task StudentDataPage_OffersOnlyHomeroomClasses_AndLoadsTheirStudents()
    {
        using var server = new FakeSchoolServer();
        var teacher = await server.SignedInAsAsync(UserRole.Guru);
        var homeroom = Guid.NewGuid();
        // The teacher is homeroom of 4A and only assistant of 5B.
        server.On("GET", "/rest/v1/class_rooms", $$$"""
            [{"id":"{{{homeroom}}}","name":"4A","homeroom_teacher_id":"{{{teacher.Id}}}"},
             {"id":"{{{Guid.NewGuid()}}}","name":"5B","assistant_teacher_id":"{{{teacher.Id}}}"}]
            """);
        server.On("GET", "/rest/v1/class_members", $$$"""
            [{"id":"{{{Guid.NewGuid()}}}","class_room_id":"{{{homeroom}}}","student_id":"{{{Guid.NewGuid()}}}","roll_number":2,
              "student":{"id":"{{{Guid.NewGuid()}}}","full_name":"Nadia","nisn":"0012345678","guardian_name":"Bu Rina"} },
             {"id":"{{{Guid.NewGuid()}}}","class_room_id":"{{{homeroom}}}","student_id":"{{{Guid.NewGuid()}}}","roll_number":1,
              "student":{"id":"{{{Guid.NewGuid()}}}","full_name":"Fajar"} }]
            """);
        // Built with true, the page offers 4A alone and loads its members during InitializeAsync.
        var page = new TeacherClassesViewModel(server.Service, teacher.Id, true);

        await page.InitializeAsync();

        Assert.Equal(["4A"], page.Classes.Select(c => c.Name));
        // Fajar, roll 1, comes before Nadia, roll 2, although the server listed Nadia first.
        Assert.Equal(["Fajar", "Nadia"], page.Students.Select(s => s.FullName));
        // GuardianName is read from the nested student object.
        Assert.Equal("Bu Rina", page.Students[1].GuardianName);
        // Members are fetched only for the homeroom class id.
        Assert.Contains($"class_room_id=eq.{homeroom}", server.To("GET", "/rest/v1/class_members").Single().PathAndQuery);
    }

    [Fact]
    public async Task BulkSubjects_AddTheChosenSubjectsToTheClassesOfALevel()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.Operator);
        var school = Guid.NewGuid();
        var math = Guid.NewGuid();
        server.On("GET", "/rest/v1/school_members", $$$"""[{"school_id":"{{{school}}}"}]""")
              .On("GET", "/rest/v1/subjects", $$$"""[{"id":"{{{math}}}","name":"Matematika","code":"MTK"},{"id":"{{{Guid.NewGuid()}}}","name":"IPA"}]""")
              .On("POST", "/rest/v1/rpc/add_subjects_to_classes", """{"added":2,"skipped":1}""");
        // Grade levels are written both as 1 and as Kelas I. Selecting level 1 must pick 1A and 1B
        // but not 2A.
        var classes = new ObservableCollection<ClassRoom>
        {
            new() { Id = Guid.NewGuid(), Name = "1A", GradeLevel = "1" },
            new() { Id = Guid.NewGuid(), Name = "1B", GradeLevel = "Kelas I" },
            new() { Id = Guid.NewGuid(), Name = "2A", GradeLevel = "2" }
        };
        var panel = new BulkClassSubjectsViewModel(server.Service, classes);
        // Subjects start loading as the panel is built. The test waits on that running task before
        // it marks a choice.
        await panel.LoadSubjectsCommand.ExecutionTask!;

        panel.SelectLevelCommand.Execute("1");
        panel.SubjectChoices.Single(s => s.Id == math).IsSelected = true;
        await panel.AddSubjectsCommand.ExecuteAsync(null);

        var body = JObject.Parse(server.To("POST", "/rest/v1/rpc/add_subjects_to_classes").Single().Body);
        Assert.Equal(classes.Take(2).Select(c => c.Id.ToString()).Order(), body["p_class_ids"]!.Select(t => (string)t!).Order());
        Assert.Equal([math.ToString()], body["p_subject_ids"]!.Select(t => (string)t!));
        // Subjects are filtered by the school id taken from school_members.
        Assert.Contains($"school_id=eq.{school}", server.To("GET", "/rest/v1/subjects").Single().PathAndQuery);
        // The added count of 2 and skipped count of 1 from the RPC reply appear in the status
        // message.
        Assert.Equal("2 mapel ditambahkan ke 2 kelas, 1 dilewati karena sudah ada.", panel.StatusMessage);
    }

    [Fact]
    public async Task LivePage_LoadsAttempts_AndReleasesOnlyGradedSubmittedResults()
    {
        using var server = new FakeSchoolServer();
        var teacher = await server.SignedInAsAsync(UserRole.Guru);
        var assessment = Guid.NewGuid();
        var graded = Guid.NewGuid();
        var waiting = Guid.NewGuid();
        // There are no collaborators, one assessment owned by the teacher and three attempts.
        // Nadia's is submitted and scored, Fajar's is submitted with an unscored answer, and
        // Sari's is still in progress.
        server.On("GET", "/rest/v1/assessment_collaborators", "[]")
              .On("GET", "/rest/v1/assessments", $$$"""[{"id":"{{{assessment}}}","title":"PTS IPA","teacher_id":"{{{teacher.Id}}}"}]""")
              .On("GET", "/rest/v1/assessment_attempts", $$$"""
                  [{"id":"{{{graded}}}","assessment_id":"{{{assessment}}}","status":"submitted","score":8,"total_score":10,"student":{"full_name":"Nadia"} },
                   {"id":"{{{waiting}}}","assessment_id":"{{{assessment}}}","status":"submitted","score":5,"total_score":10,"student":{"full_name":"Fajar"} },
                   {"id":"{{{Guid.NewGuid()}}}","assessment_id":"{{{assessment}}}","status":"in_progress","student":{"full_name":"Sari"} }]
                  """)
              .On("GET", "/rest/v1/assessment_answers", $$$"""[{"attempt_id":"{{{waiting}}}","answer":"Fotosintesis","score":null}]""")
              .On("POST", "/rest/v1/rpc/release_assessment_result", "null");
        using var page = new LiveAsesmenViewModel(server.Service, teacher.Id, true);

        await page.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(3, page.Attempts.Count);
        // 3 attempts: 1 in progress and 2 submitted. Of those, Fajar's unscored answer needs
        // correction and Nadia's is ready to release.
        Assert.Equal("3 peserta · 1 mengerjakan · 2 selesai · 1 perlu koreksi · 1 siap rilis", page.AttemptSummary);

        await page.ReleaseReadyResultsAsync();

        // Only Nadia's attempt is released; Fajar's waits until its answer is scored.
        var released = server.To("POST", "/rest/v1/rpc/release_assessment_result").Single();
        Assert.Equal(graded.ToString(), (string?)JObject.Parse(released.Body)["attempt_id"]);
        Assert.Equal("1 nilai dirilis.", page.StatusMessage);
    }

    [Fact]
    public void Timetable_ALessonWithNoTeacherOrSubjectYet_ShowsItsPlaceholders()
    {
        // A null subject and teacher fall back to placeholder labels. The clock drops the seconds
        // and joins the two times with an en dash.
        var lesson = ClassScheduleLesson.From(JObject.Parse("""{"id":"1","day_of_week":"senin","start_time":"07:30:00","end_time":"08:10:00","subject":null,"teacher":null}"""));

        Assert.Equal(("Mata pelajaran", "Belum ditentukan", "07:30–08:10"), (lesson.Subject, lesson.Teacher, lesson.Clock));
    }
}
