/*
 * Tests the grading, report-sheet, approval, verification, print and web-API paths against an
 * in-process fake school server. Each test signs a role in, routes the REST, RPC or API answers it
 * needs with `On`, drives a view model or service, and then checks both the state the view model
 * shows and the requests the fake recorded, read back through `To`. Several tests switch the fake
 * unhealthy and re-check the network so the service works offline against its local database. The
 * helpers `SchoolApi` and `ToLoopback` point the report web-API client at the fake's loopback
 * address.
 */
using System.Reflection;
using Newtonsoft.Json.Linq;
using SolleDex.Models;
using SolleDex.Services;
using SolleDex.ViewModels;
using SolleDex.Views;
using PdfSharpCore.Pdf.IO;

namespace EldeZa.Tests;

public class ReportJobsTests
{
    /// <summary>
    /// These identifiers are static, so every test in the class shares them, and the JSON routes
    /// below splice them in so the view models can match students, rooms and subjects across the
    /// answers.
    /// </summary>
    private static readonly Guid Room = Guid.NewGuid(), Ipa = Guid.NewGuid(), Nadia = Guid.NewGuid(), Fajar = Guid.NewGuid();

    /// <summary>
    /// Two members of one class. Nadia comes first and Fajar has no NISN, so any code reading the
    /// roster must accept a student without one.
    /// </summary>
    private static string Roster => $$$"""
        [{"class_room_id":"{{{Room}}}","student_id":"{{{Nadia}}}","student":{"id":"{{{Nadia}}}","full_name":"Nadia","nisn":"0012345678"}},
         {"class_room_id":"{{{Room}}}","student_id":"{{{Fajar}}}","student":{"id":"{{{Fajar}}}","full_name":"Fajar"}}]
        """;

    /// <summary>
    /// Routes the single IPA subject of class 4A, its roster and three scores. It also returns two
    /// learning objectives, which size the formative columns at two, so Nadia's `Formatif 3` (id
    /// `formatif3`) falls past them.
    /// </summary>
    private static FakeSchoolServer ScoreSheet(FakeSchoolServer server, Guid formatif3) => server
        .On("GET", "/rest/v1/class_subjects", $$$"""[{"id":"{{{Ipa}}}","class_room_id":"{{{Room}}}","subject":{"name":"IPA"},"class_room":{"name":"4A"}}]""")
        .On("GET", "/rest/v1/class_members", Roster)
        .On("GET", "/rest/v1/scores", $$$"""
            [{"id":"s-1","class_subject_id":"{{{Ipa}}}","student_id":"{{{Nadia}}}","category":"formatif","title":"Formatif 1","score":80},
             {"id":"{{{formatif3}}}","class_subject_id":"{{{Ipa}}}","student_id":"{{{Nadia}}}","category":"formatif","title":"Formatif 3","score":60},
             {"id":"s-3","class_subject_id":"{{{Ipa}}}","student_id":"{{{Fajar}}}","category":"ulangan_harian","title":"UH 1","score":71}]
            """)
        .On("POST", "/rest/v1/rpc/get_class_learning_objectives", """{"objectives":["mengenal wujud benda","menjelaskan perubahan wujud"],"updated_at":"2025-09-01T00:00:00+00:00"}""");

    /// <summary>
    /// Opens the page the way a teacher does: load the subject list, then open its only subject.
    /// </summary>
    private static async Task<NilaiStsViewModel> OpenIpaAsync(FakeSchoolServer server, Guid teacher)
    {
        var page = new NilaiStsViewModel(server.Service, teacher);
        await page.InitializeAsync();
        page.OpenSubjectCommand.Execute(page.Subjects.Single());
        // Opening the subject does not return a task to await, so this polls every 20 ms, up to
        // 100 times (about two seconds), until the matrix exists and the page is no longer busy.
        for (var i = 0; i < 100 && (page.Matrix is null || page.IsBusy); i++) await Task.Delay(20);
        return page;
    }

