/*
 * Exercises the monitoring and RPM pages of each role against FakeSchoolServer. Each test signs in
 * as a role, registers PostgREST-style routes, initializes a view model and runs its commands. It
 * then asserts on both the page state and the requests the server recorded. Offline cases turn the
 * health check off so writes are queued in the offline database, then turn it back on and run one
 * sync, which must send the queued work in order and leave nothing pending.
 */
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolleDex.Models;
using SolleDex.Services;
using SolleDex.ViewModels;

namespace EldeZa.Tests;

public class MonitoringJobsTests
{
    /// <summary>PostgREST sends an inserted row back only when the client asks for it.</summary>
    private static FakeSchoolServer.Reply Inserted(FakeSchoolServer.Request request, string row) =>
        new(201, request.Prefer?.Contains("return=representation") == true ? $"[{row}]" : "");

    /// <summary>
    /// Healthy only changes what /auth/v1/health answers; awaiting CheckAsync makes the network
    /// service see the new state before the next call.
    /// </summary>
    private static async Task GoOfflineAsync(FakeSchoolServer server, bool offline)
    {
        server.Healthy = !offline;
        await server.Network.CheckAsync();
    }

    private static async Task SyncAsync(FakeSchoolServer server)
    {
        // Every sync asks for the active school period, and the JSON body null means none; the
        // newest route is matched first, so registering it again is harmless.
        server.On("POST", "/rest/v1/rpc/active_school_period", "null");
        using var sync = new SyncService(server.OfflineDb, server.Service, server.Network);
        // One interactive pass is awaited, then the using disposes the sync service.
        await sync.SyncAsync(interactive: true);
    }

    private static async Task WaitForAsync(Func<bool> done)
    {
        // Polls at most 100 times, 20 ms apart, or about two seconds; on timeout it returns
        // quietly and the following assertions report the failure.
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(20);
    }

