/*
 * Lists one company's students, with search and paging, and forwards to per-student document
 * pages. The GET handler reads the company from session, checks the STUDENT_VIEW permission,
 * counts matching rows, clamps PageNumber to the result, and only then computes the offset for the
 * page query. That order matters because TotalPages depends on TotalRecords, and the offset
 * depends on the clamped PageNumber. The document handlers only redirect, passing the id as a
 * route value.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System.Data;

namespace TalriVan.Pages.Education.StudentDocuments
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _configuration;
        private readonly PermissionService _permissionService;

        public IndexModel(
            IConfiguration configuration,
            PermissionService permissionService)
        {
            _configuration = configuration;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Bound from the query string on GET. Values below 1 are reset to 1, and values past the
        /// last page are clamped once the count is known.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// Not request-bound, so every request uses 10, both for TotalPages and for the FETCH NEXT
        /// size.
        /// </summary>
        public int PageSize { get; set; } = 10;

        /// <summary>
        /// A null or empty value matches every student of the company. Otherwise it is matched as a
        /// substring of the full name, admission number or student number.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        public int TotalRecords { get; set; }

        /// <summary>
        /// Rounds up, so 23 records give 3 pages. Zero records give 0 pages.
        /// </summary>
        public int TotalPages =>
            (int)Math.Ceiling(
                (double)TotalRecords / PageSize
            );

        public List<StudentDocumentVM> Students { get; set; } =
            new();

        public async Task<IActionResult> OnGetAsync()
        {
            // The session company id scopes both queries. Without it the user is sent to login
            // before any permission check.
            int? companyId =
                HttpContext.Session
                    .GetInt32("CompanyId");

            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }


            bool hasPermission =
    await _permissionService.HasPermission(
        HttpContext,
        "STUDENT_VIEW");


            if (!hasPermission)
                return RedirectToPage("/AccessDenied");

            if (PageNumber < 1)
                PageNumber = 1;

            using SqlConnection con =
                new SqlConnection(
                    _configuration.GetConnectionString("B2BDB")
                );

            // ===========================
            // TOTAL COUNT
            // ===========================

            string countQuery = @"

SELECT COUNT(*)

FROM Students st

INNER JOIN Admissions adm
    ON adm.AdmissionId = st.AdmissionId

LEFT JOIN Classes c
    ON c.ClassId = st.ClassId

LEFT JOIN Sections s
    ON s.SectionId = st.SectionId

WHERE
    st.CompanyId = @CompanyId

AND
(
    @Search IS NULL
    OR @Search = ''

    OR CONCAT(
        adm.FirstName,
        ' ',
        ISNULL(adm.MiddleName + ' ', ''),
        ISNULL(adm.LastName, '')
    ) LIKE '%' + @Search + '%'

    OR adm.AdmissionNo LIKE '%' + @Search + '%'

    OR st.StudentNo LIKE '%' + @Search + '%'
);
";

            // Uses the same joins and WHERE clause as the page query so the total matches the rows
            // that can be listed. A change to one filter must be made in both.
            TotalRecords =
                await con.ExecuteScalarAsync<int>(
                    countQuery,
                    new
                    {
                        CompanyId = companyId.Value,
                        Search
                    }
                );

            // With 23 records, a requested page 7 becomes 3. When nothing matches, TotalPages is
            // 0, so the clamp is skipped to keep PageNumber at 1 and the offset from going
            // negative.
            if (
                TotalRecords > 0 &&
                PageNumber > TotalPages
            )
            {
                PageNumber = TotalPages;
            }

            // ===========================
            // DATA QUERY
            // ===========================

            string query = @"

SELECT

    st.StudentId,

    st.StudentNo,

    adm.AdmissionNo,

    CONCAT(
        adm.FirstName,
        ' ',
        ISNULL(adm.MiddleName + ' ', ''),
        ISNULL(adm.LastName, '')
    ) AS StudentName,

    c.ClassName,

    s.SectionName,

    st.Status

FROM Students st

INNER JOIN Admissions adm
    ON adm.AdmissionId = st.AdmissionId

LEFT JOIN Classes c
    ON c.ClassId = st.ClassId

LEFT JOIN Sections s
    ON s.SectionId = st.SectionId

WHERE
    st.CompanyId = @CompanyId

AND
(
    @Search IS NULL
    OR @Search = ''

    OR CONCAT(
        adm.FirstName,
        ' ',
        ISNULL(adm.MiddleName + ' ', ''),
        ISNULL(adm.LastName, '')
    ) LIKE '%' + @Search + '%'

    OR adm.AdmissionNo LIKE '%' + @Search + '%'

    OR st.StudentNo LIKE '%' + @Search + '%'
)

ORDER BY
    adm.FirstName,
    adm.LastName,
    st.StudentId

OFFSET @Offset ROWS
FETCH NEXT @PageSize ROWS ONLY;
";

            // Page 3 gives offset 20, so rows 21–30 are requested. Only 3 of them exist for 23
            // records.
            int offset =
                (PageNumber - 1) * PageSize;

            // Dapper maps the selected columns to StudentDocumentVM by name. StudentId in the
            // ORDER BY breaks ties between equal names, so rows don't shift between pages.
            var result =
                await con.QueryAsync<StudentDocumentVM>(
                    query,
                    new
                    {
                        CompanyId = companyId.Value,
                        Search,
                        Offset = offset,
                        PageSize
                    }
                );

            Students = result.ToList();

            return Page();
        }

        // ===========================
        // DOCUMENT ACTIONS
        // ===========================

        public IActionResult OnGetTC(long id)
        {
            // Passes the id as the target page's {id} route value.
            return RedirectToPage(
                "/Education/StudentDocuments/TC/Index",
                new { id }
            );
        }

        /// <summary>
        /// Reached via the handler name StudentCertificate in the request, as Razor Pages maps
        /// OnGet{Name} to handler={Name}. It behaves like the other document actions.
        /// </summary>
        public IActionResult OnGetStudyCertificate(long id)
        {
            return RedirectToPage(
                "/Education/StudentDocuments/StudyCertificate/Index",
                new { id }
            );
        }

        public IActionResult OnGetMarksSheet(long id)
        {
            return RedirectToPage(
                "/Education/StudentDocuments/MarksSheet/Index",
                new { id }
            );
        }

        public IActionResult OnGetBonafide(long id)
        {
            return RedirectToPage(
                "/Education/StudentDocuments/Bonafide/Index",
                new { id }
            );
        }

        public IActionResult OnGetCharacterCertificate(long id)
        {
            return RedirectToPage(
                "/Education/StudentDocuments/Character/Index",
                new { id }
            );
        }

        public IActionResult OnGetFeeClearance(long id)
        {
            return RedirectToPage(
                "/Education/StudentDocuments/FeeClearance/Index",
                new { id }
            );
        }

        /// <summary>
        /// One listed row, filled from the page query's column names, including the computed
        /// StudentName alias.
        /// </summary>
        public class StudentDocumentVM
        {
            public long StudentId { get; set; }

            public string StudentNo { get; set; } = "";

            public string AdmissionNo { get; set; } = "";

            public string StudentName { get; set; } = "";

            public string ClassName { get; set; } = "";

            public string SectionName { get; set; } = "";

            public string Status { get; set; } = "";
        }
    }
}
