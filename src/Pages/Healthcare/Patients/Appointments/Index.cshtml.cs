/*
 * Lists one company's appointments as a page, with optional filters for search text, date and
 * status. OnGetAsync checks for a company id in the session and for the APPOINTMENT_VIEW
 * permission, then cleans up the bound query values. It then runs two queries that share one WHERE
 * clause: a count that sets TotalRecords and TotalPages, then an OFFSET/FETCH query for the
 * current page. Dapper maps the result columns by name onto the nested AppointmentViewModel.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Healthcare.Patients.Appointments
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        public List<AppointmentViewModel> Appointments { get; set; }
        = new();

        /// <summary>
        /// Bound from the query string on GET requests. OnGetAsync resets values below 1 to 1 and
        /// clamps values past the last page.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;
        /// <summary>
        /// Not bound, so every page holds 10 rows. It is both the divisor for TotalPages and the
        /// FETCH count.
        /// </summary>
        public int PageSize { get; set; } = 10;

        public IndexModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime? AppointmentDate { get; set; }

        [BindProperty(SupportsGet = true)]
        public string? Status { get; set; }

        public int TotalRecords { get; set; }
        public int TotalPages { get; set; }

        public async Task<IActionResult> OnGetAsync()
        {
            // Without a company id in the session, the handler redirects to login before any
            // permission check or database access.
            var companyId = HttpContext.Session
                .GetInt32("CompanyId");

            if (!companyId.HasValue)
            {
                return RedirectToPage("/Login");
            }

            bool canView =
                await _permissionService.HasPermission(
                    HttpContext,
                    "APPOINTMENT_VIEW");

            if (!canView)
            {
                return RedirectToPage(
                    "/AccessDenied");
            }

            // Blank or whitespace-only input becomes null, so the SQL "IS NULL" branch turns that
            // filter off. For example, "  " becomes null and matches every row.
            Search = Search?.Trim();

            if (string.IsNullOrWhiteSpace(Search))
            {
                Search = null;
            }

            Status = Status?.Trim();

            if (string.IsNullOrWhiteSpace(Status))
            {
                Status = null;
            }

            if (PageNumber < 1)
            {
                PageNumber = 1;
            }

            using var con =
                new SqlConnection(
                    _config.GetConnectionString(
                        "B2BDB"));

            // Both queries share this clause so the count and the page rows always agree. The join
            // through Items and Categories keeps only appointments whose department item sits in a
            // category named Department. Search is a substring match across patient code, first
            // and last name, doctor name and appointment number.
            var filterSql = @"

WHERE
    A.CompanyId = @CompanyId

    AND Ct.CategoryName = 'Department'

    AND
    (
        @Search IS NULL
        OR @Search = ''
        OR P.PatientCode LIKE '%' + @Search + '%'
        OR P.FirstName LIKE '%' + @Search + '%'
        OR P.LastName LIKE '%' + @Search + '%'
        OR D.DoctorName LIKE '%' + @Search + '%'
        OR A.AppointmentNo LIKE '%' + @Search + '%'
    )

    AND
    (
        @AppointmentDate IS NULL
        OR A.AppointmentDate = @AppointmentDate
    )

    AND
    (
        @Status IS NULL
        OR @Status = ''
        OR A.Status = @Status
    )
";

            // Uses the same inner joins as the page query so the filter columns resolve. The
            // Customers left join is left out because it adds no filter.
            TotalRecords =
                await con.ExecuteScalarAsync<int>(
                    $@"

SELECT COUNT(*)

FROM Appointments A

INNER JOIN Patients P
    ON A.PatientId = P.PatientId

INNER JOIN Doctors D
    ON A.DoctorId = D.DoctorId

INNER JOIN Items DP
    ON A.DepartmentId = DP.ItemId

INNER JOIN Categories Ct
    ON Ct.CategoryId = DP.CategoryId

{filterSql}

",
                    new
                    {
                        CompanyId =
                            companyId.Value,

                        Search,

                        AppointmentDate,

                        Status
                    });

            // For example, 23 records give 2.3, rounded up to 3 pages. Zero records give 0, which
            // Math.Max raises to 1, so TotalPages is never below 1.
            TotalPages =
                Math.Max(
                    1,
                    (int)Math.Ceiling(
                        TotalRecords
                        / (double)PageSize));

            if (PageNumber < 1)
            {
                PageNumber = 1;
            }

            // Pulls a page past the end back to the last page. For example, PageNumber 7 with 3
            // pages becomes 3 and shows the final rows instead of an empty page.
            if (TotalPages > 0 &&
                PageNumber > TotalPages)
            {
                PageNumber = TotalPages;
            }

            // For example, page 3 with PageSize 10 skips 20 rows.
            var skip =
                (PageNumber - 1)
                * PageSize;

            // Orders newest date and time first. AppointmentId DESC is the last tiebreaker, which
            // keeps row order fixed between requests so OFFSET paging neither repeats nor skips
            // rows. Appointments with no customer show "Self Pay" as the insurance company.
            var data =
                await con.QueryAsync<AppointmentViewModel>(
                    $@"

SELECT

    A.AppointmentId,

    A.AppointmentNo,

    A.AppointmentDate,

    A.AppointmentTime,

    A.TokenNo,

    A.VisitType,

    A.AppointmentType,

    A.Status,

    P.PatientCode,

    P.FirstName
        + ' '
        + ISNULL(P.LastName, '') AS PatientName,

    D.DoctorName,

    DP.ItemName AS DepartmentName,

    ISNULL(C.CustomerName, 'Self Pay')
        AS InsuranceCompany

FROM Appointments A

INNER JOIN Patients P
    ON A.PatientId = P.PatientId

INNER JOIN Doctors D
    ON A.DoctorId = D.DoctorId

INNER JOIN Items DP
    ON A.DepartmentId = DP.ItemId

INNER JOIN Categories Ct
    ON Ct.CategoryId = DP.CategoryId

LEFT JOIN Customers C
    ON A.CustomerId = C.CustomerId

{filterSql}

ORDER BY
    A.AppointmentDate DESC,
    A.AppointmentTime DESC,
    A.TokenNo,
    A.AppointmentId DESC

OFFSET @Offset ROWS
FETCH NEXT @PageSize ROWS ONLY

",
                    new
                    {
                        CompanyId =
                            companyId.Value,

                        Search,

                        AppointmentDate,

                        Status,

                        Offset = skip,

                        PageSize
                    });

            Appointments = data.ToList();

            return Page();
        }

        /// <summary>
        /// One row of the page query. Property names match the column names and aliases, such as
        /// PatientName and DepartmentName, which Dapper uses for mapping.
        /// </summary>
        public class AppointmentViewModel
        {
            public long AppointmentId { get; set; }

            public string AppointmentNo { get; set; } = "";

            public DateTime AppointmentDate { get; set; }

            public TimeSpan AppointmentTime { get; set; }

            /// <summary>
            /// Nullable because the column may be empty.
            /// </summary>
            public int? TokenNo { get; set; }

            public string PatientCode { get; set; }

            public string PatientName { get; set; }

            public string DoctorName { get; set; }

            public string DepartmentName { get; set; }

            public string VisitType { get; set; }

            public string AppointmentType { get; set; }

            public string InsuranceCompany { get; set; }

            public string Status { get; set; }
        }
    }
}
