/*
 * Each test builds its own FakeSchoolServer, signs in as one role, registers canned JSON answers
 * for REST tables and RPC routes with On, then drives a service call or view model command. The
 * assertions read back what the program sent through To(method, path) or Requests, checking query
 * strings, JSON bodies and which requests were never made. View model state such as status
 * messages, counts and events is checked next to the traffic. Time windows are built from UTC
 * strings, which the program must read in the WITA zone set for the test assembly.
 */
using Newtonsoft.Json.Linq;
using SolleDex.Models;
using SolleDex.Services;
using SolleDex.ViewModels;

namespace EldeZa.Tests;

public class AssessmentJobsTests
{
    [Fact]
    public async Task QuestionBank_TeacherListsHerAssessments_SavesAShortAnswerQuestion_AndOpensAccess()
    {
        using var server = new FakeSchoolServer();
        var teacher = await server.SignedInAsAsync(UserRole.Guru);
        var own = Guid.NewGuid();
        var shared = Guid.NewGuid();
        // The collaborator row gives this teacher edit rights on `shared`, and the assessments
        // answer holds both her own assessment and the shared one, which belongs to another
        // teacher.
        server.On("GET", "/rest/v1/assessment_collaborators", $$$"""[{"assessment_id":"{{{shared}}}","permission_level":"edit"}]""")
              .On("GET", "/rest/v1/assessments", $$$"""
                  [{"id":"{{{own}}}","title":"PTS IPA","teacher_id":"{{{teacher.Id}}}","is_active":false},
                   {"id":"{{{shared}}}","title":"UH Matematika","teacher_id":"{{{Guid.NewGuid()}}}"}]
                  """)
              .On("POST", "/rest/v1/assessment_questions", "", status: 201)
              .On("PATCH", "/rest/v1/assessments", $$$"""[{"id":"{{{own}}}","is_active":true,"starts_at":null,"ends_at":null}]""");

        var list = await server.Service.GetAssessmentsByTeacherAsync(teacher.Id);
        // One GET must fetch both kinds: an `or` filter joins the teacher's own rows with the ids
        // from the collaborator list.
        Assert.Contains($"or=(teacher_id.eq.{teacher.Id},id.in.({shared}))", server.To("GET", "/rest/v1/assessments").Single().PathAndQuery);
        // SharingPermission on the shared assessment comes from the collaborator row, not from the
        // assessment row.
        Assert.Equal("edit", list.Single(a => a.Id == shared).SharingPermission);

        // A short-answer ("isian") question needs an answer key, so the first save below has none
        // and must be refused.
        var question = new QuestionDialogViewModel(server.Service, own, null, "Tambah Soal") { QuestionType = "isian" };
        question.Question.Question = "Proses tumbuhan membuat makanan disebut?";
        await question.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Kunci jawaban wajib diisi untuk soal isian.", question.StatusMessage);
        // The refused save sends nothing, so validation happens before any request.
        Assert.Empty(server.To("POST", "/rest/v1/assessment_questions"));
        // The key is padded with spaces, and the sent body shows it trimmed to "fotosintesis".
        question.Question.CorrectAnswer = " fotosintesis ";
        await question.SaveCommand.ExecuteAsync(null);
        var sent = JObject.Parse(server.To("POST", "/rest/v1/assessment_questions").Single().Body);
        Assert.Equal("fotosintesis", (string?)sent["correct_answer"]);
        Assert.Equal("isian", (string?)sent["question_type"]);

        // The own assessment starts with is_active false, and the PATCH answer returns it active
        // with no time window.
        var access = new AssessmentAccessViewModel(server.Service) { Assessment = list.Single(a => a.Id == own) };
        // Counts AccessChanged raises so the test can check that activation fires it exactly once.
        var changed = 0;
        access.AccessChanged += () => changed++;
        await access.ActivateCommand.ExecuteAsync(null);
        Assert.Contains("\"is_active\":true", server.To("PATCH", "/rest/v1/assessments").Single().Body);
        Assert.Equal(1, changed);
        // The label follows the PATCH answer, where is_active is true and both window ends are
        // null.
        Assert.Equal("Terbuka", access.StatusLabel);
    }

