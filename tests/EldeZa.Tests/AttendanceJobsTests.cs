/*
 * Drives the attendance pages, the month workbook export and the attendance service calls against
 * a FakeSchoolServer that answers each method and path with a canned body and status and keeps the
 * requests it got. Each test signs in with a role, registers responses, runs a view model, the
 * export or a service method, then checks both what the page or file shows and the JSON or query
 * string that went out. The server writes times in UTC and the pages show them eight hours later,
 * in WITA. For that reason some tests build today's date by adding eight hours to UtcNow.
 */
using ClosedXML.Excel;
using Newtonsoft.Json.Linq;
using SolleDex.Models;
using SolleDex.Services;
using SolleDex.ViewModels;

namespace EldeZa.Tests;

public class AttendanceJobsTests
{
    [Fact]
    public async Task AttendancePage_ShowsATeachersMonthDaysAndOwnLeaves_AndSendsALeaveRequest()
    {
        using var server = new FakeSchoolServer();
        var teacher = await server.SignedInAsAsync(UserRole.GuruPendamping);
        // The month list holds another teacher with machine number 12 and the signed-in teacher
        // with 3. Pak Budi's row has no izin, terlambat or poin fields, and loading must still
        // succeed.
        server.On("POST", "/rest/v1/rpc/teacher_discipline_month", $$$"""
                  [{"teacher_id":"{{{Guid.NewGuid()}}}","machine_number":"12","full_name":"Pak Budi","hadir":19},
                   {"teacher_id":"{{{teacher.Id}}}","machine_number":"3","full_name":"Bu Sari","hadir":18,"izin":1,"terlambat":2,"poin":90}]
                  """)
              .On("POST", "/rest/v1/rpc/teacher_discipline_days", """
                  [{"date":"2025-03-03","check_in":"2025-03-02T23:41:00Z","status":"hadir","pengurangan":0},
                   {"date":"2025-03-04","status":"izin","note":"Anak sakit","pengurangan":10}]
                  """)
              .On("GET", "/rest/v1/teacher_leave_requests", $$$"""
                  [{"id":"{{{Guid.NewGuid()}}}","teacher_id":"{{{teacher.Id}}}","date":"2025-03-04","kind":"sakit","note":"Demam","status":"menunggu","teacher":{"full_name":"Bu Sari"} }]
                  """)
              .On("POST", "/rest/v1/rpc/submit_teacher_attendance_leave", "", status: 204);
        var page = new TeacherAttendanceViewModel(server.Service, teacher);

        await page.InitializeAsync();

        // Bu Sari, machine 3, is expected above Pak Budi, machine 12.
        Assert.Equal(["Bu Sari", "Pak Budi"], page.Rows.Select(r => r.FullName));
        // The selection lands on the signed-in teacher's row, not on the first row served, and
        // Points carries that row's poin of 90.
        Assert.Equal(teacher.Id, page.SelectedEmployee?.TeacherId);
        Assert.Equal(90, page.SelectedEmployee?.Points);
        // Days come out newest first even though the server sent 2025-03-03 before 2025-03-04.
        Assert.Equal(["2025-03-04", "2025-03-03"], page.Days.Select(d => d.Date));
        // Days[1] is 2025-03-03: its check_in of 23:41 UTC on the 2nd plus eight hours gives 07:41
        // on the 3rd.
        Assert.Equal("07:41", page.Days[1].CheckInText);
        // The kind sakit is shown capitalised as Sakit, and the teacher name is read from the
        // nested teacher object.
        Assert.Equal(("Sakit", "Bu Sari"), (page.Leaves.Single().KindDisplay, page.Leaves.Single().TeacherName));
        // The leave list is asked for with an eq filter on the signed-in teacher's id in the query
        // string.
        Assert.Contains($"teacher_id=eq.{teacher.Id}", server.To("GET", "/rest/v1/teacher_leave_requests").First().PathAndQuery);
        // The day list is requested for the selected row's teacher, sent as p_teacher_id.
        Assert.Equal(teacher.Id.ToString(), (string?)JObject.Parse(server.To("POST", "/rest/v1/rpc/teacher_discipline_days").First().Body)["p_teacher_id"]);

        page.LeaveDate = new DateTime(2025, 3, 10);
        // The label Tugas dinas goes out as tugas_dinas, the note is trimmed of its spaces and the
        // date is written as yyyy-MM-dd.
        page.SelectedKind = "Tugas dinas";
        page.Note = "  Lomba guru  ";
        await page.SubmitCommand.ExecuteAsync(null);

        var sent = JObject.Parse(server.To("POST", "/rest/v1/rpc/submit_teacher_attendance_leave").Single().Body);
        Assert.Equal(("2025-03-10", "tugas_dinas", "Lomba guru"), ((string?)sent["p_date"], (string?)sent["p_kind"], (string?)sent["p_note"]));
        Assert.StartsWith("Pengajuan terkirim ke TU", page.Message);
    }

