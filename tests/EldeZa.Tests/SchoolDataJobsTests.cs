/*
 * Tests school administration against the fake school server: staff and student accounts, bulk
 * student import, class membership, class detail, subjects, extracurriculars, academic years,
 * semesters, the calendar and a student's own page. Each test routes the REST and RPC answers it
 * needs, drives a view model or service call, then checks both the page state and the bodies,
 * paths and headers the fake recorded. Offline cases switch the fake unhealthy, make the change,
 * restore the network and run `SyncService` to replay the queue, then check the replayed request
 * and an empty queue. `Body` and `CreatesAccount` are shared by the tests that read a single
 * request body or create a login.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using SolleDex.Models;
using SolleDex.Services;
using SolleDex.ViewModels;

namespace EldeZa.Tests;

public class SchoolDataJobsTests
{
    /// <summary>
    /// Reads the JSON body of the only request sent to that method and path. `Single` fails the
    /// test if there were none or more than one.
    /// </summary>
    private static JObject Body(FakeSchoolServer server, string method, string path) =>
        JObject.Parse(server.To(method, path).Single().Body);

    /// <summary>Routes the account-creation RPCs: no existing account, nothing to recover, a new id.</summary>
    private static void CreatesAccount(FakeSchoolServer server, Guid id, string profileJson) =>
        server.On("POST", "/rest/v1/rpc/lookup_auth_user_id", "null")
              .On("POST", "/rest/v1/rpc/recover_deleted_student_account", "null")
              .On("POST", "/rest/v1/rpc/create_user_with_role", $"\"{id}\"")
              .On("PATCH", "/rest/v1/profiles", "", status: 204)
              .On("GET", $"/rest/v1/profiles", r => new(200, r.PathAndQuery.Contains($"id=eq.{id}") ? $"[{profileJson}]" : "[]"));

    [Fact]
    public async Task UsersPage_ListsStaffWithPendingPinResets_CreatesAStaffAccount_AndResetsPasswordAndPin()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.Operator);
        var school = Guid.NewGuid();
        var tu = Guid.NewGuid();
        var created = Guid.NewGuid();
        server.On("POST", "/rest/v1/rpc/get_all_auth_users_with_profiles", $$$"""
                  [{"id":"{{{tu}}}","full_name":"Bu Tata","role":"tu"},{"id":"{{{Guid.NewGuid()}}}","full_name":"Pak Guru","role":"guru"},
                   {"id":"{{{Guid.NewGuid()}}}","full_name":"Nadia","role":"siswa"}]
                  """)
              .On("GET", "/rest/v1/report_signing_pin_reset_requests", $$$"""[{"user_id":"{{{tu}}}"}]""")
              .On("GET", "/rest/v1/school_members", $$$"""[{"school_id":"{{{school}}}"}]""")
              .On("POST", "/rest/v1/rpc/reset_user_password", "null")
              .On("POST", "/rest/v1/rpc/reset_report_signing_pin", "null");
        CreatesAccount(server, created, $$$"""{"id":"{{{created}}}","full_name":"Pak Baru","role":"guru"}""");
        var page = new UsersManagementViewModel(server.Service);

        await page.InitializeAsync();

        // The `siswa` account is kept out of the staff list; only staff and teachers remain, in
        // the order returned.
        Assert.Equal(["Bu Tata", "Pak Guru"], page.FilteredUsers.Select(u => u.FullName));
        // Bu Tata is flagged because the pending PIN reset requests name her id.
        Assert.True(page.Users[0].HasPendingPinReset);
        Assert.Equal((1, 1), (page.TotalStaf, page.TotalGuru));

        var dialog = new UserDialogViewModel(server.Service, null, UserRole.Guru, "Tambah");
        dialog.User.FullName = "Pak Baru";
        dialog.User.Email = "baru@sekolah.test";
        dialog.User.Password = "rahasia1";
        await dialog.SaveCommand.ExecuteAsync(null);

        var create = Body(server, "POST", "/rest/v1/rpc/create_user_with_role");
        // The role comes from the dialog, and the school id is the one read from `school_members`
        // for the signed-in operator.
        Assert.Equal(("guru", school.ToString()), ((string?)create["p_role"], (string?)create["p_school_id"]));
        Assert.Equal("Pengguna berhasil dibuat.", dialog.StatusMessage);

        // Offline, the new staff account is queued under the same school.
        server.Healthy = false;
        await server.Network.CheckAsync();
        var offline = new UserDialogViewModel(server.Service, null, UserRole.Tu, "Tambah");
        (offline.User.FullName, offline.User.Email, offline.User.Password) = ("Bu Luring", "luring@sekolah.test", "rahasia2");
        await offline.SaveCommand.ExecuteAsync(null);
        // Offline, the create RPC payload is queued instead of sent, and it already holds the role
        // and school resolved at save time.
        var queued = JObject.Parse((await server.OfflineDb.GetPendingAsync()).Single().Payload);
        Assert.Equal(("tu", school.ToString()), ((string?)queued["p_role"], (string?)queued["p_school_id"]));
        // Back online before the reset calls, so they reach the fake as requests and their bodies
        // can be read.
        server.Healthy = true;
        await server.Network.CheckAsync();

        Assert.True(await server.Service.ResetUserPasswordAsync(tu, "katasandi9"));
        Assert.True(await server.Service.ResetSigningPinAsync(tu));
        Assert.Equal(tu.ToString(), (string?)Body(server, "POST", "/rest/v1/rpc/reset_user_password")["p_user_id"]);
        Assert.Equal(tu.ToString(), (string?)Body(server, "POST", "/rest/v1/rpc/reset_report_signing_pin")["p_user_id"]);
    }

    [Fact]
    public async Task StudentsPage_ForTheOperator_LeavesGraduatesOut_CountsGrades_AndResetsAStudentPin()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.Operator);
        var active = Guid.NewGuid();
        var graduate = Guid.NewGuid();
        server.On("GET", "/rest/v1/profiles", $$$"""
                  [{"id":"{{{active}}}","full_name":"Nadia","role":"siswa","nisn":"0012345678"},
                   {"id":"{{{graduate}}}","full_name":"Fajar","role":"siswa"}]
                  """)
              .On("POST", "/rest/v1/rpc/get_all_auth_users_with_profiles", $$$"""[{"id":"{{{active}}}","email":"nadia@siswa.test","role":"siswa"}]""")
              .On("GET", "/rest/v1/school_alumni", $$$"""[{"student_id":"{{{graduate}}}"}]""")
              .On("GET", "/rest/v1/class_members", $$$"""[{"id":"{{{Guid.NewGuid()}}}","class_room_id":"{{{Guid.NewGuid()}}}","student_id":"{{{active}}}","class_room":{"name":"2A","grade_level":"2"}}]""")
              .On("POST", "/api/student-pin/reset", "{}");
        var page = new StudentsManagementViewModel(server.Service);

        await page.InitializeAsync();

        // Fajar appears in `school_alumni`, so the operator's list leaves him out even though his
        // profile is returned.
        Assert.Equal(["Nadia"], page.FilteredStudents.Select(s => s.FullName));
        // The email is merged from the auth user list by matching id, since the profile row has
        // none.
        Assert.Equal("nadia@siswa.test", page.Students[0].Email);
        // The grade count uses the `grade_level` of the class each student belongs to, here 2A at
        // level 2.
        Assert.Equal((1, 1), (page.TotalStudents, page.Grade2Students));

        Assert.True(await server.Service.ResetStudentPinAsync(active));
        var reset = server.To("POST", "/api/student-pin/reset").Single();
        Assert.Equal(active.ToString(), (string?)JObject.Parse(reset.Body)["studentId"]);
        // The PIN reset goes to the web API rather than an RPC, with the session's bearer token.
        Assert.Equal("Bearer access-1", reset.Authorization);
    }

    [Fact]
    public async Task StudentDialog_CreatesTheLoginUnderTheSiswaAddress_AfterLookingForADeletedAccountUnderBothAddresses()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.Operator);
        var created = Guid.NewGuid();
        CreatesAccount(server, created, $$$"""{"id":"{{{created}}}","full_name":"Nadia","role":"siswa"}""");
        var dialog = new UserDialogViewModel(server.Service, null, UserRole.Siswa, "Tambah Siswa");
        dialog.User.FullName = "Nadia";
        dialog.User.Nisn = "0012345678";
        dialog.User.GuardianName = "Bu Rina";

        // A student needs no typed email or password here. The login address is built from the
        // NISN.
        await dialog.SaveCommand.ExecuteAsync(null);

        // Recovery is tried under the siswa sub-address first and then under the plain school
        // address, one RPC each.
        Assert.Equal(["0012345678@siswa.solvovel.sch.id", "0012345678@solvovel.sch.id"],
            server.To("POST", "/rest/v1/rpc/recover_deleted_student_account").Select(r => (string?)JObject.Parse(r.Body)["p_email"]));
        // A new login, when nothing is recovered, is always created under the siswa sub-address.
        Assert.Equal("0012345678@siswa.solvovel.sch.id", (string?)Body(server, "POST", "/rest/v1/rpc/create_user_with_role")["p_email"]);
        var patch = Body(server, "PATCH", "/rest/v1/profiles");
        // NISN and guardian name are written in a separate profile PATCH after the account exists.
        Assert.Equal(("0012345678", "Bu Rina"), ((string?)patch["nisn"], (string?)patch["guardian_name"]));
        Assert.Equal("Pengguna berhasil dibuat.", dialog.StatusMessage);
    }

    [Fact]
    public async Task BulkImport_CreatesTheNewStudents_RefusesATakenNisn_AndEnrolsIntoTheClass()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.Operator);
        var classRoom = Guid.NewGuid();
        var created = Guid.NewGuid();
        CreatesAccount(server, created, $$$"""{"id":"{{{created}}}","full_name":"Nadia","role":"siswa"}""");
        // A query filtered on `role=eq.siswa` returns an existing student holding the second row's
        // NISN. Any other profile read returns the newly created student.
        server.On("GET", "/rest/v1/profiles", r => new(200, r.PathAndQuery.Contains("role=eq.siswa")
                  ? """[{"id":"6f1c7a52-0000-4000-8000-000000000001","full_name":"Fajar Lama","role":"siswa","nisn":"0012345679"}]"""
                  : $$$"""[{"id":"{{{created}}}","full_name":"Nadia","role":"siswa"}]"""))
              .On("POST", "/rest/v1/class_members", "", status: 201)
              .On("GET", "/rest/v1/class_members", "[]");
        var import = new BulkAddStudentsViewModel(server.Service, classRoom)
        {
            RawText = "nisn,nama_lengkap\n0012345678,Nadia\n0012345679,Fajar\n"
        };
        import.ParseCommand.Execute(null);

        await import.SaveCommand.ExecuteAsync(null);

        // Each row reports its own outcome. A NISN already in use names the student who holds it,
        // and that row creates no account.
        Assert.Equal(["Berhasil", "NISN sudah dipakai oleh Fajar Lama."], import.Rows.Select(r => r.Status));
        var enrol = server.To("POST", "/rest/v1/class_members").Single();
        // Only the created student is enrolled, in one POST carrying an array with one row.
        Assert.Equal($$$"""[{"class_room_id":"{{{classRoom}}}","student_id":"{{{created}}}"}]""", enrol.Body);
        // The summary counts successes and failures from the per-row statuses.
        Assert.Equal("1 siswa berhasil ditambahkan, 1 gagal.", import.Summary);
    }

    [Fact]
    public async Task OfflineClassAssignment_IsReplayedUnderTheClassMemberColumns()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.Operator);
        server.On("POST", "/rest/v1/rpc/active_school_period", "null")
              .On("POST", "/rest/v1/class_members", "", status: 201);
        server.Healthy = false;
        await server.Network.CheckAsync();
        var classRoom = Guid.NewGuid();
        var student = Guid.NewGuid();

        // Offline, the call still reports success because the enrolment is queued locally.
        Assert.True(await server.Service.AddStudentsToClassAsync(classRoom, [student]));
        server.Healthy = true;
        await server.Network.CheckAsync();
        using var sync = new SyncService(server.OfflineDb, server.Service, server.Network);
        // Replay is run explicitly rather than waiting for a background sync, so the assertions
        // below see its effect at once.
        await sync.SyncAsync(interactive: true);

        var sent = Body(server, "POST", "/rest/v1/class_members");
        // The queued entry is replayed under the `class_members` column names, not the names of
        // the method's parameters.
        Assert.Equal((classRoom.ToString(), student.ToString()), ((string?)sent["class_room_id"], (string?)sent["student_id"]));
        Assert.Equal(0, await server.OfflineDb.PendingCountAsync());
    }

    [Fact]
    public async Task ClassesPage_TheOperatorOpensTheBulkSubjectsPanel()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.Operator);
        server.On("GET", "/rest/v1/school_members", $$$"""[{"school_id":"{{{Guid.NewGuid()}}}"}]""")
              .On("GET", "/rest/v1/subjects", $$$"""[{"id":"{{{Guid.NewGuid()}}}","name":"Matematika","code":"MTK"}]""");
        // The page's constructor only groups the list through WPF's CollectionViewSource, which
        // cannot load here, so the page is built without it and given the fields it sets.
        var page = (ClassesManagementViewModel)RuntimeHelpers.GetUninitializedObject(typeof(ClassesManagementViewModel));
        // Only the two fields the bulk panel reads are set, so any other member of the page is
        // still at its default.
        const BindingFlags field = BindingFlags.NonPublic | BindingFlags.Instance;
        typeof(ClassesManagementViewModel).GetField("_supabaseService", field)!.SetValue(page, server.Service);
        typeof(ClassesManagementViewModel).GetField("_classes", field)!.SetValue(page,
            new ObservableCollection<ClassRoom> { new() { Id = Guid.NewGuid(), Name = "4A", GradeLevel = "Kelas 4" } });

        // Opening the panel starts loading its choices, and `ExecutionTask` is awaited before
        // reading them.
        page.ToggleBulkSubjectsCommand.Execute(null);

        Assert.True(page.IsBulkSubjectsOpen);
        await page.BulkSubjects!.LoadSubjectsCommand.ExecutionTask!;
        var classChoice = Assert.Single(page.BulkSubjects.ClassChoices);
        // The level is taken from the grade text, so `Kelas 4` gives `4`.
        Assert.Equal(("4A", "4"), (classChoice.Label, classChoice.Level));
        Assert.Equal("Matematika (MTK)", Assert.Single(page.BulkSubjects.SubjectChoices).Label);
    }

    [Fact]
    public async Task ClassDetail_ShowsTheClassStudentsAndSubjects_AndSavesOnlyTheChangedGuardianNames()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.Operator);
        var year = Guid.NewGuid();
        var room = new ClassRoom { Id = Guid.NewGuid(), SchoolId = Guid.NewGuid(), AcademicYearId = year, Name = "4A", GradeLevel = "4" };
        Guid nadia = Guid.NewGuid(), pramuka = Guid.NewGuid();
        server.On("GET", "/rest/v1/academic_years", $$$"""[{"id":"{{{year}}}","name":"2025/2026"}]""")
              .On("GET", "/rest/v1/schools", """[{"name":"SD Nusa"}]""")
              .On("GET", "/rest/v1/extracurriculars", _ => { Thread.Sleep(300); return new(200, $$$"""[{"id":"{{{pramuka}}}","name":"Pramuka"}]"""); })
              .On("GET", "/rest/v1/student_extracurriculars", $$$"""[{"student_id":"{{{nadia}}}","extracurricular_id":"{{{pramuka}}}"}]""")
              .On("GET", "/rest/v1/class_subjects", $$$"""[{"id":"{{{Guid.NewGuid()}}}","subject_id":"{{{Guid.NewGuid()}}}","subject":{"name":"Matematika","code":"MTK"},"teacher":{"full_name":"Pak Budi"}}]""")
              .On("GET", "/rest/v1/class_members", $$$"""
                  [{"id":"{{{Guid.NewGuid()}}}","class_room_id":"{{{room.Id}}}","student_id":"{{{nadia}}}","roll_number":2,"student":{"full_name":"Nadia","guardian_name":"Bu Rina"}},
                   {"id":"{{{Guid.NewGuid()}}}","class_room_id":"{{{room.Id}}}","student_id":"{{{Guid.NewGuid()}}}","roll_number":1,"student":{"full_name":"Fajar"}}]
                  """)
              .On("POST", "/rest/v1/rpc/bulk_update_guardian_names", "null");
        var detail = new ClassDetailViewModel(server.Service, room);

        await detail.LoadAsync();

        Assert.Equal("SD Nusa · 2025/2026", detail.Subtitle);
        // Students are ordered by roll number, so Fajar (1) comes before Nadia (2) although the
        // fake lists Nadia first.
        Assert.Equal(["Fajar", "Nadia"], detail.Students.Select(s => s.FullName));
        // A student with no extracurricular shows a dash, and Nadia's Pramuka is found by joining
        // on the extracurricular id.
        Assert.Equal(["—", "Pramuka"], detail.Students.Select(s => s.EkskulSummary));
        Assert.Equal(("Matematika (MTK)", "Pak Budi"), (detail.Subjects.Single().DisplayName, detail.Subjects.Single().TeacherName));

        // Index 1 is Nadia after sorting. Her guardian is changed while Fajar's stays untouched.
        detail.Students[1].GuardianName = "Bu Rina Wati";
        await detail.SaveGuardianNamesCommand.ExecuteAsync(null);

        var payload = (JArray)Body(server, "POST", "/rest/v1/rpc/bulk_update_guardian_names")["payload"]!;
        // Only the changed student goes into the RPC payload; Fajar's unchanged guardian is not
        // sent.
        Assert.Equal($$$"""[{"student_id":"{{{nadia}}}","guardian_name":"Bu Rina Wati"}]""", payload.ToString(Newtonsoft.Json.Formatting.None));
        Assert.Equal("1 data siswa tersimpan.", detail.GuardianMessage);
    }

    [Fact]
    public async Task StudentDataPage_SavesTheGuardianNamesTheHomeroomTeacherChanged()
    {
        using var server = new FakeSchoolServer();
        var teacher = await server.SignedInAsAsync(UserRole.Guru);
        var homeroom = Guid.NewGuid();
        var fajar = Guid.NewGuid();
        server.On("GET", "/rest/v1/class_rooms", $$$"""[{"id":"{{{homeroom}}}","name":"4A","homeroom_teacher_id":"{{{teacher.Id}}}"}]""")
              .On("GET", "/rest/v1/class_members", $$$"""[{"id":"{{{Guid.NewGuid()}}}","class_room_id":"{{{homeroom}}}","student_id":"{{{fajar}}}","student":{"full_name":"Fajar"}}]""")
              .On("POST", "/rest/v1/rpc/bulk_update_guardian_names", "null");
        // The last argument is passed as true; this test then loads the class whose homeroom
        // teacher is the signed-in teacher.
        var page = new TeacherClassesViewModel(server.Service, teacher.Id, true);
        await page.InitializeAsync();

        page.Students[0].GuardianName = "Pak Hadi";
        // The button text counts the pending edits, here the one guardian name just changed.
        Assert.Equal("Simpan Perubahan (1)", page.GuardianSaveButtonText);
        await page.SaveGuardianNamesCommand.ExecuteAsync(null);

        var payload = (JArray)Body(server, "POST", "/rest/v1/rpc/bulk_update_guardian_names")["payload"]!;
        Assert.Equal($$$"""[{"student_id":"{{{fajar}}}","guardian_name":"Pak Hadi"}]""", payload.ToString(Newtonsoft.Json.Formatting.None));
        Assert.Equal("1 data siswa tersimpan.", page.GuardianMessage);
    }

    [Fact]
    public async Task SubjectsPage_LoadsTheSchoolSubjects_AddsALocalSubject_AndSavesTheReportOrder()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.Operator);
        var school = Guid.NewGuid();
        var math = Guid.NewGuid();
        server.On("GET", "/rest/v1/school_members", $$$"""[{"school_id":"{{{school}}}"}]""")
              .On("GET", "/rest/v1/subjects", $$$"""[{"id":"{{{math}}}","name":"Matematika","code":"MTK","category":"wajib"},{"id":"{{{Guid.NewGuid()}}}","name":"Bahasa Bali","category":"mulok"}]""")
              .On("GET", "/rest/v1/class_subjects", $$$"""[{"subject_id":"{{{math}}}"},{"subject_id":"{{{math}}}"}]""")
              .On("POST", "/rest/v1/subjects", $$$"""[{"id":"{{{Guid.NewGuid()}}}"}]""", status: 201)
              .On("POST", "/rest/v1/rpc/save_subject_report_order", "{}");
        var page = new SubjectsManagementViewModel(server.Service);

        await page.InitializeAsync();
        // Two subjects, one `wajib` and one `mulok`. The two class-subject rows both point at
        // Matematika and do not change the counts.
        Assert.Equal((2, 1, 1), (page.TotalSubjects, page.TotalWajib, page.TotalMulok));

        // The name is padded and the code left empty, so the insert below can show trimming and an
        // empty code sent as null.
        var dialog = new SubjectDialogViewModel(server.Service, school, null) { Name = " Tari ", Code = "" };
        // The second category option is the one saved as `mulok`.
        dialog.SelectedCategory = dialog.CategoryOptions[1];
        await dialog.SaveCommand.ExecuteAsync(null);

        var created = Body(server, "POST", "/rest/v1/subjects");
        Assert.Equal((school.ToString(), "Tari", (string?)null, "mulok"),
            ((string?)created["school_id"], (string?)created["name"], (string?)created["code"], (string?)created["category"]));
        Assert.True(dialog.Saved);

        await server.Service.SaveSubjectReportOrderAsync(school, 1, [math], "v1");
        var order = Body(server, "POST", "/rest/v1/rpc/save_subject_report_order");
        // The report order goes to the RPC as an array of subject ids in the order given.
        Assert.Equal([math.ToString()], order["p_subjects"]!.Select(t => (string?)t));
    }

    [Fact]
    public async Task ExtracurricularsPage_LoadsTheSchoolList_AndTheOperatorAddsOne()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.Operator);
        var school = Guid.NewGuid();
        server.On("GET", "/rest/v1/school_members", $$$"""[{"school_id":"{{{school}}}"}]""")
              .On("GET", "/rest/v1/extracurriculars", $$$"""[{"id":"{{{Guid.NewGuid()}}}","name":"Pramuka"}]""")
              .On("POST", "/rest/v1/extracurriculars", $$$"""[{"id":"{{{Guid.NewGuid()}}}","name":"Tari"}]""", status: 201);
        var page = new ExtracurricularsViewModel(server.Service);

        await page.InitializeAsync();
        Assert.Equal(["Pramuka"], page.Rows.Select(r => r.Name));

        page.Name = " Tari ";
        // The name is sent trimmed, under the operator's school from `school_members`.
        await page.SaveCommand.ExecuteAsync(null);

        var sent = Body(server, "POST", "/rest/v1/extracurriculars");
        Assert.Equal((school.ToString(), "Tari"), ((string?)sent["school_id"], (string?)sent["name"]));
        // After saving, the input is cleared and the list is loaded again, which makes two GETs in
        // all.
        Assert.Equal("", page.Name);
        Assert.Equal(2, server.To("GET", "/rest/v1/extracurriculars").Count());
    }

    [Fact]
    public async Task AcademicYearsPage_ListsYears_CreatesOne_AndSavesASemesterUnderItsColumnNames()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.Operator);
        var school = Guid.NewGuid();
        var creates = 0;
        server.On("GET", "/rest/v1/academic_years", """
                  [{"id":"a0000000-0000-4000-8000-000000000001","name":"2024/2025","start_date":"2024-07-15","is_active":false},
                   {"id":"a0000000-0000-4000-8000-000000000002","name":"2025/2026","start_date":"2025-07-14","is_active":true}]
                  """)
              .On("GET", "/rest/v1/school_members", $$$"""[{"school_id":"{{{school}}}"}]""")
              .On("POST", "/rest/v1/academic_years", _ => new(++creates == 1 ? 500 : 201, ""))
              .On("POST", "/rest/v1/semesters", "", status: 201);
        var page = new AcademicYearsViewModel(server.Service);

        await page.InitializeAsync();
        // Years are listed newest first by start date, the reverse of the order the fake returns
        // them in.
        Assert.Equal(["2025/2026", "2024/2025"], page.FilteredAcademicYears.Select(y => y.Name));
        Assert.Equal(1, page.ActiveYears);

        var dialog = new AcademicYearDialogViewModel(server.Service, null!, "Tambah");
        dialog.AcademicYear.Name = "2026/2027";
        // A refused create stays a create when the operator saves again.
        await dialog.SaveCommand.ExecuteAsync(null);
        // The failed create leaves a message, and the dialog keeps the year as new.
        Assert.Equal("Gagal membuat tahun ajaran.", dialog.StatusMessage);
        await dialog.SaveCommand.ExecuteAsync(null);
        // The second save is again a POST, so a refused create does not turn into an update.
        Assert.Equal(2, server.To("POST", "/rest/v1/academic_years").Count());
        var year = JObject.Parse(server.To("POST", "/rest/v1/academic_years").Last().Body);
        Assert.Equal((school.ToString(), "2026/2027"), ((string?)year["school_id"], (string?)year["name"]));

        var semester = new Semester { AcademicYearId = dialog.AcademicYear.Id, Name = SemesterName.Ganjil, StartDate = new DateTime(2026, 7, 13), IsActive = true };
        Assert.True(await server.Service.SaveSemesterAsync(semester));
        var sent = Body(server, "POST", "/rest/v1/semesters");
        // The semester name is sent in lower case, the start date as `yyyy-MM-dd`, and the active
        // flag as a JSON boolean.
        Assert.Equal((dialog.AcademicYear.Id.ToString(), "ganjil", "2026-07-13", true),
            ((string?)sent["academic_year_id"], (string?)sent["name"], (string?)sent["start_date"], (bool?)sent["is_active"]));
    }

    [Fact]
    public async Task OfflineSemesterEdit_IsReplayedAsAnUpdateOfThatSemester()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.Operator);
        server.On("POST", "/rest/v1/rpc/active_school_period", "null")
              .On("PATCH", "/rest/v1/semesters", "", status: 204);
        server.Healthy = false;
        await server.Network.CheckAsync();
        var semester = new Semester { Id = Guid.NewGuid(), AcademicYearId = Guid.NewGuid(), Name = SemesterName.Genap };

        // A semester that already has an id is an edit, and offline it is queued instead of sent.
        Assert.True(await server.Service.SaveSemesterAsync(semester));
        server.Healthy = true;
        await server.Network.CheckAsync();
        using var sync = new SyncService(server.OfflineDb, server.Service, server.Network);
        await sync.SyncAsync(interactive: true);

        var sent = server.To("PATCH", "/rest/v1/semesters").Single();
        // The replay is a PATCH filtered on that semester's id, not a new insert.
        Assert.Equal($"/rest/v1/semesters?id=eq.{semester.Id}", sent.PathAndQuery);
        Assert.Equal("genap", (string?)JObject.Parse(sent.Body)["name"]);
        Assert.Equal(0, await server.OfflineDb.PendingCountAsync());
    }

    [Fact]
    public async Task CalendarPage_LoadsTheMonth_AndEachSavedEventIsUpsertedUnderItsOwnId()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.Operator);
        var today = DateTime.Today;
        server.On("GET", "/rest/v1/calendar_events", $$$"""[{"id":"{{{Guid.NewGuid()}}}","title":"Rapat guru","event_date":"{{{today:yyyy-MM-dd}}}"}]""")
              .On("POST", "/rest/v1/calendar_events", "", status: 201);
        var page = new KalenderViewModel(server.Service);

        // The month is loaded first, and the event dated today is shown as the selected day's
        // events.
        await page.LoadEventsCommand.ExecuteAsync(null);
        Assert.Equal(["Rapat guru"], page.SelectedDateEvents.Select(e => e.Title));

        foreach (var title in new[] { "Ujian", "Libur" })
        {
            // Each new event gets its own dialog with no existing event, so each save must carry
            // its own id.
            var dialog = new CalendarEventDialogViewModel(server.Service, null, today, "Tambah Event");
            dialog.CalendarEvent.Title = title;
            await dialog.SaveCommand.ExecuteAsync(null);
        }
        var edit = new CalendarEventDialogViewModel(server.Service, page.Events[0], today, "Edit Event");
        edit.CalendarEvent.Title = "Rapat guru pukul 9";
        await edit.SaveCommand.ExecuteAsync(null);

        var saves = server.To("POST", "/rest/v1/calendar_events").ToList();
        // Every save, new or edited, is an upsert on `id` that merges with an existing row.
        Assert.All(saves, s => Assert.Equal(("/rest/v1/calendar_events?on_conflict=id", "resolution=merge-duplicates"), (s.PathAndQuery, s.Prefer)));
        var ids = saves.Select(s => (string)JObject.Parse(s.Body)["id"]!).ToList();
        string[] columns = ["id", "title", "description", "event_type", "event_date", "end_date", "is_all_day", "location", "color", "created_by", "created_at", "updated_at"];
        // Each body may use only the listed event columns; a field outside them fails the test.
        Assert.All(saves, s => Assert.Subset(columns.ToHashSet(), JObject.Parse(s.Body).Properties().Select(p => p.Name).ToHashSet()));
        // Two new events and one edit give three distinct ids.
        Assert.Equal(3, ids.Distinct().Count());
        Assert.DoesNotContain(Guid.Empty.ToString(), ids);
        // The edit, saved last, keeps the id of the event it opened.
        Assert.Equal(page.Events[0].Id.ToString(), ids[2]);
    }

    [Fact]
    public async Task StudentOwnDataPage_ShowsName_Class_AndSubmittedResults()
    {
        using var server = new FakeSchoolServer();
        var student = await server.SignedInAsAsync(UserRole.Siswa, "Nadia");
        server.On("GET", "/rest/v1/profiles", $$$"""[{"id":"{{{student.Id}}}","full_name":"Nadia","role":"siswa"}]""")
              .On("GET", "/rest/v1/class_members", """[{"class_room":{"name":"4A"}}]""")
              .On("GET", "/rest/v1/assessment_attempts", """[{"status":"submitted","score":8,"total_score":10}]""");
        var page = new StudentProfileViewModel(server.Service, student.Id);

        await page.InitializeAsync();

        // The items show the name, the class and each submitted attempt as score over total.
        Assert.Equal(["Nadia", "Kelas: 4A", "Hasil dikirim: 8/10"], page.Items.Select(i => i.Display));
        // Attempts are read only for the signed-in student's id.
        Assert.Contains($"student_id=eq.{student.Id}", server.To("GET", "/rest/v1/assessment_attempts").Single().PathAndQuery);
    }
}