    [Fact]
    public async Task SavedChoiceQuestion_KeepsItsOptionImages()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.Guru);
        server.On("PATCH", "/rest/v1/assessment_questions", "", status: 204);
        var existing = new AssessmentQuestion
        {
            Id = Guid.NewGuid(), AssessmentId = Guid.NewGuid(), Question = "Hewan pemakan tumbuhan?", QuestionType = "pilihan_ganda",
            OptionA = "Sapi", OptionB = "Harimau", CorrectAnswer = "a", SortOrder = 1, OptionAImage = "assessment-images/sapi.png"
        };
        // Setting UploadingOptionImage to "b" marks option B's image as still uploading.
        var dialog = new QuestionDialogViewModel(server.Service, existing.AssessmentId, existing, "Edit Soal") { UploadingOptionImage = "b" };

        // Saving waits for an option image still uploading.
        await dialog.SaveCommand.ExecuteAsync(null);
        // While an upload is pending the save sends no request at all.
        Assert.Empty(server.Requests);
        dialog.UploadingOptionImage = null;
        await dialog.SaveCommand.ExecuteAsync(null);

        // An existing question is saved with a PATCH filtered on its id, not with a POST.
        var sent = JObject.Parse(server.To("PATCH", $"/rest/v1/assessment_questions?id=eq.{existing.Id}").Single().Body);
        // The dialog never touched option A's image, yet the saved body still carries it, so
        // editing keeps images already stored.
        Assert.Equal("assessment-images/sapi.png", (string?)sent["option_a_image"]);
    }

    [Fact]
    public async Task StaffLivePage_ShowsEveryTeachersAssessmentWithItsClass()
    {
        using var server = new FakeSchoolServer();
        // An operator sees every teacher's assessments, which the view model gets through
        // allTeachers: true below.
        await server.SignedInAsAsync(UserRole.Operator);
        // PostgREST names an embedded row after its alias ("alias:table(...)"), else after its table.
        server.On("GET", "/rest/v1/assessments", r => new(200, $$$"""
            [{"id":"{{{Guid.NewGuid()}}}","title":"PTS IPA","teacher_id":"{{{Guid.NewGuid()}}}",
              "teacher":{"id":"{{{Guid.NewGuid()}}}","full_name":"Pak Budi"},
              "{{{(r.PathAndQuery.Contains("class_room:") ? "class_room" : "class_rooms")}}}":{"id":"{{{Guid.NewGuid()}}}","name":"5A"}}]
            """));
        // The handler reads the request's query: if the embed is aliased as "class_room:" the JSON
        // key is class_room, otherwise class_rooms. The program must map either form into
        // ClassRoom.
        using var page = new LiveAsesmenViewModel(server.Service, allTeachers: true);

        await page.RefreshCommand.ExecuteAsync(null);

        Assert.Equal("5A", page.Assessments.Single().ClassRoom?.Name);
        Assert.Equal("Pak Budi", page.Assessments.Single().Teacher?.FullName);
    }

    /// <summary>
    /// Three cases: an answered essay with no score blocks release, the same essay with a score of
    /// 2 lets it through, and an empty answer with no score needs no grading, so it releases too.
    /// </summary>
    [Theory]
    [InlineData("Tumbuhan membuat makanan", null, false)]
    [InlineData("Tumbuhan membuat makanan", 2.0, true)]
    [InlineData("", null, true)]
    public async Task ReleasingOneResult_WaitsOnlyForAnsweredEssaysWithoutAScore(string answer, double? score, bool released)
    {
        using var server = new FakeSchoolServer();
        var teacher = await server.SignedInAsAsync(UserRole.Guru);
        var assessment = Guid.NewGuid();
        var attempt = Guid.NewGuid();
        var essay = Guid.NewGuid();
        // The assessment has one multiple-choice question and one "uraian" essay, and the only
        // answer row belongs to the essay.
        server.On("GET", "/rest/v1/assessments", $$$"""[{"id":"{{{assessment}}}","title":"PTS IPA","teacher_id":"{{{teacher.Id}}}"}]""")
              .On("GET", "/rest/v1/assessment_attempts", $$$"""[{"id":"{{{attempt}}}","assessment_id":"{{{assessment}}}","status":"submitted"}]""")
              .On("GET", "/rest/v1/assessment_questions", $$$"""
                  [{"id":"{{{Guid.NewGuid()}}}","assessment_id":"{{{assessment}}}","question_type":"pilihan_ganda","score":1},
                   {"id":"{{{essay}}}","assessment_id":"{{{assessment}}}","question_type":"uraian","score":4}]
                  """)
              .On("GET", "/rest/v1/assessment_answers", new JArray(new JObject
                  { ["attempt_id"] = attempt, ["question_id"] = essay, ["answer"] = answer, ["score"] = score }).ToString())
              .On("POST", "/rest/v1/rpc/release_assessment_result", "null");

        // The task is kept unawaited so each branch can either await it or hand it to
        // Assert.ThrowsAsync.
        var release = server.Service.ReleaseReviewAsync(assessment, attempt);

        if (released)
        {
            await release;
            var sent = JObject.Parse(server.To("POST", "/rest/v1/rpc/release_assessment_result").Single().Body);
            Assert.Equal(attempt.ToString(), (string?)sent["attempt_id"]);
        }
        else
        {
            // A blocked release fails with InvalidOperationException carrying this message.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => release);
            Assert.Equal("Selesaikan koreksi isian dan uraian terlebih dahulu.", error.Message);
            // Nothing reaches the release RPC when grading is unfinished.
            Assert.Empty(server.To("POST", "/rest/v1/rpc/release_assessment_result"));
        }
    }

    [Fact]
    public async Task ResetLoginApprovals_TeacherSeesHerPendingRequests_AndApprovesOne()
    {
        using var server = new FakeSchoolServer();
        var teacher = await server.SignedInAsAsync(UserRole.Guru);
        var request = Guid.NewGuid();
        server.On("GET", "/rest/v1/assessment_reset_login_requests", $$$"""
                  [{"id":"{{{request}}}","assessment_id":"{{{Guid.NewGuid()}}}","student_id":"{{{Guid.NewGuid()}}}","teacher_id":"{{{teacher.Id}}}",
                    "status":"pending","student":{"full_name":"Nadia"},"assessment":{"title":"PTS IPA"} }]
                  """)
              .On("PATCH", "/rest/v1/assessment_reset_login_requests", "", status: 204);
        // The page starts its own load from the constructor.
        var page = new PersetujuanResetLoginViewModel(server.Service, teacher.Id);
        // Polls up to 100 times at 20 ms, about two seconds in all, until the constructor's load
        // clears IsLoading.
        for (var i = 0; i < 100 && page.IsLoading; i++) await Task.Delay(20);
        Assert.Equal("PTS IPA", page.Requests.Single().AssessmentTitle);
        // The load asks only for pending requests addressed to this teacher.
        Assert.Contains($"status=eq.pending&teacher_id=eq.{teacher.Id}", server.To("GET", "/rest/v1/assessment_reset_login_requests").Single().PathAndQuery);

        // The command takes the request row itself as its parameter.
        await page.ApproveRequestCommand.ExecuteAsync(page.Requests.Single());

        var sent = server.To("PATCH", "/rest/v1/assessment_reset_login_requests").Single();
        // The PATCH targets just the approved request by id.
        Assert.Equal($"/rest/v1/assessment_reset_login_requests?id=eq.{request}", sent.PathAndQuery);
        Assert.Equal("approved", (string?)JObject.Parse(sent.Body)["status"]);
        // An approved request leaves the list, and the message names the student from the embedded
        // student row.
        Assert.Empty(page.Requests);
        Assert.Equal("Permintaan untuk Nadia disetujui", page.StatusMessage);
    }

    [Fact]
    public async Task TrainingAssessment_TeacherEntersTheOperatorsToken_AndTheExamStarts()
    {
        using var server = new FakeSchoolServer();
        var teacher = await server.SignedInAsAsync(UserRole.Guru);
        var assessment = Guid.NewGuid();
        // A training assessment targets teachers ("guru"), belongs to another teacher, lists 2
        // questions and 30 minutes, and opens from an hour ago to an hour from now.
        server.On("GET", "/rest/v1/assessments", $$$"""
                  [{"id":"{{{assessment}}}","title":"Pelatihan AKM","teacher_id":"{{{Guid.NewGuid()}}}","target_role":"guru",
                    "duration_minutes":30,"assessment_questions":[{"count":2}],"starts_at":"{{{UtcIn(-1)}}}","ends_at":"{{{UtcIn(1)}}}"}]
                  """)
              .On("GET", "/rest/v1/assessment_attempts", "[]")
              .On("GET", "/rest/v1/assessment_questions", $$$"""[{"id":"{{{Guid.NewGuid()}}}","assessment_id":"{{{assessment}}}","score":2}]""")
              .On("POST", "/rest/v1/rpc/verify_assessment_token", "true")
              .On("POST", "/rest/v1/rpc/start_assessment_attempt", $$$"""{"id":"{{{Guid.NewGuid()}}}","assessment_id":"{{{assessment}}}","status":"in_progress"}""");
        var list = new GuruPelatihanViewModel(server.Service, teacher.Id);
        await list.InitializeAsync();
        var item = list.Items.Single();
        // Meta is built from the embedded question count and duration_minutes.
        Assert.Equal("2 soal · 30 menit", item.Meta);
        // Available because the current time falls inside the window, which only holds if the UTC
        // strings are converted correctly.
        Assert.True(item.IsAvailable);

        var detail = new AssessmentDetailViewModel(server.Service, item.Assessment, teacher.Id);
        await detail.InitializeAsync();
        Assert.Equal("Masukkan Token Ujian dari Operator:", detail.TokenInstruction);
        // Stays null unless RequestClose fires, and then holds the flag passed with it.
        bool? closed = null;
        detail.RequestClose += start => closed = start;
        // The token is typed in lower case with spaces around it.
        detail.TokenInput = " ab12cd ";
        await detail.PrimaryActionCommand.ExecuteAsync(null);

        Assert.Contains("target_role=eq.guru", server.To("GET", "/rest/v1/assessments").Single().PathAndQuery);
        // The check RPC gets the token trimmed but with its case unchanged.
        Assert.Equal("ab12cd", (string?)JObject.Parse(server.To("POST", "/rest/v1/rpc/verify_assessment_token").Single().Body)["p_token"]);
        // Starting the attempt sends the same token upper-cased, e.g. " ab12cd " becomes "AB12CD".
        Assert.Equal("AB12CD", (string?)JObject.Parse(server.To("POST", "/rest/v1/rpc/start_assessment_attempt").Single().Body)["p_token"]);
        // RequestClose fires with true once the attempt has started.
        Assert.True(closed);
    }

    // The server writes times in UTC; the tests run in WITA (AssemblyInfo.cs).
    private static string UtcIn(int hours) => DateTime.UtcNow.AddHours(hours).ToString("yyyy-MM-ddTHH:mm:ss") + "+00:00";

    [Fact]
    public async Task Dashboards_CountOnlyTheAssessmentOpenNow()
    {
        using var server = new FakeSchoolServer();
        var teacher = await server.SignedInAsAsync(UserRole.Guru);
        // Both dashboards read the same assessments answer: two active assessments, one open now
        // and one that closed two hours ago.
        server.On("GET", "/rest/v1/assessment_collaborators", "[]")
              .On("GET", "/rest/v1/assessments", $$$"""
                  [{"id":"{{{Guid.NewGuid()}}}","title":"UH IPA","is_active":true,"starts_at":"{{{UtcIn(-1)}}}","ends_at":"{{{UtcIn(1)}}}"},
                   {"id":"{{{Guid.NewGuid()}}}","title":"UH IPS","is_active":true,"starts_at":"{{{UtcIn(-4)}}}","ends_at":"{{{UtcIn(-2)}}}"}]
                  """);
        var guru = new GuruDashboardViewModel(server.Service, teacher.Id);
        var kepala = new KepalaDashboardViewModel(server.Service);

        await guru.InitializeAsync();
        await kepala.InitializeAsync();

        // Active alone is not enough: only the assessment whose window holds the current time is
        // counted, so both dashboards show 1.
        Assert.Equal(1, guru.PendingReview);
        Assert.Equal(1, kepala.AsesmenAktif);
    }

    [Fact]
    public async Task Student_AnswerSavedOfflineIsQueued_AndAskingToResumePausesWithTheDeviceAnswers()
    {
        using var server = new FakeSchoolServer();
        var student = await server.SignedInAsAsync(UserRole.Siswa, "Nadia");
        var assessment = new Assessment { Id = Guid.NewGuid(), Title = "PTS IPA", IsActive = true };
        var attempt = Guid.NewGuid();
        var question = Guid.NewGuid();
        var attemptJson = $$$"""{"id":"{{{attempt}}}","assessment_id":"{{{assessment.Id}}}","student_id":"{{{student.Id}}}","status":"in_progress"}""";
        server.On("POST", "/rest/v1/rpc/heartbeat_assessment_attempt", attemptJson)
              .On("GET", "/rest/v1/assessment_attempts", "[" + attemptJson + "]")
              .On("GET", "/rest/v1/assessment_questions", $$$"""[{"id":"{{{question}}}","assessment_id":"{{{assessment.Id}}}","question_type":"isian"}]""")
              .On("GET", "/rest/v1/assessment_answers", $$$"""[{"attempt_id":"{{{attempt}}}","question_id":"{{{question}}}","answer":"foto"}]""")
              .On("POST", "/rest/v1/rpc/pause_assessment_attempt_for_disconnect", attemptJson.Replace("in_progress", "paused"))
              .On("POST", "/rest/v1/rpc/submit_reset_login_request", "null");
        // The heartbeat runs while the connection is up and returns the attempt still in progress.
        Assert.Equal("in_progress", (await server.Service.HeartbeatAssessmentAsync(attempt)).Status);

        // Marking the server unhealthy and rechecking puts the network service into offline mode
        // before the save.
        server.Healthy = false;
        await server.Network.CheckAsync();
        // An offline save still reports success and is queued in the offline database instead of
        // being posted.
        Assert.True(await server.Service.SaveAnswerAsync(attempt, question, "fotosintesis", null, null));
        Assert.Equal(1, await server.OfflineDb.PendingCountAsync());
        Assert.Empty(server.To("POST", "/rest/v1/assessment_answers"));
        // The runner keeps every answer in a local draft while the connection is down.
        var draft = Path.Combine(OfflineDatabaseService.DataRoot, "assessment-connections", student.Id.ToString(), attempt + ".json");
        // The draft is written by hand at the path the runner uses, marked active and holding the
        // device's answer "fotosintesis".
        Directory.CreateDirectory(Path.GetDirectoryName(draft)!);
        File.WriteAllText(draft, new JObject { ["AttemptId"] = attempt, ["Active"] = true,
            ["Answers"] = new JObject { [question.ToString()] = "fotosintesis" } }.ToString());

        server.Healthy = true;
        // The connection comes back before the detail page loads.
        await server.Network.CheckAsync();
        var detail = new AssessmentDetailViewModel(server.Service, assessment, student.Id);
        await detail.InitializeAsync();
        // The in-progress attempt together with the active draft leads the page to offer a reset
        // request.
        Assert.True(detail.ShowResetRequest);
        await detail.RequestResetCommand.ExecuteAsync(null);

        var paused = JObject.Parse(server.To("POST", "/rest/v1/rpc/pause_assessment_attempt_for_disconnect").Single().Body);
        // The pause RPC carries the device's draft answer, not the older server answer "foto".
        Assert.Equal("fotosintesis", (string?)paused["p_answers"]![0]!["answer"]);
        // The reset request names the assessment, not the attempt.
        Assert.Equal(assessment.Id.ToString(), (string?)JObject.Parse(server.To("POST", "/rest/v1/rpc/submit_reset_login_request").Single().Body)["p_assessment_id"]);
        // After the request the draft is marked inactive.
        Assert.False((bool)JObject.Parse(File.ReadAllText(draft))["Active"]!);
        Assert.Equal("Pengajuan reset login terkirim. Tunggu persetujuan pengawas, lalu tekan Perbarui status.", detail.NoteText);
    }

    [Fact]
    public async Task GuardianResults_ListEachChildsSubmittedResultsWithTheirClass()
    {
        using var server = new FakeSchoolServer();
        var guardian = await server.SignedInAsAsync(UserRole.WaliMurid, "Bu Rina");
        var child = Guid.NewGuid();
        // The guardian has one linked child, no NISN links, one class "5A", and two submitted
        // attempts scoring 8/10 and 5/10.
        server.On("GET", "/rest/v1/student_guardians", $$$"""[{"id":"{{{Guid.NewGuid()}}}","guardian_id":"{{{guardian.Id}}}","student_id":"{{{child}}}","student":{"id":"{{{child}}}","full_name":"Nadia"} }]""")
              .On("GET", "/rest/v1/wali_nisn_links", "[]")
              .On("GET", "/rest/v1/class_members", """[{"class_room":{"name":"5A"} }]""")
              .On("GET", "/rest/v1/assessment_attempts", $$$"""
                  [{"id":"{{{Guid.NewGuid()}}}","student_id":"{{{child}}}","status":"submitted","score":8,"total_score":10,"assessment":{"title":"PTS IPA","subject":"IPA"} },
                   {"id":"{{{Guid.NewGuid()}}}","student_id":"{{{child}}}","status":"submitted","score":5,"total_score":10,"assessment":{"title":"UH Matematika","subject":"MTK"} }]
                  """);
        var page = new GuardianResultsViewModel(server.Service, guardian.Id);

        await page.InitializeAsync();

        // Attempts are fetched only for the child and only when submitted.
        Assert.Contains($"student_id=eq.{child}&status=eq.submitted", server.To("GET", "/rest/v1/assessment_attempts").Single().PathAndQuery);
        Assert.Equal("5A", page.Children.Single().ClassName);
        // Order sorts the titles, so the check does not depend on the order results come back in.
        Assert.Equal(["PTS IPA", "UH Matematika"], page.FilteredResults.Select(r => r.AssessmentTitle).Order());
        // 8/10 is 80% and 5/10 is 50%, so one passes and one fails, and the average is (80 + 50) /
        // 2 = 65.
        Assert.Equal((1, 1, 65.0), (page.PassedCount, page.FailedCount, page.OverallAverage));
    }
}