    [Fact]
    public async Task ScoreEntry_LoadsTheMatrixByLearningObjectives_AndSavesIt_DroppingFormativeColumnsPastThem()
    {
        using var server = new FakeSchoolServer();
        var teacher = await server.SignedInAsAsync(UserRole.Guru);
        var formatif3 = Guid.NewGuid();
        ScoreSheet(server, formatif3)
            .On("POST", "/rest/v1/scores", "", status: 201)
            .On("DELETE", "/rest/v1/scores", "", status: 204);

        var page = await OpenIpaAsync(server, teacher.Id);

        Assert.Equal(2, page.Subjects.Single().StudentCount);
        // Two formative columns come from the two objectives. One summative column comes from
        // Fajar's `UH 1`, whose `ulangan_harian` category is shown under S1.
        Assert.Equal((2, 1), (page.FormatifCount, page.SumatifCount));
        Assert.Equal("80", page.Matrix![0]["F1"]);
        Assert.Equal("71", page.Matrix[1]["S1"]);
        // The high-end description joins the student's name with the first learning objective.
        Assert.Equal("Ananda Nadia sangat menguasai dalam mengenal wujud benda.", page.Capaian[0].DescMax);

        // Written with a decimal comma; the saved row below carries it as 75.5.
        page.Matrix[1]["F2"] = "75,5";
        await page.SaveCommand.ExecuteAsync(null);

        Assert.Equal("Nilai berhasil disimpan ke server.", page.StatusMessage);
        var rows = JArray.Parse(server.To("POST", "/rest/v1/scores").Single().Body);
        // One row goes out for every student and column: 2 students × (2 formative + 1 summative +
        // STS + SAS) = 10. Empty cells are sent too, not only the one typed here.
        Assert.Equal(2 * (2 + 1 + 2), rows.Count);
        var typed = rows.Single(r => (string?)r["student_id"] == Fajar.ToString() && (string?)r["title"] == "Formatif 2");
        Assert.Equal(75.5m, (decimal)typed["score"]!);
        Assert.Equal(teacher.Id.ToString(), (string?)typed["graded_by"]);
        // The score past the objectives is removed by its id in one `in.(…)` filter, because
        // saving no longer writes that column.
        Assert.Equal($"/rest/v1/scores?id=in.({formatif3})", server.To("DELETE", "/rest/v1/scores").Single().PathAndQuery);
    }

    [Fact]
    public async Task ScoreEntry_OpensOfflineFromTheLastOnlineLoad_AndQueuesTheSave()
    {
        using var server = new FakeSchoolServer();
        var teacher = await server.SignedInAsAsync(UserRole.Guru);
        ScoreSheet(server, Guid.NewGuid());
        // This first online opening is what leaves a copy in the local database for the offline
        // opening below.
        await OpenIpaAsync(server, teacher.Id);
        server.Healthy = false;
        await server.Network.CheckAsync();
        // Taken after the fake turns unhealthy, so an unchanged count later proves the offline
        // save sent nothing.
        var before = server.Requests.Count;

        var page = await OpenIpaAsync(server, teacher.Id);
        Assert.Equal(["Nadia", "Fajar"], page.Capaian.Select(c => c.Nama));
        page.Matrix![0]["STS"] = "88";
        await page.SaveCommand.ExecuteAsync(null);

        Assert.Equal(before, server.Requests.Count);
        // The offline save queues the same ten rows an online save would send.
        Assert.Equal(2 * (2 + 1 + 2), await server.OfflineDb.PendingCountAsync());
        // The local mirror is updated at once, so reading STS scores offline already returns the
        // new 88.
        var mirrored = await server.Service.GetStsScoresAsync([Ipa]);
        Assert.Equal(88m, mirrored.Single(s => s.StudentId == Nadia && s.Title == "STS").Score);
    }

