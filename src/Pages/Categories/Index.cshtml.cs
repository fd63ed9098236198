/*
 * Lists the session company's categories a page at a time, with an optional text filter. After the
 * CATEGORIES_VIEW check, one query counts matching rows to size the pager and clamp the requested
 * page. A second query with the same filter then fetches that page's rows, highest CategoryId
 * first.
 */
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Dapper;
using TalriVan.Models;

namespace TalriVan.Pages.Categories
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;


        public IndexModel(
   IConfiguration config,
PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        public List<Category> Categories { get; set; } = new();

        /// <summary>
        /// Bound from the query string as well as the form, so the filter and page survive pager
        /// links.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string Search { get; set; }

        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// Not bound, so every request uses 10 rows per page.
        /// </summary>
        public int PageSize { get; set; } = 10;
        public int TotalRecords { get; set; }
        public int TotalPages { get; set; }

        public async Task<IActionResult> OnGet()
        {
            using var con = new SqlConnection(_config.GetConnectionString("B2BDB"));

            var companyId = HttpContext.Session.GetInt32("CompanyId");
            if (companyId == null)
                return RedirectToPage("/Login");

            // ✅ PERMISSION CHECK
            bool allowed = await _permissionService.HasPermission(HttpContext, "CATEGORIES_VIEW");
            if (!allowed)
            {
                return RedirectToPage("/AccessDenied");
            }

            // After trimming, a blank search becomes "", which the SQL treats like null and
            // matches every row.
            Search = Search?.Trim();

            // ✅ GET TOTAL COUNT
            string countSql = @"
                SELECT COUNT(*)
                FROM Categories c
                WHERE c.CompanyId = @CompanyId
  
                AND (
                        @Search IS NULL
                        OR @Search = ''
                        OR c.CategoryName LIKE '%' + @Search + '%'
                        OR c.CategoryCode LIKE '%' + @Search + '%'
                        OR c.Description LIKE '%' + @Search + '%'
                    )";

            TotalRecords = await con.ExecuteScalarAsync<int>(countSql, new
            {
                CompanyId = companyId,
                Search = Search
            });

            // Whole pages rounded up: 23 records at 10 per page gives 3 pages.
            TotalPages =
                (int)Math.Ceiling((double)TotalRecords / PageSize);

            // ✅ FIX PAGE BOUND
            if (PageNumber < 1)
                PageNumber = 1;

            // A request for page 5 of 3 is pulled back to page 3. With no records TotalPages is 0,
            // so the page stays at 1 and the data query returns nothing.
            if (TotalPages > 0 && PageNumber > TotalPages)
                PageNumber = TotalPages;

            int offset = (PageNumber - 1) * PageSize;

            // ✅ GET PAGE DATA
            string dataSql = @"
                SELECT 
                    c.CategoryId,
                    c.CompanyId,
                    c.CategoryCode,
                    c.CategoryName,
                    c.Description,
                    c.IsActive
                FROM Categories c

                WHERE c.CompanyId = @CompanyId
 
                AND (
                        @Search IS NULL
                        OR @Search = ''
                        OR c.CategoryName LIKE '%' + @Search + '%'
                        OR c.CategoryCode LIKE '%' + @Search + '%'
                        OR c.Description LIKE '%' + @Search + '%'
                    )

                ORDER BY c.CategoryId DESC

                OFFSET @Offset ROWS
                FETCH NEXT @PageSize ROWS ONLY";

            // The offset is computed after clamping, so page 3 skips 20 rows and fetches at most
            // 10.
            var result = await con.QueryAsync<Category>(
                dataSql,
                new
                {
                    CompanyId = companyId,
                    Search = Search,
                    Offset = (PageNumber - 1) * PageSize,
                    PageSize = PageSize
                });


            Categories = result.ToList();

            return Page();
        }
    }
}
