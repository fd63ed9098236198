/*
 * Lists the session company's fee structures ten per page. The list can be filtered by academic
 * period, class and a category-name search taken from the query string. OnGetAsync checks the
 * session and the FEES_VIEW permission, then loads the period and class dropdowns; the class list
 * narrows to the chosen period. One WHERE fragment is shared by the count query and the page
 * query, so both see the same rows. The count sets TotalRecords, which clamps PageNumber before
 * the offset is computed. Page rows join period, class and category, and add currency through the
 * company's country.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Mvc.Rendering;
using TalriVan.Services;

namespace TalriVan.Pages.Education.FeeStructures
{
    public class IndexModel : PageModel
    {
        // =========================================================
        // FIELDS
        // =========================================================

        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        // =========================================================
        // PROPERTIES
        // =========================================================

        public List<FeeStructureViewModel> FeeStructures { get; set; } = new();

        public List<SelectListItem> BusinessPeriods { get; set; } = new();

        public List<SelectListItem> Classes { get; set; } = new();

        /// <summary>
        /// Read from the query string on GET and corrected after counting when out of range.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// Not bound, so the page size stays 10 regardless of request input.
        /// </summary>
        public int PageSize { get; set; } = 10;

        // =========================================================
        // CONSTRUCTOR
        // =========================================================

        public IndexModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        // =========================================================
        // FILTERS
        // =========================================================

        [BindProperty(SupportsGet = true)]
        public long? BusinessPeriodId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? ClassId { get; set; }

        /// <summary>
        /// Matched as a substring of the category name through LIKE. Null or empty disables the
        /// filter.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        // =========================================================
        // COUNTS
        // =========================================================

        public int TotalRecords { get; set; }

        /// <summary>
        /// For example, 23 records give 23 / 10 = 2.3, rounded up to 3 pages. Zero records give 0
        /// pages.
        /// </summary>
        public int TotalPages
        {
            get
            {
                return (int)
                    Math.Ceiling(
                        (double)TotalRecords / PageSize
                    );
            }
        }

        // =========================================================
        // GET
        // =========================================================

        public async Task<IActionResult> OnGetAsync()
        {
            var companyId =
                HttpContext
                .Session
                .GetInt32("CompanyId");

            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            if (!await _permissionService.HasPermission(
    HttpContext,
    "FEES_VIEW"))
            {
                return RedirectToPage("/AccessDenied");
            }

            // One connection serves all four queries in this handler.
            using var con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

            // ================= BUSINESS PERIODS =================

            var periods =
                await con.QueryAsync<SelectListItem>(

@"
SELECT
    CAST(BusinessPeriodId AS NVARCHAR(20)) AS Value,
    PeriodName AS Text
FROM BusinessPeriods
WHERE CompanyId = @CompanyId
  AND PeriodType = 'Academic'
  AND Status = 'Active'
ORDER BY StartDate DESC;",

new
{
    CompanyId = companyId.Value
});

            BusinessPeriods =
                periods.ToList();

            // ================= CLASSES =================

            var classes =
                await con.QueryAsync<SelectListItem>(

@"
SELECT
    CAST(ClassId AS NVARCHAR(20)) AS Value,
    ClassName AS Text
FROM Classes
WHERE CompanyId = @CompanyId
  AND Status = 'Active'
  AND
  (
      @BusinessPeriodId IS NULL
      OR BusinessPeriodId = @BusinessPeriodId
  )
ORDER BY DisplayOrder, ClassName;",

new
{
    CompanyId = companyId.Value,
    BusinessPeriodId
});

            // The class query reuses the BusinessPeriodId filter, so the class dropdown lists only
            // classes of the chosen period, or all active classes when none is chosen.
            Classes =
                classes.ToList();

            // ================= FILTER WHERE =================

            var where =
@"
WHERE fs.CompanyId = @CompanyId

AND bp.PeriodType = 'Academic'

AND
(
    @BusinessPeriodId IS NULL
    OR fs.BusinessPeriodId = @BusinessPeriodId
)

AND
(
    @ClassId IS NULL
    OR fs.ClassId = @ClassId
)

AND
(
    @Search IS NULL
    OR @Search = ''
    OR cat.CategoryName LIKE '%' + @Search + '%'
)";

            // ================= COUNT =================

            var countSql =
$@"
SELECT COUNT(*)
FROM FeeStructures fs
INNER JOIN BusinessPeriods bp
    ON fs.BusinessPeriodId = bp.BusinessPeriodId
INNER JOIN Classes c
    ON fs.ClassId = c.ClassId
INNER JOIN Categories cat
    ON fs.FeeCategoryId = cat.CategoryId
{where};";

            // The interpolated WHERE is fixed text; filter values travel only as parameters. The
            // count uses the same inner joins as the data query, including the Academic period
            // type. So a fee row without a matching period, class or category is missing from
            // both.
            TotalRecords =
                await con.ExecuteScalarAsync<int>(
                    countSql,
                    new
                    {
                        CompanyId = companyId.Value,
                        BusinessPeriodId,
                        ClassId,
                        Search
                    });

            // With 23 records, PageNumber 5 becomes 3 and PageNumber 0 becomes 1. With no records
            // TotalPages is 0, so the page stays 1 and the offset stays 0.
            if (PageNumber < 1)
                PageNumber = 1;

            if (TotalPages > 0 && PageNumber > TotalPages)
                PageNumber = TotalPages;

            // ================= DATA =================

            var sql =
$@"
SELECT

    fs.FeeStructureId,

    bp.PeriodName AS BusinessPeriodName,

    c.ClassName,

    cat.CategoryName AS FeeCategoryName,

    fs.Amount,

    fs.DueDay,

    fs.LateFeeType,

     fs.LateFeeValue,

    fs.IsActive,

    cur.CurrencyCode,

    cur.Symbol AS CurrencySymbol

FROM FeeStructures fs

INNER JOIN BusinessPeriods bp
    ON fs.BusinessPeriodId = bp.BusinessPeriodId

INNER JOIN Classes c
    ON fs.ClassId = c.ClassId

INNER JOIN Categories cat
    ON fs.FeeCategoryId = cat.CategoryId

LEFT JOIN Companies comp
    ON fs.CompanyId = comp.CompanyId

LEFT JOIN Currencies cur
    ON comp.Country = cur.CountryCode
   AND cur.IsActive = 1

{where}

ORDER BY
bp.StartDate DESC,
c.DisplayOrder,
cat.CategoryName

OFFSET @Offset ROWS
FETCH NEXT @PageSize ROWS ONLY;";

            // Page 3 of size 10 skips (3 - 1) * 10 = 20 rows, then FETCH returns up to 10.
            var offset =
                (PageNumber - 1) * PageSize;

            // The company and currency left joins keep fee rows even when no active currency
            // matches the company's country.
            var list =
                await con.QueryAsync<FeeStructureViewModel>(
                    sql,
                    new
                    {
                        CompanyId = companyId.Value,
                        BusinessPeriodId,
                        ClassId,
                        Search,
                        Offset = offset,
                        PageSize
                    });

            FeeStructures =
                list.ToList();

            return Page();
        }

        // =========================================================
        // VIEW MODEL
        // =========================================================

        public class FeeStructureViewModel
        {
            /// <summary>
            /// Property names match the column aliases of the data query so Dapper can map each
            /// row.
            /// </summary>
            public long FeeStructureId { get; set; }

            public string BusinessPeriodName { get; set; } = "";

            public string ClassName { get; set; } = "";

            public string FeeCategoryName { get; set; } = "";

            public decimal Amount { get; set; }

            public byte? DueDay { get; set; }

            public string? LateFeeType { get; set; }

            public decimal? LateFeeValue { get; set; }

            public bool IsActive { get; set; }
            /// <summary>
            /// CurrencyCode and CurrencySymbol come from the Currencies row whose CountryCode
            /// equals the company's Country and which is active.
            /// </summary>
            public string CurrencyCode { get; set; } = "";

            public string CurrencySymbol { get; set; } = "";
        }
    }
}
