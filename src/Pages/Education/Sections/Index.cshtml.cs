/*
 * Lists the sections of the company held in session one page at a time, with an optional text
 * search. After the SECTIONS_VIEW check, one WHERE clause is built and shared by a count query and
 * a data query, so the page count and the rows come from the same filter. The count sets the
 * totals and clamps the requested page into range before the offset is computed. Search and
 * PageNumber bind from the query string, so paging links can carry them.
 */
using TalriVan.Services;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Education.Sections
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

        public List<SectionVM> Sections { get; set; } = new List<SectionVM>();

        [BindProperty(SupportsGet = true)]
        public string Search { get; set; } = string.Empty;

        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// Fixed at ten rows; it is not bound, so the query string cannot change it.
        /// </summary>
        public int PageSize { get; set; } = 10;

        public int TotalRecords { get; set; }
        public int TotalPages { get; set; }

        // ==========================================
        // GET
        // ==========================================
        public async Task<IActionResult> OnGetAsync()
        {
            var hasAccess =
                await _permissionService.HasPermission(
                    HttpContext,
                    "SECTIONS_VIEW");

            if (!hasAccess)
            {
                return RedirectToPage("/AccessDenied");
            }

            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            using var con =
                new SqlConnection(
                    _configuration.GetConnectionString(
                        "B2BDB"));

            // ==========================================
            // COMMON WHERE
            // ==========================================
            string where =
            @"
WHERE s.CompanyId=@CompanyId";

            // The search matches anywhere in the code, the section name or the class name. With a
            // blank search the clause is left out and the Search parameter goes unused.
            if (!string.IsNullOrWhiteSpace(Search))
            {
                where +=
                @"
AND
(
      s.SectionCode LIKE @Search
   OR s.SectionName LIKE @Search
   OR c.ClassName LIKE @Search
)";
            }

            // ==========================================
            // COUNT
            // ==========================================
            string countSql =
            @"
SELECT COUNT(*)
FROM Sections s
INNER JOIN Classes c
    ON s.ClassId=c.ClassId
" + where;

            var total =
                await con.ExecuteScalarAsync<int>(
                    countSql,
                    new
                    {
                        CompanyId = companyId,
                        Search = "%" + Search + "%"
                    });

            TotalRecords = total;
            // Uses the ceiling of a double division: 23 rows at 10 per page gives 2.3, so 3 pages,
            // while 20 rows gives exactly 2.
            TotalPages =
                (int)Math.Ceiling((double)TotalRecords / PageSize);

            // Zero rows still yield one page, so the clamps below leave PageNumber at 1 and the
            // offset at 0.
            if (TotalPages == 0)
                TotalPages = 1;

            // TotalPages is at least 1 here, so clamping down and then up leaves PageNumber within
            // 1 to TotalPages. With 3 pages, a PageNumber of 5 becomes 3 and -2 becomes 1.
            if (PageNumber > TotalPages)
                PageNumber = TotalPages;

            if (PageNumber < 1)
                PageNumber = 1;

            // ==========================================
            // DATA
            // ==========================================
            string sql =
            @"
SELECT
    s.SectionId,
    s.SectionCode,
    s.SectionName,
    c.ClassName,
    s.Capacity,
    s.DisplayOrder,
    s.Status
FROM Sections s
INNER JOIN Classes c
    ON s.ClassId=c.ClassId
" + where + @"
ORDER BY
    c.DisplayOrder,
    s.DisplayOrder,
    s.SectionName
OFFSET @Offset ROWS
FETCH NEXT @PageSize ROWS ONLY";

            // The offset skips earlier pages: page 3 at size 10 skips 20 rows. OFFSET/FETCH needs
            // the ORDER BY above, which sorts by class order, then section order, then name.
            var result =
                await con.QueryAsync<SectionVM>(
                    sql,
                    new
                    {
                        CompanyId = companyId,
                        Search = "%" + Search + "%",
                        Offset = (PageNumber - 1) * PageSize,
                        PageSize = PageSize
                    });

            Sections = result.ToList();

            return Page();
        }

        // ==========================================
        // VM
        // ==========================================
        public class SectionVM
        {
            /// <summary>
            /// Dapper fills these by column name from the data query; Capacity is nullable because
            /// sections may be saved without one.
            /// </summary>
            public long SectionId { get; set; }
            public string SectionCode { get; set; } = string.Empty;
            public string SectionName { get; set; } = string.Empty;
            public string ClassName { get; set; } = string.Empty;
            public int? Capacity { get; set; }
            public int DisplayOrder { get; set; }
            public string Status { get; set; } = string.Empty;
        }
    }
}
