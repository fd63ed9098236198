/*
 * Records one day's student attendance per class section, scoped to the company id held in the
 * session. The GET handler checks the view permission and fills cascading dropdowns: business
 * periods, then classes once a period is chosen, then sections once a class is also chosen. It
 * then loads the section's active students, joined to any attendance already stored for the date,
 * and, when all three filters are set, counts that date's rows and lists every date the section
 * has records for. The POST handler checks the create permission, updates or inserts one row per
 * posted student, emails a parent for the four alert statuses, and redirects back with the same
 * filters so GET reloads the saved state.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TalriVan.Pages.Education.Attendance
{
    /// <summary>
    /// Page model whose bound filter properties carry the selection between GET, POST and the
    /// redirect back.
    /// </summary>
    public class IndexModel : PageModel
    {
        /// <summary>
        /// Supplies the "B2BDB" connection string; each handler creates its own connection and
        /// disposes it when the handler returns.
        /// </summary>
        private readonly IConfiguration _config;
        /// <summary>
        /// Checks the permission code each handler needs: ATTENDANCE_VIEW for GET and
        /// ATTENDANCE_CREATE for POST.
        /// </summary>
        private readonly PermissionService _permissionService;
        /// <summary>
        /// Used only by the POST handler to send alert emails.
        /// </summary>
        private readonly EmailService _emailService;

        public IndexModel(
            IConfiguration config,
            PermissionService permissionService,
            EmailService emailService)
        {
            _config = config;
            _permissionService = permissionService;
            _emailService = emailService;
        }

        /// <summary>
        /// Bound on both GET and POST; it defaults to today at midnight when the request does not
        /// supply it. The GET student join, the count query and the POST row lookup all compare
        /// against this exact value.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public DateTime AttendanceDate { get; set; } = DateTime.Today;

        /// <summary>
        /// Classes, sections, the count and the date list all wait on this filter, but the student
        /// list is loaded without it.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long? BusinessPeriodId { get; set; }

        /// <summary>
        /// Needed by the section list, the student list, the count and the date list.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long? ClassId { get; set; }

        /// <summary>
        /// Together with ClassId, this is enough for GET to load the student list.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long? SectionId { get; set; }

        public List<SelectListItem> BusinessPeriods { get; set; }
            = new List<SelectListItem>();

        public List<SelectListItem> Classes { get; set; }
            = new List<SelectListItem>();

        public List<SelectListItem> Sections { get; set; }
            = new List<SelectListItem>();

        /// <summary>
        /// Set only when all three filters are present, from ExistingAttendanceCount; otherwise it
        /// keeps false.
        /// </summary>
        public bool AttendanceAlreadyProvided { get; set; } = false;

        /// <summary>
        /// Stays 0 unless period, class and section are all supplied.
        /// </summary>
        public int ExistingAttendanceCount { get; set; } = 0;

        /// <summary>
        /// Distinct stored dates for the selected section, each formatted as yyyy-MM-dd text.
        /// </summary>
        public List<string> AttendanceDates { get; set; }
            = new();

        /// <summary>
        /// Unlike the filters, this has no SupportsGet, so GET fills it from the database and only
        /// POST binds it from the form.
        /// </summary>
        [BindProperty]
        public List<StudentAttendanceVM> Students { get; set; }
            = new List<StudentAttendanceVM>();

        /// <summary>
        /// Each data block runs only when its filters are present, so an empty query string returns
        /// just the business period list.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {
            var hasPermission =
                await _permissionService.HasPermission(HttpContext, "ATTENDANCE_VIEW");

            if (!hasPermission)
                return RedirectToPage("/AccessDenied");

            // The permission check runs before this, so a user without permission is sent to
            // AccessDenied even when no company is in the session.
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            // The connection is never opened here, so Dapper opens and closes it around each query
            // in turn.
            using var con = new SqlConnection(_config.GetConnectionString("B2BDB"));


            // The ids are cast to text because SelectListItem.Value is a string; newest periods
            // come first by StartDate.
            BusinessPeriods = (await con.QueryAsync<SelectListItem>(
@"
SELECT
CAST(BusinessPeriodId AS VARCHAR) Value,
PeriodName Text
FROM BusinessPeriods
WHERE CompanyId=@CompanyId
ORDER BY StartDate DESC",
new { CompanyId = companyId })).ToList();


            if (BusinessPeriodId.HasValue)
            {
                // Classes are restricted to both the company and the chosen period, ordered by
                // DisplayOrder and then by name.
                Classes = (await con.QueryAsync<SelectListItem>(
    @"
SELECT
    CAST(ClassId AS VARCHAR) AS Value,
    ClassName AS Text
FROM Classes
WHERE CompanyId = @CompanyId
  AND BusinessPeriodId = @BusinessPeriodId
ORDER BY DisplayOrder, ClassName",
    new
    {
        CompanyId = companyId,
        BusinessPeriodId = BusinessPeriodId.Value
    }
)).ToList();
            }
            if (BusinessPeriodId.HasValue && ClassId.HasValue)
            {
                // Sections require both period and class and are ordered by name.
                Sections = (await con.QueryAsync<SelectListItem>(
    @"
SELECT
    CAST(SectionId AS VARCHAR) AS Value,
    SectionName AS Text
FROM Sections
WHERE CompanyId = @CompanyId
  AND BusinessPeriodId = @BusinessPeriodId
  AND ClassId = @ClassId
ORDER BY SectionName",
    new
    {
        CompanyId = companyId,
        BusinessPeriodId = BusinessPeriodId.Value,
        ClassId = ClassId.Value
    }
)).ToList();
            }

            if (ClassId.HasValue && SectionId.HasValue)
            {
                // The LEFT JOIN keeps students with no record for the date; ISNULL makes their
                // Status read Present, while InTime, OutTime and Remarks stay null. The join
                // matches on company, student and date only, not on class, section or period.
                // CONCAT leaves out a blank middle or last name, so parts First, '' and Last give
                // "First Last". Ordering by TRY_CAST sorts numeric roll numbers as numbers, so 2
                // precedes 10. Non-numeric roll numbers become NULL, sort first, and fall back to
                // text order.
                Students = (await con.QueryAsync<StudentAttendanceVM>(
    @"

SELECT

    S.StudentId,

    S.RollNo,

    CONCAT(
        A.FirstName,
        CASE
            WHEN A.MiddleName IS NULL OR A.MiddleName = '' THEN ''
            ELSE ' ' + A.MiddleName
        END,
        CASE
            WHEN A.LastName IS NULL OR A.LastName = '' THEN ''
            ELSE ' ' + A.LastName
        END
    ) AS StudentName,

    ISNULL(AT.Status,'Present') AS Status,
AT.InTime,
AT.OutTime,
    AT.Remarks

FROM Students S

INNER JOIN Admissions A
    ON S.AdmissionId = A.AdmissionId

LEFT JOIN Attendance AT
    ON AT.CompanyId = S.CompanyId
    AND AT.AttendanceType = 'Student'
    AND AT.ReferenceId = S.StudentId
    AND AT.AttendanceDate = @AttendanceDate

WHERE
    S.CompanyId = @CompanyId
    AND S.ClassId = @ClassId
    AND S.SectionId = @SectionId
    AND S.Status = 'Active'

ORDER BY
    TRY_CAST(S.RollNo AS INT),
    S.RollNo;",
    new
    {
        CompanyId = companyId,
        ClassId = ClassId.Value,
        SectionId = SectionId.Value,
        AttendanceDate
    }
)).ToList();
            }

            if (BusinessPeriodId.HasValue &&
    ClassId.HasValue &&
    SectionId.HasValue)
            {
                // Unlike the student join, this count is limited by period, class and section as
                // well as by the date.
                ExistingAttendanceCount =
                    await con.ExecuteScalarAsync<int>(
                        @"
SELECT COUNT(*)
FROM Attendance
WHERE CompanyId = @CompanyId
  AND AttendanceType = 'Student'
  AND BusinessPeriodId = @BusinessPeriodId
  AND ClassId = @ClassId
  AND SectionId = @SectionId
  AND AttendanceDate = @AttendanceDate",
                        new
                        {
                            CompanyId = companyId,
                            BusinessPeriodId = BusinessPeriodId.Value,
                            ClassId = ClassId.Value,
                            SectionId = SectionId.Value,
                            AttendanceDate
                        }
                    );

                AttendanceAlreadyProvided =
                    ExistingAttendanceCount > 0;

                // Covers every date for this section and period, not just the selected one, in
                // ascending order.
                var dates =
                    await con.QueryAsync<DateTime>(
                        @"
SELECT DISTINCT AttendanceDate
FROM Attendance
WHERE CompanyId = @CompanyId
  AND AttendanceType = 'Student'
  AND BusinessPeriodId = @BusinessPeriodId
  AND ClassId = @ClassId
  AND SectionId = @SectionId
ORDER BY AttendanceDate",
                        new
                        {
                            CompanyId = companyId,
                            BusinessPeriodId = BusinessPeriodId.Value,
                            ClassId = ClassId.Value,
                            SectionId = SectionId.Value
                        });

                // The date is formatted as text here so the page receives plain strings.
                AttendanceDates =
                    dates
                    .Select(x => x
                    .ToString("yyyy-MM-dd"))
                    .ToList();
            }

            return Page();
        }
        /// <summary>
        /// Writes one row per posted student, then sends the alert emails. No transaction is used,
        /// so an exception partway through leaves earlier students' rows already written.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()
        {
            var hasPermission =
                await _permissionService.HasPermission(HttpContext, "ATTENDANCE_CREATE");

            if (!hasPermission)
                return RedirectToPage("/AccessDenied");

            // Both ids come from the session; the user id is stored as CreatedBy on inserts and as
            // UpdatedBy on updates.
            var companyId = HttpContext.Session.GetInt32("CompanyId");
            var userId = HttpContext.Session.GetInt32("UserId");

            if (companyId == null || userId == null)
                return RedirectToPage("/Login");

            using var con =
                new SqlConnection(_config.GetConnectionString("B2BDB"));

            // Opened once so the per-student lookup, write and contact queries reuse this single
            // open connection.
            await con.OpenAsync();

            // These counters decide the TempData message. A student whose status triggers no alert
            // adds to neither.
            int emailSentCount = 0;
            int emailFailedCount = 0;

            // An empty posted list writes nothing and falls through to the plain success message.
            foreach (var student in Students)
            {
                // An existing row is matched by company, type, student and date only. A record
                // made under another class or section for the same day is therefore updated rather
                // than duplicated. The scalar comes back null when no row matches.
                var existingAttendanceId =
                    await con.ExecuteScalarAsync<long?>(
                        @"
SELECT AttendanceId
FROM Attendance
WHERE CompanyId=@CompanyId
AND AttendanceType='Student'
AND ReferenceId=@ReferenceId
AND AttendanceDate=@AttendanceDate",
                        new
                        {
                            CompanyId = companyId,
                            ReferenceId = student.StudentId,
                            AttendanceDate = AttendanceDate
                        });

                if (existingAttendanceId != null)
                {
                    // Only the status, times, remarks and audit columns change, so the row keeps
                    // its original period, class and section. UpdatedAt is taken from the database
                    // server's UTC clock.
                    await con.ExecuteAsync(
                        @"
UPDATE Attendance
SET
    Status=@Status,
    InTime=@InTime,
    OutTime=@OutTime,
    Remarks=@Remarks,
    UpdatedBy=@UpdatedBy,
    UpdatedAt=SYSUTCDATETIME()
WHERE AttendanceId=@AttendanceId",
                        new
                        {
                            AttendanceId = existingAttendanceId,
                            student.Status,
                            student.InTime,
                            student.OutTime,
                            student.Remarks,
                            UpdatedBy = userId
                        });
                }
                else
                {
                    // Period, class and section come from the bound filter properties, so their
                    // posted values, null included, are stored as given.
                    await con.ExecuteAsync(
                        @"
INSERT INTO Attendance
(
    CompanyId,
    AttendanceType,
    ReferenceId,
    BusinessPeriodId,
    AttendanceDate,
    ClassId,
    SectionId,
    Status,
    InTime,
    OutTime,
    Remarks,
    CreatedBy
)
VALUES
(
    @CompanyId,
    'Student',
    @ReferenceId,
    @BusinessPeriodId,
    @AttendanceDate,
    @ClassId,
    @SectionId,
    @Status,
    @InTime,
    @OutTime,
    @Remarks,
    @CreatedBy
)",
                        new
                        {
                            CompanyId = companyId,
                            ReferenceId = student.StudentId,
                            BusinessPeriodId,
                            AttendanceDate = AttendanceDate,
                            ClassId,
                            SectionId,
                            student.Status,
                            student.InTime,
                            student.OutTime,
                            student.Remarks,
                            CreatedBy = userId
                        });
                }

                // These comparisons are exact and case-sensitive; Present, or any other text,
                // sends no email.
                if (student.Status == "Absent" ||
                    student.Status == "Late" ||
                    student.Status == "Half Day" ||
                    student.Status == "Leave")
                {
                    // Any exception from the contact lookup or the send is counted as a failure,
                    // so the loop moves on to the remaining students.
                    try
                    {
                        // The contact row is dynamic, so its columns are read by name below
                        // without compile-time checks.
                        var parentContact =
                            await con.QueryFirstOrDefaultAsync<dynamic>(
                                @"
SELECT TOP 1
    A.FirstName,
    A.MiddleName,
    A.LastName,
    A.FatherEmail,
    A.MotherEmail,
    A.GuardianEmail
FROM Students S
INNER JOIN Admissions A
    ON S.AdmissionId = A.AdmissionId
WHERE S.StudentId = @StudentId
  AND S.CompanyId = @CompanyId",
                                new
                                {
                                    student.StudentId,
                                    CompanyId = companyId
                                });

                        // The first non-blank address wins: father, then mother, then guardian.
                        // The chosen address is trimmed.
                        string recipientEmail = null;

                        if (parentContact != null && !string.IsNullOrWhiteSpace(parentContact.FatherEmail))
                        {
                            recipientEmail = parentContact.FatherEmail.Trim();
                        }
                        else if (parentContact != null && !string.IsNullOrWhiteSpace(parentContact.MotherEmail))
                        {
                            recipientEmail = parentContact.MotherEmail.Trim();
                        }
                        else if (parentContact != null && !string.IsNullOrWhiteSpace(parentContact.GuardianEmail))
                        {
                            recipientEmail = parentContact.GuardianEmail.Trim();
                        }

                        // A student with no usable address, or no contact row at all, counts as a
                        // failed notification.
                        if (!string.IsNullOrWhiteSpace(recipientEmail))
                        {
                            // Null or blank name parts are dropped before joining, so a missing
                            // middle name leaves no double space.
                            string studentName =
                                string.Join(
                                    " ",
                                    new[]
                                    {
                        (string)parentContact.FirstName,
                        (string)parentContact.MiddleName,
                        (string)parentContact.LastName
                                    }.Where(x => !string.IsNullOrWhiteSpace(x))
                                ).Trim();

                            var emailSubject = $"Attendance Alert - {studentName}";
                            // Each TimeSpan is added to today's date only so it can be formatted
                            // on a 12-hour clock; 14:30 gives "02:30 PM". A null time shows "-".
                            var inTimeDisplay = student.InTime.HasValue ? DateTime.Today.Add(student.InTime.Value).ToString("hh:mm tt") : "-";
                            var outTimeDisplay = student.OutTime.HasValue ? DateTime.Today.Add(student.OutTime.Value).ToString("hh:mm tt") : "-";
                            // The name, status and times are interpolated straight into the HTML,
                            // and the date is shown as dd MMM yyyy.
                            var emailBody = $@"
<div style='font-family:Segoe UI,Arial,sans-serif;
            max-width:700px;
            margin:auto;
            border:1px solid #e5e7eb;
            border-radius:10px;
            overflow:hidden'>

    <div style='background:#0d6efd;
                color:white;
                padding:20px;
                text-align:center'>

        <h2 style='margin:0'>
            Student Attendance Alert
        </h2>

    </div>

    <div style='padding:30px;
                background:#ffffff'>

        <p>Dear Parent / Guardian,</p>

        <p>
            This is to inform you that
            <strong>{studentName}</strong>
            was marked
            <strong>{student.Status}</strong>
            on
            <strong>{AttendanceDate:dd MMM yyyy}</strong>.
        </p>

        <table style='width:100%;
                      border-collapse:collapse;
                      margin:20px 0'>

            <tr>
                <td style='padding:10px;
                           border:1px solid #dee2e6;
                           font-weight:bold'>
                    Student
                </td>

                <td style='padding:10px;
                           border:1px solid #dee2e6'>
                    {studentName}
                </td>
            </tr>

            <tr>
                <td style='padding:10px;
                           border:1px solid #dee2e6;
                           font-weight:bold'>
                    Date
                </td>

                <td style='padding:10px;
                           border:1px solid #dee2e6'>
                    {AttendanceDate:dd MMM yyyy}
                </td>
            </tr>

            <tr>
                <td style='padding:10px;
                           border:1px solid #dee2e6;
                           font-weight:bold'>
                    Status
                </td>

                <td style='padding:10px;
                           border:1px solid #dee2e6'>
                    {student.Status}
                </td>
            </tr>

            <tr>
                <td style='padding:10px;
                           border:1px solid #dee2e6;
                           font-weight:bold'>
                    In Time
                </td>

                <td style='padding:10px;
                           border:1px solid #dee2e6'>
                    {inTimeDisplay}
                </td>
            </tr>

            <tr>
                <td style='padding:10px;
                           border:1px solid #dee2e6;
                           font-weight:bold'>
                    Out Time
                </td>

                <td style='padding:10px;
                           border:1px solid #dee2e6'>
                    {outTimeDisplay}
                </td>
            </tr>

        </table>

        <p>
            Please contact the school if you have any questions.
        </p>

        <p>
            Regards,<br />
            <strong>School Administration</strong>
        </p>

    </div>
</div>";

                            // The sent counter rises only when SendEmailAsync returns without
                            // throwing.
                            await _emailService.SendEmailAsync(recipientEmail, emailSubject, emailBody);
                            emailSentCount++;
                        }
                        else
                        {
                            emailFailedCount++;
                        }
                    }
                    catch
                    {
                        emailFailedCount++;
                    }
                }
            }

            // With 3 sent and 1 failed, the first branch reports both numbers. When nothing was
            // sent, the failed message gives no count.
            if (emailSentCount > 0 && emailFailedCount > 0)
            {
                TempData["Success"] = $"Attendance saved successfully. {emailSentCount} parent notification(s) sent. {emailFailedCount} notification(s) could not be sent.";
            }
            else if (emailSentCount > 0)
            {
                TempData["Success"] = $"Attendance saved successfully. {emailSentCount} parent notification(s) sent.";
            }
            else if (emailFailedCount > 0)
            {
                TempData["Success"] = "Attendance saved successfully. Some parent notifications could not be sent.";
            }
            else
            {
                TempData["Success"] = "Attendance saved successfully.";
            }
            // Redirects back to this page with the filters in the query string, so GET reloads the
            // saved statuses and counts.
            return RedirectToPage(new
            {
                BusinessPeriodId,
                ClassId,
                SectionId,
                AttendanceDate = AttendanceDate
            });
        }

        /// <summary>
        /// Serves both as the Dapper row type for the GET student query and as the form model bound
        /// on POST.
        /// </summary>
        public class StudentAttendanceVM
        {
            public long StudentId { get; set; }

            public string RollNo { get; set; } = "";

            public string StudentName { get; set; } = "";

            /// <summary>
            /// Defaults to Present, matching the ISNULL default used in the student query.
            /// </summary>
            public string Status { get; set; } = "Present";

            public string? Remarks { get; set; }

            /// <summary>
            /// Nullable so that a blank time input binds as null and is stored as null.
            /// </summary>
            public TimeSpan? InTime { get; set; }


            public TimeSpan? OutTime { get; set; }
        }
    }
}