    [Fact]
    public async Task DutyRotaPage_LoadsTeachersPlansRulesAndTheDutyCalendar_AndSavesADuty()
    {
        // An Indonesian Windows writes times with a period; the times the page sends back keep the colon.
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("id-ID");
        using var server = new FakeSchoolServer();
        var tu = await server.SignedInAsAsync(UserRole.Tu);
        Guid first = Guid.NewGuid(), second = Guid.NewGuid(), calendar = Guid.NewGuid();
        // Today in UTC+8. The task calendar below runs from three days before it to twenty days
        // after, so its window covers the current date.
        var today = DateOnly.FromDateTime(DateTime.UtcNow.AddHours(8));
        // Profiles and device pins are served separately and joined on teacher id. Pak Budi has
        // pin 10 and Bu Sari has pin 2.
        server.On("GET", "/rest/v1/profiles", $$$"""[{"id":"{{{first}}}","full_name":"Pak Budi","role":"guru"},{"id":"{{{second}}}","full_name":"Bu Sari","role":"guru_pendamping"}]""")
              .On("GET", "/rest/v1/teacher_device_pins", $$$"""[{"teacher_id":"{{{first}}}","pin":"10"},{"teacher_id":"{{{second}}}","pin":"2"}]""")
              .On("POST", "/rest/v1/rpc/teacher_duty_task_schedule_range", $$$"""
                  [{"id":"{{{Guid.NewGuid()}}}","teacher_id":"{{{first}}}","teacher_name":"Pak Budi","weekday":1,"check_in_time":"06:45:00","task_only":false}]
                  """)
              .On("GET", "/rest/v1/teacher_duty_rotation", "[]")
              .On("GET", "/rest/v1/teacher_duty_task_calendars", $$$"""[{"id":"{{{calendar}}}","starts_on":"{{{today.AddDays(-3):yyyy-MM-dd}}}","ends_on":"{{{today.AddDays(20):yyyy-MM-dd}}}"}]""")
              .On("POST", "/rest/v1/rpc/teacher_duty_calendar_attendance", $$$"""
                  [{"teacher_id":"{{{second}}}","teacher_name":"Bu Sari","group_key":"A1","session":"pagi","duty_date":"{{{today:yyyy-MM-dd}}}","arrival_limit":"07:05:00","departure_limit":"07:45:00"}]
                  """)
              .On("GET", "/rest/v1/teacher_duty_task_assignments", $$$"""
                  [{"teacher_id":"{{{second}}}","group_key":"A1","session":"pagi","first_date":"{{{today:yyyy-MM-dd}}}","teacher":{"full_name":"Bu Sari"} }]
                  """)
              .On("GET", "/rest/v1/teacher_attendance_rules", """[{"check_in_time":"07:30:00","late_grace_minutes":10,"check_out_time":"14:30:00"}]""")
              .On("GET", "/rest/v1/teacher_duty_departure_rules", """[{"weekday":1,"check_out_time":"15:00:00"}]""")
              .On("GET", "/rest/v1/teacher_weekday_schedules", "[]")
              .On("POST", "/rest/v1/rpc/save_teacher_duty", "", status: 204);
        // A TU account opens the page with dutyOnly set. The assertions cover the duty side:
        // teachers, plans, rules and the task calendar.
        var page = new TeacherAttendanceViewModel(server.Service, tu, dutyOnly: true);

        await page.InitializeAsync();

        Assert.Equal(["Bu Sari", "Pak Budi"], page.DutyTeachers.Select(t => t.FullName));
        // Pak Budi's plan has weekday 1, which is shown as Senin.
        Assert.Equal(("Senin", "Pak Budi"), (page.DutyPlans.Single().DayLabel, page.DutyPlans.Single().TeacherName));
        // The school rule gives 07:30, a 10-minute grace and 14:30. DutyDeparture takes 15:00 from
        // the weekday-1 departure rule. Each time loses its seconds.
        Assert.Equal(("07:30", 10, "14:30", "15:00"), (page.SchoolStartTime, page.RegularGraceMinutes, page.SchoolDeparture, page.DutyDeparture));
        // The calendar whose window holds today is picked, and its id goes to the attendance RPC
        // under the key calendar.
        Assert.Equal(calendar.ToString(), page.TaskCalendarPeriodId);
        Assert.Equal("Bu Sari", page.TaskCalendarMembers.Single().Name);
        // The assigned group's arrival and departure limits are cut to hours and minutes.
        Assert.Equal(("07:05", "07:45"), (page.TaskCalendarLimits.Single().Arrival, page.TaskCalendarLimits.Single().Departure));
        Assert.Equal(calendar.ToString(), (string?)JObject.Parse(server.To("POST", "/rest/v1/rpc/teacher_duty_calendar_attendance").Single().Body)["calendar"]);

        // Index 1 is Pak Budi. His plan's check_in_time of 06:45:00 fills PersonalDutyArrival.
        page.SelectedDutyTeacher = page.DutyTeachers[1];
        Assert.Equal("06:45", page.PersonalDutyArrival);
        page.SelectedDutyDay = 2;
        page.EarlyMinutes = 20;
        page.DutyFrom = new DateTime(2025, 4, 7);
        // Weekday 2, 20 early minutes and 2025-04-07 are sent with Pak Budi's id. Under id-ID the
        // date still goes out as yyyy-MM-dd.
        await page.SaveDutyCommand.ExecuteAsync(null);

        var sent = JObject.Parse(server.To("POST", "/rest/v1/rpc/save_teacher_duty").Single().Body);
        Assert.Equal((first.ToString(), 2, 20, "2025-04-07"), ((string?)sent["p_teacher_id"], (int)sent["p_weekday"]!, (int)sent["p_early_minutes"]!, (string?)sent["p_effective_from"]));
        Assert.Equal("Jadwal piket tersimpan.", page.Message);
    }

