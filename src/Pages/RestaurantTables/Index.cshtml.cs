/*
 * Lists the session company's active restaurant tables one page at a time, with an optional filter
 * on part of the table number. OnGetAsync checks MASTERS_VIEW, counts the matching rows, works out
 * the page count, and clamps the requested page into range. It then fetches that page ordered by
 * table number. The count query and the page query use the same WHERE clause, so TotalTables,
 * TotalPages and the rows shown agree.
 */
using System.Data;
using System.Threading.Tasks;
using TalriVan.Services;
using TalriVan.Utilities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Dapper;


namespace TalriVan.Pages.RestaurantTables
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;

        private readonly PermissionService _permissionService;

        public List<RestaurantTableVM> Tables
        { get; set; } =
            new List<RestaurantTableVM>();

        /// <summary>
        /// Search and PageNumber are bound from the query string on GET as well as on POST.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string Search { get; set; } = "";

        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// Fixed at 10 and not bound, so a request cannot change the page size.
        /// </summary>
        public int PageSize { get; set; } = 10;

        public IndexModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        public int TotalTables { get; set; }
        public int TotalPages { get; set; }

        public async Task<IActionResult> OnGetAsync()
{
    bool hasPermission =
        await _permissionService
        .HasPermission(
        HttpContext,
        "MASTERS_VIEW");

    if (!hasPermission)
    {
        return RedirectToPage(
            "/AccessDenied");
    }
    int? companyId =
        HttpContext
        .Session
        .GetInt32("CompanyId");

    if (!companyId.HasValue)
    {
        return RedirectToPage("/Login");
    }

    // Binding can leave Search null for an empty value. A null parameter would make both the = ''
    // test and the LIKE unknown in SQL, so the query would return no rows instead of all rows.
    Search ??= "";

    using var con =
        new SqlConnection(
            _config
            .GetConnectionString("B2BDB"));

    string countSql = @"
                SELECT COUNT(*)
                FROM RestaurantTables
                WHERE CompanyId = @CompanyId
                AND IsActive = 1
                AND
                (
                    @Search = ''
                    OR TableNumber LIKE '%' + @Search + '%'
                )";

    TotalTables =
        await con.ExecuteScalarAsync<int>(
            countSql,
            new
            {
                CompanyId = companyId.Value,
                Search
            });

    // Example: 23 rows give Ceiling(2.3) = 3 pages. 0 rows give 0, which Math.Max raises to 1, so
    // an empty list still shows page 1.
    TotalPages =
        Math.Max(
            1,
            (int)Math.Ceiling(
                (double)TotalTables /
                PageSize));

            // A requested page of 0 or below becomes 1, and page 5 of 3 becomes 3, so the skip
            // below is never negative and never past the last page.
            if (PageNumber < 1)
                PageNumber = 1;

            if (TotalPages > 0 &&
            PageNumber > TotalPages)
            PageNumber = TotalPages;

        // Page 3 with a page size of 10 skips 20 rows and shows rows 21 to 23 of 23.
        int skip =
        (PageNumber - 1)
        * PageSize;

    // SQL Server requires ORDER BY for OFFSET/FETCH. TableNumber is sorted as text, so '10' comes
    // before '2'.
    string sql = @"
                SELECT
                    TableId,
                    TableNumber,
                    Capacity,
                    Status,
                    IsActive,
                    CreatedAt
                FROM RestaurantTables

                WHERE CompanyId = @CompanyId
                AND IsActive = 1
                AND
                (
                    @Search = ''
                    OR TableNumber LIKE '%' + @Search + '%'
                )

                ORDER BY TableNumber

                OFFSET @Offset ROWS
                FETCH NEXT @PageSize ROWS ONLY";

    var tables =
        await con.QueryAsync<RestaurantTableVM>(
            sql,
            new
            {
                CompanyId = companyId.Value,
                Search,
                Offset = skip,
                PageSize
            });

    Tables = tables.ToList();

    return Page();
        }
    }

    /// <summary>
    /// Row shape for the list; Dapper maps the selected columns onto these properties by name.
    /// </summary>
    public class RestaurantTableVM
    {
        public long TableId
        { get; set; }

        public string TableNumber
        { get; set; } = "";

        public int Capacity
        { get; set; }

        public string Status
        { get; set; } = "";

        public bool IsActive
        { get; set; }

        public DateTime CreatedAt
        { get; set; }
    }
}
