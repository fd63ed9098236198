/*
 * Lists the session company's classes one page at a time, with an optional text search. After
 * checking CLASSES_VIEW and the session, it builds a WHERE clause and counts the matching rows. It
 * then clamps the requested page into range and fetches that page with OFFSET/FETCH. The count and
 * the page query share the same join and filter, so TotalPages agrees with the rows shown.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Education.Classes
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        public List<ClassVM> Classes { get; set; } = new();
        /// <summary>
        /// Search and PageNumber come from the query string, since SupportsGet lets them bind on
        /// GET.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string Search { get; set; } = "";
        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        public int PageSize { get; set; } = 10;
        public IndexModel(IConfiguration config, PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        public int TotalRecords { get; set; }
        public int TotalPages { get; set; }

        public async Task<IActionResult> OnGetAsync()
        {
            bool allowed = await _permissionService.HasPermission(
                HttpContext,
                "CLASSES_VIEW"
            );

            if (!allowed)
                return RedirectToPage("/AccessDenied");

            int? companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            using var con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

            // The clause is built only from these fixed literals. The search text itself is passed
            // as the @Search parameter, wrapped in % so it matches anywhere in the code, the name
            // or the period name.
            string where = @"
WHERE c.CompanyId=@CompanyId";

            if (!string.IsNullOrWhiteSpace(Search))
            {
                where += @"
AND
(
    c.ClassCode LIKE @Search
    OR c.ClassName LIKE @Search
    OR bp.PeriodName LIKE @Search
)";
            }

            var countSql = $@"
SELECT COUNT(*)
FROM Classes c
INNER JOIN BusinessPeriods bp
ON c.BusinessPeriodId = bp.BusinessPeriodId
{where}";

            TotalRecords =
                await con.ExecuteScalarAsync<int>(
                    countSql,
                    new
                    {
                        CompanyId = companyId,
                        Search = $"%{Search}%"
                    });

            // For example, 23 rows at 10 per page gives ceil(2.3) = 3 pages. 0 rows gives 0 pages,
            // which is raised to 1 so that page 1 stays valid.
            TotalPages =
                (int)Math.Ceiling(
                    TotalRecords /
                    (double)PageSize);

            if (TotalPages == 0)
                TotalPages = 1;

            // Out-of-range requests are clamped: asking for page 5 of 3 shows page 3, and 0 or a
            // negative shows page 1.
            if (PageNumber > TotalPages)
                PageNumber = TotalPages;

            if (PageNumber < 1)
                PageNumber = 1;

            // Ordering by DisplayOrder then ClassName fixes the row order that OFFSET/FETCH relies
            // on. The inner join leaves out classes whose period row is not found.
            var sql = $@"
SELECT
    c.ClassId,
    c.ClassCode,
    c.ClassName,
    bp.PeriodName,
    c.DisplayOrder,
    c.Status

FROM Classes c

INNER JOIN BusinessPeriods bp
ON c.BusinessPeriodId = bp.BusinessPeriodId

{where}

ORDER BY
    c.DisplayOrder,
    c.ClassName

OFFSET @Offset ROWS
FETCH NEXT @PageSize ROWS ONLY";

            // Offset skips the earlier pages; for example, page 3 with size 10 starts after 20
            // rows.
            var data =
                await con.QueryAsync<ClassVM>(
                    sql,
                    new
                    {
                        CompanyId = companyId,
                        Search = $"%{Search}%",
                        Offset = (PageNumber - 1) * PageSize,
                        PageSize
                    });

            Classes = data.ToList();

            return Page();
        }
    }

    /// <summary>
    /// Row shape for the list, filled by column name. PeriodName comes from the joined
    /// BusinessPeriods table.
    /// </summary>
    public class ClassVM
    {
        public long ClassId { get; set; }

        public string ClassCode { get; set; } = "";
        public string ClassName { get; set; } = "";

        public string PeriodName { get; set; } = "";

        public int DisplayOrder { get; set; }

        public string Status { get; set; } = "";
    }
}
