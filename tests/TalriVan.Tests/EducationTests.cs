/*
 * End-to-end tests of the education pages. Each test signs in as an operator of a new company and
 * drives the pages over HTTP, then checks the rendered HTML, redirect targets, database rows,
 * stored files, mail and PDF output. The helpers build on each other in a fixed order: a school
 * (operator plus an inserted current period), then a class, then a section, then a draft
 * admission. A draft is submitted and then approved to become a student, because approving a draft
 * creates no student. Tests in the "app" collection share one AppFactory, so each test keeps its
 * data apart through its own CompanyId and a fresh email per admission.
 */
using System.Net;
using System.Text.RegularExpressions;
using static TalriVan.Tests.Browser;

namespace TalriVan.Tests;

/// <summary>Education: periods, classes, sections, subjects, admissions, students, attendance, staff, fees,
/// as an operator of an education company.</summary>
[Collection("app")]
public class EducationTests(AppFactory app)
{
    /// <summary>
    /// Bundles what every helper needs: the signed-in browser, the operator's account (whose
    /// CompanyId scopes the SQL checks) and the id of the period inserted for that company.
    /// </summary>
    private sealed record School(Browser Browser, Accounts.Account Account, long PeriodId);

    /// <summary>An operator of an education company with a current academic period (no page makes
    /// periods: an installation inserts them).</summary>
    private async Task<School> SchoolAsync()
    {
        // The class-under-another-company test calls this twice and expects the class to be
        // refused. That only holds if each call gives a different company.
        var (browser, account) = await Accounts.OperatorAsync(app, "EDUCATION");
        // The account is the parameter object, so its CompanyId fills @CompanyId. The period is
        // inserted as current and Active so that pages which default to the current period pick it
        // up.
        await app.ExecuteAsync(@"INSERT INTO BusinessPeriods (CompanyId, PeriodCode, PeriodName, PeriodType, StartDate, EndDate, IsCurrent, Status)
            VALUES (@CompanyId, 'AY2026', 'Academic Year 2026', 'Academic', '2026-01-01', '2026-12-31', 1, 'Active')", account);
        // Takes the highest period id for the company. For a company that has just been created,
        // that is the row inserted above.
        var period = await app.ScalarAsync<long>("SELECT MAX(BusinessPeriodId) FROM BusinessPeriods WHERE CompanyId = @CompanyId", account);
        return new School(browser, account, period);
    }

    private Task<long> IdAsync(string sql, School s, object? more = null) =>
        app.ScalarAsync<long>(sql, more ?? new { s.Account.CompanyId, s.PeriodId });

    /// <summary>
    /// Creates a class through the Create page and reads its id back by company and name. Callers
    /// that need two classes in one company give them different names, for example "Empty Class"
    /// next to the default "Grade 1".
    /// </summary>
    private async Task<long> ClassAsync(School s, string name = "Grade 1")
    {
        var response = await s.Browser.PostFormAsync("/Education/Classes/Create", Form(("BusinessPeriodId", s.PeriodId.ToString()),
            ("ClassName", name), ("ShortName", "G1"), ("DisplayOrder", "1"), ("Status", "Active"), ("Remarks", "")));
        // A save redirects to the list. A form shown again with errors has no Location header, so
        // this line fails the calling test at once.
        Assert.Equal("/Education/Classes", response.Headers.Location!.OriginalString);
        return await app.ScalarAsync<long>("SELECT ClassId FROM Classes WHERE CompanyId = @CompanyId AND ClassName = @name", new { s.Account.CompanyId, name });
    }

    /// <summary>
    /// The period goes in both the query string and the form. Only the Redirect status is checked,
    /// not where it points. The id is then looked up by class and name.
    /// </summary>
    private async Task<long> SectionAsync(School s, long classId, string name = "A")
    {
        var response = await s.Browser.PostFormAsync($"/Education/Sections/Create?BusinessPeriodId={s.PeriodId}", Form(("BusinessPeriodId", s.PeriodId.ToString()),
            ("ClassId", classId.ToString()), ("SectionName", name), ("Capacity", "30"), ("DisplayOrder", "1"), ("Status", "Active"), ("Remarks", "")));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // Section names are unique in their class, so this lookup finds one row.
        return await app.ScalarAsync<long>("SELECT SectionId FROM Sections WHERE ClassId = @classId AND SectionName = @name", new { classId, name });
    }

    /// <summary>
    /// Builds the admission fields under the "Admission." prefix. The same email fills both the
    /// student and the father field. The mobiles have 8 digits, which passes the 6-to-15 digit rule
    /// tested below. The first name can be changed so that search tests can find a given row.
    /// </summary>
    private static Dictionary<string, string> AdmissionForm(long periodId, long classId, long sectionId, string email, string firstName = "Asha") => Form(
        ("Admission.AdmissionDate", "2026-01-10"), ("Admission.BusinessPeriodId", periodId.ToString()), ("Admission.ClassId", classId.ToString()),
        ("Admission.SectionId", sectionId.ToString()), ("Admission.RollNo", "1"), ("Admission.FirstName", firstName), ("Admission.LastName", "Rao"),
        ("Admission.Gender", "Female"), ("Admission.DateOfBirth", "2019-05-01"), ("Admission.StudentMobile", "91234567"), ("Admission.StudentEmail", email),
        ("Admission.FatherName", "Ravi Rao"), ("Admission.FatherMobile", "92345678"), ("Admission.FatherEmail", email), ("Admission.Country", "Singapore"));

    /// <summary>Posts the admission form with a document (multipart, as the browser sends it).</summary>
    private static async Task<HttpResponseMessage> PostAdmissionAsync(Browser browser, string url, Dictionary<string, string> fields, string fileField, string fileName)
    {
        // Loads the form page first, because the antiforgery token is only in the rendered hidden
        // field.
        var page = await browser.GetPageAsync(url);
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        // The token goes in as its own multipart field, under the name the regex matched.
        var content = new MultipartFormDataContent { { new StringContent(token), "__RequestVerificationToken" } };
        foreach (var (k, v) in fields) content.Add(new StringContent(v), k);
        // The same small PDF-like bytes are sent whatever file name is given, and no content type
        // is set on the part. That birth.txt is rejected while birth.pdf is accepted shows that
        // the type check goes by the file name. The staff tests reuse this helper for their photo
        // upload.
        content.Add(new ByteArrayContent("%PDF-1.4 test"u8.ToArray()), fileField, fileName);
        // Posts through the browser's HttpClient directly, because PostFormAsync sends a plain
        // form and a file needs multipart.
        return await browser.Client.PostAsync(url, content);
    }

    /// <summary>
    /// Drafts an admission and finds it again by a fresh email made from a GUID in "N" form (32 hex
    /// digits, no hyphens). That email matches only this row, even in the shared database.
    /// </summary>
    private async Task<(long AdmissionId, string Email)> DraftAdmissionAsync(School s, long classId, long sectionId, string firstName = "Asha")
    {
        var email = $"parent{Guid.NewGuid():N}@test.example";
        var response = await PostAdmissionAsync(s.Browser, "/Education/Admissions/Create", AdmissionForm(s.PeriodId, classId, sectionId, email, firstName), "BirthCertificateFile", "birth.pdf");
        // A saved draft redirects to the admissions list. A rejected form would leave Location
        // null and fail here.
        Assert.Equal("/Education/Admissions", response.Headers.Location!.OriginalString);
        return (await app.ScalarAsync<long>("SELECT AdmissionId FROM Admissions WHERE StudentEmail = @email", new { email }), email);
    }

    /// <summary>
    /// Runs one list-page handler (Submit, Approve, Reject or Delete) on one admission. It posts an
    /// empty form and passes the handler URL with the id as the third argument.
    /// </summary>
    private Task<HttpResponseMessage> AdmissionActionAsync(School s, string handler, long id) =>
        s.Browser.PostFormAsync("/Education/Admissions/Index", Form(), $"/Education/Admissions/Index?handler={handler}&id={id}");

    /// <summary>A class with a section and one approved student in it.</summary>
    private async Task<(long ClassId, long SectionId, long StudentId, string Email)> StudentAsync(School s)
    {
        var classId = await ClassAsync(s);
        var sectionId = await SectionAsync(s, classId);
        var (admissionId, email) = await DraftAdmissionAsync(s, classId, sectionId);
        await AdmissionActionAsync(s, "Submit", admissionId);
        await AdmissionActionAsync(s, "Approve", admissionId);
        var studentId = await app.ScalarAsync<long>("SELECT StudentId FROM Students WHERE AdmissionId = @admissionId", new { admissionId });
        return (classId, sectionId, studentId, email);
    }

    [Fact]
    public async Task The_dashboard_counts_the_current_period()
    {
        // With one class created and nothing else, the dashboard is expected to show the period
        // name and the figure 1 / 0.
        var s = await SchoolAsync();
        await ClassAsync(s);
        var page = await s.Browser.GetPageAsync("/Education/Dashboard");
        Assert.Contains("Academic Year 2026", page);
        Assert.Contains("<h4>1 / 0</h4>", page);
    }

    [Fact]
    public async Task Business_periods_are_listed_and_edited()
    {
        var s = await SchoolAsync();
        // The Search filter "2026" has to match the inserted period, whose code is AY2026.
        Assert.Contains("Academic Year 2026", await s.Browser.GetPageAsync("/Education/BusinessPeriods/Index?Search=2026"));

        // Periods can only be edited through a page; they are created by insert. The name and end
        // date change here (to 2027-03-31), and the list shown after the redirect must show the
        // new name.
        var response = await s.Browser.PostFormAsync($"/Education/BusinessPeriods/Edit?id={s.PeriodId}", Form(
            ("BusinessPeriod.BusinessPeriodId", s.PeriodId.ToString()), ("BusinessPeriod.PeriodCode", "AY2026"), ("BusinessPeriod.PeriodName", "Year 2026-27"),
            ("BusinessPeriod.PeriodType", "Academic"), ("BusinessPeriod.StartDate", "2026-01-01"), ("BusinessPeriod.EndDate", "2027-03-31"),
            ("BusinessPeriod.IsCurrent", "true"), ("BusinessPeriod.Status", "Active"), ("BusinessPeriod.Remarks", "extended")));
        Assert.Contains("Year 2026-27", await s.Browser.FollowAsync(response));
    }

    [Fact]
    public async Task A_class_is_not_created_under_another_companys_period()
    {
        var s = await SchoolAsync();
        // A second school gives a period that belongs to a different company, so the class below
        // is posted with a foreign period id.
        var other = await SchoolAsync();
        var response = await s.Browser.PostFormAsync("/Education/Classes/Create", Form(("BusinessPeriodId", other.PeriodId.ToString()),
            ("ClassName", "Grade 9"), ("ShortName", "G9"), ("DisplayOrder", "1"), ("Status", "Active"), ("Remarks", "")));
        // A refused form comes back as 200 with the page instead of a redirect, and the first
        // company gets no class.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(0, await app.ScalarAsync<int>("SELECT COUNT(*) FROM Classes WHERE CompanyId = @CompanyId", new { s.Account.CompanyId }));
    }

    [Fact]
    public async Task Classes_are_created_listed_and_edited()
    {
        var s = await SchoolAsync();
        var classId = await ClassAsync(s, "Grade 2");
        // The posted form has no code. The server generates one that starts with "CLS-".
        Assert.StartsWith("CLS-", await app.ScalarAsync<string>("SELECT ClassCode FROM Classes WHERE ClassId = @classId", new { classId }));
        Assert.Contains("Grade 2", await s.Browser.GetPageAsync("/Education/Classes/Index?Search=Grade"));

        // The code is posted as "x" on edit. The test checks only that the new name reaches the
        // list, not what becomes of the code.
        var response = await s.Browser.PostFormAsync($"/Education/Classes/Edit?id={classId}", Form(("ClassId", classId.ToString()), ("ClassCode", "x"),
            ("BusinessPeriodId", s.PeriodId.ToString()), ("ClassName", "Grade Two"), ("ShortName", "G2"), ("DisplayOrder", "2"), ("Status", "Active"), ("Remarks", "")));
        Assert.Contains("Grade Two", await s.Browser.FollowAsync(response));
    }

    [Fact]
    public async Task Sections_are_created_listed_and_edited()
    {
        var s = await SchoolAsync();
        var classId = await ClassAsync(s);
        var sectionId = await SectionAsync(s, classId, "Blue");
        Assert.Contains("Blue", await s.Browser.GetPageAsync("/Education/Sections/Index"));

        // Renames the section from Blue to Green and changes its capacity from 30 to 25. The list
        // reached by following the redirect must show the new name.
        var response = await s.Browser.PostFormAsync($"/Education/Sections/Edit?id={sectionId}", Form(("SectionId", sectionId.ToString()), ("SectionCode", "x"),
            ("BusinessPeriodId", s.PeriodId.ToString()), ("ClassId", classId.ToString()), ("SectionName", "Green"), ("DisplayOrder", "1"), ("Capacity", "25"), ("Status", "Active"), ("Remarks", "")));
        Assert.Contains("Green", await s.Browser.FollowAsync(response));
    }

    [Fact]
    public async Task Subjects_are_created_listed_and_edited()
    {
        var s = await SchoolAsync();
        // Create binds flat field names, while Edit below binds fields under a "Subject." prefix,
        // so the two forms cannot share a builder.
        var created = await s.Browser.PostFormAsync("/Education/Subjects/Create", Form(("SubjectName", "Mathematics"), ("ShortName", "MATH"),
            ("IsOptional", "false"), ("DisplayOrder", "1"), ("Status", "Active"), ("Remarks", "")));
        Assert.Contains("Mathematics", await s.Browser.FollowAsync(created));
        // The company has just this one subject, so the query without a name filter still finds a
        // single id.
        var subjectId = await IdAsync("SELECT SubjectId FROM Subjects WHERE CompanyId = @CompanyId", s);

        var response = await s.Browser.PostFormAsync($"/Education/Subjects/Edit?id={subjectId}", Form(("Subject.SubjectId", subjectId.ToString()),
            ("Subject.SubjectName", "Maths"), ("Subject.ShortName", "M"), ("Subject.IsOptional", "true"), ("Subject.DisplayOrder", "1"), ("Subject.Status", "Active")));
        Assert.Contains("Maths", await s.Browser.FollowAsync(response));
    }

    [Fact]
    public async Task Subjects_are_assigned_to_classes_listed_and_edited()
    {
        var s = await SchoolAsync();
        var classId = await ClassAsync(s);
        // A subject can be created with only a name, display order and status.
        await s.Browser.PostFormAsync("/Education/Subjects/Create", Form(("SubjectName", "Science"), ("DisplayOrder", "1"), ("Status", "Active")));
        var subjectId = await IdAsync("SELECT SubjectId FROM Subjects WHERE CompanyId = @CompanyId", s);

        var created = await s.Browser.PostFormAsync("/Education/ClassSubjects/Create", Form(("BusinessPeriodId", s.PeriodId.ToString()),
            ("ClassId", classId.ToString()), ("SubjectId", subjectId.ToString()), ("IsMandatory", "true"), ("DisplayOrder", "1"), ("Status", "Active")));
        Assert.Contains("Science", await s.Browser.FollowAsync(created));
        var id = await IdAsync("SELECT ClassSubjectId FROM ClassSubjects WHERE CompanyId = @CompanyId", s);

        var edited = await s.Browser.PostFormAsync($"/Education/ClassSubjects/Edit?id={id}", Form(("ClassSubjectId", id.ToString()), ("BusinessPeriodId", s.PeriodId.ToString()),
            ("ClassId", classId.ToString()), ("SubjectId", subjectId.ToString()), ("IsMandatory", "false"), ("DisplayOrder", "3"), ("Status", "Active")));
        Assert.Equal(HttpStatusCode.Redirect, edited.StatusCode);
        // The edit turns IsMandatory from true to false. The saved bit is read back to prove the
        // posted "false" was bound and stored.
        Assert.False(await app.ScalarAsync<bool>("SELECT IsMandatory FROM ClassSubjects WHERE ClassSubjectId = @id", new { id }));
        // Page 0 is clamped to page 1 as on the other lists.
        Assert.Contains("Science", await s.Browser.GetPageAsync("/Education/ClassSubjects/Index?PageNumber=0"));
    }

    [Fact]
    public async Task An_admission_is_drafted_with_a_document_listed_and_found()
    {
        var s = await SchoolAsync();
        var classId = await ClassAsync(s);
        var sectionId = await SectionAsync(s, classId);
        // The Create page is expected to contain "Singapore", the same value the form posts for
        // Country.
        Assert.Contains("Singapore", await s.Browser.GetPageAsync("/Education/Admissions/Create"));
        var (id, _) = await DraftAdmissionAsync(s, classId, sectionId, "Meera");

        // The row must still be a Draft and flagged as having its birth certificate, and the URL
        // is taken from that row.
        var url = await app.ScalarAsync<string>("SELECT BirthCertificateUrl FROM Admissions WHERE AdmissionId = @id AND Status = 'Draft' AND BirthCertificateSubmitted = 1", new { id });
        // Path shape: company-like number, then ADM_ plus 9 digits, then a 32-hex file name
        // keeping the .pdf extension, for example
        // /uploads/admissions/12/ADM_000000001/BirthCertificate_<32 hex>.pdf.
        Assert.Matches(@"^/uploads/admissions/\d+/ADM_\d{9}/BirthCertificate_[0-9a-f]{32}\.pdf$", url);
        // The URL is resolved under App_Data in the working directory, and the file must exist
        // there.
        Assert.True(File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "App_Data", url!.TrimStart('/'))));
        var list = await s.Browser.GetPageAsync("/Education/Admissions/Index?Search=Meera");
        Assert.Contains("Meera", list);
        Assert.Contains("Draft", list);
    }

    [Fact]
    public async Task An_admission_document_is_kept_out_of_the_web_root_and_sent_to_a_signed_in_editor_only()
    {
        var s = await SchoolAsync();
        var classId = await ClassAsync(s);
        var (id, _) = await DraftAdmissionAsync(s, classId, await SectionAsync(s, classId));
        var url = await app.ScalarAsync<string>("SELECT BirthCertificateUrl FROM Admissions WHERE AdmissionId = @id", new { id });
        // The same relative path must not exist under wwwroot, so the static-file URL alone cannot
        // reach the document.
        Assert.False(File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", url!.TrimStart('/'))));

        var document = $"/Education/Admissions/Edit?id={id}&column=BirthCertificateUrl&handler=Document";
        // The Edit page must link to the Document handler. The ampersands in the href are
        // HTML-encoded as &amp;, so the expected text is encoded the same way.
        Assert.Contains($"href=\"{document.Replace("&", "&amp;")}\"", await s.Browser.GetPageAsync($"/Education/Admissions/Edit?id={id}"));
        // The signed-in editor gets back exactly the bytes that PostAdmissionAsync uploaded.
        Assert.Equal("%PDF-1.4 test", await s.Browser.Client.GetStringAsync(document));
        // A new browser with no sign-in is redirected to /AccessDenied instead of receiving the
        // file.
        Assert.Equal("/AccessDenied", (await app.NewBrowser().Client.GetAsync(document)).Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task An_admission_is_edited_and_its_document_deleted()
    {
        var s = await SchoolAsync();
        var classId = await ClassAsync(s);
        var sectionId = await SectionAsync(s, classId);
        var (id, email) = await DraftAdmissionAsync(s, classId, sectionId);
        var edit = $"/Education/Admissions/Edit?id={id}";
        Assert.Contains("Delete", await s.Browser.GetPageAsync(edit));

        var fields = AdmissionForm(s.PeriodId, classId, sectionId, email, "Asha Edited");
        // Edit needs the admission id in the form as well as in the query string.
        fields["Admission.AdmissionId"] = id.ToString();
        // Uploads a photo while saving the new name. Any other files already stored are not sent
        // again.
        var saved = await PostAdmissionAsync(s.Browser, edit, fields, "PhotoFile", "photo.png");
        Assert.Equal("/Education/Admissions", saved.Headers.Location!.OriginalString);
        Assert.Equal("Asha Edited", await app.ScalarAsync<string>("SELECT FirstName FROM Admissions WHERE AdmissionId = @id", new { id }));
        Assert.NotNull(await app.ScalarAsync<string>("SELECT PhotoUrl FROM Admissions WHERE AdmissionId = @id", new { id }));

        // DeleteBirthCertificate clears only that column. The photo stored just before is not
        // checked afterwards.
        var deleted = await s.Browser.PostFormAsync(edit, Form(), $"/Education/Admissions/Edit?id={id}&handler=DeleteBirthCertificate");
        Assert.Contains("Document deleted successfully.", await s.Browser.FollowAsync(deleted));
        Assert.Null(await app.ScalarAsync<string>("SELECT BirthCertificateUrl FROM Admissions WHERE AdmissionId = @id", new { id }));
    }

    [Fact]
    public async Task An_admission_with_a_document_of_another_type_is_shown_again_with_the_error()
    {
        var s = await SchoolAsync();
        var classId = await ClassAsync(s);
        var email = $"parent{Guid.NewGuid():N}@test.example";
        // The bytes are the same as in an accepted upload; only the .txt name differs.
        var response = await PostAdmissionAsync(s.Browser, "/Education/Admissions/Create",
            AdmissionForm(s.PeriodId, classId, await SectionAsync(s, classId), email), "BirthCertificateFile", "birth.txt");
        // The form is shown again as 200 with the error, and no row is saved under the fresh
        // email.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("Invalid file type for BirthCertificate.", await response.Content.ReadAsStringAsync());
        Assert.Equal(0, await app.ScalarAsync<int>("SELECT COUNT(*) FROM Admissions WHERE StudentEmail = @email", new { email }));
    }

    [Fact]
    public async Task A_draft_admission_is_deleted()
    {
        var s = await SchoolAsync();
        var classId = await ClassAsync(s);
        var (id, _) = await DraftAdmissionAsync(s, classId, await SectionAsync(s, classId));
        // Deleting a draft removes the row itself, not just its status.
        Assert.Contains("Admission deleted successfully.", await s.Browser.FollowAsync(await AdmissionActionAsync(s, "Delete", id)));
        Assert.Equal(0, await app.ScalarAsync<int>("SELECT COUNT(*) FROM Admissions WHERE AdmissionId = @id", new { id }));
    }

    [Fact]
    public async Task A_submitted_admission_is_approved_into_a_student_and_the_family_is_mailed()
    {
        var s = await SchoolAsync();
        var classId = await ClassAsync(s);
        var (id, email) = await DraftAdmissionAsync(s, classId, await SectionAsync(s, classId));
        // Submit moves the draft on, so that Approve below is allowed.
        Assert.Contains("Admission submitted successfully.", await s.Browser.FollowAsync(await AdmissionActionAsync(s, "Submit", id)));

        var approved = await s.Browser.FollowAsync(await AdmissionActionAsync(s, "Approve", id));
        Assert.Contains("approval email sent successfully", approved);
        // The approved admission becomes an Active student whose number is STD_ followed by 9
        // digits.
        Assert.Matches("^STD_\\d{9}$", await app.ScalarAsync<string>("SELECT StudentNo FROM Students WHERE AdmissionId = @id AND Status = 'Active'", new { id }));
        // Approval also creates a customer for the student with category PAYER and the father's
        // name from the form, read here as "category|name".
        Assert.Equal("PAYER|Ravi Rao", await app.ScalarAsync<string>(
            "SELECT c.CustomerCategory + '|' + c.CustomerName FROM Students st JOIN Customers c ON c.CustomerId = st.CustomerId WHERE st.AdmissionId = @id", new { id }));
        // A mail to the family address under "Admission Approved" must be found, and its HTML must
        // say approved.
        var mail = await app.MailToAsync(email, "Admission Approved");
        Assert.Contains("approved", mail.HtmlBody);
    }

    [Fact]
    public async Task A_submitted_admission_is_rejected_and_the_family_is_mailed()
    {
        var s = await SchoolAsync();
        var classId = await ClassAsync(s);
        var (id, email) = await DraftAdmissionAsync(s, classId, await SectionAsync(s, classId));
        await AdmissionActionAsync(s, "Submit", id);
        // Rejection sets the status to Rejected, creates no student and still sends a mail to the
        // family.
        await s.Browser.FollowAsync(await AdmissionActionAsync(s, "Reject", id));
        Assert.Equal("Rejected", await app.ScalarAsync<string>("SELECT Status FROM Admissions WHERE AdmissionId = @id", new { id }));
        Assert.Equal(0, await app.ScalarAsync<int>("SELECT COUNT(*) FROM Students WHERE AdmissionId = @id", new { id }));
        Assert.NotNull(await app.MailToAsync(email, "Admission"));
    }

    [Fact]
    public async Task Students_are_listed_found_and_their_enrolment_edited()
    {
        var s = await SchoolAsync();
        var (classId, sectionId, studentId, _) = await StudentAsync(s);
        Assert.Contains("Asha Rao", await s.Browser.GetPageAsync("/Education/Students/Index?Search=Asha"));

        // Moves the roll number from 1 to 7 and the joining date to February. RollNo is read back
        // as text because it is compared as the string "7".
        var response = await s.Browser.PostFormAsync($"/Education/Students/Edit?id={studentId}", Form(("Student.StudentId", studentId.ToString()),
            ("Student.BusinessPeriodId", s.PeriodId.ToString()), ("Student.ClassId", classId.ToString()), ("Student.SectionId", sectionId.ToString()),
            ("Student.RollNo", "7"), ("Student.JoiningDate", "2026-02-01"), ("Student.Status", "Active")));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal("7", await app.ScalarAsync<string>("SELECT RollNo FROM Students WHERE StudentId = @studentId", new { studentId }));
    }

    [Fact]
    public async Task A_sections_attendance_is_taken_the_parent_of_an_absentee_mailed_and_the_register_shows_it()
    {
        var s = await SchoolAsync();
        var (classId, sectionId, studentId, email) = await StudentAsync(s);
        // Attendance is taken for the day the test runs, and the report below is filtered to that
        // same day.
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        var url = $"/Education/Attendance/Index?AttendanceDate={today}&BusinessPeriodId={s.PeriodId}&ClassId={classId}&SectionId={sectionId}";
        Assert.Contains("Asha Rao", await s.Browser.GetPageAsync(url));

        // The students are posted as an indexed list (Students[0].…). Marking the one student
        // Absent with a remark should notify one parent.
        var response = await s.Browser.PostFormAsync(url, Form(("AttendanceDate", today), ("BusinessPeriodId", s.PeriodId.ToString()), ("ClassId", classId.ToString()),
            ("SectionId", sectionId.ToString()), ("Students[0].StudentId", studentId.ToString()), ("Students[0].Status", "Absent"), ("Students[0].Remarks", "fever")));
        Assert.Contains("1 parent notification(s) sent", await s.Browser.FollowAsync(response));
        Assert.NotNull(await app.MailToAsync(email));

        // The register for a one-day range must show both the status and the remark saved above.
        var report = await s.Browser.GetPageAsync($"/Education/Attendance/Report?BusinessPeriodId={s.PeriodId}&FromDate={today}&ToDate={today}");
        Assert.Contains("Absent", report);
        Assert.Contains("fever", report);
    }

    /// <summary>
    /// A StaffId of 0 means a new profile, and a null staff number is sent empty so the server
    /// assigns one. Only the experience years change between calls: "120" breaks the 0-to-98 rule
    /// and "5" or "6" pass.
    /// </summary>
    private static Dictionary<string, string> StaffForm(long staffId, long userId, string? staffNo, string experience) => Form(
        ("Staff.StaffId", staffId.ToString()), ("Staff.UserId", userId.ToString()), ("Staff.StaffNo", staffNo ?? ""), ("Staff.JoiningDate", "2026-01-05"),
        ("Staff.EmployeeCode", "T01"), ("Staff.Status", "Active"), ("Staff.Gender", "Male"), ("Staff.Country", "Singapore"),
        ("Staff.Qualification", "B.Ed"), ("Staff.ExperienceYears", experience), ("Staff.Salary", "4200.50"), ("Staff.BankName", "DBS"));

    [Fact]
    public async Task A_staff_profile_is_created_and_edited_with_a_document()
    {
        var s = await SchoolAsync();
        // The profile is created through Edit with userId, posted as multipart because of the
        // photo. The redirect then points to Edit with the new StaffId.
        var created = await PostAdmissionAsync(s.Browser, $"/Education/Staffs/Edit?userId={s.Account.UserId}", StaffForm(0, s.Account.UserId, null, "5"), "PhotoFile", "me.jpg");
        var staffId = await IdAsync("SELECT StaffId FROM Staff WHERE CompanyId = @CompanyId", s);
        Assert.Equal($"/Education/Staffs/Edit?id={staffId}", created.Headers.Location!.OriginalString);
        var staffNo = await app.ScalarAsync<string>("SELECT StaffNo FROM Staff WHERE StaffId = @staffId", new { staffId });
        // The assigned staff number is STF_ followed by 9 digits.
        Assert.Matches("^STF_\\d{9}$", staffNo);
        var photo = await app.ScalarAsync<string>("SELECT PhotoPath FROM Staff WHERE StaffId = @staffId", new { staffId });
        // The photo path is built from the company id and the staff number, so it cannot be
        // checked before both are known.
        Assert.StartsWith($"/uploads/staff/{s.Account.CompanyId}/{staffNo}/", photo);

        var edit = $"/Education/Staffs/Edit?id={staffId}";
        Assert.Contains(photo!, await s.Browser.GetPageAsync(edit));
        // The second save posts a plain form with no file, and the stored photo path is not
        // checked again.
        var saved = await s.Browser.PostFormAsync(edit, StaffForm(staffId, s.Account.UserId, staffNo, "6"));
        Assert.Contains("Staff profile saved successfully.", await s.Browser.FollowAsync(saved));
        Assert.Equal(6, await app.ScalarAsync<int>("SELECT ExperienceYears FROM Staff WHERE StaffId = @staffId", new { staffId }));
        // After one staff profile exists, the dashboard is expected to show the figure 1.
        Assert.Contains("<h4>1</h4>", await s.Browser.GetPageAsync("/Education/Dashboard"));
        // Staff photos are written under src/wwwroot rather than App_Data, so the test deletes
        // this company's staff upload folder and everything in it.
        Directory.Delete(Path.Combine(AppFactory.Root, "src", "wwwroot", "uploads", "staff", s.Account.CompanyId.ToString()), true);
    }

    [Fact]
    public async Task Invalid_staff_data_is_shown_back_and_not_saved()
    {
        var s = await SchoolAsync();
        // A new profile with 120 experience years is refused: the page comes back as 200 with the
        // range message, and no Staff row exists.
        var response = await s.Browser.PostFormAsync($"/Education/Staffs/Edit?userId={s.Account.UserId}", StaffForm(0, s.Account.UserId, null, "120"));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("Experience Years must be between 0 and 98.", await response.Content.ReadAsStringAsync());
        Assert.Equal(0, await IdAsync("SELECT COUNT(*) FROM Staff WHERE CompanyId = @CompanyId", s));
    }

    /// <summary>A fee category whose active item the invoice bills.</summary>
    private async Task<long> FeeCategoryAsync(School s, string name = "Tuition Fee")
    {
        await app.ExecuteAsync("INSERT INTO Categories (CompanyId, CategoryCode, CategoryName) VALUES (@CompanyId, @name, @name)", new { s.Account.CompanyId, name });
        var categoryId = await app.ScalarAsync<long>("SELECT CategoryId FROM Categories WHERE CompanyId = @CompanyId AND CategoryName = @name", new { s.Account.CompanyId, name });
        await app.ExecuteAsync("INSERT INTO Items (CompanyId, CategoryId, SKU, ItemName, ItemType, DefaultPrice) VALUES (@CompanyId, @categoryId, 'FEE-TUI', @name, 'SERVICE', 0)",
            new { s.Account.CompanyId, categoryId, name });
        return categoryId;
    }

    /// <summary>
    /// Builds a fee structure form with due day 10 and a PERCENT late fee of 5. Only the amount
    /// varies between calls; the rule test changes the late fee value itself.
    /// </summary>
    private static Dictionary<string, string> FeeForm(long periodId, long classId, long categoryId, string amount) => Form(
        ("FeeStructure.BusinessPeriodId", periodId.ToString()), ("FeeStructure.ClassId", classId.ToString()), ("FeeStructure.CategoryId", categoryId.ToString()),
        ("FeeStructure.Amount", amount), ("FeeStructure.DueDay", "10"), ("FeeStructure.LateFeeType", "PERCENT"), ("FeeStructure.LateFeeValue", "5"),
        ("FeeStructure.IsActive", "true"), ("FeeStructure.Remarks", ""));

    [Fact]
    public async Task The_fees_menu_leads_to_fee_structures_which_are_created_listed_and_edited()
    {
        var s = await SchoolAsync();
        // The fees menu page must link to the fee structures list.
        Assert.Contains("href=\"/Education/FeeStructures\"", await s.Browser.GetPageAsync("/Education/Fees/Index"));
        var classId = await ClassAsync(s);
        var categoryId = await FeeCategoryAsync(s);

        var created = await s.Browser.PostFormAsync($"/Education/FeeStructures/Create?BusinessPeriodId={s.PeriodId}", FeeForm(s.PeriodId, classId, categoryId, "1500"));
        var list = await s.Browser.FollowAsync(created);
        Assert.Contains("Tuition Fee", list);
        // The list formats the amount with a thousands separator, two decimals and the currency,
        // so 1500 shows as 1,500.00 SGD.
        Assert.Contains("1,500.00 SGD", list);
        var id = await IdAsync("SELECT FeeStructureId FROM FeeStructures WHERE CompanyId = @CompanyId", s);

        var fields = FeeForm(s.PeriodId, classId, categoryId, "1800");
        // Edit binds the structure id from the form. The amount changes from 1500 to 1800, and the
        // list must show 1,800.00.
        fields["FeeStructure.FeeStructureId"] = id.ToString();
        Assert.Contains("1,800.00", await s.Browser.FollowAsync(await s.Browser.PostFormAsync($"/Education/FeeStructures/Edit?id={id}", fields)));
    }

    [Fact]
    public async Task Student_fees_are_generated_into_an_invoice_listed_and_downloaded_as_pdf()
    {
        var s = await SchoolAsync();
        var (classId, sectionId, studentId, _) = await StudentAsync(s);
        var categoryId = await FeeCategoryAsync(s);
        await s.Browser.PostFormAsync($"/Education/FeeStructures/Create?BusinessPeriodId={s.PeriodId}", FeeForm(s.PeriodId, classId, categoryId, "1500"));

        // The Classes handler is fetched as a raw string. It must list the period's class, "Grade
        // 1", which is what StudentAsync created.
        var classes = await s.Browser.Client.GetStringAsync($"/Education/GenerateFees/Index?handler=Classes&businessPeriodId={s.PeriodId}");
        Assert.Contains("Grade 1", classes);
        // A blank FeeCategoryId leaves the category unfiltered in the request. MissingOnly is the
        // same mode that the repeat-generation test relies on to skip fees already generated.
        var generated = await s.Browser.PostFormAsync("/Education/GenerateFees/Index", Form(("BusinessPeriodId", s.PeriodId.ToString()),
            ("ClassId", classId.ToString()), ("SectionId", sectionId.ToString()), ("FeeCategoryId", ""), ("GenerateMode", "MissingOnly")));
        Assert.Contains("generated", await s.Browser.FollowAsync(generated));
        // The student's fee line links to an invoice header, whose number is then checked on the
        // list and in the PDF.
        var invoiceId = await app.ScalarAsync<long?>("SELECT InvoiceId FROM StudentFeeInvoices WHERE StudentId = @studentId", new { studentId });
        Assert.NotNull(invoiceId);
        var number = await app.ScalarAsync<string>("SELECT InvoiceNumber FROM InvoiceHeaders WHERE InvoiceId = @invoiceId", new { invoiceId });

        var lines = await s.Browser.GetPageAsync($"/Education/StudentFeeInvoices/Index?BusinessPeriodId={s.PeriodId}");
        Assert.Contains(number!, lines);
        Assert.Contains("1,500.00", lines);
        var lineId = await app.ScalarAsync<long>("SELECT StudentFeeInvoiceId FROM StudentFeeInvoices WHERE StudentId = @studentId", new { studentId });
        // Download is addressed by the fee line id, not by the invoice id.
        var pdf = await s.Browser.Client.GetAsync($"/Education/StudentFeeInvoices/Index?handler=Download&id={lineId}");
        Assert.Equal("application/pdf", pdf.Content.Headers.ContentType!.MediaType);
        // The Content-Disposition file name may come back quoted, so the quotes are trimmed before
        // comparing with Invoice-{number}.pdf.
        Assert.Equal($"Invoice-{number}.pdf", pdf.Content.Headers.ContentDisposition!.FileName?.Trim('"'));
        var text = PdfText(await pdf.Content.ReadAsByteArrayAsync());
        Assert.Contains(number!, text);
        // Commas are removed from the extracted text, so 1500.00 matches whether or not the PDF
        // prints a thousands separator.
        Assert.Contains("1500.00", text.Replace(",", ""));
    }

    /// <summary>The PDF's text by pdftotext (poppler-utils).</summary>
    private static string PdfText(byte[] pdf)
    {
        // pdftotext reads from a file, so the bytes are written to a temp file, which is deleted
        // once the process ends.
        var file = Path.GetTempFileName();
        File.WriteAllBytes(file, pdf);
        // The "-" output argument sends the text to standard output, which is redirected here.
        // Process.Start throws if pdftotext cannot be found.
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("pdftotext", [file, "-"]) { RedirectStandardOutput = true })!;
        // Output is read to the end before waiting, so the child cannot block on a full pipe while
        // this thread waits for it to exit.
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        File.Delete(file);
        return text;
    }

    // Rules and error paths the jobs rest on.

    [Fact]
    public async Task A_class_name_is_unique_within_a_period()
    {
        var s = await SchoolAsync();
        await ClassAsync(s);
        // Reposts "Grade 1" in the same period. The refusal shows on the returned page, and the
        // count stays at the one class created by ClassAsync.
        var again = await s.Browser.PostFormAsync("/Education/Classes/Create", Form(("BusinessPeriodId", s.PeriodId.ToString()),
            ("ClassName", "Grade 1"), ("DisplayOrder", "1"), ("Status", "Active")));
        Assert.Contains("Class already exists.", await again.Content.ReadAsStringAsync());
        Assert.Equal(1, await IdAsync("SELECT COUNT(*) FROM Classes WHERE CompanyId = @CompanyId", s));
    }

    [Fact]
    public async Task A_section_name_is_unique_in_its_class_whatever_the_case()
    {
        var s = await SchoolAsync();
        var classId = await ClassAsync(s);
        await SectionAsync(s, classId, "A");
        // " a " differs from "A" only by case and the spaces around it, yet it counts as the same
        // section name.
        var again = await s.Browser.PostFormAsync($"/Education/Sections/Create?BusinessPeriodId={s.PeriodId}", Form(("BusinessPeriodId", s.PeriodId.ToString()),
            ("ClassId", classId.ToString()), ("SectionName", " a "), ("DisplayOrder", "1"), ("Status", "Active")));
        Assert.Contains("Section already exists.", await again.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task An_active_assignment_blocks_the_same_subject_twice()
    {
        var s = await SchoolAsync();
        var classId = await ClassAsync(s);
        await s.Browser.PostFormAsync("/Education/Subjects/Create", Form(("SubjectName", "Art"), ("DisplayOrder", "1"), ("Status", "Active")));
        var form = Form(("BusinessPeriodId", s.PeriodId.ToString()), ("ClassId", classId.ToString()),
            ("SubjectId", (await IdAsync("SELECT SubjectId FROM Subjects WHERE CompanyId = @CompanyId", s)).ToString()), ("IsMandatory", "true"), ("DisplayOrder", "1"), ("Status", "Active"));
        await s.Browser.PostFormAsync("/Education/ClassSubjects/Create", form);
        var again = await s.Browser.PostFormAsync("/Education/ClassSubjects/Create", form);
        // The page is HTML-decoded first, so encoded characters in the rendered message don't
        // break the match.
        Assert.Contains("already assigned to this class", WebUtility.HtmlDecode(await again.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task An_inactive_and_an_active_assignment_of_the_same_subject_are_each_edited()
    {
        var s = await SchoolAsync();
        var classId = await ClassAsync(s);
        await s.Browser.PostFormAsync("/Education/Subjects/Create", Form(("SubjectName", "Art"), ("DisplayOrder", "1"), ("Status", "Active")));
        var subjectId = await IdAsync("SELECT SubjectId FROM Subjects WHERE CompanyId = @CompanyId", s);
        // A form factory, so each row can be posted with its own status and display order.
        var form = (string status, string order) => Form(("BusinessPeriodId", s.PeriodId.ToString()), ("ClassId", classId.ToString()),
            ("SubjectId", subjectId.ToString()), ("IsMandatory", "true"), ("DisplayOrder", order), ("Status", status));
        // An Inactive assignment is created first, then an Active one of the same subject. Both
        // are expected to exist, since they are read back by status below.
        await s.Browser.PostFormAsync("/Education/ClassSubjects/Create", form("Inactive", "1"));
        await s.Browser.PostFormAsync("/Education/ClassSubjects/Create", form("Active", "1"));
        foreach (var status in new[] { "Inactive", "Active" })
        {
            // The two rows differ only in status, so the status finds each one.
            var id = await app.ScalarAsync<long>("SELECT ClassSubjectId FROM ClassSubjects WHERE CompanyId = @CompanyId AND Status = @status", new { s.Account.CompanyId, status });
            var fields = form(status, "3");
            fields["ClassSubjectId"] = id.ToString();
            // Editing either row must still redirect: the other assignment of the same subject
            // must not trip the duplicate rule.
            Assert.Equal(HttpStatusCode.Redirect, (await s.Browser.PostFormAsync($"/Education/ClassSubjects/Edit?id={id}", fields)).StatusCode);
            Assert.Equal(3, await app.ScalarAsync<int>("SELECT DisplayOrder FROM ClassSubjects WHERE ClassSubjectId = @id", new { id }));
        }
    }

    [Fact]
    public async Task An_admission_needs_a_valid_mobile_and_email()
    {
        var s = await SchoolAsync();
        var classId = await ClassAsync(s);
        // The bad email fills both email fields, and the student mobile "12ab" has two digits. The
        // form is posted without a file, and both messages must appear.
        var fields = AdmissionForm(s.PeriodId, classId, await SectionAsync(s, classId), "not-an-email");
        fields["Admission.StudentMobile"] = "12ab";
        var response = await s.Browser.PostFormAsync("/Education/Admissions/Create", fields);
        var page = await response.Content.ReadAsStringAsync();
        Assert.Contains("Mobile Number must contain 6 to 15 digits", page);
        Assert.Contains("Enter valid email address", page);
        Assert.Equal(0, await IdAsync("SELECT COUNT(*) FROM Admissions WHERE CompanyId = @CompanyId", s));
    }

    [Fact]
    public async Task Only_a_submitted_admission_can_be_approved()
    {
        var s = await SchoolAsync();
        var classId = await ClassAsync(s);
        var (id, _) = await DraftAdmissionAsync(s, classId, await SectionAsync(s, classId));
        // Approving a draft is answered with "Admission not found.", and the admission stays a
        // Draft with no student.
        Assert.Contains("Admission not found.", await s.Browser.FollowAsync(await AdmissionActionAsync(s, "Approve", id)));
        Assert.Equal("Draft", await app.ScalarAsync<string>("SELECT Status FROM Admissions WHERE AdmissionId = @id", new { id }));
        Assert.Equal(0, await app.ScalarAsync<int>("SELECT COUNT(*) FROM Students WHERE AdmissionId = @id", new { id }));
    }

    [Fact]
    public async Task A_fee_structure_is_unique_per_class_and_category_and_a_late_fee_percentage_stays_below_100()
    {
        var s = await SchoolAsync();
        var classId = await ClassAsync(s);
        var categoryId = await FeeCategoryAsync(s);
        var url = $"/Education/FeeStructures/Create?BusinessPeriodId={s.PeriodId}";
        var fields = FeeForm(s.PeriodId, classId, categoryId, "100");
        // A PERCENT late fee of exactly 100 is refused; the message says it must be below 100.
        fields["FeeStructure.LateFeeValue"] = "100";
        Assert.Contains("Percentage must be below 100.", await (await s.Browser.PostFormAsync(url, fields)).Content.ReadAsStringAsync());

        // A valid structure is saved first, so the next post for the same class and category fails
        // even with a different amount.
        await s.Browser.PostFormAsync(url, FeeForm(s.PeriodId, classId, categoryId, "100"));
        Assert.Contains("Fee Structure already exists.", await (await s.Browser.PostFormAsync(url, FeeForm(s.PeriodId, classId, categoryId, "200"))).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Fee_generation_needs_active_students_and_skips_fees_already_generated()
    {
        var s = await SchoolAsync();
        var emptyClass = await ClassAsync(s, "Empty Class");
        // Only the period, class and mode are posted here; section and category are left out.
        var form = (long classId) => Form(("BusinessPeriodId", s.PeriodId.ToString()), ("ClassId", classId.ToString()), ("GenerateMode", "MissingOnly"));
        var none = await s.Browser.PostFormAsync("/Education/GenerateFees/Index", form(emptyClass));
        // A class with no active students is answered on the same response, without a redirect.
        Assert.Contains("No active students found.", await none.Content.ReadAsStringAsync());

        var (classId, _, studentId, _) = await StudentAsync(s);
        await s.Browser.PostFormAsync($"/Education/FeeStructures/Create?BusinessPeriodId={s.PeriodId}", FeeForm(s.PeriodId, classId, await FeeCategoryAsync(s), "900"));
        // The first run makes one invoice for the one student at 900. The second run in
        // MissingOnly mode makes none, and the student keeps a single fee line.
        Assert.Contains("1 fee invoice(s) generated", await s.Browser.FollowAsync(await s.Browser.PostFormAsync("/Education/GenerateFees/Index", form(classId))));
        Assert.Contains("0 fee invoice(s) generated", await s.Browser.FollowAsync(await s.Browser.PostFormAsync("/Education/GenerateFees/Index", form(classId))));
        Assert.Equal(1, await app.ScalarAsync<int>("SELECT COUNT(*) FROM StudentFeeInvoices WHERE StudentId = @studentId", new { studentId }));
    }
}
