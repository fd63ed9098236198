/*
 * Integration tests that drive the education pages of the app through a signed-in Browser, then
 * check both the HTML returned and the database rows left behind. Every test starts from
 * SchoolAsync, which seeds one academic period, class, section, subject, admission and student by
 * plain SQL and returns their ids in a School record. MarkedExamAsync and VehicleAsync add an exam
 * with one marked sitting, or a vehicle item, on top of that. Tests GET pages or POST forms, then
 * read keys back with SELECT queries filtered by the account's CompanyId. Form builders such as
 * DriverForm, ExamForm, SittingForm and ResultFilter hold each page's posted field names in one
 * place.
 */
using System.Net;
using System.Text.RegularExpressions;
using static TalriVan.Tests.Browser;

namespace TalriVan.Tests;

/// <summary>Education: exams, marks, report cards, student documents, transport and reports,
/// as an operator of an education company. Rows no page tested here makes (period, class, admitted
/// student) are inserted as the pages tested in EducationTests would leave them.</summary>
[Collection("app")]
public class EducationExamsTests(AppFactory app)
{
    /// <summary>
    /// Bundles the operator's browser and account with the seven-member set of ids SchoolAsync
    /// inserted. Helpers and tests can then pass one value instead of threading each key
    /// separately.
    /// </summary>
    private sealed record School(Browser Browser, Accounts.Account Account, long PeriodId, long ClassId, long SectionId, long SubjectId, long StudentId);

