/*
 * Shows one page of active site stock records for the company held in session, after an
 * INVENTORY_VIEW permission check. Two Dapper queries share the same joins and filters. A COUNT
 * sizes the pager, then an OFFSET/FETCH query pulls the rows for the requested page, ordered by
 * site name and then item name. PageNumber comes from the query string and is clamped into range
 * between the two queries, so the offset uses the clamped value.
 */
using Dapper;
using TalriVan.Data;
using TalriVan.Models;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace TalriVan.Pages.Inventory.SiteInventory
{
    public class IndexModel : PageModel
    {
        private readonly ApplicationDbContext _db;
        private readonly PermissionService _permissionService;
        public List<TalriVan.Models.ViewModels.SiteInventoryViewModel> Stocks { get; set; } = new();

        public int TotalRecords { get; set; }

        public int TotalPages { get; set; }

        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// Fixed at ten rows, and it drives both TotalPages and the FETCH size.
        /// </summary>
        public int PageSize { get; set; } = 10;
        public IndexModel(
            ApplicationDbContext db,
            PermissionService permissionService)
        {
            _db = db;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Dapper reuses the EF context's connection string, and the null-forgiving operator
        /// assumes the context was configured with one.
        /// </summary>
        private string Connection =>
            _db.Database.GetConnectionString()!;


        public async Task<IActionResult> OnGetAsync()
        {
            // The company comes from session here rather than from a claim, and a session without
            // it is treated as signed out.
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            bool allowed = await _permissionService.HasPermission(
            HttpContext,
            "INVENTORY_VIEW"
            );

            if (!allowed)
            {
                return RedirectToPage("/AccessDenied");
            }
            // Zero or negative page numbers are raised to 1 so the offset below cannot go
            // negative.
            if (PageNumber < 1)
                PageNumber = 1;

            using var con = new SqlConnection(Connection);
            // The WHERE clause mirrors the page query so TotalRecords counts exactly the rows that
            // paging walks through.
            var totalCount = await con.ExecuteScalarAsync<int>(@"
                SELECT COUNT(*)

                FROM SiteInventories si

                INNER JOIN ProjectSites ps
                    ON si.ProjectSiteId = ps.ProjectSiteId

                INNER JOIN Items i
                    ON si.ItemId = i.ItemId

                WHERE si.CompanyId = @CompanyId

                  AND si.IsActive = 1

                  AND ps.CompanyId = @CompanyId

                  AND i.CompanyId = @CompanyId
            ", new
            {
                CompanyId = companyId.Value
            });

            TotalRecords = totalCount;

            // For example, 23 records at PageSize 10 give ceil(2.3) = 3 pages.
            TotalPages = (int)Math.Ceiling(
                (double)TotalRecords / PageSize);

            // A request for page 5 of 3 shows page 3. With no records TotalPages is 0, PageNumber
            // stays as set above and the query returns an empty list.
            if (TotalPages > 0 && PageNumber > TotalPages)
                PageNumber = TotalPages;

            // For example, page 3 at size 10 skips the first 20 rows.
            var offset = (PageNumber - 1) * PageSize;
            var sql = @"
                SELECT
                    si.SiteInventoryId,

                    si.ProjectSiteId,

                    si.ItemId,

                    ps.SiteCode,

                    ps.SiteName,

                    ISNULL(i.SKU, '') AS ItemCode,

                    i.ItemName,

                    si.AvailableQty,

                    si.ReservedQty,

                    si.ReorderLevel,

                    si.IsActive

                FROM SiteInventories si

                INNER JOIN ProjectSites ps
                    ON si.ProjectSiteId = ps.ProjectSiteId

                INNER JOIN Items i
                    ON si.ItemId = i.ItemId

                WHERE si.CompanyId = @CompanyId

                  AND si.IsActive = 1

                  AND ps.CompanyId = @CompanyId

                  AND i.CompanyId = @CompanyId

                ORDER BY
                    ps.SiteName,
                    i.ItemName

                OFFSET @Offset ROWS

                FETCH NEXT @PageSize ROWS ONLY
            ";
            // Rows map by column name onto SiteInventoryViewModel, and the SQL turns a NULL SKU
            // into an empty ItemCode.
            var data = await con.QueryAsync<TalriVan.Models.ViewModels.SiteInventoryViewModel>(sql,
                            new
                            {
                                CompanyId = companyId.Value,
                                Offset = offset,
                                PageSize = PageSize
                            });

            Stocks = data.ToList();

            return Page();
        }
    }
}
