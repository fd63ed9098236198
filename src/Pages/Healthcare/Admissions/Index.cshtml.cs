/*
 * Lists a company's patient admissions one page at a time, filtered by free-text search, admission
 * date and status. The GET handler redirects unless a session company id is present and the
 * ADMISSION_VIEW permission is held, then normalizes the bound filters and page number. One shared
 * WHERE clause feeds two queries on one connection: a count that sets the page totals and clamps
 * the page number, then a paged select whose rows fill Admissions for the view.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Healthcare.Admissions
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        public List<AdmissionViewModel> Admissions { get; set; } = new();

        /// <summary>
        /// Bound from the query string on GET; values below 1 are raised to 1, and values past the
        /// last page are lowered to it inside OnGetAsync.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;
        /// <summary>
        /// Not bound, so every request uses 10 rows per page; it is both the divisor for TotalPages
        /// and the FETCH size.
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
        public DateTime? AdmissionDate { get; set; }

        [BindProperty(SupportsGet = true)]
        public string? Status { get; set; }

        public int TotalRecords { get; set; }
        public int TotalPages { get; set; }

        public async Task<IActionResult> OnGetAsync()
        {
            // The session integer under "CompanyId" becomes the @CompanyId filter in both queries;
            // without it the user is sent to login before any permission check or database work.
            var employeeId =
                HttpContext.Session.GetInt32("CompanyId");

            if (employeeId == null)
            {
                return RedirectToPage("/Login");
            }
            if (!await _permissionService.HasPermission(
              HttpContext,
              "ADMISSION_VIEW"))
            {
                return RedirectToPage("/AccessDenied");
            }

            using var con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB")
                );

            // Blank or whitespace-only search and status become null so the SQL's IS NULL branch
            // skips those filters instead of matching on an empty pattern.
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


            // Reused by both the count and the page query so totals and rows are filtered
            // identically; every alias it names (A, P, D, RM, BD) must be joined in both. Search
            // matches substrings in admission number, patient code and names, doctor, room
            // category and bed item.
            string filterSql = @"

WHERE
    A.CompanyId = @CompanyId

    AND
    (
        @Search IS NULL
        OR @Search = ''

        OR A.PatientAdmissionNo LIKE '%' + @Search + '%'

        OR P.PatientCode LIKE '%' + @Search + '%'

        OR P.FirstName LIKE '%' + @Search + '%'

        OR P.LastName LIKE '%' + @Search + '%'

        OR D.DoctorName LIKE '%' + @Search + '%'

        OR RM.CategoryName LIKE '%' + @Search + '%'

        OR BD.ItemName LIKE '%' + @Search + '%'
    )

    AND
    (
        @AdmissionDate IS NULL
        OR A.AdmissionDate = @AdmissionDate
    )

    AND
    (
        @Status IS NULL
        OR @Status = ''
        OR A.Status = @Status
    )
";

            // Uses inner joins on patient, doctor, room and bed, so admissions missing any of
            // these are neither counted nor listed.
            int totalRecords =
                await con.ExecuteScalarAsync<int>(
                    @"

SELECT COUNT(*)

FROM PatientAdmissions A

INNER JOIN Patients P
    ON A.PatientId = P.PatientId

INNER JOIN Doctors D
    ON A.DoctorId = D.DoctorId

INNER JOIN Categories RM
    ON A.RoomId = RM.CategoryId

INNER JOIN Items BD
    ON A.BedId = BD.ItemId

" + filterSql + @"

",
                    new
                    {
                        CompanyId =
                            employeeId.Value,

                        Search,

                        AdmissionDate,

                        Status
                    });

            TotalRecords = totalRecords;

            // Always at least one page; e.g. 23 records at 10 per page gives ceil(2.3) = 3 pages,
            // and 0 records gives 1.
            TotalPages =
                Math.Max(
                    1,
                    (int)Math.Ceiling(
                        (double)TotalRecords /
                        PageSize));

            // A page number past the end, such as 5 when there are 3 pages, falls back to the last
            // page rather than returning an empty list.
            if (PageNumber > TotalPages)
            {
                PageNumber = TotalPages;
            }

            // Rows to skip; page 3 of size 10 skips 20.
            int offset =
                (PageNumber - 1) * PageSize;


            // Department is a left join, so a missing department only leaves DepartmentName null;
            // the ORDER BY ends with the admission id so rows tied on date and time page in a
            // stable order.
            var result =
                await con.QueryAsync<AdmissionViewModel>(

                    @"

SELECT

    A.PatientAdmissionId AS AdmissionId,

    A.PatientAdmissionNo AS AdmissionNo,

    A.AdmissionDate,

    A.AdmissionTime,

    A.AdmissionType,

    A.Status,

    P.PatientCode,

    P.FirstName
        + ' '
        + ISNULL(P.LastName, '') AS PatientName,

    D.DoctorName,

    DP.ItemName AS DepartmentName,

    RM.CategoryName AS RoomNo,

    BD.ItemName AS BedNo

FROM PatientAdmissions A

INNER JOIN Patients P
    ON A.PatientId = P.PatientId

INNER JOIN Doctors D
    ON A.DoctorId = D.DoctorId

INNER JOIN Categories RM
    ON A.RoomId = RM.CategoryId

INNER JOIN Items BD
    ON A.BedId = BD.ItemId

LEFT JOIN Items DP
    ON A.DepartmentId = DP.ItemId

" + filterSql + @"

ORDER BY

    A.AdmissionDate DESC,
    A.AdmissionTime DESC,
    A.PatientAdmissionId DESC

OFFSET @Offset ROWS

FETCH NEXT @PageSize ROWS ONLY

",
                    new
                    {
                        CompanyId =
                            employeeId.Value,

                        Search,

                        AdmissionDate,

                        Status,

                        Offset = offset,

                        PageSize
                    });

            Admissions = result.ToList();

            return Page();
        }

        /// <summary>
        /// Dapper fills these by column alias, so each SQL alias must match a property name here.
        /// </summary>
        public class AdmissionViewModel
        {
            public long AdmissionId { get; set; }

            public string AdmissionNo { get; set; } = "";

            public DateTime AdmissionDate { get; set; }

            public TimeSpan AdmissionTime { get; set; }

            public string? AdmissionType { get; set; }

            public string? PatientCode { get; set; }

            public string? PatientName { get; set; }

            public string? DoctorName { get; set; }

            public string? DepartmentName { get; set; }

            public string? BedNo { get; set; }

            public string? Status { get; set; }

            public string? RoomNo { get; set; }
        }
    }
}