    /// <summary>
    /// Each INSERT is followed by a SELECT MAX of the new key for the same CompanyId to recover the
    /// row just written. The order matters because later rows reference earlier keys: period, then
    /// class, then section, then an admission pointing at all three, then a student pointing at the
    /// admission. The subject stands alone.
    /// </summary>
    private async Task<School> SchoolAsync()
    {
        // Signs in as an operator of a company of kind EDUCATION. The returned browser carries the
        // session for every page request below, and the account supplies the CompanyId that scopes
        // every seeded row.
        var (browser, account) = await Accounts.OperatorAsync(app, "EDUCATION");
        // The anonymous object's property names match the @ parameters in the SQL, so this one
        // only fills @CompanyId. Statements that also need other keys build their own object.
        var c = new { account.CompanyId };
        // The period spans 2026-01-01 to 2026-12-31 and is flagged current, so every date the
        // tests use (January admissions, March and November exams, April library issues) falls
        // inside it.
        await app.ExecuteAsync(@"INSERT INTO BusinessPeriods (CompanyId, PeriodCode, PeriodName, PeriodType, StartDate, EndDate, IsCurrent, Status)
            VALUES (@CompanyId, 'AY2026', 'Academic Year 2026', 'Academic', '2026-01-01', '2026-12-31', 1, 'Active')", c);
        // MAX returns the row just inserted only because nothing else writes a period for this
        // company between the two statements. The same holds for every MAX lookup in this file.
        var period = await app.ScalarAsync<long>("SELECT MAX(BusinessPeriodId) FROM BusinessPeriods WHERE CompanyId = @CompanyId", c);
        await app.ExecuteAsync("INSERT INTO Classes (CompanyId, ClassCode, BusinessPeriodId, ClassName, Status) VALUES (@CompanyId, 'CLS-1', @period, 'Grade 1', 'Active')", new { account.CompanyId, period });
        var classId = await app.ScalarAsync<long>("SELECT MAX(ClassId) FROM Classes WHERE CompanyId = @CompanyId", c);
        await app.ExecuteAsync("INSERT INTO Sections (CompanyId, BusinessPeriodId, ClassId, SectionCode, SectionName, Status) VALUES (@CompanyId, @period, @classId, 'SEC-1', 'A', 'Active')", new { account.CompanyId, period, classId });
        var sectionId = await app.ScalarAsync<long>("SELECT MAX(SectionId) FROM Sections WHERE CompanyId = @CompanyId", c);
        await app.ExecuteAsync("INSERT INTO Subjects (CompanyId, SubjectCode, SubjectName, Status) VALUES (@CompanyId, 'SUB-1', 'Mathematics', 'Active')", c);
        var subjectId = await app.ScalarAsync<long>("SELECT MAX(SubjectId) FROM Subjects WHERE CompanyId = @CompanyId", c);
        // The admission is Approved and carries the name Asha Rao. The Students row below has no
        // name columns, so every page assertion on "Asha" depends on the student being linked back
        // to this admission.
        await app.ExecuteAsync(@"INSERT INTO Admissions (CompanyId, AdmissionNo, AdmissionDate, BusinessPeriodId, ClassId, SectionId, FirstName, LastName, Gender, FatherName, Status)
            VALUES (@CompanyId, 'ADM_000000001', '2026-01-10', @period, @classId, @sectionId, 'Asha', 'Rao', 'Female', 'Ravi Rao', 'Approved')", new { account.CompanyId, period, classId, sectionId });
        var admissionId = await app.ScalarAsync<long>("SELECT MAX(AdmissionId) FROM Admissions WHERE CompanyId = @CompanyId", c);
        // StudentNo STD_000000001 and RollNo 1 are fixed. Later tests look for this number on the
        // transfer certificate and in the documents search.
        await app.ExecuteAsync(@"INSERT INTO Students (CompanyId, AdmissionId, StudentNo, RollNo, BusinessPeriodId, ClassId, SectionId, AdmissionDate, JoiningDate, Status)
            VALUES (@CompanyId, @admissionId, 'STD_000000001', '1', @period, @classId, @sectionId, '2026-01-10', '2026-01-10', 'Active')", new { account.CompanyId, admissionId, period, classId, sectionId });
        var studentId = await app.ScalarAsync<long>("SELECT MAX(StudentId) FROM Students WHERE CompanyId = @CompanyId", c);
        return new School(browser, account, period, classId, sectionId, subjectId, studentId);
    }

    /// <summary>An exam with one sitting (Mathematics, 100 marks, pass 35) where the student scored 78.</summary>
    private async Task<(long ExamId, long ScheduleId)> MarkedExamAsync(School s)
    {
        // The exam is inserted already In Progress. Tests that need another starting status, such
        // as the marks-entry test, overwrite it afterwards.
        await app.ExecuteAsync(@"INSERT INTO Exams (CompanyId, BusinessPeriodId, ExamTypeItemId, ExamName, StartDate, EndDate, Status)
            VALUES (@CompanyId, @PeriodId, 1, 'Term 1', '2026-03-01', '2026-03-10', 'In Progress')", new { s.Account.CompanyId, s.PeriodId });
        var examId = await app.ScalarAsync<long>("SELECT MAX(ExamId) FROM Exams WHERE CompanyId = @CompanyId", new { s.Account.CompanyId });
        // One sitting for the seeded class, section and subject, marked out of 100 with 35 to
        // pass. The marks-limit and pass/fail tests depend on these two numbers.
        await app.ExecuteAsync(@"INSERT INTO ExamSchedule (CompanyId, ExamId, ClassId, SectionId, SubjectId, ExamDate, StartTime, EndTime, MaximumMarks, PassingMarks)
            VALUES (@CompanyId, @examId, @ClassId, @SectionId, @SubjectId, '2026-03-02', '09:00', '11:00', 100, 35)", new { s.Account.CompanyId, examId, s.ClassId, s.SectionId, s.SubjectId });
        var scheduleId = await app.ScalarAsync<long>("SELECT MAX(ExamScheduleId) FROM ExamSchedule WHERE CompanyId = @CompanyId", new { s.Account.CompanyId });
        // A single mark of 78, not absent. Since 78 is above the pass mark of 35, the pages are
        // expected to show a pass, and 78 stays below the maximum of 100.
        await app.ExecuteAsync(@"INSERT INTO MarksEntry (CompanyId, ExamId, ExamScheduleId, StudentId, MarksObtained, IsAbsent)
            VALUES (@CompanyId, @examId, @scheduleId, @StudentId, 78, 0)", new { s.Account.CompanyId, examId, scheduleId, s.StudentId });
        return (examId, scheduleId);
    }

    [Fact]
    public async Task Report_cards_show_each_students_marks()
    {
        var s = await SchoolAsync();
        var (examId, _) = await MarkedExamAsync(s);
        // All four filters (period, exam, class, section) are passed in the query string, so the
        // report card is narrowed to the one seeded sitting.
        var page = await s.Browser.GetPageAsync($"/Education/Results/ReportCards/Index?BusinessPeriodId={s.PeriodId}&ExamId={examId}&ClassId={s.ClassId}&SectionId={s.SectionId}");
        Assert.Contains("Asha", page);
        Assert.Contains("Mathematics", page);
        Assert.Contains("78", page);
    }

    [Fact]
    public async Task A_transfer_certificate_is_printed_for_a_student()
    {
        var s = await SchoolAsync();
        // The certificate number is expected to be the student number with a TC- prefix. The
        // student id goes in the route path, not the query string.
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
        // PASS follows from the seeded 78 against the pass mark of 35 in MarkedExamAsync.
        Assert.Contains("PASS", page);
    }

    [Fact]
    public async Task The_examination_report_lists_results_of_an_exam()
    {
        var s = await SchoolAsync();
        var (examId, _) = await MarkedExamAsync(s);
        // Only the exam id is given. The page must still reach the student's name through the
        // marks and the exam's own name, Term 1.
        var page = await s.Browser.GetPageAsync($"/Education/Reports/ExaminationReport?ExamId={examId}");
        Assert.Contains("Asha", page);
        Assert.Contains("Term 1", page);
    }

    [Fact]
    public async Task The_transport_report_shows_the_driver_route_and_stop_the_assignment_names()
    {
        var s = await SchoolAsync();
        var c = new { s.Account.CompanyId };
        // Vehicles are modelled as items under a category. The category gives the bus its group
        // and the item is the bus that drivers and assignments reference.
        await app.ExecuteAsync("INSERT INTO Categories (CompanyId, CategoryCode, CategoryName) VALUES (@CompanyId, 'VEH', 'VEHICLE')", c);
        var categoryId = await app.ScalarAsync<long>("SELECT MAX(CategoryId) FROM Categories WHERE CompanyId = @CompanyId", c);
        await app.ExecuteAsync("INSERT INTO Items (CompanyId, CategoryId, SKU, ItemName) VALUES (@CompanyId, @categoryId, 'BUS-1', 'Bus 1')", new { s.Account.CompanyId, categoryId });
        var itemId = await app.ScalarAsync<long>("SELECT MAX(ItemId) FROM Items WHERE CompanyId = @CompanyId", c);
        // The driver row holds the route and stop names. The assignment below holds only keys and
        // the fee, so the report must take the driver, route and stop from this row.
        await app.ExecuteAsync(@"INSERT INTO TransportDrivers (CompanyId, TransportItemId, DriverCode, DriverName, RouteName, StopName, Status)
            VALUES (@CompanyId, @itemId, 'DRV-1', 'Kumar', 'North Loop', 'Elm Street', 'ACTIVE')", new { s.Account.CompanyId, itemId });
        var driverId = await app.ScalarAsync<long>("SELECT MAX(TransportDriverId) FROM TransportDrivers WHERE CompanyId = @CompanyId", c);
        await app.ExecuteAsync(@"INSERT INTO TransportAssignments (CompanyId, StudentId, TransportItemId, TransportDriverId, MonthlyFee, EffectiveFrom, Status)
            VALUES (@CompanyId, @StudentId, @itemId, @driverId, 40, '2026-01-15', 'ACTIVE')", new { s.Account.CompanyId, s.StudentId, itemId, driverId });

        // The report's RouteCustomerId filter is given the driver's id. Every asserted value
        // (student, driver, route, stop) must come back through that one key.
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
        // Buildings are categories and floors are items within them. The hostel form posts both
        // ids, and the report filters on both.
        await app.ExecuteAsync("INSERT INTO Categories (CompanyId, CategoryCode, CategoryName) VALUES (@CompanyId, 'BLD-A', 'BUILDING A')", c);
        var buildingId = await app.ScalarAsync<long>("SELECT MAX(CategoryId) FROM Categories WHERE CompanyId = @CompanyId", c);
        await app.ExecuteAsync("INSERT INTO Items (CompanyId, CategoryId, SKU, ItemName) VALUES (@CompanyId, @buildingId, 'FL-1', 'First Floor')", new { s.Account.CompanyId, buildingId });
        var floorId = await app.ScalarAsync<long>("SELECT MAX(ItemId) FROM Items WHERE CompanyId = @CompanyId", c);
        // The Floors handler is called with the building's category id and must list the floor
        // item seeded just above, which is the floor the form below then posts.
        Assert.Contains("First Floor", await s.Browser.GetPageAsync($"/Education/Hostel/Create?handler=Floors&buildingCategoryId={buildingId}"));

        // EffectiveTo and Remarks are posted as empty strings, as a browser sends blank inputs, so
        // the page must accept a missing end date.
        var response = await s.Browser.PostFormAsync("/Education/Hostel/Create", Form(("StudentId", s.StudentId.ToString()),
            ("BuildingCategoryId", buildingId.ToString()), ("FloorItemId", floorId.ToString()), ("RoomNo", "101"), ("BedNo", "B1"),
            ("MonthlyFee", "120"), ("Status", "ACTIVE"), ("EffectiveFrom", "2026-02-01"), ("EffectiveTo", ""), ("Remarks", "")));
        // A redirect is the sign the assignment was saved. A re-rendered page would come back as
        // OK instead.
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // Following the redirect lands on the list, which must show the building and floor names
        // rather than their ids.
        var list = await s.Browser.FollowAsync(response);
        Assert.Contains("BUILDING A", list);
        Assert.Contains("First Floor", list);
        // No MAX is needed here because this company has exactly one hostel assignment at this
        // point, so the scalar query returns its id.
        var id = await app.ScalarAsync<long>("SELECT StudentHostelId FROM HostelAssignments WHERE CompanyId = @CompanyId", c);

        // The Details page binds fields under the Assignment prefix. The post changes room 101 to
        // 102, bed B1 to B2 and fee 120 to 130, and sends the id both in the URL and the form.
        var edit = await s.Browser.PostFormAsync($"/Education/Hostel/Details?id={id}", Form(("Assignment.StudentHostelId", id.ToString()),
            ("Assignment.StudentId", s.StudentId.ToString()), ("Assignment.BuildingCategoryId", buildingId.ToString()), ("Assignment.FloorItemId", floorId.ToString()),
            ("Assignment.RoomNo", "102"), ("Assignment.BedNo", "B2"), ("Assignment.MonthlyFee", "130"), ("Assignment.Status", "ACTIVE"),
            ("Assignment.EffectiveFrom", "2026-02-01"), ("Assignment.EffectiveTo", ""), ("Assignment.Remarks", "")));
        Assert.Equal(HttpStatusCode.Redirect, edit.StatusCode);
        // Reads the room straight from the table, so the check does not rely on a page rendering
        // the update.
        Assert.Equal("102", await app.ScalarAsync<string>("SELECT RoomNo FROM HostelAssignments WHERE StudentHostelId = @id", new { id }));

        // Filtering by both building and floor must still find the edited row, which now shows
        // room 102.
        var report = await s.Browser.GetPageAsync($"/Education/Reports/HostelReport?BuildingCustomerId={buildingId}&FloorCustomerId={floorId}");
        Assert.Contains("Asha", report);
        Assert.Contains("BUILDING A", report);
        Assert.Contains("First Floor", report);
        Assert.Contains("102", report);
    }

    /// <summary>
    /// Seeds a VEHICLE category and one bus item and returns the item id. It uses SKU BUS-2 so its
    /// pages can be told apart from the Bus 1 used in the transport report test.
    /// </summary>
    private async Task<long> VehicleAsync(School s)
    {
        var c = new { s.Account.CompanyId };
        await app.ExecuteAsync("INSERT INTO Categories (CompanyId, CategoryCode, CategoryName) VALUES (@CompanyId, 'VEH', 'VEHICLE')", c);
        var categoryId = await app.ScalarAsync<long>("SELECT MAX(CategoryId) FROM Categories WHERE CompanyId = @CompanyId", c);
        await app.ExecuteAsync("INSERT INTO Items (CompanyId, CategoryId, SKU, ItemName) VALUES (@CompanyId, @categoryId, 'BUS-2', 'Bus 2')", new { s.Account.CompanyId, categoryId });
        return await app.ScalarAsync<long>("SELECT MAX(ItemId) FROM Items WHERE CompanyId = @CompanyId", c);
    }

    /// <summary>
    /// Only the vehicle and the driver name vary. Create and edit posts therefore differ in
    /// DriverName alone, plus the key the edit adds, which lets the tests check that exactly that
    /// field changed.
    /// </summary>
    private static Dictionary<string, string> DriverForm(long itemId, string name) => Form(("Driver.DriverCode", "DRV-9"), ("Driver.DriverName", name),
        ("Driver.TransportItemId", itemId.ToString()), ("Driver.Phone", "98765432"), ("Driver.LicenseNo", "L-1"), ("Driver.LicenseExpiryDate", "2028-01-01"),
        ("Driver.Status", "ACTIVE"), ("Driver.RouteName", "East Loop"), ("Driver.StopName", "Oak Road"), ("Driver.Remarks", ""));

    [Fact]
    public async Task Drivers_are_created_listed_and_edited()
    {
        var s = await SchoolAsync();
        var itemId = await VehicleAsync(s);
        // The Create page must offer the seeded vehicle among its choices before a driver can be
        // posted for it.
        Assert.Contains("Bus 2", await s.Browser.GetPageAsync("/Education/Transport/Drivers/Create"));
        var response = await s.Browser.PostFormAsync("/Education/Transport/Drivers/Create", DriverForm(itemId, "Kumar"));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // Searching by the driver's name must return the row, checked through the route East Loop
        // from DriverForm.
        Assert.Contains("East Loop", await s.Browser.GetPageAsync("/Education/Transport/Drivers/Index?Search=Kumar"));

        // The company has one driver at this point, so a plain SELECT returns its id.
        var id = await app.ScalarAsync<long>("SELECT TransportDriverId FROM TransportDrivers WHERE CompanyId = @CompanyId", new { s.Account.CompanyId });
        var form = DriverForm(itemId, "Kumar S");
        // The edit form needs the key field as well as the id in the URL. Without it the page
        // would have no row to update.
        form["Driver.TransportDriverId"] = id.ToString();
        var edit = await s.Browser.PostFormAsync($"/Education/Transport/Drivers/Edit?id={id}", form);
        Assert.Equal(HttpStatusCode.Redirect, edit.StatusCode);
        // The stored name, read back from the table, proves the edit reached the database.
        Assert.Equal("Kumar S", await app.ScalarAsync<string>("SELECT DriverName FROM TransportDrivers WHERE TransportDriverId = @id", new { id }));
    }

    [Fact]
    public async Task Transport_is_assigned_with_the_vehicles_driver_listed_and_edited()
    {
        var s = await SchoolAsync();
        var itemId = await VehicleAsync(s);
        // The driver is created through the page, not by SQL, so the VehicleDetails lookup below
        // reads a row made the way users make it.
        Assert.Equal(HttpStatusCode.Redirect, (await s.Browser.PostFormAsync("/Education/Transport/Drivers/Create", DriverForm(itemId, "Kumar"))).StatusCode);
        // VehicleDetails looks up by item id and must return the route of the driver just created
        // for that vehicle, which the assignment form uses to fill its fields.
        var details = await s.Browser.GetPageAsync($"/Education/Transport/Create?handler=VehicleDetails&itemId={itemId}");
        Assert.Contains("East Loop", details);
        var driverId = await app.ScalarAsync<long>("SELECT TransportDriverId FROM TransportDrivers WHERE CompanyId = @CompanyId", new { s.Account.CompanyId });

        // The driver's name, route and stop are posted alongside the driver id, copying what
        // VehicleDetails supplied. The fee starts at 45.
        var response = await s.Browser.PostFormAsync("/Education/Transport/Create", Form(("Assignment.TransportDriverId", driverId.ToString()),
            ("Assignment.StudentId", s.StudentId.ToString()), ("Assignment.TransportItemId", itemId.ToString()), ("Assignment.DriverName", "Kumar"),
            ("Assignment.RouteName", "East Loop"), ("Assignment.StopName", "Oak Road"), ("Assignment.MonthlyFee", "45"), ("Assignment.EffectiveFrom", "2026-02-01"),
            ("Assignment.EffectiveTo", ""), ("Assignment.Status", "ACTIVE"), ("Assignment.Remarks", "")));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var list = await s.Browser.FollowAsync(response);
        Assert.Contains("Kumar", list);
        Assert.Contains("Oak Road", list);

        // One assignment exists for the company, so its id is read without MAX.
        var id = await app.ScalarAsync<long>("SELECT StudentTransportId FROM TransportAssignments WHERE CompanyId = @CompanyId", new { s.Account.CompanyId });
        // The details page must name the vehicle, Bus 2, that the assignment points to.
        Assert.Contains("Bus 2", await s.Browser.GetPageAsync($"/Education/Transport/Details?id={id}"));
        // The same fields are posted again with the key added and the fee changed from 45 to 50.
        var edit = await s.Browser.PostFormAsync($"/Education/Transport/Details?id={id}", Form(("Assignment.StudentTransportId", id.ToString()),
            ("Assignment.TransportDriverId", driverId.ToString()), ("Assignment.StudentId", s.StudentId.ToString()), ("Assignment.TransportItemId", itemId.ToString()),
            ("Assignment.DriverName", "Kumar"), ("Assignment.RouteName", "East Loop"), ("Assignment.StopName", "Oak Road"), ("Assignment.MonthlyFee", "50"),
            ("Assignment.EffectiveFrom", "2026-02-01"), ("Assignment.EffectiveTo", ""), ("Assignment.Status", "ACTIVE"), ("Assignment.Remarks", "")));
        Assert.Equal(HttpStatusCode.Redirect, edit.StatusCode);
        // Compared as the decimal 50m because MonthlyFee is read back as a decimal.
        Assert.Equal(50m, await app.ScalarAsync<decimal>("SELECT MonthlyFee FROM TransportAssignments WHERE StudentTransportId = @id", new { id }));
    }

    [Fact]
    public async Task A_library_book_copy_is_added_with_a_drawn_copy_number_listed_and_edited()
    {
        var s = await SchoolAsync();
        var c = new { s.Account.CompanyId };
        // A library category with one book item. Book copies are instances of that item.
        await app.ExecuteAsync("INSERT INTO Categories (CompanyId, CategoryCode, CategoryName) VALUES (@CompanyId, 'LIB', 'LIBRARY FICTION')", c);
        var categoryId = await app.ScalarAsync<long>("SELECT MAX(CategoryId) FROM Categories WHERE CompanyId = @CompanyId", c);
        await app.ExecuteAsync("INSERT INTO Items (CompanyId, CategoryId, SKU, ItemName) VALUES (@CompanyId, @categoryId, 'BK-1', 'Treasure Island')", new { s.Account.CompanyId, categoryId });
        var itemId = await app.ScalarAsync<long>("SELECT MAX(ItemId) FROM Items WHERE CompanyId = @CompanyId", c);
        // The ItemsByCategory handler must list the book under its category, which is how the
        // Create form offers books once a category is picked.
        Assert.Contains("Treasure Island", await s.Browser.GetPageAsync($"/Education/Library/BookCopies/Create?handler=ItemsByCategory&categoryId={categoryId}"));

        // CopyNumber is posted blank. The list below must still show a COPY- number, so one is
        // drawn for the new copy.
        var response = await s.Browser.PostFormAsync("/Education/Library/BookCopies/Create", Form(("Book.CategoryId", categoryId.ToString()),
            ("Book.ItemId", itemId.ToString()), ("Book.CopyNumber", ""), ("Book.Barcode", "BC-1"), ("Book.ShelfNo", "S1"), ("Book.RackNo", "R1"),
            ("Book.PurchaseDate", "2026-01-05"), ("Book.Price", "12.50"), ("Book.Status", "Available"), ("Book.Remarks", "")));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var list = await s.Browser.FollowAsync(response);
        Assert.Contains("Treasure Island", list);
        Assert.Contains("COPY-", list);

        // One copy exists for this company, so its id is read without MAX.
        var id = await app.ScalarAsync<long>("SELECT BookCopyId FROM LibraryBookCopies WHERE CompanyId = @CompanyId", c);
        // The edit page must show the stored barcode BC-1 before the edit is posted.
        Assert.Contains("BC-1", await s.Browser.GetPageAsync($"/Education/Library/BookCopies/Edit?id={id}"));
        // The edit form binds Book.Shelf, Book.Rack and Book.PurchasePrice, different names from
        // the create form's ShelfNo, RackNo and Price. The Shelf column is set to S2.
        var edit = await s.Browser.PostFormAsync($"/Education/Library/BookCopies/Edit?id={id}", Form(("Book.BookCopyId", id.ToString()),
            ("Book.CategoryId", categoryId.ToString()), ("Book.ItemId", itemId.ToString()), ("Book.CopyNumber", "COPY-X"), ("Book.Barcode", "BC-1"),
            ("Book.Shelf", "S2"), ("Book.Rack", "R1"), ("Book.PurchaseDate", "2026-01-05"), ("Book.PurchasePrice", "12.50"), ("Book.Status", "Available"), ("Book.Remarks", "")));
        Assert.Equal(HttpStatusCode.Redirect, edit.StatusCode);
        // S2 in the Shelf column shows the edit page wrote the posted shelf.
        Assert.Equal("S2", await app.ScalarAsync<string>("SELECT Shelf FROM LibraryBookCopies WHERE BookCopyId = @id", new { id }));

        // The same user, signed in again as a TEACHER: a role without the library permissions.
        await app.ExecuteAsync("UPDATE Users SET Role = 'TEACHER' WHERE UserId = @UserId", new { s.Account.UserId });
        // A new browser holds no session from the operator's sign-in, so the role change takes
        // effect only through this fresh login.
        var teacher = app.NewBrowser();
        await Accounts.LogInAsync(teacher, s.Account.Email);
        // The post tries to move the shelf to S3 with a trimmed set of fields.
        var refused = await teacher.PostFormAsync($"/Education/Library/BookCopies/Edit?id={id}", Form(("Book.BookCopyId", id.ToString()),
            ("Book.CategoryId", categoryId.ToString()), ("Book.ItemId", itemId.ToString()), ("Book.CopyNumber", "COPY-X"), ("Book.Shelf", "S3"), ("Book.Status", "Available")));
        // The refusal comes as a redirect to /AccessDenied, read from the Location header.
        Assert.Equal("/AccessDenied", refused.Headers.Location!.OriginalString);
        // The shelf is still S2, so nothing was written before the request was refused.
        Assert.Equal("S2", await app.ScalarAsync<string>("SELECT Shelf FROM LibraryBookCopies WHERE BookCopyId = @id", new { id }));
    }

    [Fact]
    public async Task Fee_lines_without_an_invoice_each_show_their_own_payment()
    {
        var s = await SchoolAsync();
        var c = new { s.Account.CompanyId };
        // A fee category shared by both fee lines below.
        await app.ExecuteAsync("INSERT INTO Categories (CompanyId, CategoryCode, CategoryName) VALUES (@CompanyId, 'FEE', 'Tuition Fee')", c);
        var categoryId = await app.ScalarAsync<long>("SELECT MAX(CategoryId) FROM Categories WHERE CompanyId = @CompanyId", c);
        // Two lines for the same student, period and category, with no invoice tying them
        // together. One is 1000 unpaid with 1000 balance; the other is 500 paid with 0 balance.
        await app.ExecuteAsync(@"INSERT INTO StudentFeeInvoices (CompanyId, StudentId, BusinessPeriodId, FeeCategoryId, Amount, PaidAmount, BalanceAmount, PaymentStatus)
            VALUES (@CompanyId, @StudentId, @PeriodId, @categoryId, 1000, 0, 1000, 'Unpaid'), (@CompanyId, @StudentId, @PeriodId, @categoryId, 500, 500, 0, 'Paid')",
            new { s.Account.CompanyId, s.StudentId, s.PeriodId, categoryId });
        var page = await s.Browser.GetPageAsync($"/Education/StudentFeeInvoices/Index?BusinessPeriodId={s.PeriodId}");
        // Each status must appear in its own table cell. A page that folded both lines into one
        // would show only one of them.
        Assert.Contains("<td>Unpaid</td>", page);
        Assert.Contains("<td>Paid</td>", page);
    }

    /// <summary>Posts a multipart form with one file, as the browser sends it.</summary>
    private static async Task<HttpResponseMessage> PostWithFileAsync(Browser browser, string url, Dictionary<string, string> fields, string fileField, string fileName)
    {
        // The page is fetched first because the post needs the antiforgery token rendered in its
        // form.
        var page = await browser.GetPageAsync(url);
        // Captures the value attribute of the hidden __RequestVerificationToken input. The regex
        // expects the attributes in exactly this order: name, type, value.
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        // The token is sent as an ordinary form part under the same name the hidden input uses.
        var content = new MultipartFormDataContent { { new StringContent(token), "__RequestVerificationToken" } };
        foreach (var (k, v) in fields) content.Add(new StringContent(v), k);
        // The file body is a short byte string that opens with a PDF header. fileField becomes the
        // part's name and fileName its file name, which the exam pages later show.
        content.Add(new ByteArrayContent("%PDF-1.4 paper"u8.ToArray()), fileField, fileName);
        // The raw client is used and the response is returned as is, so callers can check the
        // redirect status and Location themselves.
        return await browser.Client.PostAsync(url, content);
    }

    /// <summary>
    /// Only the exam name varies. Dates fall in November 2026 inside the seeded period, with the
    /// result date after the end date, and results unpublished.
    /// </summary>
    private static Dictionary<string, string> ExamForm(long periodId, string name) => Form(("ExamName", name), ("BusinessPeriodId", periodId.ToString()),
        ("ExamTypeItemId", "6"), ("Description", "Final"), ("StartDate", "2026-11-01"), ("EndDate", "2026-11-10"), ("ResultDate", "2026-11-20"),
        ("PublishResult", "false"), ("Remarks", ""));

    [Fact]
    public async Task An_exam_is_created_with_a_question_paper_listed_and_edited()
    {
        var s = await SchoolAsync();
        var form = ExamForm(s.PeriodId, "Annual 2026");
        // The action value schedule sends the saved exam on to its schedule page, as the Location
        // check below expects.
        form["action"] = "schedule";
        var response = await PostWithFileAsync(s.Browser, "/Education/Examinations/Create", form, "QuestionPaper", "paper.pdf");
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // StartsWith is used because the redirect also carries the new exam's id.
        Assert.StartsWith("/Education/ExamSchedule", response.Headers.Location!.OriginalString);
        var examId = await app.ScalarAsync<long>("SELECT ExamId FROM Exams WHERE CompanyId = @CompanyId AND ExamName = 'Annual 2026'", new { s.Account.CompanyId });
        var path = await app.ScalarAsync<string>("SELECT QuestionPaperPath FROM Exams WHERE ExamId = @examId", new { examId });
        // QuestionPaperPath is stored as a web path with forward slashes. It is turned into a disk
        // path under src/wwwroot by swapping the separators, and the path is passed as the failure
        // message.
        Assert.True(File.Exists(Path.Combine(AppFactory.Root, "src", "wwwroot") + path!.Replace('/', Path.DirectorySeparatorChar)), path);

        var list = await s.Browser.GetPageAsync("/Education/Examinations/Index");
        Assert.Contains("Annual 2026", list);
        Assert.Contains("Annual", list);

        // The edit reuses the create fields, adding the key and a Draft status, and changes only
        // the name.
        var edit = ExamForm(s.PeriodId, "Annual Exam 2026");
        edit["ExamId"] = examId.ToString();
        edit["Status"] = "Draft";
        // The edit page must show the uploaded file's name, paper.pdf.
        Assert.Contains("paper.pdf", await s.Browser.GetPageAsync($"/Education/Examinations/Edit?id={examId}"));
        var saved = await s.Browser.PostFormAsync($"/Education/Examinations/Edit?id={examId}", edit);
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        Assert.Equal("Annual Exam 2026", await app.ScalarAsync<string>("SELECT ExamName FROM Exams WHERE ExamId = @examId", new { examId }));
    }

    /// <summary>
    /// One form serves both adding and editing a sitting: ExamScheduleId 0 adds a new sitting and a
    /// real id updates it. The room number is the only field the tests vary.
    /// </summary>
    private static Dictionary<string, string> SittingForm(School s, long examId, long scheduleId, string room) => Form(("ExamId", examId.ToString()),
        ("BusinessPeriodId", s.PeriodId.ToString()), ("ExamScheduleId", scheduleId.ToString()), ("ClassId", s.ClassId.ToString()), ("SectionId", s.SectionId.ToString()),
        ("SubjectId", s.SubjectId.ToString()), ("ExamDate", "2026-11-02"), ("StartTime", "09:00"), ("EndTime", "11:00"), ("MaximumMarks", "100"),
        ("PassingMarks", "35"), ("RoomNo", room), ("InvigilatorStaffId", ""));

    [Fact]
    public async Task Exam_sittings_are_added_listed_edited_and_deleted_and_the_first_schedules_the_exam()
    {
        var s = await SchoolAsync();
        // No action field is posted, and the create still ends in a redirect.
        Assert.Equal(HttpStatusCode.Redirect, (await PostWithFileAsync(s.Browser, "/Education/Examinations/Create", ExamForm(s.PeriodId, "Term 2"), "QuestionPaper", "p.pdf")).StatusCode);
        // The exam just created is this company's only one, so a plain SELECT finds it.
        var examId = await app.ScalarAsync<long>("SELECT ExamId FROM Exams WHERE CompanyId = @CompanyId", new { s.Account.CompanyId });
        var url = $"/Education/ExamSchedule/Index?examId={examId}";
        // The schedule page must offer the seeded class, Grade 1.
        Assert.Contains("Grade 1", await s.Browser.GetPageAsync(url));

        // Posting with id 0 adds the first sitting, in room R1.
        var added = await s.Browser.PostFormAsync(url, SittingForm(s, examId, 0, "R1"));
        Assert.Equal(HttpStatusCode.Redirect, added.StatusCode);
        var page = await s.Browser.FollowAsync(added);
        Assert.Contains("Mathematics", page);
        // Adding the first sitting moves the exam's status to Scheduled.
        Assert.Equal("Scheduled", await app.ScalarAsync<string>("SELECT Status FROM Exams WHERE ExamId = @examId", new { examId }));
        var scheduleId = await app.ScalarAsync<long>("SELECT ExamScheduleId FROM ExamSchedule WHERE ExamId = @examId", new { examId });

        // The Edit handler must fill the room input with the stored R1.
        Assert.Contains("value=\"R1\"", await s.Browser.GetPageAsync($"/Education/ExamSchedule/Index?handler=Edit&examId={examId}&id={scheduleId}"));
        // Posting to the same URL with the real id updates the room to R2 instead of adding a row.
        Assert.Equal(HttpStatusCode.Redirect, (await s.Browser.PostFormAsync(url, SittingForm(s, examId, scheduleId, "R2"))).StatusCode);
        Assert.Equal("R2", await app.ScalarAsync<string>("SELECT RoomNo FROM ExamSchedule WHERE ExamScheduleId = @scheduleId", new { scheduleId }));

        // An empty form is posted to the Delete handler URL. The sitting is named by
        // examScheduleId in the query string.
        var deleted = await s.Browser.PostFormAsync(url, Form(), $"/Education/ExamSchedule/Index?handler=Delete&examId={examId}&examScheduleId={scheduleId}");
        Assert.Equal(HttpStatusCode.Redirect, deleted.StatusCode);
        // No sittings remain for the exam, so the delete removed the only row.
        Assert.Equal(0, await app.ScalarAsync<int>("SELECT COUNT(*) FROM ExamSchedule WHERE ExamId = @examId", new { examId }));
    }

    [Fact]
    public async Task Marks_are_entered_for_a_sitting_and_the_exam_moves_in_progress()
    {
        var s = await SchoolAsync();
        var (examId, scheduleId) = await MarkedExamAsync(s);
        // Resets the seeded exam to Scheduled and removes its marks, so the page starts with no
        // marks and the status change can be seen. Both statements run in one call.
        await app.ExecuteAsync("UPDATE Exams SET Status = 'Scheduled' WHERE ExamId = @examId; DELETE FROM MarksEntry WHERE ExamId = @examId", new { examId });
        // The marks page is keyed by the sitting, not the exam.
        var url = $"/Education/MarksEntry/Index?examScheduleId={scheduleId}";
        Assert.Contains("Asha", await s.Browser.GetPageAsync(url));

        // Indexed Students[0] names bind to the first entry of a list of student rows. The mark is
        // 64, below the maximum of 100.
        var response = await s.Browser.PostFormAsync(url, Form(("ExamScheduleId", scheduleId.ToString()), ("Students[0].StudentId", s.StudentId.ToString()),
            ("Students[0].StudentName", "Asha Rao"), ("Students[0].MarksObtained", "64"), ("Students[0].IsAbsent", "false"), ("Students[0].Remarks", "")));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal(64m, await app.ScalarAsync<decimal>("SELECT MarksObtained FROM MarksEntry WHERE ExamScheduleId = @scheduleId", new { scheduleId }));
        // Saving marks moves the exam from Scheduled to In Progress.
        Assert.Equal("In Progress", await app.ScalarAsync<string>("SELECT Status FROM Exams WHERE ExamId = @examId", new { examId }));
    }

    /// <summary>
    /// Filter fields posted to every Results handler. ExamTypeId is fixed at 1 to match the
    /// ExamTypeItemId the seeded exam uses.
    /// </summary>
    private static Dictionary<string, string> ResultFilter(School s, long examId) => Form(("BusinessPeriodId", s.PeriodId.ToString()), ("ExamTypeId", "1"),
        ("ExamId", examId.ToString()), ("ClassId", s.ClassId.ToString()), ("SectionId", s.SectionId.ToString()));

    [Fact]
    public async Task Results_are_processed_and_shown_ranked()
    {
        var s = await SchoolAsync();
        var (examId, _) = await MarkedExamAsync(s);
        var query = $"?BusinessPeriodId={s.PeriodId}&ExamTypeId=1&ExamId={examId}&ClassId={s.ClassId}&SectionId={s.SectionId}";
        // The page is posted with the filter in both the query string and the form, and the third
        // argument is the ProcessResults handler URL.
        var response = await s.Browser.PostFormAsync("/Education/Results/Index" + query, ResultFilter(s, examId), "/Education/Results/Index?handler=ProcessResults");
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var page = await s.Browser.FollowAsync(response);
        // The page reached after the redirect must carry a success alert and list the student as
        // passed, from 78 against 35.
        Assert.Contains("alert-success", page);
        Assert.Contains("Asha", page);
        Assert.Contains("Pass", page);
    }

    [Fact]
    public async Task Published_results_complete_the_exam()
    {
        var s = await SchoolAsync();
        var (examId, _) = await MarkedExamAsync(s);
        // Publishing results for the exam moves its status to Completed.
        var response = await s.Browser.PostFormAsync("/Education/Results/Index", ResultFilter(s, examId), "/Education/Results/Index?handler=PublishResults");
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal("Completed", await app.ScalarAsync<string>("SELECT Status FROM Exams WHERE ExamId = @examId", new { examId }));
    }

    [Fact]
    public async Task Results_are_emailed_to_the_parents()
    {
        var s = await SchoolAsync();
        var (examId, _) = await MarkedExamAsync(s);
        // The address is built from the student and company ids, so the mail check finds only this
        // test's message.
        var email = $"parent{s.StudentId}.{s.Account.CompanyId}@example.com";
        // Sets FatherEmail on every admission of the company, which here is only the one seeded
        // admission.
        await app.ExecuteAsync("UPDATE Admissions SET FatherEmail = @email WHERE CompanyId = @CompanyId", new { email, s.Account.CompanyId });
        var response = await s.Browser.PostFormAsync("/Education/Results/Index", ResultFilter(s, examId), "/Education/Results/Index?handler=EmailParents");
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var mail = await app.MailToAsync(email);
        // Takes the HTML body when present, else the text body, since a message may carry either.
        Assert.Contains("Asha", mail.HtmlBody ?? mail.TextBody);
        Assert.Contains("Term 1", mail.HtmlBody ?? mail.TextBody);
    }

    [Fact]
    public async Task The_documents_hub_finds_a_student_and_leads_to_the_transfer_certificate_and_marks_sheet()
    {
        var s = await SchoolAsync();
        // Searching by first name must return the student number.
        Assert.Contains("STD_000000001", await s.Browser.GetPageAsync("/Education/StudentDocuments/Index?Search=Asha"));
        // The TC handler answers with a redirect to the certificate's route, read from Location
        // without following it.
        var tc = await s.Browser.Client.GetAsync($"/Education/StudentDocuments/Index?handler=TC&id={s.StudentId}");
        Assert.Equal($"/Education/StudentDocuments/TC/{s.StudentId}", tc.Headers.Location!.OriginalString);
        // The MarksSheet handler does the same for the marks sheet route.
        var sheet = await s.Browser.Client.GetAsync($"/Education/StudentDocuments/Index?handler=MarksSheet&id={s.StudentId}");
        Assert.Equal($"/Education/StudentDocuments/MarksSheet/{s.StudentId}", sheet.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task The_admission_report_counts_and_lists_admissions()
    {
        var s = await SchoolAsync();
        // A second admission, Submitted rather than Approved, dated in April, with no student row
        // behind it.
        await app.ExecuteAsync(@"INSERT INTO Admissions (CompanyId, AdmissionNo, AdmissionDate, BusinessPeriodId, ClassId, SectionId, FirstName, LastName, Gender, Status)
            VALUES (@CompanyId, 'ADM_000000002', '2026-04-10', @PeriodId, @ClassId, @SectionId, 'Bala', 'Nair', 'Male', 'Submitted')", new { s.Account.CompanyId, s.PeriodId, s.ClassId, s.SectionId });
        var page = await s.Browser.GetPageAsync("/Education/Reports/AdmissionReport?FromDate=2026-01-01&ToDate=2026-12-31&ReportType=DETAIL");
        Assert.Contains("ADM_000000001", page);
        Assert.Contains("Grade 1", page);
        // With one Approved and one Submitted admission, the Pending tile is expected to read 1.
        Assert.Contains("Pending<br /><strong>1</strong>", page);
    }

    [Fact]
    public async Task The_attendance_report_finds_the_student_an_attendance_row_names()
    {
        var s = await SchoolAsync();
        // Attendance rows name a student by type Student and ReferenceId set to the student id.
        await app.ExecuteAsync(@"INSERT INTO Attendance (CompanyId, AttendanceType, ReferenceId, BusinessPeriodId, AttendanceDate, ClassId, SectionId, Status)
            VALUES (@CompanyId, 'Student', @StudentId, @PeriodId, '2026-03-05', @ClassId, @SectionId, 'Absent')", new { s.Account.CompanyId, s.StudentId, s.PeriodId, s.ClassId, s.SectionId });
        var page = await s.Browser.GetPageAsync("/Education/Reports/AttendanceReport?FromDate=2026-03-01&ToDate=2026-03-31&ReportType=DETAIL");
        // The report is expected to show the admission number, so it reaches the admission through
        // the student.
        Assert.Contains("ADM_000000001", page);
        Assert.Contains("Absent", page);
    }

    [Fact]
    public async Task The_library_report_lists_issues_with_the_borrower()
    {
        var s = await SchoolAsync();
        var c = new { s.Account.CompanyId };
        await app.ExecuteAsync("INSERT INTO Categories (CompanyId, CategoryCode, CategoryName) VALUES (@CompanyId, 'LIB', 'LIBRARY')", c);
        var categoryId = await app.ScalarAsync<long>("SELECT MAX(CategoryId) FROM Categories WHERE CompanyId = @CompanyId", c);
        await app.ExecuteAsync("INSERT INTO Items (CompanyId, CategoryId, SKU, ItemName) VALUES (@CompanyId, @categoryId, 'BK-2', 'Kidnapped')", new { s.Account.CompanyId, categoryId });
        var itemId = await app.ScalarAsync<long>("SELECT MAX(ItemId) FROM Items WHERE CompanyId = @CompanyId", c);
        // The copy is marked Issued to match the open issue below.
        await app.ExecuteAsync("INSERT INTO LibraryBookCopies (CompanyId, ItemId, CopyNumber, Status) VALUES (@CompanyId, @itemId, 'COPY-7', 'Issued')", new { s.Account.CompanyId, itemId });
        var copyId = await app.ScalarAsync<long>("SELECT MAX(BookCopyId) FROM LibraryBookCopies WHERE CompanyId = @CompanyId", c);
        // The issue date of 2 April falls inside the report's April range, and the due date is 14
        // days later.
        await app.ExecuteAsync(@"INSERT INTO LibraryIssues (CompanyId, BookCopyId, StudentId, IssueDate, DueDate, FineAmount, Status)
            VALUES (@CompanyId, @copyId, @StudentId, '2026-04-02', '2026-04-16', 0, 'ISSUED')", new { s.Account.CompanyId, copyId, s.StudentId });

        var page = await s.Browser.GetPageAsync("/Education/Reports/LibraryReport?FromDate=2026-04-01&ToDate=2026-04-30");
        Assert.Contains("Kidnapped", page);
        Assert.Contains("COPY-7", page);
        Assert.Contains("Asha", page);
    }

    [Fact]
    public async Task The_student_report_charts_admissions_by_month_in_date_order()
    {
        var s = await SchoolAsync();
        // A second admission in April gives the chart a month other than January.
        await app.ExecuteAsync(@"INSERT INTO Admissions (CompanyId, AdmissionNo, AdmissionDate, BusinessPeriodId, ClassId, SectionId, FirstName, LastName, Gender, Status)
            VALUES (@CompanyId, 'ADM_000000002', '2026-04-10', @PeriodId, @ClassId, @SectionId, 'Bala', 'Nair', 'Male', 'Submitted')", new { s.Account.CompanyId, s.PeriodId, s.ClassId, s.SectionId });
        var page = await s.Browser.GetPageAsync($"/Education/Reports/StudentReport?BusinessPeriodId={s.PeriodId}&ReportType=DETAIL");
        Assert.Contains("Bala", page);
        // Only the seeded Students row is Active, so that tile reads 1.
        Assert.Contains("Active<br /><strong>1</strong>", page);
        // January, from the first admission on 2026-01-10, must come before April. The first
        // IndexOf check stops a missing January from passing as -1.
        Assert.True(page.IndexOf("Jan-2026") >= 0 && page.IndexOf("Jan-2026") < page.IndexOf("Apr-2026"), "months out of date order");
        // The Sections handler returns JSON whose text is the section name A for the seeded class.
        Assert.Contains("\"text\":\"A\"", await s.Browser.GetPageAsync($"/Education/Reports/StudentReport?handler=Sections&businessPeriodId={s.PeriodId}&classId={s.ClassId}"));
    }

    [Fact]
    public async Task Marks_above_the_sittings_maximum_are_refused()
    {
        var s = await SchoolAsync();
        var (_, scheduleId) = await MarkedExamAsync(s);
        var url = $"/Education/MarksEntry/Index?examScheduleId={scheduleId}";
        // 120 is above the sitting's maximum of 100 set in MarkedExamAsync.
        var response = await s.Browser.PostFormAsync(url, Form(("ExamScheduleId", scheduleId.ToString()), ("Students[0].StudentId", s.StudentId.ToString()),
            ("Students[0].StudentName", "Asha Rao"), ("Students[0].MarksObtained", "120"), ("Students[0].IsAbsent", "false"), ("Students[0].Remarks", "")));
        // A refusal re-renders the page with 200 OK instead of redirecting.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("Marks cannot exceed", await response.Content.ReadAsStringAsync());
        // The stored mark is still the seeded 78, so nothing was saved.
        Assert.Equal(78m, await app.ScalarAsync<decimal>("SELECT MarksObtained FROM MarksEntry WHERE ExamScheduleId = @scheduleId", new { scheduleId }));
    }

    [Fact]
    public async Task Results_are_not_processed_while_marks_are_missing()
    {
        var s = await SchoolAsync();
        var (examId, scheduleId) = await MarkedExamAsync(s);
        // Removing the only mark leaves the sitting with no marks at all.
        await app.ExecuteAsync("DELETE FROM MarksEntry WHERE ExamScheduleId = @scheduleId", new { scheduleId });
        var response = await s.Browser.PostFormAsync("/Education/Results/Index", ResultFilter(s, examId), "/Education/Results/Index?handler=ProcessResults");
        // The refusal message is shown on the page reached by following the response.
        Assert.Contains("Results cannot be processed yet", await s.Browser.FollowAsync(response));
    }
}
