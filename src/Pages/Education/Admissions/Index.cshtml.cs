/*
 * Lists, filters and pages one company's admission records, and moves each record through a status
 * workflow: Draft to Submitted, then Submitted to Approved or Rejected. Every handler first checks
 * a permission code through the permission service and then reads CompanyId from session. Every
 * query filters on that id, so a user only sees or changes their own company's rows. Approval runs
 * in one transaction that also creates a payer customer and a student linked to the admission.
 * Approval and rejection email the student when an address is on file, and each POST handler ends
 * with a redirect and reports its outcome through TempData.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Education.Admissions
{
    /// <summary>
    /// Each handler builds its own SqlConnection from the configured connection string, so no
    /// connection is shared between handlers or requests.
    /// </summary>
    public class IndexModel : PageModel
    {
        /// <summary>
        /// Supplies the connection string each handler opens its SqlConnection with.
        /// </summary>
        private readonly IConfiguration _config;
        /// <summary>
        /// Answers whether the current HttpContext holds a given permission code, and each handler
        /// asks it before touching session or database.
        /// </summary>
        private readonly PermissionService _permissionService;
        /// <summary>
        /// Used only after an approval or rejection has been saved, so a failed send never changes
        /// the stored status.
        /// </summary>
        private readonly EmailService _emailService;

        /// <summary>
        /// Filled by OnGetAsync with at most PageSize rows for the current page, and stays empty on
        /// POST requests.
        /// </summary>
        public List<AdmissionVM> Admissions { get; set; } = new();

        /// <summary>
        /// Bound from the query string on GET, and blank or whitespace means no text filter. Other
        /// text is wrapped in percent signs, so "Ana" matches any admission number, first name,
        /// last name or mobile containing "Ana".
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string Search { get; set; } = "";

        /// <summary>
        /// Requested page, bound from the query string. OnGetAsync clamps it into 1..TotalPages
        /// before computing the offset, so an out-of-range value still shows a real page.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;
        /// <summary>
        /// Fixed rows per page. It is not bound, so a request can't change it, and it is the
        /// divisor for TotalPages, so it must stay above zero.
        /// </summary>
        public int PageSize { get; set; } = 10;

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
        /// Count of matching admissions across all pages, taken with the same WHERE clause as the
        /// listed rows.
        /// </summary>
        public int TotalRecords { get; set; }

        /// <summary>
        /// Number of pages for TotalRecords at PageSize, and never less than 1 once OnGetAsync has
        /// set it.
        /// </summary>
        public int TotalPages { get; set; }

        /// <summary>
        /// Runs two queries that share one WHERE string: a COUNT that sizes the paging, then the
        /// page of rows. The paging values are settled between them because the second query's
        /// offset depends on the clamped PageNumber.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {
            // -------------------------------------------------
            // PERMISSION CHECK
            // -------------------------------------------------

            var allow = await _permissionService.HasPermission(
                HttpContext,
                "ADMISSIONS_VIEW"
            );

            // A missing permission sends the user away before any session or database work.
            if (!allow)
            {
                return RedirectToPage("/AccessDenied");
            }

            // -------------------------------------------------
            // COMPANY CHECK
            // -------------------------------------------------

            int? companyId =
                HttpContext.Session.GetInt32("CompanyId");

            // Without a company in session the queries have no scope, so the user is sent to log
            // in.
            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            // -------------------------------------------------
            // CONNECTION
            // -------------------------------------------------

            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB")
            );

            // -------------------------------------------------
            // COMMON WHERE
            // -------------------------------------------------

            string where = @"
WHERE a.CompanyId=@CompanyId";

            // -------------------------------------------------
            // SEARCH
            // -------------------------------------------------

            if (!string.IsNullOrWhiteSpace(Search))
            {
                where += @"
AND
(
    a.AdmissionNo LIKE @Search
    OR a.FirstName LIKE @Search
    OR a.LastName LIKE @Search
    OR a.StudentMobile LIKE @Search
)";
            }

            // -------------------------------------------------
            // COUNT
            // -------------------------------------------------

            string countSql = $@"
SELECT COUNT(*)
FROM Admissions a
{where}";

            // The same parameter object is sent whether or not the search clause was appended, and
            // when it wasn't, @Search simply goes unused.
            int totalRecords =
                await con.ExecuteScalarAsync<int>(
                    countSql,
                    new
                    {
                        CompanyId = companyId,
                        Search = $"%{Search}%"
                    });

            // -------------------------------------------------
            // PAGING
            // -------------------------------------------------

            TotalRecords = totalRecords;

            // Ceiling division: 23 records at 10 per page gives 2.3, which rounds up to 3 pages.
            TotalPages =
                (int)Math.Ceiling(
                    (double)TotalRecords / PageSize
                );

            // With no matching records the ceiling is 0. Forcing it to 1 keeps page 1 valid, so
            // the clamps below give PageNumber 1 and offset 0.
            if (TotalPages == 0)
                TotalPages = 1;

            // The upper clamp runs before the lower one, and since TotalPages is at least 1 here,
            // the result always lands in 1..TotalPages. For example, PageNumber 9 with 3 pages
            // becomes 3.
            if (PageNumber > TotalPages)
                PageNumber = TotalPages;

            if (PageNumber < 1)
                PageNumber = 1;

            // -------------------------------------------------
            // DATA
            // -------------------------------------------------

            string sql = $@"
SELECT

a.AdmissionId,

a.AdmissionNo,

a.AdmissionDate,

a.FirstName,

a.LastName,

c.ClassName,

s.SectionName,

a.StudentMobile,

a.Status

FROM Admissions a

INNER JOIN Classes c
ON a.ClassId=c.ClassId

LEFT JOIN Sections s
ON a.SectionId=s.SectionId

{where}

ORDER BY

a.AdmissionDate DESC,

a.AdmissionNo DESC

OFFSET @Offset ROWS

FETCH NEXT @PageSize ROWS ONLY";

            // The offset skips earlier pages: page 3 at size 10 gives (3-1)*10 = 20, so rows 21 to
            // 30 of the newest-first order come back. Ties on AdmissionDate are ordered by
            // AdmissionNo, which gives same-day rows a set order from page to page.
            var result =
                await con.QueryAsync<AdmissionVM>(
                    sql,
                    new
                    {
                        CompanyId = companyId,
                        Search = $"%{Search}%",
                        Offset = (PageNumber - 1) * PageSize,
                        PageSize = PageSize
                    });

            // Materialises the rows the view iterates over, and an empty page leaves an empty
            // list.
            Admissions = result.ToList();

            return Page();
        }


        /// <summary>
        /// Deletes one admission by id, but only within the session's company. An id from another
        /// company matches no row and is reported as not found.
        /// </summary>
        public async Task<IActionResult> OnPostDeleteAsync(long id)
        {
            // -------------------------------------------------
            // PERMISSION CHECK
            // -------------------------------------------------

            var allow = await _permissionService.HasPermission(
                HttpContext,
                "ADMISSIONS_DELETE"
            );

            if (!allow)
            {
                return RedirectToPage("/AccessDenied");
            }

            // -------------------------------------------------
            // COMPANY SESSION
            // -------------------------------------------------

            int? companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            // -------------------------------------------------
            // CONNECTION
            // -------------------------------------------------

            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB")
            );

            // -------------------------------------------------
            // DELETE
            // -------------------------------------------------

            var rows = await con.ExecuteAsync(@"
DELETE FROM Admissions
WHERE AdmissionId = @AdmissionId
AND CompanyId = @CompanyId;",
                new
                {
                    AdmissionId = id,
                    CompanyId = companyId.Value
                });

            // rows is 0 both when the id doesn't exist and when it belongs to a different company,
            // and both cases read as not found.
            if (rows > 0)
            {
                TempData["Success"] =
                    "Admission deleted successfully.";
            }
            else
            {
                TempData["Error"] =
                    "Admission not found.";
            }

            // A redirect with no route values sends the browser back to this page's GET handler,
            // which reloads the list and shows the TempData message.
            return RedirectToPage();
        }

        /// <summary>
        /// Moves a Draft admission to Submitted. The SELECT checks that the record exists in this
        /// company in Draft status, and the UPDATE repeats the same conditions so it only changes a
        /// row still in Draft.
        /// </summary>
        public async Task<IActionResult> OnPostSubmitAsync(long id)
        {
            // -------------------------------------------------
            // PERMISSION CHECK
            // -------------------------------------------------

            var allow = await _permissionService.HasPermission(
                HttpContext,
                "ADMISSIONS_SUBMIT"
            );

            if (!allow)
            {
                return RedirectToPage("/AccessDenied");
            }

            // -------------------------------------------------
            // COMPANY
            // -------------------------------------------------

            int? companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            // -------------------------------------------------
            // CONNECTION
            // -------------------------------------------------

            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB")
            );

            // -------------------------------------------------
            // VERIFY DRAFT
            // -------------------------------------------------

            var admission = await con.QueryFirstOrDefaultAsync(@"
SELECT
    AdmissionId,
    AdmissionNo,
    FirstName,
    LastName,
    StudentEmail
FROM Admissions
WHERE AdmissionId = @AdmissionId
AND CompanyId = @CompanyId
AND Status = 'Draft';",
new
{
    AdmissionId = id,
    CompanyId = companyId.Value
});

            // A missing record, a record in another company and a record not in Draft all give the
            // same message.
            if (admission == null)
            {
                TempData["Error"] =
                    "Unable to submit admission.";

                return RedirectToPage();
            }

            // -------------------------------------------------
            // UPDATE
            // -------------------------------------------------

            var rows = await con.ExecuteAsync(@"
UPDATE Admissions
SET
    Status = 'Submitted',
    UpdatedAt = SYSUTCDATETIME()
WHERE AdmissionId = @AdmissionId
AND CompanyId = @CompanyId
AND Status = 'Draft';",
new
{
    AdmissionId = id,
    CompanyId = companyId.Value
});

            // The status can change between the SELECT and this UPDATE. The Status = 'Draft'
            // condition then matches nothing and rows is 0.
            if (rows == 0)
            {
                TempData["Error"] =
                    "Unable to submit admission.";

                return RedirectToPage();
            }

            TempData["Success"] =
                "Admission submitted successfully.";

            return RedirectToPage();
        }

        /// <summary>
        /// Approves a Submitted admission and, in one transaction, marks it Approved, creates a
        /// payer customer and creates a Student linked to both. It needs UserId as well as
        /// CompanyId because the approver is written to UpdatedBy and to the student's CreatedBy.
        /// </summary>
        public async Task<IActionResult> OnPostApproveAsync(long id)
        {
            var allow = await _permissionService.HasPermission(
                HttpContext,
                "ADMISSIONS_APPROVE"
            );

            if (!allow)
                return RedirectToPage("/AccessDenied");

            int? companyId =
                HttpContext.Session.GetInt32("CompanyId");

            int? userId =
                HttpContext.Session.GetInt32("UserId");

            // Either missing id sends the user to log in, since both are used below as non-null
            // values.
            if (companyId == null || userId == null)
                return RedirectToPage("/Login");

            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB")
            );

            // Opened explicitly because BeginTransaction needs an open SqlConnection, whereas the
            // other handlers let Dapper open the connection for each command.
            await con.OpenAsync();

            // -------------------------------------------------
            // Validate Admission
            // -------------------------------------------------

            var admission = await con.QueryFirstOrDefaultAsync(@"
    SELECT
        AdmissionNo,
        FirstName,
        LastName,
        StudentEmail
    FROM Admissions
    WHERE AdmissionId = @AdmissionId
      AND CompanyId = @CompanyId
      AND Status = 'Submitted';",
                new
                {
                    AdmissionId = id,
                    CompanyId = companyId.Value
                });

            // This Submitted check runs before the transaction starts. The UPDATE inside repeats
            // it, so a status change in between makes rows 0 and rolls back.
            if (admission == null)
            {
                TempData["Error"] =
                    "Admission not found.";

                return RedirectToPage();
            }

            // Every command from here on passes tx, because SqlClient rejects commands on a
            // connection with a pending transaction unless they carry it.
            using var tx = con.BeginTransaction();

            try
            {
                // -------------------------------------------------
                // Approve Admission
                // -------------------------------------------------

                var rows = await con.ExecuteAsync(@"
UPDATE Admissions
SET Status='Approved',
    UpdatedBy=@UserId,
    UpdatedAt=SYSUTCDATETIME()
WHERE AdmissionId=@AdmissionId
AND CompanyId=@CompanyId
AND Status='Submitted';",
new
{
    AdmissionId = id,
    CompanyId = companyId.Value,
    UserId = userId.Value
},
tx);

                // Rolling back before the early return ends the transaction with no changes, and
                // the using statement then disposes it.
                if (rows == 0)
                {
                    tx.Rollback();

                    TempData["Error"] =
                        "Unable to approve admission.";

                    return RedirectToPage();
                }

                // -------------------------------------------------
                // Existing Student Check
                // -------------------------------------------------

                var existingStudent =
                    await con.ExecuteScalarAsync<int>(@"SELECT COUNT(*)
  FROM Students
  WHERE AdmissionId=@AdmissionId;",
                new { AdmissionId = id },
                tx);

                // If a student row already points to this admission, only the approval is
                // committed and no customer or student is made, so an admission never gets a
                // second student. Otherwise a payer customer is inserted first. Its name is the
                // trimmed FatherName if non-blank, else the student's names joined with blank
                // parts skipped (FirstName Ana, blank MiddleName, LastName Ray gives "Ana Ray"),
                // else 'Admission Payer'. Its code is 'CUS-' plus the next SeqCustomerCode value
                // padded to 8 digits, so 42 gives CUS-00000042.
                if (existingStudent > 0)
                {
                    tx.Commit();

                    TempData["Success"] =
                        "Student already exists.";

                    return RedirectToPage();
                }

                // -------------------------------------------------
                // Company Currency
                // -------------------------------------------------

                var currency = await con.ExecuteScalarAsync<string>(@"
SELECT TOP 1 c.CurrencyCode
FROM Companies comp
JOIN Currencies c
    ON comp.Country = c.CountryCode
WHERE comp.CompanyId = @CompanyId
AND c.IsActive = 1",
new { CompanyId = companyId.Value },
tx);
                // -------------------------------------------------
                // Create Payer Customer
                // -------------------------------------------------

                long customerId = await con.ExecuteScalarAsync<long>(@"
INSERT INTO Customers
(
    CompanyId,
    CustomerCode,
    CustomerName,
CustomerCategory,
    ContactPerson,
    Phone,
    Email,
    PaymentTerms,
    Currency,
    Status,
    CreatedAt,
 CreatedBy,
    UpdatedAt
)
OUTPUT INSERTED.CustomerId
SELECT
    CompanyId,

    'CUS-' + RIGHT('00000000' + CAST(NEXT VALUE FOR SeqCustomerCode AS VARCHAR),8),

    COALESCE(
        NULLIF(LTRIM(RTRIM(FatherName)), ''),
        NULLIF(
            LTRIM(RTRIM(
                CONCAT(
                    FirstName,
                    CASE
                        WHEN MiddleName IS NOT NULL
                             AND LTRIM(RTRIM(MiddleName)) <> ''
                        THEN ' ' + MiddleName
                        ELSE ''
                    END,
                    CASE
                        WHEN LastName IS NOT NULL
                             AND LTRIM(RTRIM(LastName)) <> ''
                        THEN ' ' + LastName
                        ELSE ''
                    END
                )
            )),
            ''
        ),
        'Admission Payer'
    ),

    'PAYER',

    COALESCE(
        NULLIF(LTRIM(RTRIM(FatherName)), ''),
        NULLIF(
            LTRIM(RTRIM(
                CONCAT(
                    FirstName,
                    CASE
                        WHEN MiddleName IS NOT NULL
                             AND LTRIM(RTRIM(MiddleName)) <> ''
                        THEN ' ' + MiddleName
                        ELSE ''
                    END,
                    CASE
                        WHEN LastName IS NOT NULL
                             AND LTRIM(RTRIM(LastName)) <> ''
                        THEN ' ' + LastName
                        ELSE ''
                    END
                )
            )),
            ''
        ),
        'Admission Payer'
    ),

    FatherMobile,

    FatherEmail,

    'Immediate',

  @Currency,

    'Active',

    SYSUTCDATETIME(),
    CreatedBy,
    SYSUTCDATETIME()

FROM Admissions
WHERE AdmissionId=@AdmissionId;",
new
{
    AdmissionId = id,
    Currency = currency
},
tx);



                // -------------------------------------------------
                // Create Student
                // -------------------------------------------------
                if (existingStudent == 0)
                {
                    // Links the new customer through customerId, which the customer INSERT's
                    // OUTPUT clause returned. It copies period, class, section and admission date
                    // from the admission and uses that date as JoiningDate too. StudentNo is
                    // 'STD_' plus the next Seq_StudentNo value padded to 9 digits, so 7 gives
                    // STD_000000007. The customer's Currency came from one active currency row for
                    // the company's country, and is null when none matches.
                    await con.ExecuteAsync(@"

INSERT INTO Students
(
    CompanyId,
    AdmissionId,
    CustomerId,
    StudentNo,
    RollNo,
    BusinessPeriodId,
    ClassId,
    SectionId,
    AdmissionDate,
    JoiningDate,
    Status,
    CreatedBy,
    CreatedAt
)

SELECT

CompanyId,

AdmissionId,
@CustomerId,
'STD_' +
RIGHT('000000000'+
CAST(NEXT VALUE FOR Seq_StudentNo AS VARCHAR(9)),9),

NULL,

BusinessPeriodId,

ClassId,

SectionId,

AdmissionDate,

AdmissionDate,

'Active',

@UserId,

SYSUTCDATETIME()

FROM Admissions

WHERE AdmissionId=@AdmissionId;",
new
{
    AdmissionId = id,
    CustomerId = customerId,
    UserId = userId.Value
},
tx);
                }

                // The commit comes before any email work, so the approval, customer and student
                // are saved whether or not the email goes out.
                tx.Commit();
                string? body = null;

                // StudentEmail comes from a dynamic row, so it is cast to string for the call to
                // bind to string.IsNullOrWhiteSpace. Without an address no email is sent and a
                // plain success message is set.
                if (!string.IsNullOrWhiteSpace(
    (string)admission.StudentEmail))
                {
                    // Trim drops the joining space when a name part is empty, so FirstName Ana
                    // with a null LastName gives "Ana".
                    string studentName =
    $"{admission.FirstName} {admission.LastName}".Trim();

                    body = $@"
<div style='font-family:Arial,sans-serif;padding:20px;'>

    <h2 style='color:#198754;'>
        Admission Approved
    </h2>

    <p>
        Dear {studentName},
    </p>

    <p>
        We are pleased to inform you that your admission
        application has been <strong>approved</strong>.
    </p>

    <table style='border-collapse:collapse;margin-top:15px;'>
        <tr>
            <td style='padding:8px 15px;font-weight:bold;'>
                Admission No
            </td>
            <td style='padding:8px 15px;'>
                {admission.AdmissionNo}
            </td>
        </tr>

        <tr>
            <td style='padding:8px 15px;font-weight:bold;'>
                Student
            </td>
            <td style='padding:8px 15px;'>
                {studentName}
            </td>
        </tr>

        <tr>
            <td style='padding:8px 15px;font-weight:bold;'>
                Status
            </td>
            <td style='padding:8px 15px;'>
                Approved
            </td>
        </tr>
    </table>

    <p style='margin-top:20px;'>
        Your admission has been successfully approved.
    </p>

    <p>
        Thank you.
    </p>

    <p>
        <strong>Sylevo Education</strong>
    </p>

</div>";

                    // A send failure is caught here and only changes the success message. It never
                    // reaches the outer catch and never undoes the approval.
                    try
                    {
                        await _emailService.SendEmailAsync(
                            (string)admission.StudentEmail,
                            $"Admission Approved - {admission.AdmissionNo}",
                            body!);

                        TempData["Success"] =
                            "Admission approved, Student created, and approval email sent successfully.";
                    }
                    catch
                    {
                        TempData["Success"] =
                            "Admission approved and Student created successfully, but the approval email could not be sent.";
                    }
                }
                else
                {
                    TempData["Success"] =
                        "Admission approved and Student created successfully.";
                }
            }
            catch
            {
                // Any failure before the commit, whether in the update, the student check, the
                // currency lookup or either insert, undoes all of them, and the exception is
                // rethrown rather than swallowed.
                tx.Rollback();
                throw;
            }

            return RedirectToPage();
        }

        /// <summary>
        /// Rejects a Submitted admission, guarded by the same ADMISSIONS_APPROVE permission as
        /// approval. It writes only the status change, with no transaction, and then emails the
        /// student as approval does.
        /// </summary>
        public async Task<IActionResult> OnPostRejectAsync(long id)
        {
            var allow = await _permissionService.HasPermission(
                HttpContext,
                "ADMISSIONS_APPROVE"
            );

            if (!allow)
                return RedirectToPage("/AccessDenied");

            int? companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB")
            );

            // Opened once so the SELECT and UPDATE below reuse one open connection.
            await con.OpenAsync();

            var admission = await con.QueryFirstOrDefaultAsync(@"
        SELECT
            AdmissionNo,
            FirstName,
            LastName,
            StudentEmail
        FROM Admissions
        WHERE AdmissionId = @AdmissionId
          AND CompanyId = @CompanyId
          AND Status = 'Submitted';",
                new
                {
                    AdmissionId = id,
                    CompanyId = companyId.Value
                });

            // A missing record, a record in another company and a record not in Submitted status,
            // including one already decided, all give this message.
            if (admission == null)
            {
                TempData["Error"] =
                    "Admission not found.";

                return RedirectToPage();
            }

            // Repeats the Submitted condition, so a status change since the SELECT leaves rows at
            // 0.
            var rows = await con.ExecuteAsync(@"
UPDATE Admissions
SET Status = 'Rejected',
    UpdatedAt = SYSUTCDATETIME()
WHERE AdmissionId = @AdmissionId
  AND CompanyId = @CompanyId
  AND Status = 'Submitted';",
                new
                {
                    AdmissionId = id,
                    CompanyId = companyId.Value
                });

            // No email is sent on this path, since the status was not changed.
            if (rows == 0)
            {
                TempData["Error"] =
                    "Unable to reject admission.";
            }
            else
            {
                string? body = null;

                // The same cast-to-string check as in approval. Without an address the rejection
                // is still saved and reported.
                if (!string.IsNullOrWhiteSpace((string)admission.StudentEmail))
                {
                    string studentName =
                        $"{admission.FirstName} {admission.LastName}".Trim();

                    body = $@"
<div style='font-family:Arial,sans-serif;padding:20px;'>

    <h2 style='color:#dc3545;'>
        Admission Application Update
    </h2>

    <p>
        Dear {studentName},
    </p>

    <p>
        We regret to inform you that your admission
        application has been <strong>rejected</strong>.
    </p>

    <table style='border-collapse:collapse;margin-top:15px;'>

        <tr>
            <td style='padding:8px 15px;font-weight:bold;'>
                Admission No
            </td>
            <td style='padding:8px 15px;'>
                {admission.AdmissionNo}
            </td>
        </tr>

        <tr>
            <td style='padding:8px 15px;font-weight:bold;'>
                Student
            </td>
            <td style='padding:8px 15px;'>
                {studentName}
            </td>
        </tr>

        <tr>
            <td style='padding:8px 15px;font-weight:bold;'>
                Status
            </td>
            <td style='padding:8px 15px;'>
                Rejected
            </td>
        </tr>

    </table>

    <p style='margin-top:20px;'>
        Please contact the school administration if you
        require further information.
    </p>

    <p>
        Thank you.
    </p>

    <p>
        <strong>Sylevo Education</strong>
    </p>

</div>";

                    // A failed send is caught and only changes the message, because the rejection
                    // is already stored.
                    try
                    {
                        await _emailService.SendEmailAsync(
                            (string)admission.StudentEmail,
                            $"Admission Rejected - {admission.AdmissionNo}",
                            body!);

                        TempData["Success"] =
                            "Admission rejected and rejection email sent successfully.";
                    }
                    catch
                    {
                        TempData["Success"] =
                            "Admission rejected successfully, but the rejection email could not be sent.";
                    }
                }
                else
                {
                    TempData["Success"] =
                        "Admission rejected successfully.";
                }
            }

            // Every outcome returns to the list through GET, so the TempData message is shown
            // there.
            return RedirectToPage();
        }
    }
}
