/*
 * Builds a library issue report for the signed-in company and supplies the option lists for its
 * filters. OnGetAsync resolves a company id from the session or the user's claims and sends the
 * user to login when none is found. It defaults the date range to the current month and opens one
 * SQL connection shared by three Dapper loads: students, books and the filtered issue rows.
 * Query-string filters bind into properties, are trimmed or turned to null, and are passed as
 * parameters; in the SQL a null parameter means no filter. Summary counts and the fine total are
 * then computed in memory from the loaded rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Dapper;

namespace TalriVan.Pages.Education.Reports
{
    /// <summary>
    /// Page model for the report; filter values come in on the query string and results go out
    /// through public properties read by the page.
    /// </summary>
    public class LibraryReportModel : PageModel
    {
        private readonly IConfiguration _configuration;

        public LibraryReportModel(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Bound on GET, so the report can be filtered and shared through the query string; a
        /// missing value leaves the property null.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public DateTime? FromDate { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime? ToDate { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? StudentId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? ItemId { get; set; }

        /// <summary>
        /// Either a stored issue status matched case-insensitively, or OVERDUE, which the SQL
        /// computes from the dates instead of reading the status column.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Status { get; set; }

        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        /// <summary>
        /// Option lists for the student and book filters, filled on every GET whatever filters are
        /// set.
        /// </summary>
        public List<StudentOption> Students { get; set; } = new();

        public List<BookOption> Books { get; set; } = new();

        public List<LibraryRow> Rows { get; set; } = new();

        /// <summary>
        /// Summary figures computed from Rows after filtering, so they describe only the rows
        /// shown, not the whole library.
        /// </summary>
        public int TotalIssues { get; set; }

        public int CurrentlyIssued { get; set; }

        public int ReturnedCount { get; set; }

        public int OverdueCount { get; set; }

        public decimal TotalFine { get; set; }

        public async Task<IActionResult> OnGetAsync()
        {
            // Zero means neither the session nor the claims held a positive id.
            var companyId = GetCompanyId();

            if (companyId <= 0)
            {
                return RedirectToPage("/Login");
            }

            // Only missing dates are defaulted; for example, on the 17th of a month FromDate
            // becomes the 1st of that month and ToDate becomes today.
            if (!FromDate.HasValue)
            {
                var today = DateTime.Today;

                FromDate =
                    new DateTime(
                        today.Year,
                        today.Month,
                        1
                    );
            }

            if (!ToDate.HasValue)
            {
                ToDate = DateTime.Today;
            }

            var connectionString =
                _configuration
                .GetConnectionString("B2BDB");

            // A missing connection string throws instead of redirecting, so the request fails with
            // an error.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new InvalidOperationException(
                    "B2BDB connection string was not found."
                );
            }

            await using var con =
                new SqlConnection(connectionString);

            // The connection is opened once and reused by the three loads, which are awaited one
            // after another because they share it.
            await con.OpenAsync();

            await LoadStudentsAsync(
                con,
                companyId
            );

            await LoadBooksAsync(
                con,
                companyId
            );

            await LoadReportAsync(
                con,
                companyId
            );

            return Page();
        }

        private async Task LoadStudentsAsync(
            SqlConnection con,
            long companyId
        )
        {
            // The student name is the admission first name plus the last name, and the space is
            // added only when the last name is not blank, so there is no trailing space. The LEFT
            // JOIN keeps students without an admission row, whose name is then empty, and a null
            // student status counts as not deleted.
            const string sql = @"

SELECT

    s.StudentId,

    s.StudentNo,

    LTRIM(RTRIM(
        ISNULL(a.FirstName, '') +
        CASE
            WHEN NULLIF(LTRIM(RTRIM(a.LastName)), '') IS NULL
                THEN ''
            ELSE
                ' ' + LTRIM(RTRIM(a.LastName))
        END
    )) AS StudentName

FROM dbo.Students s

LEFT JOIN dbo.Admissions a
    ON a.AdmissionId = s.AdmissionId
    AND a.CompanyId = s.CompanyId

WHERE

    s.CompanyId = @CompanyId

    AND ISNULL(s.Status, '') <> 'Deleted'

ORDER BY

    StudentName;

";

            var data =
                await con.QueryAsync<StudentOption>(

                    sql,

                    new
                    {
                        CompanyId = companyId
                    }
                );

            Students =
                data.ToList();
        }

        private async Task LoadBooksAsync(
            SqlConnection con,
            long companyId
        )
        {
            // DISTINCT collapses items with several copies into one option. Only items that have
            // at least one copy for this company are listed, and items flagged deleted are left
            // out.
            const string sql = @"

SELECT DISTINCT

    i.ItemId,

    i.ItemName,

    i.SKU

FROM dbo.LibraryBookCopies bc

INNER JOIN dbo.Items i
    ON i.ItemId = bc.ItemId
    AND i.CompanyId = bc.CompanyId

WHERE

    bc.CompanyId = @CompanyId

    AND ISNULL(i.IsDeleted, 0) = 0

ORDER BY

    i.ItemName;

";

            var data =
                await con.QueryAsync<BookOption>(

                    sql,

                    new
                    {
                        CompanyId = companyId
                    }
                );

            Books =
                data.ToList();
        }

        private async Task LoadReportAsync(
            SqlConnection con,
            long companyId
        )
        {
            // Each filter is written as "parameter IS NULL OR condition", so a null parameter
            // turns that filter off. The to-date test uses less than the next day, which makes
            // ToDate inclusive: with ToDate on the 10th, an issue at 23:59 on the 10th is kept.
            // OVERDUE means no return date and a due date before the server's current date. Search
            // matches a substring in any of the listed book, copy, student or staff columns.
            const string sql = @"

SELECT

    li.LibraryIssueId,

    li.BookCopyId,

    li.StudentId,

    li.StaffId,

    li.IssueDate,

    li.DueDate,

    li.ReturnDate,

    ISNULL(
        li.FineAmount,
        0
    ) AS FineAmount,

    li.Status,

    li.Remarks,


    /* =========================================================
       BOOK COPY
       ========================================================= */

    bc.CopyNumber,

    bc.Barcode,

    bc.ItemId,


    /* =========================================================
       BOOK
       ========================================================= */

    i.ItemName,

    i.SKU,


    /* =========================================================
       STUDENT
       ========================================================= */

    s.StudentNo,

    LTRIM(RTRIM(
        ISNULL(a.FirstName, '') +
        CASE
            WHEN NULLIF(
                LTRIM(RTRIM(a.LastName)),
                ''
            ) IS NULL
                THEN ''
            ELSE
                ' ' +
                LTRIM(RTRIM(a.LastName))
        END
    )) AS StudentName,


    /* =========================================================
       STAFF
       ========================================================= */

    st.StaffNo,

    u.FullName AS StaffName


