using System.Net;
using static TalriVan.Tests.Browser;

namespace TalriVan.Tests;

/// <summary>Education part 2: exams, marks, report cards, student documents, transport and reports,
/// as an operator of an education company. Rows no page of this part makes (period, class, admitted
/// student) are inserted as part 1's pages would leave them.</summary>
[Collection("app")]
public class Education2Tests(AppFactory app)
{
    private sealed record School(Browser Browser, Accounts.Account Account, long PeriodId, long ClassId, long SectionId, long SubjectId, long StudentId);

    private async Task<School> SchoolAsync()
    {
        var (browser, account) = await Accounts.OperatorAsync(app, "EDUCATION");
        var c = new { account.CompanyId };
        await app.ExecuteAsync(@"INSERT INTO BusinessPeriods (CompanyId, PeriodCode, PeriodName, PeriodType, StartDate, EndDate, IsCurrent, Status)
            VALUES (@CompanyId, 'AY2026', 'Academic Year 2026', 'Academic', '2026-01-01', '2026-12-31', 1, 'Active')", c);
        var period = await app.ScalarAsync<long>("SELECT MAX(BusinessPeriodId) FROM BusinessPeriods WHERE CompanyId = @CompanyId", c);
        await app.ExecuteAsync("INSERT INTO Classes (CompanyId, ClassCode, BusinessPeriodId, ClassName, Status) VALUES (@CompanyId, 'CLS-1', @period, 'Grade 1', 'Active')", new { account.CompanyId, period });
        var classId = await app.ScalarAsync<long>("SELECT MAX(ClassId) FROM Classes WHERE CompanyId = @CompanyId", c);
        await app.ExecuteAsync("INSERT INTO Sections (CompanyId, BusinessPeriodId, ClassId, SectionCode, SectionName, Status) VALUES (@CompanyId, @period, @classId, 'SEC-1', 'A', 'Active')", new { account.CompanyId, period, classId });
        var sectionId = await app.ScalarAsync<long>("SELECT MAX(SectionId) FROM Sections WHERE CompanyId = @CompanyId", c);
        await app.ExecuteAsync("INSERT INTO Subjects (CompanyId, SubjectCode, SubjectName, Status) VALUES (@CompanyId, 'SUB-1', 'Mathematics', 'Active')", c);
        var subjectId = await app.ScalarAsync<long>("SELECT MAX(SubjectId) FROM Subjects WHERE CompanyId = @CompanyId", c);
        await app.ExecuteAsync(@"INSERT INTO Admissions (CompanyId, AdmissionNo, AdmissionDate, BusinessPeriodId, ClassId, SectionId, FirstName, LastName, Gender, FatherName, Status)
            VALUES (@CompanyId, 'ADM_000000001', '2026-01-10', @period, @classId, @sectionId, 'Asha', 'Rao', 'Female', 'Ravi Rao', 'Approved')", new { account.CompanyId, period, classId, sectionId });
        var admissionId = await app.ScalarAsync<long>("SELECT MAX(AdmissionId) FROM Admissions WHERE CompanyId = @CompanyId", c);
        await app.ExecuteAsync(@"INSERT INTO Students (CompanyId, AdmissionId, StudentNo, RollNo, BusinessPeriodId, ClassId, SectionId, AdmissionDate, JoiningDate, Status)
            VALUES (@CompanyId, @admissionId, 'STD_000000001', '1', @period, @classId, @sectionId, '2026-01-10', '2026-01-10', 'Active')", new { account.CompanyId, admissionId, period, classId, sectionId });
        var studentId = await app.ScalarAsync<long>("SELECT MAX(StudentId) FROM Students WHERE CompanyId = @CompanyId", c);
        return new School(browser, account, period, classId, sectionId, subjectId, studentId);
    }

    /// <summary>An exam with one sitting (Mathematics, 100 marks, pass 35) where the student scored 78.</summary>
    private async Task<(long ExamId, long ScheduleId)> MarkedExamAsync(School s)
    {
        await app.ExecuteAsync(@"INSERT INTO Exams (CompanyId, BusinessPeriodId, ExamTypeItemId, ExamName, StartDate, EndDate, Status)
            VALUES (@CompanyId, @PeriodId, 1, 'Term 1', '2026-03-01', '2026-03-10', 'In Progress')", new { s.Account.CompanyId, s.PeriodId });
        var examId = await app.ScalarAsync<long>("SELECT MAX(ExamId) FROM Exams WHERE CompanyId = @CompanyId", new { s.Account.CompanyId });
        await app.ExecuteAsync(@"INSERT INTO ExamSchedule (CompanyId, ExamId, ClassId, SectionId, SubjectId, ExamDate, StartTime, EndTime, MaximumMarks, PassingMarks)
            VALUES (@CompanyId, @examId, @ClassId, @SectionId, @SubjectId, '2026-03-02', '09:00', '11:00', 100, 35)", new { s.Account.CompanyId, examId, s.ClassId, s.SectionId, s.SubjectId });
        var scheduleId = await app.ScalarAsync<long>("SELECT MAX(ExamScheduleId) FROM ExamSchedule WHERE CompanyId = @CompanyId", new { s.Account.CompanyId });
        await app.ExecuteAsync(@"INSERT INTO MarksEntry (CompanyId, ExamId, ExamScheduleId, StudentId, MarksObtained, IsAbsent)
            VALUES (@CompanyId, @examId, @scheduleId, @StudentId, 78, 0)", new { s.Account.CompanyId, examId, scheduleId, s.StudentId });
        return (examId, scheduleId);
    }

    [Fact]
    public async Task Report_cards_show_each_students_marks()
    {
        var s = await SchoolAsync();
        var (examId, _) = await MarkedExamAsync(s);
        var page = await s.Browser.GetPageAsync($"/Education/Results/ReportCards/Index?BusinessPeriodId={s.PeriodId}&ExamId={examId}&ClassId={s.ClassId}&SectionId={s.SectionId}");
        Assert.Contains("Asha", page);
        Assert.Contains("Mathematics", page);
        Assert.Contains("78", page);
    }

    [Fact]
    public async Task A_transfer_certificate_is_printed_for_a_student()
    {
        var s = await SchoolAsync();
        var page = await s.Browser.GetPageAsync($"/Education/StudentDocuments/TC/{s.StudentId}");
        Assert.Contains("TC-STD_000000001", page);
        Assert.Contains("Asha", page);
    }

    [Fact]
    public async Task A_marks_sheet_totals_the_students_marks()
    {
        var s = await SchoolAsync();
        await MarkedExamAsync(s);
        var page = await s.Browser.GetPageAsync($"/Education/StudentDocuments/MarksSheet/{s.StudentId}");
        Assert.Contains("Mathematics", page);
        Assert.Contains("78", page);
        Assert.Contains("PASS", page);
    }

    [Fact]
    public async Task The_examination_report_lists_results_of_an_exam()
    {
        var s = await SchoolAsync();
        var (examId, _) = await MarkedExamAsync(s);
        var page = await s.Browser.GetPageAsync($"/Education/Reports/ExaminationReport?ExamId={examId}");
        Assert.Contains("Asha", page);
        Assert.Contains("Term 1", page);
    }

    [Fact]
    public async Task The_transport_report_shows_the_driver_route_and_stop_the_assignment_names()
    {
        var s = await SchoolAsync();
        var c = new { s.Account.CompanyId };
        await app.ExecuteAsync("INSERT INTO Categories (CompanyId, CategoryCode, CategoryName) VALUES (@CompanyId, 'VEH', 'VEHICLE')", c);
        var categoryId = await app.ScalarAsync<long>("SELECT MAX(CategoryId) FROM Categories WHERE CompanyId = @CompanyId", c);
        await app.ExecuteAsync("INSERT INTO Items (CompanyId, CategoryId, SKU, ItemName) VALUES (@CompanyId, @categoryId, 'BUS-1', 'Bus 1')", new { s.Account.CompanyId, categoryId });
        var itemId = await app.ScalarAsync<long>("SELECT MAX(ItemId) FROM Items WHERE CompanyId = @CompanyId", c);
        await app.ExecuteAsync(@"INSERT INTO TransportDrivers (CompanyId, TransportItemId, DriverCode, DriverName, RouteName, StopName, Status)
            VALUES (@CompanyId, @itemId, 'DRV-1', 'Kumar', 'North Loop', 'Elm Street', 'ACTIVE')", new { s.Account.CompanyId, itemId });
        var driverId = await app.ScalarAsync<long>("SELECT MAX(TransportDriverId) FROM TransportDrivers WHERE CompanyId = @CompanyId", c);
        await app.ExecuteAsync(@"INSERT INTO TransportAssignments (CompanyId, StudentId, TransportItemId, TransportDriverId, MonthlyFee, EffectiveFrom, Status)
            VALUES (@CompanyId, @StudentId, @itemId, @driverId, 40, '2026-01-15', 'ACTIVE')", new { s.Account.CompanyId, s.StudentId, itemId, driverId });

        var page = await s.Browser.GetPageAsync($"/Education/Reports/TransportReport?RouteCustomerId={driverId}");
        Assert.Contains("Asha", page);
        Assert.Contains("Kumar", page);
        Assert.Contains("North Loop", page);
        Assert.Contains("Elm Street", page);
    }

    [Fact]
    public async Task A_hostel_bed_is_assigned_listed_edited_and_reported_by_building_and_floor()
    {
        var s = await SchoolAsync();
        var c = new { s.Account.CompanyId };
        await app.ExecuteAsync("INSERT INTO Categories (CompanyId, CategoryCode, CategoryName) VALUES (@CompanyId, 'BLD-A', 'BUILDING A')", c);
        var buildingId = await app.ScalarAsync<long>("SELECT MAX(CategoryId) FROM Categories WHERE CompanyId = @CompanyId", c);
        await app.ExecuteAsync("INSERT INTO Items (CompanyId, CategoryId, SKU, ItemName) VALUES (@CompanyId, @buildingId, 'FL-1', 'First Floor')", new { s.Account.CompanyId, buildingId });
        var floorId = await app.ScalarAsync<long>("SELECT MAX(ItemId) FROM Items WHERE CompanyId = @CompanyId", c);
        Assert.Contains("First Floor", await s.Browser.GetPageAsync($"/Education/Hostel/Create?handler=Floors&buildingCategoryId={buildingId}"));

        var response = await s.Browser.PostFormAsync("/Education/Hostel/Create", Form(("StudentId", s.StudentId.ToString()),
            ("BuildingCategoryId", buildingId.ToString()), ("FloorItemId", floorId.ToString()), ("RoomNo", "101"), ("BedNo", "B1"),
            ("MonthlyFee", "120"), ("Status", "ACTIVE"), ("EffectiveFrom", "2026-02-01"), ("EffectiveTo", ""), ("Remarks", "")));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var list = await s.Browser.FollowAsync(response);
        Assert.Contains("BUILDING A", list);
        Assert.Contains("First Floor", list);
        var id = await app.ScalarAsync<long>("SELECT StudentHostelId FROM HostelAssignments WHERE CompanyId = @CompanyId", c);

        var edit = await s.Browser.PostFormAsync($"/Education/Hostel/Details?id={id}", Form(("Assignment.StudentHostelId", id.ToString()),
            ("Assignment.StudentId", s.StudentId.ToString()), ("Assignment.BuildingCategoryId", buildingId.ToString()), ("Assignment.FloorItemId", floorId.ToString()),
            ("Assignment.RoomNo", "102"), ("Assignment.BedNo", "B2"), ("Assignment.MonthlyFee", "130"), ("Assignment.Status", "ACTIVE"),
            ("Assignment.EffectiveFrom", "2026-02-01"), ("Assignment.EffectiveTo", ""), ("Assignment.Remarks", "")));
        Assert.Equal(HttpStatusCode.Redirect, edit.StatusCode);
        Assert.Equal("102", await app.ScalarAsync<string>("SELECT RoomNo FROM HostelAssignments WHERE StudentHostelId = @id", new { id }));

        var report = await s.Browser.GetPageAsync($"/Education/Reports/HostelReport?BuildingCustomerId={buildingId}&FloorCustomerId={floorId}");
        Assert.Contains("Asha", report);
        Assert.Contains("BUILDING A", report);
        Assert.Contains("First Floor", report);
        Assert.Contains("102", report);
    }

    private async Task<long> VehicleAsync(School s)
    {
        var c = new { s.Account.CompanyId };
        await app.ExecuteAsync("INSERT INTO Categories (CompanyId, CategoryCode, CategoryName) VALUES (@CompanyId, 'VEH', 'VEHICLE')", c);
        var categoryId = await app.ScalarAsync<long>("SELECT MAX(CategoryId) FROM Categories WHERE CompanyId = @CompanyId", c);
        await app.ExecuteAsync("INSERT INTO Items (CompanyId, CategoryId, SKU, ItemName) VALUES (@CompanyId, @categoryId, 'BUS-2', 'Bus 2')", new { s.Account.CompanyId, categoryId });
        return await app.ScalarAsync<long>("SELECT MAX(ItemId) FROM Items WHERE CompanyId = @CompanyId", c);
    }

    private static Dictionary<string, string> DriverForm(long itemId, string name) => Form(("Driver.DriverCode", "DRV-9"), ("Driver.DriverName", name),
        ("Driver.TransportItemId", itemId.ToString()), ("Driver.Phone", "98765432"), ("Driver.LicenseNo", "L-1"), ("Driver.LicenseExpiryDate", "2028-01-01"),
        ("Driver.Status", "ACTIVE"), ("Driver.RouteName", "East Loop"), ("Driver.StopName", "Oak Road"), ("Driver.Remarks", ""));

    [Fact]
    public async Task Drivers_are_created_listed_and_edited()
    {
        var s = await SchoolAsync();
        var itemId = await VehicleAsync(s);
        Assert.Contains("Bus 2", await s.Browser.GetPageAsync("/Education/Transport/Drivers/Create"));
        var response = await s.Browser.PostFormAsync("/Education/Transport/Drivers/Create", DriverForm(itemId, "Kumar"));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Contains("East Loop", await s.Browser.GetPageAsync("/Education/Transport/Drivers/Index?Search=Kumar"));

        var id = await app.ScalarAsync<long>("SELECT TransportDriverId FROM TransportDrivers WHERE CompanyId = @CompanyId", new { s.Account.CompanyId });
        var form = DriverForm(itemId, "Kumar S");
        form["Driver.TransportDriverId"] = id.ToString();
        var edit = await s.Browser.PostFormAsync($"/Education/Transport/Drivers/Edit?id={id}", form);
        Assert.Equal(HttpStatusCode.Redirect, edit.StatusCode);
        Assert.Equal("Kumar S", await app.ScalarAsync<string>("SELECT DriverName FROM TransportDrivers WHERE TransportDriverId = @id", new { id }));
    }

    [Fact]
    public async Task Transport_is_assigned_with_the_vehicles_driver_listed_and_edited()
    {
        var s = await SchoolAsync();
        var itemId = await VehicleAsync(s);
        Assert.Equal(HttpStatusCode.Redirect, (await s.Browser.PostFormAsync("/Education/Transport/Drivers/Create", DriverForm(itemId, "Kumar"))).StatusCode);
        var details = await s.Browser.GetPageAsync($"/Education/Transport/Create?handler=VehicleDetails&itemId={itemId}");
        Assert.Contains("East Loop", details);
        var driverId = await app.ScalarAsync<long>("SELECT TransportDriverId FROM TransportDrivers WHERE CompanyId = @CompanyId", new { s.Account.CompanyId });

        var response = await s.Browser.PostFormAsync("/Education/Transport/Create", Form(("Assignment.TransportDriverId", driverId.ToString()),
            ("Assignment.StudentId", s.StudentId.ToString()), ("Assignment.TransportItemId", itemId.ToString()), ("Assignment.DriverName", "Kumar"),
            ("Assignment.RouteName", "East Loop"), ("Assignment.StopName", "Oak Road"), ("Assignment.MonthlyFee", "45"), ("Assignment.EffectiveFrom", "2026-02-01"),
            ("Assignment.EffectiveTo", ""), ("Assignment.Status", "ACTIVE"), ("Assignment.Remarks", "")));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var list = await s.Browser.FollowAsync(response);
        Assert.Contains("Kumar", list);
        Assert.Contains("Oak Road", list);

        var id = await app.ScalarAsync<long>("SELECT StudentTransportId FROM TransportAssignments WHERE CompanyId = @CompanyId", new { s.Account.CompanyId });
        Assert.Contains("Bus 2", await s.Browser.GetPageAsync($"/Education/Transport/Details?id={id}"));
        var edit = await s.Browser.PostFormAsync($"/Education/Transport/Details?id={id}", Form(("Assignment.StudentTransportId", id.ToString()),
            ("Assignment.TransportDriverId", driverId.ToString()), ("Assignment.StudentId", s.StudentId.ToString()), ("Assignment.TransportItemId", itemId.ToString()),
            ("Assignment.DriverName", "Kumar"), ("Assignment.RouteName", "East Loop"), ("Assignment.StopName", "Oak Road"), ("Assignment.MonthlyFee", "50"),
            ("Assignment.EffectiveFrom", "2026-02-01"), ("Assignment.EffectiveTo", ""), ("Assignment.Status", "ACTIVE"), ("Assignment.Remarks", "")));
        Assert.Equal(HttpStatusCode.Redirect, edit.StatusCode);
        Assert.Equal(50m, await app.ScalarAsync<decimal>("SELECT MonthlyFee FROM TransportAssignments WHERE StudentTransportId = @id", new { id }));
    }

    [Fact]
    public async Task A_library_book_copy_is_added_with_a_drawn_copy_number_listed_and_edited()
    {
        var s = await SchoolAsync();
        var c = new { s.Account.CompanyId };
        await app.ExecuteAsync("INSERT INTO Categories (CompanyId, CategoryCode, CategoryName) VALUES (@CompanyId, 'LIB', 'LIBRARY FICTION')", c);
        var categoryId = await app.ScalarAsync<long>("SELECT MAX(CategoryId) FROM Categories WHERE CompanyId = @CompanyId", c);
        await app.ExecuteAsync("INSERT INTO Items (CompanyId, CategoryId, SKU, ItemName) VALUES (@CompanyId, @categoryId, 'BK-1', 'Treasure Island')", new { s.Account.CompanyId, categoryId });
        var itemId = await app.ScalarAsync<long>("SELECT MAX(ItemId) FROM Items WHERE CompanyId = @CompanyId", c);
        Assert.Contains("Treasure Island", await s.Browser.GetPageAsync($"/Education/Library/BookCopies/Create?handler=ItemsByCategory&categoryId={categoryId}"));

        var response = await s.Browser.PostFormAsync("/Education/Library/BookCopies/Create", Form(("Book.CategoryId", categoryId.ToString()),
            ("Book.ItemId", itemId.ToString()), ("Book.CopyNumber", ""), ("Book.Barcode", "BC-1"), ("Book.ShelfNo", "S1"), ("Book.RackNo", "R1"),
            ("Book.PurchaseDate", "2026-01-05"), ("Book.Price", "12.50"), ("Book.Status", "Available"), ("Book.Remarks", "")));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var list = await s.Browser.FollowAsync(response);
        Assert.Contains("Treasure Island", list);
        Assert.Contains("COPY-", list);

        var id = await app.ScalarAsync<long>("SELECT BookCopyId FROM LibraryBookCopies WHERE CompanyId = @CompanyId", c);
        Assert.Contains("BC-1", await s.Browser.GetPageAsync($"/Education/Library/BookCopies/Edit?id={id}"));
        var edit = await s.Browser.PostFormAsync($"/Education/Library/BookCopies/Edit?id={id}", Form(("Book.BookCopyId", id.ToString()),
            ("Book.CategoryId", categoryId.ToString()), ("Book.ItemId", itemId.ToString()), ("Book.CopyNumber", "COPY-X"), ("Book.Barcode", "BC-1"),
            ("Book.Shelf", "S2"), ("Book.Rack", "R1"), ("Book.PurchaseDate", "2026-01-05"), ("Book.PurchasePrice", "12.50"), ("Book.Status", "Available"), ("Book.Remarks", "")));
        Assert.Equal(HttpStatusCode.Redirect, edit.StatusCode);
        Assert.Equal("S2", await app.ScalarAsync<string>("SELECT Shelf FROM LibraryBookCopies WHERE BookCopyId = @id", new { id }));
    }
}