    [Fact]
    public async Task ScoreProgress_CountsFilledSlotsPerTeacher_AndShowsASubjectsMatrix()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.KepalaSekolah);
        Guid main = Guid.NewGuid(), assistant = Guid.NewGuid(), music = Guid.NewGuid();
        server.On("GET", "/rest/v1/profiles", $$$"""
                [{"id":"{{{main}}}","full_name":"Pak Budi","role":"guru"},{"id":"{{{assistant}}}","full_name":"Bu Ani","role":"guru"},
                 {"id":"{{{Guid.NewGuid()}}}","full_name":"Pak Tanpa Mapel","role":"guru"}]
                """)
              .On("GET", "/rest/v1/class_subjects", $$$"""
                [{"id":"{{{Ipa}}}","class_room_id":"{{{Room}}}","teacher_id":"{{{main}}}","assistant_teacher_id":"{{{assistant}}}"},
                 {"id":"{{{music}}}","class_room_id":"{{{Room}}}","teacher_id":"{{{main}}}","assistant_teacher_id":null}]
                """)
              .On("GET", "/rest/v1/class_learning_objective_sets", $$$"""[{"class_subject_id":"{{{Ipa}}}","objectives":["a","b"]}]""")
              .On("GET", "/rest/v1/class_members", Roster)
              .On("GET", "/rest/v1/scores", $$$"""
                [{"class_subject_id":"{{{Ipa}}}","student_id":"{{{Nadia}}}","category":"formatif","title":"Formatif 1","score":80},
                 {"class_subject_id":"{{{Ipa}}}","student_id":"{{{Nadia}}}","category":"formatif","title":"Formatif 2","score":90},
                 {"class_subject_id":"{{{Ipa}}}","student_id":"{{{Nadia}}}","category":"sts","title":"STS","score":75},
                 {"class_subject_id":"{{{Ipa}}}","student_id":"{{{Fajar}}}","category":"sumatif","title":"Sumatif 1","score":70},
                 {"class_subject_id":"{{{Ipa}}}","student_id":"{{{Fajar}}}","category":"praktik","title":"Praktik 1","score":85}]
                """);
        // The principal's progress page reads only from the fake's routes; it takes no teacher id.
        var page = new OperatorNilaiLiveViewModel(server.Service);

        await page.LoadTeachersAsync();

        // IPA expects 2 students × (2 objectives + 1 summative + STS + SAS) = 10 slots, music with
        // no plan and no scores 2 × (6 + 3 + 2) = 22. A score of an unknown category fills no slot.
        Assert.Equal("4 dari 32 slot nilai terisi", page.OverallLabel);
        // Pak Budi teaches IPA and music, so 4 of 32 slots shows as 12 percent. Bu Ani assists
        // only IPA, so 4 of 10 is 40. The teacher with no subject is left out of the list.
        Assert.Equal([("Pak Budi", 12, 2), ("Bu Ani", 40, 1)], page.Teachers.Select(t => (t.FullName, t.Percent, t.SubjectCount)));

        await page.OpenSubjectCommand.ExecuteAsync(new TeacherSubjectDuty { Id = Ipa, ClassRoomId = Room, SubjectName = "IPA", ClassName = "4A" });

        // Column names follow the same sizing as the progress count: F1 and F2 from the two
        // objectives, one summative, then STS and SAS.
        Assert.Equal(["Nama", "F1", "F2", "S1", "STS", "SAS"], page.ScoreTable.Table.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
        // Nadia's row has F1, F2 and STS filled. S1 and SAS stay empty because her scores hold
        // nothing for them.
        Assert.Equal(["Nadia", "80", "90", "", "75", ""], page.ScoreTable[0].Row.ItemArray.Select(v => v as string ?? ""));
    }

    [Fact]
    public async Task ReportSheet_OrdersSubjectsAsTheClassReport_AndCarriesRecordsAndScores()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.Guru);
        Guid sasak = Guid.NewGuid(), pjok = Guid.NewGuid();
        server.On("GET", "/rest/v1/class_members", Roster)
              .On("GET", "/rest/v1/class_subjects", $$$"""
                [{"id":"{{{Ipa}}}","subject":{"name":"IPA","category":"wajib"}},{"id":"{{{sasak}}}","subject":{"name":"Bahasa Sasak","category":"MULOK"}},
                 {"id":"{{{pjok}}}","subject":{"name":"PJOK","category":null}}]
                """)
              .On("POST", "/rest/v1/rpc/class_report_subject_order", $$$"""[{"class_subject_id":"{{{pjok}}}"},{"class_subject_id":"{{{Ipa}}}"}]""")
              .On("GET", "/rest/v1/student_rapor_records", $$$"""[{"student_id":"{{{Fajar}}}","homeroom_notes":"Rajin membaca","report_place":"Bima","report_date":"20 Desember 2025"}]""")
              .On("GET", "/rest/v1/scores", $$$"""[{"class_subject_id":"{{{Ipa}}}","student_id":"{{{Nadia}}}","category":"tugas","title":"Tugas 4","score":88}]""");

        // Builds the printed report sheet for one class, school year and semester in one service
        // call.
        var sheet = await server.Service.GetRaporSheetAsync(Room, "2025/2026", "Ganjil");

        // Subjects listed by the order RPC come first, in its order. Bahasa Sasak, absent from
        // that list, follows after them.
        Assert.Equal(["PJOK", "IPA", "Bahasa Sasak"], sheet.Subjects.Select(s => s.Name));
        // The MULOK flag is matched without regard to case (`MULOK` here), and a null category
        // counts as not local.
        Assert.Equal([false, false, true], sheet.Subjects.Select(s => s.IsMulok));
        Assert.Equal(["Nadia", "Fajar"], sheet.Students.Select(s => s.FullName));
        Assert.Equal(("Bima", "Rajin membaca"), (sheet.Records[Fajar].Place, sheet.Records[Fajar].Notes));
        // The only score is titled `Tugas 4`, and the sheet reports four formative columns.
        Assert.Equal(4, sheet.FormatifColumnCount);
        // The slash in the school year is percent-encoded in the records query.
        Assert.Contains("academic_year=eq.2025%2F2026&semester=eq.Ganjil", server.To("GET", "/rest/v1/student_rapor_records").Single().PathAndQuery);
    }

    [Fact]
    public async Task HeadsApprovalPage_ListsClassesByName_AndOnlyTheRevisionCarriesTheNote()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.KepalaSekolah);
        server.On("GET", "/rest/v1/rapor_approvals", $$$"""
                [{"class_room_id":"{{{Guid.NewGuid()}}}","status":"submitted","wali_signed_at":"2025-12-01T08:00:00Z","class":{"name":"5B"}},
                 {"class_room_id":"{{{Room}}}","status":"draft","wali_signed_at":null,"class":{"name":"4A"}}]
                """)
              .On("POST", "/rest/v1/rpc/rapor_request_revision", "null")
              .On("POST", "/rest/v1/rpc/rapor_sign_kepsek", """{"message":"Rapor belum diajukan."}""", status: 400);
        var page = new KepalaRaporViewModel(server.Service);

        await page.InitializeAsync();
        // The RPC helper is called directly so its request body and returned pair can be checked
        // alongside the page.
        var ok = await server.Service.CallRaporRpcAsync("rapor_request_revision", Room, "2026-2027", "Ganjil", "Lengkapi catatan");
        var refused = await server.Service.CallRaporRpcAsync("rapor_sign_kepsek", Room, "2026-2027", "Ganjil", "abaikan");

        // Approvals are sorted by class name, although the fake returns 5B first. Only the
        // submitted one lets the principal act.
        Assert.Equal([("4A", false), ("5B", true)], page.Approvals.Select(a => (a.ClassName, a.CanKepsekAct)));
        // This year uses a hyphen, so it passes into the query unchanged.
        Assert.Contains("academic_year=eq.2026-2027&semester=eq.Ganjil", server.To("GET", "/rest/v1/rapor_approvals").Single().PathAndQuery);
        Assert.Equal((true, null), ok);
        Assert.Equal("Lengkapi catatan", (string?)JObject.Parse(server.To("POST", "/rest/v1/rpc/rapor_request_revision").Single().Body)["p_note"]);
        // A 400 answer becomes `false` together with the server's `message` text.
        Assert.Equal((false, "Rapor belum diajukan."), refused);
        // The signing call is given a note, but its body has no `p_note` value. Only the revision
        // request carries one.
        Assert.Null(JObject.Parse(server.To("POST", "/rest/v1/rpc/rapor_sign_kepsek").Single().Body)["p_note"]);
    }

    [Fact]
    public async Task VerifyingAReportQr_AsksTheServerForTheTokenAndStudent_AndShowsTheSigner()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.Guru);
        var token = Guid.NewGuid();
        server.On("POST", "/rest/v1/rpc/rapor_verify", """
            {"valid":true,"role":"kepala_sekolah","signer_name":"Pak Kepala","class_name":"4A","academic_year":"2025/2026","semester":"Ganjil","student_name":"Nadia"}
            """);
        // Text that is not a link or code is rejected on the client, with no RPC call.
        var verify = new VerifikasiRaporViewModel(server.Service) { Input = "bukan kode" };

        await verify.VerifyCommand.ExecuteAsync(null);
        Assert.Equal("Tautan atau kode QR tidak dikenali.", verify.ErrorMessage);
        Assert.Empty(server.To("POST", "/rest/v1/rpc/rapor_verify"));

        // The token is taken from the last path segment and the student from the `s` query
        // parameter.
        verify.Input = $"https://sekolah.test/verifikasi-rapor/{token}?s={Nadia}";
        await verify.VerifyCommand.ExecuteAsync(null);

        var sent = JObject.Parse(server.To("POST", "/rest/v1/rpc/rapor_verify").Single().Body);
        Assert.Equal((token.ToString(), Nadia.ToString()), ((string?)sent["p_token"], (string?)sent["p_student"]));
        Assert.Equal("Tanda tangan SAH", verify.Verdict);
        // The `kepala_sekolah` role is shown as a readable title.
        Assert.Contains("Sebagai: Kepala Sekolah", verify.Details);
        Assert.Contains("Siswa: Nadia", verify.Details);
    }

    [Fact]
    public void StarDraftPdf_CarriesEveryActivityRowOverAsManyPagesAsItNeeds()
    {
        // Builds a star draft with the given number of activity rows and counts the pages
        // PdfSharpCore reads back.
        static int Pages(int rows) => PdfReader.Open(new MemoryStream(NativeReportPrint.StarDraft(new JObject
        {
            ["student"] = "Nadia", ["note"] = "Pertahankan.",
            ["rows"] = new JArray(Enumerable.Range(1, rows).Select(i => new JObject { ["activity"] = $"{i}. Datang sebelum 7.30", ["points"] = "100" }))
        })), PdfDocumentOpenMode.Import).PageCount;

        Assert.Equal(1, Pages(3));
        // Sixty rows cannot fit on one page. The test asks only for at least two pages, not an
        // exact count.
        Assert.True(Pages(60) >= 2);
        Assert.Equal("Pilih siswa terlebih dahulu.", Assert.Throws<InvalidOperationException>(() => NativeReportPrint.StarDraft(null)).Message);
    }

    /// <summary>
    /// The report workspaces reach the school's web API only through NativeApiService, which sends
    /// the session token to the school's one HTTPS host alone. The client given here carries those
    /// requests to the loopback fake instead, so nothing leaves this machine.
    /// </summary>
    private static NativeApiService SchoolApi(FakeSchoolServer server)
    {
        // Gives the service the host the API client accepts, so its host check passes.
        typeof(SupabaseService).GetField("_storageApiUrl", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(server.Service, "https://eldeza.my.id");
        // The constructor that takes an `HttpClient` factory is non-public, so it is found and
        // invoked by reflection.
        var create = typeof(NativeApiService).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, [typeof(SupabaseService), typeof(Func<HttpClient>)])!;
        return (NativeApiService)create.Invoke([server.Service, (Func<HttpClient>)(() => new HttpClient(new ToLoopback(server.Url)))]);
    }

    /// <summary>
    /// Rewrites each request to the fake's base URL. Only the path and query are kept, so the
    /// session header still goes out but lands on loopback.
    /// </summary>
    private sealed class ToLoopback(string url) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.RequestUri = new Uri(url + request.RequestUri!.PathAndQuery);
            return base.SendAsync(request, cancellationToken);
        }
    }

    [Fact]
    public async Task ReportApi_SendsTheSessionToken_ReadsJsonAndPdf()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.KepalaSekolah);
        server.On("GET", "/api/report-signature-queue", """{"rows":[{"kind":"academic","status":"submitted","updated_at":"2025-12-01T08:00:00Z"}]}""")
              .On("POST", "/api/report-signature-authorization", """{"challengeId":"c-1","consentText":"Setujui?"}""")
              .On("GET", "/api/guardian-report-archive", "%PDF-1.4 rapor");
        var api = SchoolApi(server);

        // `Query` encodes each pair; the space in `4 A` comes out as `%20`, as the check on the
        // recorded path shows.
        var queue = await api.JsonAsync("/api/report-signature-queue?" + NativeApiService.Query(("status", "submitted"), ("kelas", "4 A")));
        // An object passed as a body is sent as a JSON POST, and its `action` field can be read
        // back below.
        var challenge = await api.JsonAsync("/api/report-signature-authorization", new { mode = "options", action = "sign_kepsek" });
        var pdf = await api.PdfAsync("/api/guardian-report-archive?format=pdf");

        Assert.Equal("2025-12-01T08:00:00Z", (string?)queue["rows"]![0]!["updated_at"]);
        Assert.Equal("c-1", (string?)challenge["challengeId"]);
        Assert.Equal("sign_kepsek", (string?)JObject.Parse(server.To("POST", "/api/report-signature-authorization").Single().Body)["action"]);
        // The PDF bytes come back unchanged, and the fake returns a body that starts with the PDF
        // header.
        Assert.Equal("%PDF-1.4 rapor", System.Text.Encoding.ASCII.GetString(pdf));
        Assert.Equal("/api/report-signature-queue?status=submitted&kelas=4%20A", server.To("GET", "/api/report-signature-queue").Single().PathAndQuery);
        // Every request to `/api/` must carry the signed-in session's bearer token.
        Assert.All(server.Requests.Where(r => r.PathAndQuery.StartsWith("/api/")), r => Assert.Equal("Bearer access-1", r.Authorization));
    }

    /// <summary>
    /// Covers four failures: an error field from a 403, the fixed text for a missing PIN service,
    /// the fallback for a non-JSON 502, and a 200 whose body is not a PDF.
    /// </summary>
    [Theory]
    [InlineData("/api/raport-akademik", 403, """{"error":"Bukan wali kelas ini."}""", "Bukan wali kelas ini.")]
    [InlineData("/api/signing-pin", 404, "{}", "Layanan PIN TTD belum tersedia di server.")]
    [InlineData("/api/school-alumni", 502, "<html>Bad gateway</html>", "Permintaan belum berhasil.")]
    [InlineData("/api/raport-akademik/pdf", 200, "<html>bukan pdf</html>", "Server belum mengembalikan berkas PDF yang valid.")]
    public async Task ReportApi_TurnsAFailedAnswerIntoItsMessage(string path, int status, string body, string message)
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.Guru);
        server.On("GET", path, body, status);
        var api = SchoolApi(server);

        // Paths ending in `/pdf` go through `PdfAsync`, since only that reader checks that the
        // body is a PDF.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => path.EndsWith("/pdf") ? api.PdfAsync(path) : api.JsonAsync(path));

        // Only the opening of the message is pinned; the service may add more after it.
        Assert.StartsWith(message, error.Message);
    }

    [Fact]
    public async Task ReportApi_RefusesAnotherHostOrAPathOutsideTheApi_BeforeSendingTheToken()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.WaliMurid);
        // Built with the public constructor, so no application host is set and the host check
        // fails.
        var api = new NativeApiService(server.Service);

        var otherHost = await Assert.ThrowsAsync<InvalidOperationException>(() => api.JsonAsync("/api/guardian-report-archive"));
        // A `..` segment that would climb out of `/api/` is refused even through the redirected
        // client.
        var traversal = await Assert.ThrowsAsync<InvalidOperationException>(() => SchoolApi(server).JsonAsync("/api/../rest/v1/profiles"));

        Assert.Equal("Alamat server aplikasi belum valid.", otherHost.Message);
        Assert.Equal("Alamat layanan tidak valid.", traversal.Message);
        // Both refusals happen before any request is sent, so the token never reaches the fake.
        Assert.Empty(server.Requests);
    }
}