FROM dbo.LibraryIssues li


INNER JOIN dbo.LibraryBookCopies bc

    ON bc.BookCopyId =
       li.BookCopyId

    AND bc.CompanyId =
        li.CompanyId


INNER JOIN dbo.Items i

    ON i.ItemId =
       bc.ItemId

    AND i.CompanyId =
        bc.CompanyId


LEFT JOIN dbo.Students s

    ON s.StudentId =
       li.StudentId

    AND s.CompanyId =
        li.CompanyId


LEFT JOIN dbo.Admissions a

    ON a.AdmissionId =
       s.AdmissionId

    AND a.CompanyId =
        s.CompanyId


LEFT JOIN dbo.Staff st

    ON st.StaffId =
       li.StaffId

    AND st.CompanyId =
        li.CompanyId


LEFT JOIN dbo.Users u

    ON u.UserId =
       st.UserId


WHERE

    li.CompanyId =
        @CompanyId


    /* =========================================================
       ISSUE DATE FROM
       ========================================================= */

    AND
    (
        @FromDate IS NULL

        OR li.IssueDate >=
           @FromDate
    )


    /* =========================================================
       ISSUE DATE TO
       ========================================================= */

    AND
    (
        @ToDate IS NULL

        OR li.IssueDate <
           DATEADD(
               DAY,
               1,
               @ToDate
           )
    )


    /* =========================================================
       STUDENT
       ========================================================= */

    AND
    (
        @StudentId IS NULL

        OR li.StudentId =
           @StudentId
    )


    /* =========================================================
       BOOK
       ========================================================= */

    AND
    (
        @ItemId IS NULL

        OR bc.ItemId =
           @ItemId
    )


    /* =========================================================
       STATUS
       ========================================================= */

    AND
    (
        @Status IS NULL

        OR @Status = ''

        OR
        (
            UPPER(@Status) = 'OVERDUE'

            AND li.ReturnDate IS NULL

            AND li.DueDate < CAST(GETDATE() AS DATE)
        )

        OR
        (
            UPPER(@Status) <> 'OVERDUE'

            AND UPPER(
                ISNULL(li.Status, '')
            ) =
            UPPER(@Status)
        )
    )


    /* =========================================================
       SEARCH
       ========================================================= */

    AND
    (
        @Search IS NULL

        OR @Search = ''

        OR i.ItemName LIKE
           '%' + @Search + '%'

        OR i.SKU LIKE
           '%' + @Search + '%'

        OR bc.CopyNumber LIKE
           '%' + @Search + '%'

        OR bc.Barcode LIKE
           '%' + @Search + '%'

        OR s.StudentNo LIKE
           '%' + @Search + '%'

        OR a.FirstName LIKE
           '%' + @Search + '%'

        OR a.LastName LIKE
           '%' + @Search + '%'

        OR st.StaffNo LIKE
           '%' + @Search + '%'

        OR u.FullName LIKE
           '%' + @Search + '%'
    )