    [Fact]
    public async Task MyDutyPage_ShowsAnAssistantTeachersDutyWithItsTimes_TheCalendarTaskAndAHoliday()
    {
        using var server = new FakeSchoolServer();
        var teacher = await server.SignedInAsAsync(UserRole.GuruPendamping);
        var today = DateOnly.FromDateTime(DateTime.UtcNow.AddHours(8));
        // DayOfWeek counts Sunday as 0, but the schedule numbers it 7. So Sunday maps to 7 and
        // Monday to 1, and the served rows fall on today.
        var weekday = today.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)today.DayOfWeek;
        var calendar = Guid.NewGuid();
        // There are two rows for today: a regular duty with 15 early minutes and a task-only row
        // for group B2 in the siang_bawah session.
        server.On("POST", "/rest/v1/rpc/teacher_duty_task_schedule_range", $$$"""
                  [{"weekday":{{{weekday}}},"effective_from":"{{{today:yyyy-MM-dd}}}","early_minutes":15,"task_only":false},
                   {"weekday":{{{weekday}}},"effective_from":"{{{today:yyyy-MM-dd}}}","early_minutes":0,"task_only":true,"group_key":"B2","session":"siang_bawah"}]
                  """)
              .On("GET", "/rest/v1/teacher_attendance_rules", """[{"check_in_time":"07:30:00","check_out_time":"14:00:00"}]""")
              .On("GET", "/rest/v1/teacher_weekday_schedules", "[]")
              .On("GET", "/rest/v1/teacher_duty_departure_rules", $$$"""[{"weekday":{{{weekday}}},"check_out_time":"15:00:00"}]""")
              .On("GET", "/rest/v1/teacher_duty_task_calendars", $$$"""[{"id":"{{{calendar}}}","starts_on":"{{{today:yyyy-MM-dd}}}","ends_on":"{{{today.AddDays(20):yyyy-MM-dd}}}"}]""")
              .On("POST", "/rest/v1/rpc/teacher_duty_calendar_attendance", $$$"""
                  [{"teacher_id":"{{{teacher.Id}}}","teacher_name":"Bu Sari","group_key":"B2","session":"siang_bawah","first_date":"{{{today:yyyy-MM-dd}}}","date":"{{{today:yyyy-MM-dd}}}","arrival_limit":"13:40:00","departure_limit":"14:30:00"}]
                  """)
              .On("GET", "/rest/v1/teacher_attendance_holidays", $$$"""[{"date":"{{{today:yyyy-MM-dd}}}","name":"Nyepi"}]""");
        var page = new MyDutyViewModel(server.Service, teacher);