    [Fact]
    public async Task OperatorRpm_CreatesAPeriod_ThenApprovesAndDownloadsASubmission()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.Operator);
        var period = Guid.NewGuid();
        var teacher = Guid.NewGuid();
        // On returns the server, so routes chain; the periods GET answers "[]", so the created
        // period can only come from the POST's returned row.
        server.On("GET", "/rest/v1/school_members", $$$"""[{"school_id":"{{{Guid.NewGuid()}}}"}]""")
              .On("GET", "/rest/v1/rpm_collection_periods", "[]")
              .On("POST", "/rest/v1/rpm_collection_periods", r => Inserted(r, $$$"""{"id":"{{{period}}}","title":"RPM Ganjil","deadline":"2030-01-10T00:00:00","is_active":true}"""))
              .On("GET", "/rest/v1/rpm_submissions", $$$"""
                  [{"id":"{{{Guid.NewGuid()}}}","period_id":"{{{period}}}","teacher_id":"{{{teacher}}}","status":"pending",
                    "file_url":"{{{teacher}}}/{{{period}}}/1-rpm.pdf","teacher":{"id":"{{{teacher}}}","full_name":"Pak Budi","role":"guru"} }]
                  """)
              .On("POST", "/rest/v1/rpc/get_rpm_period_stats", """{"approved":0,"pending":1,"rejected":0,"not_submitted":1}""")
              .On("GET", "/rest/v1/profiles", r => new(200, r.PathAndQuery.Contains("role=eq.guru&") ? $$$"""
                  [{"id":"{{{teacher}}}","full_name":"Pak Budi","role":"guru"},{"id":"{{{Guid.NewGuid()}}}","full_name":"Bu Ani","role":"guru"}]
                  """ : "[]"))
              .On("PATCH", "/rest/v1/rpm_submissions", "", status: 204)
              .On("GET", "/api/storage/rpm", $$$"""{"url":"{{{server.Url}}}/files/rpm.pdf"}""")
              .On("GET", "/files/rpm.pdf", "%PDF-1.4");
        // The profiles route lists two teachers only for a query containing role=eq.guru&; every
        // other profiles query gets an empty list.
        var page = new OperatorRpmViewModel(server.Service);
        await page.InitializeAsync();

        page.OpenCreatePeriodDialogCommand.Execute(null);
        page.PeriodForm.Title = "RPM Ganjil";
        await page.SavePeriodCommand.ExecuteAsync(null);
        Assert.False(page.IsFormOpen);
        await page.OpenPeriodDetailCommand.ExecuteAsync(Assert.Single(page.Periods));
        // Pak Budi has a submission and Bu Ani is only in the teacher list, so they land in
        // submitted and missing.
        Assert.Equal(["Pak Budi"], page.SubmittedTeachers);
        Assert.Equal(["Bu Ani"], page.MissingTeachers);
        // NotSubmitted comes straight from the stats RPC's not_submitted field.
        Assert.Equal(1, page.Stats?.NotSubmitted);
        await page.ApproveRowCommand.ExecuteAsync(page.FilteredSubmissions.Single());

        // Approving sends one PATCH whose body sets status to approved.
        Assert.Equal("approved", (string?)JObject.Parse(server.To("PATCH", "/rest/v1/rpm_submissions").Single().Body)["status"]);
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
        // The storage route returns a URL pointing back at this server's /files/rpm.pdf, so the
        // download follows it and writes the PDF text to the given path.
        Assert.True(await server.Service.DownloadRpmFileAsync(page.Submissions[0].FileUrl!, file));
        Assert.Equal("%PDF-1.4", File.ReadAllText(file));
        File.Delete(file);
    }

    [Fact]
    public async Task GuruRpm_UploadsOnline_AndAnOfflineFileIsSentBeforeItsSubmission()
    {
        using var server = new FakeSchoolServer();
        // There are two active periods: the first is submitted online, the second offline.
        var teacher = await server.SignedInAsAsync(UserRole.Guru);
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();
        server.On("GET", "/rest/v1/school_members", $$$"""[{"school_id":"{{{Guid.NewGuid()}}}"}]""")
              .On("GET", "/rest/v1/rpm_collection_periods", $$$"""
                  [{"id":"{{{first}}}","title":"RPM 1","deadline":"2099-01-01T00:00:00","is_active":true},
                   {"id":"{{{second}}}","title":"RPM 2","deadline":"2099-02-01T00:00:00","is_active":true}]
                  """)
              .On("GET", "/rest/v1/rpm_submissions", "[]")
              .On("POST", "/api/storage/rpm", "{}")
              .On("POST", "/rest/v1/rpm_submissions", r => Inserted(r, $$$"""{"id":"{{{Guid.NewGuid()}}}","period_id":"{{{first}}}","status":"pending"}"""));
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
        await File.WriteAllTextAsync(file, "%PDF-1.4");
        var page = new GuruRpmViewModel(server.Service, teacher.Id);
        await page.InitializeAsync();

        // ToList takes a snapshot, so a refresh of ActivePeriods during a submit cannot break the
        // loop.
        foreach (var period in page.ActivePeriods.ToList())
        {
            // Offline only while handling the second period.
            await GoOfflineAsync(server, period.Id == second);
            page.OpenUploadDialogCommand.Execute(period);
            page.UploadedFilePath = file;
            page.SubmissionForm.FileName = "rpm.pdf";
            await page.SubmitRpmCommand.ExecuteAsync(null);
            Assert.False(page.IsUploadDialogOpen);
        }
        // Both submissions show on the page, and two queued operations remain for the offline one:
        // its file upload and its row insert.
        Assert.Equal(2, page.MySubmissions.Count);
        Assert.Equal(2, await server.OfflineDb.PendingCountAsync());
        // For the first listed submission, the signed-URL lookup gives back a path that exists on
        // this machine rather than a web address.
        Assert.True(File.Exists(await server.Service.GetRpmFileSignedUrlAsync(page.MySubmissions[0].FileUrl!)));
        await GoOfflineAsync(server, false);
        await SyncAsync(server);

        Assert.Equal(0, await server.OfflineDb.PendingCountAsync());
        // Sign-in posts and RPC calls are left out and query strings cut off, so only uploads and
        // inserts are compared.
        var posts = server.Requests.Where(r => r.Method == "POST" && !r.PathAndQuery.StartsWith("/auth") && !r.PathAndQuery.Contains("rpc/")).ToList();
        // The online upload and insert come first; the sync then sends the queued upload before
        // the queued insert.
        Assert.Equal(["/api/storage/rpm", "/rest/v1/rpm_submissions", "/api/storage/rpm", "/rest/v1/rpm_submissions"], posts.Select(r => r.PathAndQuery.Split('?')[0]));
        // The queued insert belongs to the second period, and its file_url appears in the queued
        // upload's body, which ties the file to its row.
        var queuedPath = (string?)JObject.Parse(posts[3].Body)["file_url"];
        Assert.Equal(second.ToString(), (string?)JObject.Parse(posts[3].Body)["period_id"]);
        Assert.Contains(queuedPath!, posts[2].Body);
        File.Delete(file);
    }

    [Fact]
    public async Task KepalaRpm_GradesAnApprovedSubmission_AndClosesTheDialog()
    {
        using var server = new FakeSchoolServer();
        var head = await server.SignedInAsAsync(UserRole.KepalaSekolah);
        Guid period = Guid.NewGuid(), teacher = Guid.NewGuid(), submission = Guid.NewGuid();
        server.On("GET", "/rest/v1/rpm_collection_periods", $$$"""[{"id":"{{{period}}}","title":"RPM 1","deadline":"2099-01-01T00:00:00"}]""")
              .On("GET", "/rest/v1/rpm_submissions", $$$"""[{"id":"{{{submission}}}","period_id":"{{{period}}}","teacher_id":"{{{teacher}}}","status":"approved","file_url":"a/b/rpm.pdf"}]""")
              .On("GET", "/rest/v1/profiles", r => new(200, r.PathAndQuery.Contains("role=eq.guru&") ? $$$"""
                  [{"id":"{{{teacher}}}","full_name":"Pak Budi","role":"guru"},{"id":"{{{Guid.NewGuid()}}}","full_name":"Bu Ani","role":"guru"}]
                  """ : "[]"))
              .On("POST", "/rest/v1/rpm_grades", r => Inserted(r, $$$"""{"id":"{{{Guid.NewGuid()}}}","submission_id":"{{{submission}}}","grade":"B"}"""));
        var page = new KepalaRpmViewModel(server.Service, head.Id);
        await page.InitializeAsync();
        // Two guru profiles are assigned, the one submission is approved, and Bu Ani has none,
        // giving (2, 1, 1).
        Assert.Equal((2, 1, 1), (page.TotalAssigned, page.ApprovedCount, page.MissingCount));

        // The approved submission is the row that can be graded.
        page.OpenGradeDialogCommand.Execute(page.FilteredReviews.Single(r => r.CanGrade));
        page.SelectedGrade = "B";
        page.GradeFeedback = "Lengkap";
        await page.SaveGradeCommand.ExecuteAsync(null);

        Assert.False(page.IsGradeDialogOpen);
        var grade = JObject.Parse(server.To("POST", "/rest/v1/rpm_grades").Single().Body);
        // The grade row records the head as graded_by and the submission's teacher as teacher_id.
        Assert.Equal(("B", head.Id.ToString(), teacher.ToString()), ((string?)grade["grade"], (string?)grade["graded_by"], (string?)grade["teacher_id"]));
    }

    [Fact]
    public async Task TeacherMonitoring_WeekSavedOffline_IsSentAsTheSamePatchWhenBackOnline()
    {
        using var server = new FakeSchoolServer();
        var teacher = await server.SignedInAsAsync(UserRole.Guru);
        Guid room = Guid.NewGuid(), student = Guid.NewGuid(), pray = Guid.NewGuid(), read = Guid.NewGuid(), record = Guid.NewGuid();
        // The room's homeroom teacher is the signed-in teacher, so the page finds this class and
        // its one student, Nadia.
        server.On("GET", "/rest/v1/class_rooms", $$$"""[{"id":"{{{room}}}","name":"4A","academic_year_id":"{{{Guid.NewGuid()}}}","homeroom_teacher_id":"{{{teacher.Id}}}"}]""")
              .On("GET", "/rest/v1/class_members", $$$"""[{"id":"{{{Guid.NewGuid()}}}","class_room_id":"{{{room}}}","student_id":"{{{student}}}","student":{"id":"{{{student}}}","full_name":"Nadia"} }]""")
              .On("GET", "/rest/v1/monitoring_indicators", $$$"""
                  [{"id":"{{{pray}}}","name":"Sholat dhuha","type":"sekolah","sort_order":1},{"id":"{{{read}}}","name":"Membaca","type":"sekolah","sort_order":2}]
                  """)
              .On("GET", "/rest/v1/monitoring_records", "[]")
              .On("POST", "/rest/v1/rpc/save_monitoring_patch", $"\"{record}\"")
              .On("PATCH", "/rest/v1/monitoring_records", "", status: 204);
        var page = new TeacherMonitoringViewModel(server.Service, teacher.Id);
        await page.InitializeAsync();
        // One score row per indicator, in the indicators' order.
        Assert.Equal(["Sholat dhuha", "Membaca"], page.ScoreRows.Select(r => r.Name));

        await GoOfflineAsync(server, true);
        // Choices[2] is expected to be sent as the number 1 for Monday, as the patch check below
        // shows.
        page.ScoreRows[0].Senin = MonitoringScoreRow.Choices[2];
        page.Notes = "Rajin";
        await page.SaveScoresCommand.ExecuteAsync(null);
        // The same success message appears when the save is only queued offline.
        Assert.Equal("Monitoring pekan ini tersimpan.", page.StatusMessage);
        await GoOfflineAsync(server, false);
        await SyncAsync(server);

        // After the sync exactly one patch RPC reached the server, carrying the student, type
        // sekolah and the notes.
        var patch = JObject.Parse(server.To("POST", "/rest/v1/rpc/save_monitoring_patch").Single().Body);
        Assert.Equal((student.ToString(), "sekolah", "Rajin"), ((string?)patch["student_id"], (string?)patch["type"], (string?)patch["notes"]));
        Assert.Equal(1, (int?)patch["entries"]![pray.ToString()]!["senin"]);
        // The untouched indicator is absent from entries, so only changed cells are sent.
        Assert.Null(patch["entries"]![read.ToString()]);
        Assert.Equal(0, await server.OfflineDb.PendingCountAsync());

        // Clearing that day again sends it as null, so the server drops the saved value too.
        page.ScoreRows[0].Senin = MonitoringScoreRow.Choices[0];
        // Now online, this save goes to the server directly, and Last picks it over the synced
        // one.
        await page.SaveScoresCommand.ExecuteAsync(null);
        var cleared = JObject.Parse(server.To("POST", "/rest/v1/rpc/save_monitoring_patch").Last().Body);
        Assert.Equal(JTokenType.Null, cleared["entries"]![pray.ToString()]!["senin"]!.Type);

        // The teacher's sign-off on a home week is written under the name the history reads back.
        Assert.True(await server.Service.SetMonitoringParafAsync(record, true));
        // The PATCH body read back as a MonitoringRecord must set ParafTeacher, so the JSON name
        // written matches the one the model reads.
        Assert.True(JsonConvert.DeserializeObject<MonitoringRecord>(server.To("PATCH", "/rest/v1/monitoring_records").Single().Body)!.ParafTeacher);
    }

    [Fact]
    public async Task ExportRekap_TeacherPreview_ShowsOneSheetPerWeekOfTheChosenStudent()
    {
        using var server = new FakeSchoolServer();
        var teacher = await server.SignedInAsAsync(UserRole.Guru);
        Guid room = Guid.NewGuid(), nadia = Guid.NewGuid(), fajar = Guid.NewGuid();
        // Builds a record as the joined query returns it; senin and rabu are raw JSON, so "null"
        // gives an empty cell.
        static string Record(Guid student, string name, int week, string senin, string rabu) => $$$"""
            {"student_id":"{{{student}}}","type":"sekolah","week_number":{{{week}}},"notes":"Baik","Student":{"id":"{{{student}}}","full_name":"{{{name}}}"},
             "ClassRoom":{"name":"4A"},"Entries":[{"senin":{{{senin}}},"rabu":{{{rabu}}},"Indicator":{"name":"Membaca","sort_order":1} }]}
            """;
        // Nadia has week 1 with 1 and null and week 2 with 1 and 1; Fajar has week 1 with 0 and 0.
        server.On("GET", "/rest/v1/class_rooms", $$$"""[{"id":"{{{room}}}","name":"4A","homeroom_teacher_id":"{{{teacher.Id}}}"}]""")
              .On("GET", "/rest/v1/class_members", $$$"""
                  [{"id":"{{{Guid.NewGuid()}}}","class_room_id":"{{{room}}}","student_id":"{{{nadia}}}","roll_number":1,"student":{"id":"{{{nadia}}}","full_name":"Nadia"} },
                   {"id":"{{{Guid.NewGuid()}}}","class_room_id":"{{{room}}}","student_id":"{{{fajar}}}","roll_number":2,"student":{"id":"{{{fajar}}}","full_name":"Fajar"} }]
                  """)
              .On("GET", "/rest/v1/monitoring_records", $"[{Record(nadia, "Nadia", 1, "1", "null")},{Record(nadia, "Nadia", 2, "1", "1")},{Record(fajar, "Fajar", 1, "0", "0")}]");
        var page = new ExportRekapViewModel(server.Service, teacher.Id);
        await page.InitializeAsync();

        // Choosing a student starts loading with no command to await, hence the polling.
        page.SelectedStudent = page.AvailableStudents.First(s => s.Name == "Nadia");
        await WaitForAsync(() => page.WeekSheets.Count > 0 && !page.IsLoading);

        // Nadia's weeks total 1 and 1+1=2, for an overall 3; Fajar's record is left out, and a
        // null cell shows as "-".
        Assert.Equal([1, 2], page.WeekSheets.Select(s => s.GrandTotal));
        Assert.Equal(["1", "-"], page.WeekSheets[0].Lines.Select(l => new[] { l.Senin, l.Rabu }).Single());
        Assert.Equal(3, page.GrandTotal);
        // Records are fetched for the teacher's class ids with one in.() filter.
        Assert.Contains($"class_room_id=in.({room})", server.To("GET", "/rest/v1/monitoring_records").Single().PathAndQuery);
    }

    [Fact]
    public async Task KepalaTeacherDirectory_CountsClassesAssessmentsAndLastMonitoring()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.KepalaSekolah);
        Guid budi = Guid.NewGuid(), ani = Guid.NewGuid(), room = Guid.NewGuid();
        // The guru query returns Pak Budi and every other profiles query returns Bu Ani as
        // guru_pendamping, so the directory merges both.
        server.On("GET", "/rest/v1/profiles", r => new(200, r.PathAndQuery.Contains("role=eq.guru&")
                  ? $$$"""[{"id":"{{{budi}}}","full_name":"Pak Budi","role":"guru"}]"""
                  : $$$"""[{"id":"{{{ani}}}","full_name":"Bu Ani","role":"guru_pendamping"}]"""))
              .On("GET", "/rest/v1/class_rooms", $$$"""
                  [{"id":"{{{room}}}","name":"4A","homeroom_teacher_id":"{{{budi}}}","assistant_teacher_id":"{{{ani}}}"},
                   {"id":"{{{Guid.NewGuid()}}}","name":"5A","homeroom_teacher_id":"{{{budi}}}"}]
                  """)
              .On("GET", "/rest/v1/assessments", $$$"""[{"id":"{{{Guid.NewGuid()}}}","title":"PTS","teacher_id":"{{{budi}}}"},{"id":"{{{Guid.NewGuid()}}}","title":"PAS","teacher_id":"{{{ani}}}"}]""")
              .On("GET", "/rest/v1/monitoring_records", $$$"""[{"id":"{{{Guid.NewGuid()}}}","class_room_id":"{{{room}}}","student_id":"{{{Guid.NewGuid()}}}","type":"sekolah","week_number":1,"month":3,"year":2025,"created_at":"2025-03-04T08:00:00"}]""");
        var page = new KepalaGuruDirectoryViewModel(server.Service);
        await page.InitializeAsync();

        // Sorted by name, so Bu Ani comes first.
        Assert.Equal(["Bu Ani", "Pak Budi"], page.FilteredTeachers.Select(t => t.FullName));
        // Bu Ani assists in 4A only, giving 1 class; Pak Budi is homeroom of 4A and 5A, giving 2;
        // each has one assessment.
        Assert.Equal([(1, 1), (2, 1)], page.FilteredTeachers.Select(t => (t.ClassCount, t.AssessmentCount)));
        // The one record is in 4A and counts as Pak Budi's last activity, in dd MMM yyyy of the
        // current culture; Bu Ani, though assistant there, gets none.
        Assert.Equal(["Belum ada aktivitas", new DateTime(2025, 3, 4).ToString("dd MMM yyyy")], page.FilteredTeachers.Select(t => t.LastActivity));
        // Setting the filter re-filters at once, with no command.
        page.SelectedRoleFilter = "Guru Pendamping";
        Assert.Equal(["Bu Ani"], page.FilteredTeachers.Select(t => t.FullName));
    }

    [Fact]
    public async Task KepalaHomeroomActivity_CountsDistinctStudentsWithHomeMonitoringPerClass()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.KepalaSekolah);
        Guid room = Guid.NewGuid(), nadia = Guid.NewGuid();
        // Only rumah records count: Nadia has two, another student one, and the sekolah record is
        // ignored.
        string Rec(Guid student, string type) => $$$"""{"id":"{{{Guid.NewGuid()}}}","class_room_id":"{{{room}}}","student_id":"{{{student}}}","type":"{{{type}}}","year":2025}""";
        server.On("GET", "/rest/v1/class_rooms", $$$"""[{"id":"{{{room}}}","name":"4A"},{"id":"{{{Guid.NewGuid()}}}","name":"5A"}]""")
              .On("GET", "/rest/v1/monitoring_records", $"[{Rec(nadia, "rumah")},{Rec(nadia, "rumah")},{Rec(Guid.NewGuid(), "rumah")},{Rec(Guid.NewGuid(), "sekolah")}]");
        // GuardianMonitoring selects the per-class home-monitoring listing of the directory page.
        var page = new KepalaDirectoryViewModel(server.Service, KepalaDirectoryPage.GuardianMonitoring);

        await page.InitializeAsync();

        // 4A counts 2 distinct students despite Nadia's two records; 5A has none but still
        // appears.
        Assert.Equal(["4A — 2 siswa", "5A — 0 siswa"], page.Items.Select(i => i.Display));
    }

    [Fact]
    public async Task KepalaTeacherActivity_CountsThisWeekAsTheWeekOfTheCurrentMonth()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.KepalaSekolah);
        Guid budi = Guid.NewGuid(), room = Guid.NewGuid();
        // now is the current monitoring period as the service computes it, so the records follow
        // the real date.
        var now = server.Service.GetCurrentMonitoringPeriod();
        string Rec(Guid? notedBy, int month, int week) =>
            $$$"""{"id":"{{{Guid.NewGuid()}}}","class_room_id":"{{{room}}}","student_id":"{{{Guid.NewGuid()}}}","noted_by":{{{(notedBy is null ? "null" : $"\"{notedBy}\"")}}},"type":"sekolah","week_number":{{{week}}},"month":{{{month}}},"year":{{{now.Year}}},"created_at":"2025-03-04T08:00:00"}""";
        // Budi has one record this week; an unnoted record is this month in another week (week % 5
        // + 1, so 5 becomes 1); Budi's third is the next month (12 wraps to 1).
        server.On("GET", "/rest/v1/profiles", r => new(200, r.PathAndQuery.Contains("role=eq.guru&") ? $$$"""[{"id":"{{{budi}}}","full_name":"Pak Budi","role":"guru"}]""" : "[]"))
              .On("GET", "/rest/v1/class_rooms", $$$"""[{"id":"{{{room}}}","name":"4A","homeroom_teacher_id":"{{{budi}}}"}]""")
              .On("GET", "/rest/v1/class_members", $$$"""
                  [{"id":"{{{Guid.NewGuid()}}}","class_room_id":"{{{room}}}","student_id":"{{{Guid.NewGuid()}}}"},{"id":"{{{Guid.NewGuid()}}}","class_room_id":"{{{room}}}","student_id":"{{{Guid.NewGuid()}}}"}]
                  """)
              .On("GET", "/rest/v1/monitoring_records", $"[{Rec(budi, now.Month, now.Week)},{Rec(null, now.Month, now.Week % 5 + 1)},{Rec(budi, now.Month % 12 + 1, now.Week)}]");
        var page = new KepalaTeacherActivityViewModel(server.Service);

        await page.InitializeAsync();

        var budiRow = page.FilteredActivities.Single();
        // Only the first record is this week and the first two are this month, so the unnoted one
        // counts for Budi through his class; two members give 100.0.
        Assert.Equal((1, 2, 2, 100.0), (budiRow.MonitoringThisWeek, budiRow.MonitoringThisMonth, budiRow.TotalStudents, budiRow.CompletionRate));
        // Budi is the only teacher active this week.
        Assert.Equal(1, page.TeachersActiveThisWeek);
    }

    [Fact]
    public async Task MonitoringReminders_FindTheSchoolsUnfilledRecords_AndAreWrittenAsReadableNotifications()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.KepalaSekolah);
        Guid school = Guid.NewGuid(), budi = Guid.NewGuid(), filled = Guid.NewGuid();
        // Three records: Budi's with no entries, one that has an entry, and one with no noted_by.
        server.On("GET", "/rest/v1/school_members", $$$"""[{"school_id":"{{{school}}}"}]""")
              .On("GET", "/rest/v1/class_rooms", $$$"""[{"id":"{{{Guid.NewGuid()}}}","name":"4A"}]""")
              .On("GET", "/rest/v1/monitoring_records", $$$"""
                  [{"id":"{{{Guid.NewGuid()}}}","student_id":"{{{Guid.NewGuid()}}}","noted_by":"{{{budi}}}","type":"sekolah"},
                   {"id":"{{{filled}}}","student_id":"{{{Guid.NewGuid()}}}","noted_by":"{{{Guid.NewGuid()}}}","type":"sekolah"},
                   {"id":"{{{Guid.NewGuid()}}}","student_id":"{{{Guid.NewGuid()}}}","noted_by":null,"type":"sekolah"}]
                  """)
              .On("GET", "/rest/v1/monitoring_entries", $$$"""[{"monitoring_record_id":"{{{filled}}}"}]""")
              .On("GET", "/rest/v1/profiles", $$$"""[{"id":"{{{budi}}}","full_name":"Pak Budi","role":"guru"}]""")
              .On("GET", "/rest/v1/notifications", "[]")
              .On("POST", "/rest/v1/notifications", "", status: 201);
        var page = new PengingatMonitoringViewModel(server.Service);
        await page.InitializeAsync();
        // The school id from the membership row filters the class query.
        Assert.Contains($"school_id=eq.{school}", server.To("GET", "/rest/v1/class_rooms").Single().PathAndQuery);
        // Only Budi's unfilled record becomes a target: the other unfilled one names no teacher.
        var target = Assert.Single(page.PendingTargets);
        // Collects the property names the target raises, to see selection reach the UI.
        var shown = new List<string?>();
        ((INotifyPropertyChanged)target).PropertyChanged += (_, e) => shown.Add(e.PropertyName);

        page.SelectAllCommand.Execute(null);
        await page.SendRemindersCommand.ExecuteAsync(null);

        // Select all must raise IsSelected on the target itself.
        Assert.Contains(nameof(PendingMonitoringTarget.IsSelected), shown);
        Assert.StartsWith("✅ Berhasil mengirim 1 pengingat", page.StatusMessage);
        // One notification is posted inside a JSON array, addressed to Budi with type info.
        var sent = Assert.Single(JsonConvert.DeserializeObject<List<Notification>>(server.To("POST", "/rest/v1/notifications").Single().Body)!);
        Assert.Equal((budi, NotificationType.Info), (sent.UserId, sent.Type));
        // The body names the week of the page's current period.
        Assert.Equal($"Mohon lengkapi monitoring sekolah untuk pekan ke-{page.CurrentPeriod.Week}.", sent.Body);
    }

    [Fact]
    public async Task TeacherInformation_ListsPinnedFirst_WithEachItemsAudience()
    {
        using var server = new FakeSchoolServer();
        var teacher = await server.SignedInAsAsync(UserRole.Guru);
        Guid room = Guid.NewGuid(), info = Guid.NewGuid();
        // Les has a class, is newer and unpinned; Libur has no class and is pinned.
        server.On("GET", "/rest/v1/class_rooms", $$$"""[{"id":"{{{room}}}","name":"4A","homeroom_teacher_id":"{{{teacher.Id}}}"}]""")
              .On("GET", "/rest/v1/informations", $$$"""
                  [{"id":"{{{info}}}","teacher_id":"{{{teacher.Id}}}","class_room_id":"{{{room}}}","title":"Les","content":"Kamis","created_at":"2025-03-05T08:00:00Z"},
                   {"id":"{{{Guid.NewGuid()}}}","teacher_id":"{{{teacher.Id}}}","title":"Libur","content":"Senin","is_pinned":true,"created_at":"2025-03-01T08:00:00Z"}]
                  """);
        var page = new TeacherInformationViewModel(server.Service, teacher.Id);

        await page.InitializeAsync();

        // The pinned item comes first despite being older; no class reads as Semua kelas, and a
        // class id shows its name.
        Assert.Equal([("Libur", "Semua kelas"), ("Les", "4A")], page.InformationItems.Select(i => (i.Title, i.AudienceText)));
        Assert.True(page.ShowList);
    }

    [Theory]
    [InlineData("informations")]
    [InlineData("rpm_submissions")]
    public async Task OfflineDelete_IsReplayedAgainstTheRowsId(string table)
    {
        using var server = new FakeSchoolServer();
        var user = await server.SignedInAsAsync(UserRole.Guru);
        var id = Guid.NewGuid();
        // The DELETE route is registered before going offline so the replay gets an answer.
        server.On("DELETE", "/rest/v1/" + table, "", status: 204);
        await GoOfflineAsync(server, true);

        // While offline the delete is queued and still reports success.
        Assert.True(table == "informations"
            ? await server.Service.DeleteInformationAsync(id, user.Id)
            : await server.Service.DeleteRpmSubmissionAsync(id));
        await GoOfflineAsync(server, false);
        await SyncAsync(server);

        // The replay targets the row with an id=eq filter alone.
        Assert.Equal($"/rest/v1/{table}?id=eq.{id}", server.To("DELETE", "/rest/v1/" + table).Single().PathAndQuery);
        Assert.Equal(0, await server.OfflineDb.PendingCountAsync());
    }

    [Fact]
    public async Task Notifications_AreListed_AndOneIsMarkedAsRead()
    {
        using var server = new FakeSchoolServer();
        var user = await server.SignedInAsAsync(UserRole.WaliMurid);
        var reminder = Guid.NewGuid();
        // One unread reminder and one read grade notification.
        server.On("GET", "/rest/v1/notifications", $$$"""
                  [{"id":"{{{reminder}}}","user_id":"{{{user.Id}}}","type":"info","title":"Pengingat","body":"Isi monitoring rumah","is_read":false},
                   {"id":"{{{Guid.NewGuid()}}}","user_id":"{{{user.Id}}}","type":"grade","title":"Nilai","is_read":true}]
                  """)
              .On("PATCH", "/rest/v1/notifications", "", status: 204);
        var page = new NotificationViewModel(server.Service, user.Id);
        await page.InitializeAsync();
        // Two items with one unread, and the reminder's body is listed first.
        Assert.Equal((2, 1, "Isi monitoring rumah"), (page.Notifications.Count, page.UnreadCount, page.Notifications[0].Body));

        await page.MarkAsReadCommand.ExecuteAsync(page.Notifications[0]);

        // The unread count drops to zero after the mark.
        Assert.Equal(0, page.UnreadCount);
        var patch = server.To("PATCH", "/rest/v1/notifications").Single();
        // The PATCH filters by the notification id and sets is_read true.
        Assert.Equal($"/rest/v1/notifications?id=eq.{reminder}", patch.PathAndQuery);
        Assert.True((bool?)JObject.Parse(patch.Body)["is_read"]);
        // The listing is filtered by the signed-in user.
        Assert.Contains($"user_id=eq.{user.Id}", server.To("GET", "/rest/v1/notifications").First().PathAndQuery);
    }

    [Fact]
    public async Task GuardianMonitoring_ShowsTheRecordsOfChildrenLinkedEitherWay()
    {
        using var server = new FakeSchoolServer();
        var guardian = await server.SignedInAsAsync(UserRole.WaliMurid);
        Guid nadia = Guid.NewGuid(), fajar = Guid.NewGuid();
        string Rec(Guid student, string type) => $$$"""{"id":"{{{Guid.NewGuid()}}}","student_id":"{{{student}}}","type":"{{{type}}}","notes":"Baik"}""";
        // Nadia is linked through student_guardians and Fajar through wali_nisn_links; the third
        // record belongs to neither.
        server.On("GET", "/rest/v1/student_guardians", $$$"""[{"id":"{{{Guid.NewGuid()}}}","guardian_id":"{{{guardian.Id}}}","student_id":"{{{nadia}}}","student":{"id":"{{{nadia}}}","full_name":"Nadia"} }]""")
              .On("GET", "/rest/v1/wali_nisn_links", $$$"""[{"id":"{{{Guid.NewGuid()}}}","wali_id":"{{{guardian.Id}}}","student_id":"{{{fajar}}}","student":{"id":"{{{fajar}}}","full_name":"Fajar"} }]""")
              .On("GET", "/rest/v1/class_members", """[{"class_room":{"name":"4A"} }]""")
              .On("GET", "/rest/v1/monitoring_records", $"[{Rec(nadia, "sekolah")},{Rec(fajar, "rumah")},{Rec(Guid.NewGuid(), "rumah")}]");
        var page = new GuardianMonitoringViewModel(server.Service, guardian.Id);

        await page.InitializeAsync();

        // Two children and their two records, one sekolah and one rumah; the unrelated record is
        // not counted.
        Assert.Equal((2, 2, 1, 1), (page.ChildrenCount, page.TotalMonitoring, page.MonitoringSekolah, page.MonitoringRumah));
        // Order sorts the names so the check does not depend on list order.
        Assert.Equal(["Fajar", "Nadia"], page.FilteredRecords.Select(r => r.StudentName).Order());
        Assert.All(page.FilteredRecords, r => Assert.Equal("4A", r.ClassName));
    }

    [Fact]
    public async Task LinkNisn_RefusesAnUnknownNisn_AndLinksTheChildWhoHoldsIt()
    {
        using var server = new FakeSchoolServer();
        var guardian = await server.SignedInAsAsync(UserRole.WaliMurid);
        var nadia = Guid.NewGuid();
        // Both routes capture links; the POST handler replaces it, so the next GET returns the new
        // link.
        var links = "[]";
        // Only a query with nisn=eq.0012345678 finds Nadia; any other NISN gets an empty list.
        server.On("GET", "/rest/v1/profiles", r => new(200, r.PathAndQuery.Contains("nisn=eq.0012345678") ? $$$"""[{"id":"{{{nadia}}}","full_name":"Nadia","nisn":"0012345678"}]""" : "[]"))
              .On("GET", "/rest/v1/wali_nisn_links", _ => new(200, links))
              .On("POST", "/rest/v1/wali_nisn_links", r =>
              {
                  links = $$$"""[{"id":"{{{Guid.NewGuid()}}}","wali_id":"{{{guardian.Id}}}","student_id":"{{{nadia}}}","status":"active","student":{"id":"{{{nadia}}}","full_name":"Nadia"} }]""";
                  return new(201, "");
              });
        var page = new LinkNisnViewModel(server.Service, guardian.Id);
        await page.InitializeAsync();

        page.NisnInput = "0099999999";
        await page.LinkNisnCommand.ExecuteAsync(null);
        // An unknown NISN fails without posting, as the single POST checked below shows.
        Assert.Equal((false, "Siswa dengan NISN tersebut tidak ditemukan."), (page.IsSuccess, page.StatusMessage));
        page.NisnInput = "0012345678";
        await page.LinkNisnCommand.ExecuteAsync(null);

        Assert.True(page.IsSuccess);
        // After linking, the list is reloaded and shows Nadia.
        Assert.Equal(["Nadia"], page.LinkedStudents.Select(l => l.Student?.FullName));
        var link = JObject.Parse(server.To("POST", "/rest/v1/wali_nisn_links").Single().Body);
        // The link row ties the guardian's id to Nadia's id.
        Assert.Equal((guardian.Id.ToString(), nadia.ToString()), ((string?)link["wali_id"], (string?)link["student_id"]));
    }
}