ORDER BY

    li.IssueDate DESC,

    li.LibraryIssueId DESC;

";

            // Blank Status and Search become null so the SQL takes its no-filter branch. Dates are
            // reduced to their date part, so the from-date starts at midnight.
            var data =
                await con.QueryAsync<LibraryRow>(

                    sql,

                    new
                    {
                        CompanyId = companyId,

                        FromDate =
                            FromDate?.Date,

                        ToDate =
                            ToDate?.Date,

                        StudentId,

                        ItemId,

                        Status =
                            string.IsNullOrWhiteSpace(Status)
                            ? null
                            : Status.Trim(),

                        Search =
                            string.IsNullOrWhiteSpace(Search)
                            ? null
                            : Search.Trim()
                    }
                );

            // Rows arrive newest issue first, with the issue id breaking ties on the same date.
            Rows =
                data.ToList();


            /* =========================================================
               SUMMARY
               ========================================================= */

            TotalIssues =
                Rows.Count;

            // A row counts as returned if it has a return date or a status of RETURNED in any
            // letter case. A RETURNED row with no return date is also counted as currently issued
            // or overdue, so these three counts need not add up to TotalIssues.
            ReturnedCount =
                Rows.Count(x =>
                    x.ReturnDate.HasValue ||

                    string.Equals(
                        x.Status?.Trim(),
                        "RETURNED",
                        StringComparison.OrdinalIgnoreCase
                    )
                );

            // Rows with no return date are split between CurrentlyIssued and OverdueCount by
            // IsOverdue, so each unreturned row goes into exactly one of them.
            CurrentlyIssued =
                Rows.Count(x =>
                    !x.ReturnDate.HasValue &&
                    !IsOverdue(x)
                );

            OverdueCount =
                Rows.Count(x =>
                    IsOverdue(x)
                );

            // FineAmount is never null here because the SQL replaces a null fine with 0.
            TotalFine =
                Rows.Sum(x =>
                    x.FineAmount
                );
        }

        /// <summary>
        /// Only date parts are compared, so a book due today is not yet overdue. A returned row is
        /// never overdue, however late it came back.
        /// </summary>
        private static bool IsOverdue(
            LibraryRow row
        )
        {
            return
                !row.ReturnDate.HasValue &&
                row.DueDate.Date < DateTime.Today;
        }

        /// <summary>
        /// The session value is tried first and the CompanyId claim second. A value that is
        /// missing, not a number, or not positive falls through, and 0 is returned when neither
        /// source gives a valid id.
        /// </summary>
        private long GetCompanyId()
        {
            var sessionCompanyId =
                HttpContext
                    .Session
                    .GetString("CompanyId");

            if (long.TryParse(
                    sessionCompanyId,
                    out var sessionValue
                ) &&
                sessionValue > 0)
            {
                return sessionValue;
            }

            var claimValue =
                User.FindFirst("CompanyId")?.Value;

            if (long.TryParse(
                    claimValue,
                    out var claimCompanyId
                ) &&
                claimCompanyId > 0)
            {
                return claimCompanyId;
            }

            return 0;
        }

        /// <summary>
        /// Filled by Dapper, which matches the query's column aliases to these property names.
        /// </summary>
        public class StudentOption
        {
            public long StudentId { get; set; }

            public string StudentNo { get; set; } = "";

            public string StudentName { get; set; } = "";
        }

        public class BookOption
        {
            public long ItemId { get; set; }

            public string? SKU { get; set; }

            public string ItemName { get; set; } = "";
        }

        /// <summary>
        /// One issue record joined with its copy, book, student and staff details. The student and
        /// staff fields are nullable because those joins are LEFT joins and may find no match.
        /// </summary>
        public class LibraryRow
        {
            public long LibraryIssueId { get; set; }

            public long BookCopyId { get; set; }

            public long? StudentId { get; set; }

            public long? StaffId { get; set; }

            public DateTime IssueDate { get; set; }

            public DateTime DueDate { get; set; }

            public DateTime? ReturnDate { get; set; }

            public decimal FineAmount { get; set; }

            public string? Status { get; set; }

            public string? Remarks { get; set; }

            public string CopyNumber { get; set; } = "";

            public string? Barcode { get; set; }

            public long ItemId { get; set; }

            public string ItemName { get; set; } = "";

            public string? SKU { get; set; }

            public string? StudentNo { get; set; }

            public string? StudentName { get; set; }

            public string? StaffNo { get; set; }

            public string? StaffName { get; set; }
        }
    }
}