        await page.InitializeAsync();

        Assert.StartsWith("Jadwal pribadi dari TU", page.Message);
        // The regular row arrives at 07:30 minus 15 minutes, which is 07:15. It leaves at the
        // weekday's duty departure of 15:00 instead of the school's 14:00. The task-only row takes
        // 13:40 and 14:30 from the calendar attendance limits. Ordering by TaskOnly makes the
        // check ignore the page's own row order.
        Assert.Equal([("07:15", "15:00", false), ("13:40", "14:30", true)], page.Rows.Select(r => (r.Arrival, r.Departure, r.TaskOnly)).OrderBy(r => r.TaskOnly));
        // The holiday dated today is noted on every row.
        Assert.All(page.Rows, r => Assert.Contains("libur: Nyepi", r.HolidayNote));
        // Bu Sari is the teacher_name of the only calendar attendance row for B2.
        Assert.Equal("Bu Sari", page.GroupMembers.Single().Name);
        // The schedule range is requested for the signed-in teacher's id.
        Assert.Contains($"p_teacher_id\":\"{teacher.Id}", server.To("POST", "/rest/v1/rpc/teacher_duty_task_schedule_range").Single().Body);
        Assert.Equal(calendar.ToString(), (string?)JObject.Parse(server.To("POST", "/rest/v1/rpc/teacher_duty_calendar_attendance").Single().Body)["calendar"]);
    }

    [Fact]
    public async Task MonthExport_WritesTheRecapInMachineOrder_AndEachTeachersDays()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.Tu);
        Guid budi = Guid.NewGuid(), sari = Guid.NewGuid();
        // Bu Sari has a null machine number and one alpha. Pak Budi's row has no alpha field.
        server.On("POST", "/rest/v1/rpc/teacher_discipline_month", $$$"""
                  [{"teacher_id":"{{{budi}}}","machine_number":"12","full_name":"Pak Budi","hadir":19,"poin":100},
                   {"teacher_id":"{{{sari}}}","machine_number":null,"full_name":"Bu Sari","hadir":17,"alpha":1,"poin":90}]
                  """)
              .On("POST", "/rest/v1/rpc/teacher_discipline_days", r => new(200, r.Body.Contains(sari.ToString())
                  ? """[{"date":"2025-03-04","status":"alpha","pengurangan":10},{"date":"2025-03-03","check_in":"2025-03-03T00:05:00Z","status":"hadir"}]"""
                  : "[]"));
        // A unique temporary path; the file is deleted once the workbook has been opened.
        var path = Path.Combine(Path.GetTempPath(), $"rekap-{Guid.NewGuid():N}.xlsx");

        await TuAttendanceExport.SaveAsync(server.Service, new DateOnly(2025, 3, 1), path);

        using var book = new XLWorkbook(path);
        File.Delete(path);
        // Rows 3 and 4 of Rekap hold Bu Sari and then Pak Budi in column 2, so the null machine
        // number sorts before 12.
        Assert.Equal(["Bu Sari", "Pak Budi"], new[] { 3, 4 }.Select(row => book.Worksheet("Rekap").Cell(row, 2).GetString()));
        // The 1 in column 6 of Bu Sari's row matches her alpha count.
        Assert.Equal("1", book.Worksheet("Rekap").Cell(3, 6).GetString());
        var days = book.Worksheet("Rincian harian");
        // Row 2 of Rincian harian is her 2025-03-03 day, placed before 03-04 although it was
        // served after it. Its check-in of 00:05 UTC plus eight hours is 08:05.
        Assert.Equal(["2025-03-03", "08:05", "hadir"], new[] { 2, 3, 5 }.Select(c => days.Cell(2, c).GetString()));
        Assert.Equal(["Bu Sari", "2025-03-04", "alpha", "10"], new[] { 1, 2, 5, 6 }.Select(c => days.Cell(3, c).GetString()));
        // Row 4 is empty because Pak Budi's days came back as an empty list.
        Assert.True(days.Cell(4, 1).IsEmpty());
    }

    [Fact]
    public async Task StudentRoll_IsReadForAClassAndDay_SavedUnderTheClassMember_AndRecapped()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.Guru);
        Guid room = Guid.NewGuid(), member = Guid.NewGuid(), student = Guid.NewGuid();
        server.On("POST", "/rest/v1/rpc/student_attendance_classes", $$$"""[{"id":"{{{room}}}","name":"4A"}]""")
              .On("POST", "/rest/v1/rpc/student_attendance_roll", $$$"""[{"member_id":"{{{member}}}","student_id":"{{{student}}}","full_name":"Nadia","nisn":"0012345678","status":null}]""")
              .On("POST", "/rest/v1/rpc/save_student_attendance", "", status: 204)
              .On("POST", "/rest/v1/rpc/student_attendance_recap", $$$"""[{"student_id":"{{{student}}}","full_name":"Nadia","hadir":20,"sakit":2,"alpha":1}]""");
        var service = server.Service;
        var date = new DateOnly(2025, 3, 3);

        Assert.Equal("4A", (await service.GetStudentAttendanceClassesAsync()).Single().Name);
        var roll = await service.GetStudentRollAsync(room, date);
        // The row is saved with only MemberId and Status set.
        await service.SaveStudentRollAsync(room, date, [new StudentAttendanceRow { MemberId = roll[0].MemberId, Status = "sakit" }]);
        var recap = (await service.GetStudentAttendanceRecapAsync(room, new DateOnly(2025, 3, 1), date)).Single();

        Assert.Equal((member, student, "Nadia", "0012345678", (string?)null), (roll[0].MemberId, roll[0].StudentId, roll[0].FullName, roll[0].Nisn, roll[0].Status));
        Assert.Equal("2025-03-03", (string?)JObject.Parse(server.To("POST", "/rest/v1/rpc/student_attendance_roll").Single().Body)["p_date"]);
        var saved = JObject.Parse(server.To("POST", "/rest/v1/rpc/save_student_attendance").Single().Body);
        // The saved record's student_id carries the class member id, not the student id, and the
        // class id goes out as p_class_subject.
        Assert.Equal((room.ToString(), member.ToString(), "sakit"), ((string?)saved["p_class_subject"], (string?)saved["p_records"]![0]!["student_id"], (string?)saved["p_records"]![0]!["status"]));
        // Leave is 0 because the recap row has no izin field. hadir, sakit and alpha map to
        // Present, Sick and Absent.
        Assert.Equal((20, 0, 2, 1), (recap.Present, recap.Leave, recap.Sick, recap.Absent));
        Assert.Equal("2025-03-01", (string?)JObject.Parse(server.To("POST", "/rest/v1/rpc/student_attendance_recap").Single().Body)["p_from"]);
    }

    [Fact]
    public async Task StaffAttendance_ReadsPendingLeaves_SavesANewStatusAndGetsItsId_AndReportsARefusedReview()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.Tu);
        var teacher = Guid.NewGuid();
        var created = Guid.NewGuid();
        server.On("GET", "/rest/v1/teacher_leave_requests", "[]")
              .On("POST", "/rest/v1/teacher_attendance", r => r.Prefer?.Contains("return=representation") == true
                  ? new(201, $$$"""[{"id":"{{{created}}}"}]""") : new(201, ""))
              .On("POST", "/rest/v1/rpc/review_teacher_leave_request", """{"message":"Pengajuan sudah diputuskan."}""", status: 400);
        var service = server.Service;

        await service.GetTeacherLeavesAsync();
        var id = await service.SaveTeacherAttendanceAsync(teacher, null, new DateOnly(2025, 3, 3), "izin");
        var reviewed = await service.ReviewTeacherLeaveAsync(Guid.NewGuid(), approve: true);

        // Pending leaves are read with a status=eq.menunggu filter.
        Assert.Contains("status=eq.menunggu", server.To("GET", "/rest/v1/teacher_leave_requests").Single().PathAndQuery);
        Assert.Equal(created, id);
        var body = JObject.Parse(server.To("POST", "/rest/v1/teacher_attendance").Single().Body);
        Assert.Equal((teacher.ToString(), "2025-03-03", "izin"), ((string?)body["teacher_id"], (string?)body["date"], (string?)body["status"]));
        // A refused review returns false and leaves the server's message in LastError.
        Assert.False(reviewed);
        Assert.Equal("Pengajuan sudah diputuskan.", service.LastError);
    }

    /// <summary>
    /// The first row passes: 06:00, 07:00, 12:00, 14:00 and 23:59 run in order with 15 minutes.
    /// All-equal times with 0 minutes fail. A window opening at 07:30, after the 07:00 start,
    /// fails. A one-digit hour, 7:00, fails. 181 minutes fails.
    /// </summary>
    [Theory]
    [InlineData("06:00", "07:00", "12:00", "14:00", "23:59", "15", true)]
    [InlineData("07:00", "07:00", "14:00", "14:00", "23:59", "0", false)]
    [InlineData("07:30", "07:00", "12:00", "14:00", "23:59", "15", false)]
    [InlineData("06:00", "7:00", "12:00", "14:00", "23:59", "15", false)]
    [InlineData("06:00", "07:00", "12:00", "14:00", "23:59", "181", false)]
    public void MachineSessionWindows_MustRunInOrder_WithAToleranceOfAtMost180Minutes(string windowStart, string start, string windowEnd, string end, string departureEnd, string grace, bool valid)
    {
        // Schedule takes start, end and grace before the three window times, which is not the
        // order of the test parameters. Any exception counts as a rejection.
        var saved = Record.Exception(() => TuAttendanceTools.Schedule(start, end, grace, windowStart, windowEnd, departureEnd));

        Assert.Equal(valid, saved is null);
        // A valid schedule serialises with a minutes property equal to the 15-minute grace.
        if (valid) Assert.Equal(15, (int)JObject.FromObject(TuAttendanceTools.Schedule(start, end, grace, windowStart, windowEnd, departureEnd))["minutes"]!);
    }

    [Fact]
    public async Task TuDashboard_TakesEachCountFromTheServersContentRange()
    {
        using var server = new FakeSchoolServer();
        await server.SignedInAsAsync(UserRole.Tu);
        // One prefix route answers every table with an empty list and a Content-Range header.
        // class_rooms reports 5 in total and every other table 12, so the counts can only come
        // from the number after the slash.
        server.On("GET", "/rest/v1/", r => new(200, "[]", r.PathAndQuery.StartsWith("/rest/v1/class_rooms") ? "0-0/5" : "0-0/12"));
        var page = new TuDashboardViewModel(server.Service);

        await page.InitializeAsync();

        Assert.Equal(("12", "5"), (page.TotalSiswa, page.TotalKelas));
        // No Sebagian note appears, so every count was read.
        Assert.DoesNotContain("Sebagian", page.StatusMessage);
    }
}
