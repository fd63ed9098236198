/*
 * Runs the exam results page: it shows results for a chosen exam, class and section, and lets the
 * user process them, publish them, or email each student's result to a parent. Selections arrive
 * as bound query or form values. Every handler checks a permission code and reads CompanyId from
 * session, and every query and service call is scoped to that company. The GET handler may fill in
 * the business period and exam type from the exam, then loads the dropdowns and, once exam, class
 * and section are all set, the result rows. The action POST handlers validate the selections, call
 * the result or email service, put the outcome in TempData and redirect back to GET with the
 * selections as route values, so the page is rebuilt from them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;

using Microsoft.Data.SqlClient;

using Microsoft.Extensions.Configuration;

using Dapper;

using TalriVan.Models.Education;
using TalriVan.Services;

namespace TalriVan.Pages.Education.Results
{
    /// <summary>
    /// Razor page model whose bound selection properties drive both the dropdown filters and the
    /// result lookup. The select lists and Results start empty and are filled only by the GET
    /// handler.
    /// </summary>
    public class IndexModel : PageModel
    {
        /// <summary>
        /// Read only through Connection, so each database block uses the same connection string.
        /// </summary>
        private readonly IConfiguration _config;
        private readonly ResultService _resultService;
        private readonly PermissionService _permissionService;
        private readonly EmailService _emailService;

        /// <summary>
        /// Filled by LoadDropdowns with the company's periods, newest StartDate first; Value holds
        /// the id as text.
        /// </summary>
        public List<SelectListItem> BusinessPeriods { get; set; }
            = new();

        /// <summary>
        /// Fixed list built in LoadDropdowns; its Value strings are matched against
        /// Exams.ExamTypeItemId when the exam list is filtered.
        /// </summary>
        public List<SelectListItem> ExamTypes { get; set; }
            = new();

        public List<SelectListItem> Exams { get; set; }
            = new();

        public List<SelectListItem> Classes { get; set; }
            = new();

        public List<SelectListItem> Sections { get; set; }
            = new();

        /// <summary>
        /// Stays empty unless ExamId, ClassId and SectionId are all positive on GET, so the view
        /// can always enumerate it.
        /// </summary>
        public List<StudentResultVM> Results { get; set; }
            = new();

        /// <summary>
        /// All four dependencies come from dependency injection; the services hold the result,
        /// permission and email logic used by the handlers.
        /// </summary>
        public IndexModel(
            IConfiguration config,
            ResultService resultService,
            PermissionService permissionService,
            EmailService emailService)
        {
            _config = config;
            _resultService = resultService;
            _permissionService = permissionService;
            _emailService = emailService;
        }

        /// <summary>
        /// Evaluated on each access, so every new SqlConnection in this class reads the "B2BDB"
        /// connection string from configuration.
        /// </summary>
        private string Connection =>
            _config.GetConnectionString("B2BDB");

        /// <summary>
        /// SupportsGet lets these properties bind from the query string or route on GET, which is
        /// how the redirects from the POST handlers restore the selections; on POST they bind from
        /// the form.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long BusinessPeriodId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long ExamTypeId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long ExamId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long ClassId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long SectionId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long ExamScheduleId { get; set; }

        /// <summary>
        /// Order matters: permission, then company, then deriving missing filters, then dropdowns,
        /// then results. The dropdown queries read BusinessPeriodId and ExamTypeId, so those must
        /// be settled before LoadDropdowns runs.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {
            // The view permission is checked before the session is read, so a user without it goes
            // to AccessDenied even without a company in session.
            var hasViewPermission =
                await _permissionService
                    .HasPermission(
                        HttpContext,
                        "RESULT_VIEW");

            if (!hasViewPermission)
            {
                return RedirectToPage(
                    "/AccessDenied");
            }

            // GetInt32 yields null when the session has no CompanyId, and that sends the user to
            // Login; every later query needs the value.
            var companyId =
                HttpContext
                    .Session
                    .GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage(
                    "/Login");

            // =====================================================
            // AUTOMATICALLY DETERMINE BUSINESS PERIOD
            // AND EXAM TYPE WHEN ONLY ExamId IS AVAILABLE
            // =====================================================

            if (ExamId > 0 &&
                (BusinessPeriodId <= 0 ||
                 ExamTypeId <= 0))
            {
                // Runs only when an exam is known but its period or type is not. The POST
                // redirects never carry ExamTypeId, so after any action the type is re-derived
                // here from the exam.
                using (SqlConnection con =
                    new SqlConnection(
                        Connection))
                {
                    // The CompanyId condition means an exam id from another company returns no
                    // row, and then no filter is changed.
                    var examType =
                        await con.QueryFirstOrDefaultAsync<dynamic>(
                            @"
SELECT
    BusinessPeriodId,
    ExamTypeItemId
FROM Exams
WHERE CompanyId = @CompanyId
  AND ExamId = @ExamId",
                            new
                            {
                                CompanyId =
                                    companyId.Value,

                                ExamId
                            });

                    // A value the caller already supplied is never overwritten; only filters that
                    // are zero or negative are filled. Example: ExamId 42 with BusinessPeriodId 3
                    // and ExamTypeId 0 keeps period 3 and takes the type from the exam row.
                    if (examType != null)
                    {
                        if (BusinessPeriodId <= 0)
                        {
                            BusinessPeriodId =
                                (long)
                                examType
                                    .BusinessPeriodId;
                        }

                        if (ExamTypeId <= 0)
                        {
                            // Convert.ToInt64 turns whatever numeric type the dynamic row holds
                            // into long, for example an int column value 5 becomes 5L.
                            ExamTypeId =
                                Convert.ToInt64(
                                    examType
                                        .ExamTypeItemId);
                        }
                    }
                }
            }

            // Loads the lists after the filters are settled, so the exam list is narrowed to the
            // derived period and type and still contains the chosen exam.
            await LoadDropdowns(
                companyId.Value);

            // Results load only with all three keys positive; with any one missing the page shows
            // the dropdowns and an empty table.
            if (ExamId > 0 &&
                ClassId > 0 &&
                SectionId > 0)
            {
                Results =
                    await _resultService
                        .GetResults(
                            companyId.Value,
                            ExamId,
                            ClassId,
                            SectionId);
            }

            return Page();
        }

        /// <summary>
        /// Post-redirect-get: the posted selections become route values for the GET handler, which
        /// does the permission and session checks. ExamTypeId is passed here, unlike in the action
        /// handlers.
        /// </summary>
        public IActionResult OnPostSearch()
        {
            return RedirectToPage(
                new
                {
                    BusinessPeriodId,
                    ExamTypeId,
                    ExamId,
                    ClassId,
                    SectionId
                });
        }

        /// <summary>
        /// Processing needs its own permission code, separate from viewing and publishing.
        /// </summary>
        public async Task<IActionResult>
            OnPostProcessResultsAsync()
        {
            var hasProcessPermission =
                await _permissionService
                    .HasPermission(
                        HttpContext,
                        "RESULT_PROCESS");

            if (!hasProcessPermission)
            {
                return RedirectToPage(
                    "/AccessDenied");
            }

            // Same session rule as GET: no CompanyId means a redirect to Login before any
            // selection is validated.
            var companyId =
                HttpContext
                    .Session
                    .GetInt32("CompanyId");

            if (companyId == null)
            {
                return RedirectToPage(
                    "/Login");
            }

            // Checks run in the order exam, class, section, and only the first missing one is
            // reported, so a request with none set reports the examination.
            if (ExamId <= 0)
            {
                TempData["Error"] =
                    "Please select an Examination.";

                // The redirect keeps whatever was chosen, so the user returns to the same filters
                // with the error shown.
                return RedirectToPage(
                    new
                    {
                        BusinessPeriodId,
                        ExamId,
                        ClassId,
                        SectionId
                    });
            }

            if (ClassId <= 0)
            {
                TempData["Error"] =
                    "Please select a Class.";

                return RedirectToPage(
                    new
                    {
                        BusinessPeriodId,
                        ExamId,
                        ClassId,
                        SectionId
                    });
            }

            if (SectionId <= 0)
            {
                TempData["Error"] =
                    "Please select a Section.";

                return RedirectToPage(
                    new
                    {
                        BusinessPeriodId,
                        ExamId,
                        ClassId,
                        SectionId
                    });
            }

            ResultProcessVM result;

            // Any exception from processing is turned into one generic message, and the page
            // redirects instead of showing an error page.
            try
            {
                result =
                    await _resultService
                        .ProcessResults(
                            companyId.Value,
                            ExamId,
                            ClassId,
                            SectionId);
            }
            catch
            {
                // The exception text is not shown to the user; only this fixed message goes into
                // TempData.
                TempData["Error"] =
                    "Unable to process results. Please try again.";

                return RedirectToPage(
                    new
                    {
                        BusinessPeriodId,
                        ExamId,
                        ClassId,
                        SectionId
                    });
            }

            // A result that returned but reports failure passes its own Message to the page,
            // keeping it apart from the exception case above.
            if (!result.Success)
            {
                TempData["Error"] =
                    result.Message;

                return RedirectToPage(
                    new
                    {
                        BusinessPeriodId,
                        ExamId,
                        ClassId,
                        SectionId
                    });
            }

            // Success and failure both end with the same redirect; only the TempData key differs.
            TempData["Success"] =
                result.Message;

            return RedirectToPage(
                new
                {
                    BusinessPeriodId,
                    ExamId,
                    ClassId,
                    SectionId
                });
        }

        /// <summary>
        /// Publishing needs the RESULT_PUBLISH permission, and the same code also guards emailing
        /// parents below.
        /// </summary>
        public async Task<IActionResult>
            OnPostPublishResultsAsync()
        {
            var hasPublishPermission =
                await _permissionService
                    .HasPermission(
                        HttpContext,
                        "RESULT_PUBLISH");

            if (!hasPublishPermission)
            {
                return RedirectToPage(
                    "/AccessDenied");
            }

            var companyId =
                HttpContext
                    .Session
                    .GetInt32("CompanyId");

            if (companyId == null)
            {
                return RedirectToPage(
                    "/Login");
            }

            // With no exam selected the redirect carries no explicit selections, unlike the later
            // validation failures in this handler.
            if (ExamId <= 0)
            {
                TempData["Error"] =
                    "Please select an Examination.";

                return RedirectToPage();
            }

            // Class and section are checked together here, with one combined message when either
            // is missing.
            if (ClassId <= 0 ||
                SectionId <= 0)
            {
                TempData["Error"] =
                    "Please select Class and Section.";

                return RedirectToPage(
                    new
                    {
                        BusinessPeriodId,
                        ExamId,
                        ClassId,
                        SectionId
                    });
            }

            // Confirms that the chosen class and section have rows before publishing; with none,
            // the publish call is never made.
            var results =
                await _resultService
                    .GetResults(
                        companyId.Value,
                        ExamId,
                        ClassId,
                        SectionId);

            if (results.Count == 0)
            {
                TempData["Error"] =
                    "No results are available to publish.";

                return RedirectToPage(
                    new
                    {
                        BusinessPeriodId,
                        ExamId,
                        ClassId,
                        SectionId
                    });
            }

            // Only the company and exam are passed, so the scope of publishing is whatever the
            // service does for the whole exam; class and section serve only the check above.
            var rows =
                await _resultService
                    .PublishResults(
                        companyId.Value,
                        ExamId);

            // The row count from the service decides the message: any positive count counts as
            // success, zero as failure.
            if (rows > 0)
            {
                TempData["Success"] =
                    "Results published successfully.";
            }
            else
            {
                TempData["Error"] =
                    "Results could not be published.";
            }

            return RedirectToPage(
                new
                {
                    BusinessPeriodId,
                    ExamId,
                    ClassId,
                    SectionId
                });
        }

        /// <summary>
        /// Sends one HTML result email per student in the chosen exam, class and section, and
        /// reports sent and failed counts instead of stopping at the first failure.
        /// </summary>
        public async Task<IActionResult>
            OnPostEmailParentsAsync()
        {
            // Emailing is guarded by the publish permission, not a separate code.
            var hasPublishPermission =
                await _permissionService
                    .HasPermission(
                        HttpContext,
                        "RESULT_PUBLISH");

            if (!hasPublishPermission)
            {
                return RedirectToPage(
                    "/AccessDenied");
            }

            var companyId =
                HttpContext
                    .Session
                    .GetInt32("CompanyId");

            if (companyId == null)
            {
                return RedirectToPage(
                    "/Login");
            }

            if (ExamId <= 0)
            {
                TempData["Error"] =
                    "Please select an Examination.";

                return RedirectToPage(
                    new
                    {
                        BusinessPeriodId,
                        ExamId,
                        ClassId,
                        SectionId
                    });
            }

            if (ClassId <= 0)
            {
                TempData["Error"] =
                    "Please select a Class.";

                return RedirectToPage(
                    new
                    {
                        BusinessPeriodId,
                        ExamId,
                        ClassId,
                        SectionId
                    });
            }

            if (SectionId <= 0)
            {
                TempData["Error"] =
                    "Please select a Section.";

                return RedirectToPage(
                    new
                    {
                        BusinessPeriodId,
                        ExamId,
                        ClassId,
                        SectionId
                    });
            }

            // Emails are built from the same rows the page shows; if there are none, nothing is
            // sent and the user gets an error.
            var results =
                await _resultService
                    .GetResults(
                        companyId.Value,
                        ExamId,
                        ClassId,
                        SectionId);

            if (results.Count == 0)
            {
                TempData["Error"] =
                    "No results are available to email.";

                return RedirectToPage(
                    new
                    {
                        BusinessPeriodId,
                        ExamId,
                        ClassId,
                        SectionId
                    });
            }

            // Each student adds exactly one to either sentCount or failedCount, because sentCount
            // is raised only after the send returns and every failure path raises failedCount.
            // Their sum equals results.Count.
            int sentCount = 0;
            int failedCount = 0;

            // Collects one reason per failed student, prefixed with the student name, for the
            // final error message.
            var emailFailures =
                new List<string>();

            // One connection serves the lookup for every student; Dapper opens a closed connection
            // for each query and closes it again.
            using (SqlConnection con =
                new SqlConnection(
                    Connection))
            {
                foreach (var student in results)
                {
                    // A failure for one student is caught here, so the loop goes on to the next
                    // student.
                    try
                    {
                        // Reads the parents' names and emails and rebuilds the student's name,
                        // joining middle and last name with a space only when they are not null or
                        // empty. Example: "Asha", "", "Rao" gives "Asha Rao".
                        var details =
                            await con.QueryFirstOrDefaultAsync<dynamic>(
                                @"
SELECT TOP 1
       a.FatherName,
       a.FatherEmail,
       a.MotherName,
       a.MotherEmail,
       a.GuardianName,
       a.GuardianEmail,
       CONCAT(
           a.FirstName,
           CASE
               WHEN NULLIF(a.MiddleName, '') IS NOT NULL
                   THEN ' ' + a.MiddleName
               ELSE ''
           END,
           CASE
               WHEN NULLIF(a.LastName, '') IS NOT NULL
                   THEN ' ' + a.LastName
               ELSE ''
           END
       ) AS StudentName
FROM Students s
INNER JOIN Admissions a
    ON s.AdmissionId = a.AdmissionId
WHERE s.StudentId = @StudentId
  AND s.CompanyId = @CompanyId
",
                                new
                                {
                                    StudentId =
                                        student.StudentId,

                                    CompanyId =
                                        companyId.Value
                                });

                        // No matching student and admission row for this company counts as a
                        // failure with its own reason.
                        if (details == null)
                        {
                            failedCount++;

                            emailFailures.Add(
                                student.StudentName +
                                ": Student/parent record not found.");

                            continue;
                        }

                        // Picks the first non-blank address in the order father, mother, guardian.
                        // The guardian address is taken even when blank, so a student with all
                        // three blank reaches the blank check below.
                        string parentEmail =
                            !string.IsNullOrWhiteSpace(
                                details.FatherEmail)
                                ? details.FatherEmail
                                : (
                                    !string.IsNullOrWhiteSpace(
                                        details.MotherEmail)
                                        ? details.MotherEmail
                                        : details.GuardianEmail
                                );

                        // All three addresses blank means no email can be sent, which is counted
                        // as a failure.
                        if (string.IsNullOrWhiteSpace(
                            parentEmail))
                        {
                            failedCount++;

                            emailFailures.Add(
                                student.StudentName +
                                ": Parent email address not found.");

                            continue;
                        }

                        // Only the exact text "Pass" gives the green PASS label; any other value,
                        // including null or "pass", gives FAIL. The label is fixed markup and is
                        // inserted without encoding.
                        string resultStatus =
                            student.ResultStatus == "Pass"
                                ? "<span style='color:#198754;font-weight:bold;'>PASS</span>"
                                : "<span style='color:#dc3545;font-weight:bold;'>FAIL</span>";

                        // Every text value from a result row passes through EncodeHtml before
                        // going into the markup. Numbers use the "0.00" format in the current
                        // culture, so 456.5 shows as 456.50 and a percentage of 76.083 as 76.08%.
                        // The remarks block is added only when remarks are not blank.
                        string body = $@"
<!DOCTYPE html>

<html>

<head>

<meta charset='UTF-8' />

</head>

<body style='
    margin:0;
    padding:0;
    background:#f4f6f9;
    font-family:Arial,Helvetica,sans-serif;
'>

<div style='
    max-width:700px;
    margin:30px auto;
    background:white;
    border:1px solid #ddd;
    border-radius:10px;
    overflow:hidden;
'>

    <!-- HEADER -->

    <div style='
        background:#2563eb;
        color:white;
        padding:20px;
        text-align:center;
    '>

        <h2 style='margin:0;'>
            Examination Result
        </h2>

        <div style='
            margin-top:6px;
            font-size:14px;
        '>
            Sylevo Education
        </div>

    </div>


    <!-- STUDENT -->

    <div style='padding:25px;'>

        <p>
            Dear Parent / Guardian,
        </p>

        <p>
            Please find below the examination result of
            <strong>{EncodeHtml(student.StudentName)}</strong>.
        </p>


        <!-- STUDENT DETAILS -->

        <table style='
            width:100%;
            border-collapse:collapse;
            margin-top:20px;
        '>

            <tr>

                <td style='
                    padding:10px;
                    border:1px solid #ddd;
                    background:#f8f9fa;
                    font-weight:bold;
                '>
                    Student Name
                </td>

                <td style='
                    padding:10px;
                    border:1px solid #ddd;
                '>
                    {EncodeHtml(student.StudentName)}
                </td>

            </tr>


            <tr>

                <td style='
                    padding:10px;
                    border:1px solid #ddd;
                    background:#f8f9fa;
                    font-weight:bold;
                '>
                    Roll No
                </td>

                <td style='
                    padding:10px;
                    border:1px solid #ddd;
                '>
                    {EncodeHtml(student.RollNo)}
                </td>

            </tr>


            <tr>

                <td style='
                    padding:10px;
                    border:1px solid #ddd;
                    background:#f8f9fa;
                    font-weight:bold;
                '>
                    Examination
                </td>

                <td style='
                    padding:10px;
                    border:1px solid #ddd;
                '>
                    {EncodeHtml(student.ExamName)}
                </td>

            </tr>


            <tr>

                <td style='
                    padding:10px;
                    border:1px solid #ddd;
                    background:#f8f9fa;
                    font-weight:bold;
                '>
                    Class
                </td>

                <td style='
                    padding:10px;
                    border:1px solid #ddd;
                '>
                    {EncodeHtml(student.ClassName)}
                </td>

            </tr>


            <tr>

                <td style='
                    padding:10px;
                    border:1px solid #ddd;
                    background:#f8f9fa;
                    font-weight:bold;
                '>
                    Section
                </td>

                <td style='
                    padding:10px;
                    border:1px solid #ddd;
                '>
                    {EncodeHtml(student.SectionName)}
                </td>

            </tr>

        </table>


        <!-- RESULT -->

        <h3 style='
            margin-top:30px;
            margin-bottom:10px;
            color:#333;
        '>
            Result Summary
        </h3>


        <table style='
            width:100%;
            border-collapse:collapse;
        '>

            <tr>

                <td style='
                    padding:10px;
                    border:1px solid #ddd;
                    font-weight:bold;
                '>
                    Total Marks
                </td>

                <td style='
                    padding:10px;
                    border:1px solid #ddd;
                '>
                    {student.TotalMarks:0.00}
                </td>

            </tr>


            <tr>

                <td style='
                    padding:10px;
                    border:1px solid #ddd;
                    font-weight:bold;
                '>
                    Maximum Marks
                </td>

                <td style='
                    padding:10px;
                    border:1px solid #ddd;
                '>
                    {student.MaximumMarks:0.00}
                </td>

            </tr>


            <tr>

                <td style='
                    padding:10px;
                    border:1px solid #ddd;
                    font-weight:bold;
                '>
                    Percentage
                </td>

                <td style='
                    padding:10px;
                    border:1px solid #ddd;
                '>
                    {student.Percentage:0.00}%
                </td>

            </tr>


            <tr>

                <td style='
                    padding:10px;
                    border:1px solid #ddd;
                    font-weight:bold;
                '>
                    Grade
                </td>

                <td style='
                    padding:10px;
                    border:1px solid #ddd;
                    font-weight:bold;
                '>
                    {EncodeHtml(student.Grade)}
                </td>

            </tr>


            <tr>

                <td style='
                    padding:10px;
                    border:1px solid #ddd;
                    font-weight:bold;
                '>
                    Rank
                </td>

                <td style='
                    padding:10px;
                    border:1px solid #ddd;
                '>
                    {EncodeHtml(student.Rank)}
                </td>

            </tr>


            <tr>

                <td style='
                    padding:10px;
                    border:1px solid #ddd;
                    font-weight:bold;
                '>
                    Result
                </td>

                <td style='
                    padding:10px;
                    border:1px solid #ddd;
                '>
                    {resultStatus}
                </td>

            </tr>

        </table>


        <!-- SUBJECT STATISTICS -->

        <h3 style='
            margin-top:30px;
            margin-bottom:10px;
            color:#333;
        '>
            Subject Summary
        </h3>


        <table style='
            width:100%;
            border-collapse:collapse;
        '>

            <tr>

                <td style='
                    padding:10px;
                    border:1px solid #ddd;
                    text-align:center;
                '>
                    <strong>Total Subjects</strong><br />
                    {student.TotalSubjects}
                </td>

                <td style='
                    padding:10px;
                    border:1px solid #ddd;
                    text-align:center;
                '>
                    <strong>Passed</strong><br />
                    {student.PassedSubjects}
                </td>

                <td style='
                    padding:10px;
                    border:1px solid #ddd;
                    text-align:center;
                '>
                    <strong>Failed</strong><br />
                    {student.FailedSubjects}
                </td>

                <td style='
                    padding:10px;
                    border:1px solid #ddd;
                    text-align:center;
                '>
                    <strong>Absent</strong><br />
                    {student.AbsentSubjects}
                </td>

            </tr>

        </table>


        <!-- REMARKS -->

        {(
string.IsNullOrWhiteSpace(
    student.Remarks)
    ? ""
    : @"
        <div style='
            margin-top:25px;
            padding:15px;
            background:#f8f9fa;
            border-left:4px solid #2563eb;
        '>

            <strong>Remarks</strong>

            <p style='margin-bottom:0;'>
                " + EncodeHtml(student.Remarks) + @"
            </p>

        </div>
        "
)}


        <p style='
            margin-top:30px;
        '>
            The examination result has been processed and
            published by the school.
        </p>


        <p>
            Regards,<br />
            <strong>School Administration</strong>
        </p>

    </div>


    <!-- FOOTER -->

    <div style='
        padding:15px;
        background:#f8f9fa;
        border-top:1px solid #ddd;
        text-align:center;
        font-size:12px;
        color:#777;
    '>

        This is an automated email from Sylevo Education.

    </div>

</div>

</body>

</html>
";

                        // The address is trimmed before sending. The subject joins the student
                        // name as is, since the subject is not HTML.
                        await _emailService.SendEmailAsync(
                            parentEmail.Trim(),
                            "Examination Result - " +
                            student.StudentName,
                            body);

                        // Counted only after the send returns, so a send that throws is counted
                        // once, as a failure, in the catch below.
                        sentCount++;
                    }
                    catch (Exception ex)
                    {
                        // Send or query exceptions are recorded with their message text, which
                        // appears in the summary the user sees.
                        failedCount++;

                        emailFailures.Add(
                            student.StudentName +
                            ": " +
                            ex.Message);
                    }
                }
            }

            // All sent and none failed gives one success message with the count.
            if (sentCount > 0 &&
                failedCount == 0)
            {
                TempData["Success"] =
                    $"Results emailed successfully to {sentCount} parent(s).";
            }
            else if (
                sentCount > 0 &&
                failedCount > 0)
            {
                // A mixed outcome sets both keys. Example: 30 students with 27 sent and 3 failed
                // gives "27 result email(s) sent successfully." and an error starting "3 result
                // email(s) could not be sent." with the three reasons joined by " | ".
                TempData["Success"] =
                    $"{sentCount} result email(s) sent successfully.";

                TempData["Error"] =
                    $"{failedCount} result email(s) could not be sent. " +
                    string.Join(
                        " | ",
                        emailFailures);
            }
            else
            {
                // Reached only when nothing was sent, because results is not empty here and each
                // student counts as either sent or failed.
                TempData["Error"] =
                    "No result emails could be sent. " +
                    string.Join(
                        " | ",
                        emailFailures);
            }

            // Like the other action handlers, the redirect leaves out ExamTypeId, and OnGetAsync
            // takes it again from the exam.
            return RedirectToPage(
                new
                {
                    BusinessPeriodId,
                    ExamId,
                    ClassId,
                    SectionId
                });
        }

        /// <summary>
        /// Convert.ToString turns null into an empty string, so a missing value shows as blank;
        /// special characters become entities, so "A&amp;B" becomes "A&amp;amp;B".
        /// </summary>
        private static string EncodeHtml(object value)
        {
            return WebUtility.HtmlEncode(
                Convert.ToString(value));
        }

        /// <summary>
        /// Fills the select lists with one connection and four queries run one after another,
        /// filtered by the current bound values. A filter value of zero or less turns that filter
        /// off in the SQL.
        /// </summary>
        private async Task LoadDropdowns(
            long companyId)
        {
            using (SqlConnection con =
                new SqlConnection(
                    Connection))
            {
                // Ids are cast to nvarchar in SQL so Dapper can map them onto the string Value
                // property of SelectListItem by column alias.
                var businessPeriods =
                    await con.QueryAsync<SelectListItem>(
        @"

SELECT
    PeriodName AS Text,
    CAST(BusinessPeriodId AS nvarchar(20)) AS Value
FROM BusinessPeriods
WHERE CompanyId = @CompanyId
ORDER BY StartDate DESC

",
        new
        {
            CompanyId = companyId
        });

                BusinessPeriods =
                    businessPeriods.ToList();

                // The exam types are not read from the database; their Value strings are what the
                // user posts as ExamTypeId.
                ExamTypes =
        new List<SelectListItem>
        {
            new SelectListItem
            {
                Value = "1",
                Text = "Unit Test"
            },

            new SelectListItem
            {
                Value = "2",
                Text = "Weekly Test"
            },

            new SelectListItem
            {
                Value = "3",
                Text = "Monthly Test"
            },

            new SelectListItem
            {
                Value = "4",
                Text = "Quarterly"
            },

            new SelectListItem
            {
                Value = "5",
                Text = "Half Yearly"
            },

            new SelectListItem
            {
                Value = "6",
                Text = "Annual"
            },

            new SelectListItem
            {
                Value = "7",
                Text = "Practical"
            },

            new SelectListItem
            {
                Value = "8",
                Text = "Viva"
            }
        };

                // Each "@Param <= 0 OR column = @Param" pair makes that filter optional. Example:
                // period 0 and type 2 list every exam of the company whose ExamTypeItemId is 2,
                // newest StartDate first.
                var exams =
        await con.QueryAsync<SelectListItem>(
        @"

SELECT
    ExamName AS Text,
    CAST(ExamId AS nvarchar(20)) AS Value
FROM Exams
WHERE CompanyId = @CompanyId

AND (
        @BusinessPeriodId <= 0
        OR BusinessPeriodId = @BusinessPeriodId
    )

AND (
        @ExamTypeId <= 0
        OR ExamTypeItemId = @ExamTypeId
    )

ORDER BY StartDate DESC

",
        new
        {
            CompanyId = companyId,
            BusinessPeriodId,
            ExamTypeId
        });

                Exams = exams.ToList();

                // Classes are filtered only by business period, not by exam, and sorted by name.
                var classes =
                    await con.QueryAsync<SelectListItem>(
        @"

SELECT
    ClassName AS Text,
    CAST(ClassId AS nvarchar(20)) AS Value
FROM Classes
WHERE CompanyId = @CompanyId

AND (
        @BusinessPeriodId <= 0
        OR BusinessPeriodId = @BusinessPeriodId
    )

ORDER BY
     ClassName

",
        new
        {
            CompanyId = companyId,
            BusinessPeriodId
        });

                Classes =
                    classes.ToList();

                // Sections narrow to the selected class when ClassId is positive, and are ordered
                // by DisplayOrder with the name as tie-breaker.
                var sections =
                    await con.QueryAsync<SelectListItem>(
        @"

SELECT
    SectionName AS Text,
    CAST(SectionId AS nvarchar(20)) AS Value
FROM Sections
WHERE CompanyId = @CompanyId

AND (
        @BusinessPeriodId <= 0
        OR BusinessPeriodId = @BusinessPeriodId
    )

AND (
        @ClassId <= 0
        OR ClassId = @ClassId
    )

ORDER BY
    DisplayOrder,
    SectionName

",
        new
        {
            CompanyId = companyId,
            BusinessPeriodId,
            ClassId
        });

                // The list is materialized before the connection is disposed at the end of the
                // using block.
                Sections =
                    sections.ToList();
            }
        }
    }
}
