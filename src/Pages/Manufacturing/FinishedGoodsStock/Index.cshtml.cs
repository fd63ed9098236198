/*
 * Shows one page of active finished-goods stock for the company stored in the session, optionally
 * filtered by a free-text search and an exact warehouse code. OnGetAsync first checks the session
 * and then the permission, normalizes the bound filters, and then runs three queries in order on
 * one open connection. The first query fills the warehouse list, the second counts the matching
 * rows, and the third fetches the requested page. The count must run before the page query because
 * it sets TotalPages, which clamps PageNumber before the offset is computed. Dapper maps each page
 * row onto FinishedGoodsStockRow by column name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Configuration;

using Microsoft.Data.SqlClient;

using Dapper;

using TalriVan.Services;

namespace TalriVan.Pages.Manufacturing.FinishedGoodsStock
{
    public class IndexModel : PageModel
    {
        /// <summary>
        /// Supplies the "B2BDB" connection string that every query in OnGetAsync runs against.
        /// </summary>
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        public IndexModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        // =====================================================
        // FILTERS
        // =====================================================

        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        /// <summary>
        /// Matched by equality against WarehouseCode, unlike Search, which matches by substring.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Warehouse { get; set; }

        // =====================================================
        // PAGINATION
        // =====================================================

        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// PageSize is not bound from the request, so every request uses 10 rows per page, both for
        /// TotalPages and for FETCH NEXT.
        /// </summary>
        public int PageSize { get; set; } = 10;

        public int TotalRows { get; set; }

        /// <summary>
        /// TotalPages is never below 1, even when no rows match, so the clamped PageNumber is also
        /// never below 1.
        /// </summary>
        public int TotalPages { get; set; }

        // =====================================================
        // DATA
        // =====================================================

        public List<FinishedGoodsStockRow>
            Stock { get; set; } = new();

        /// <summary>
        /// Lists every active warehouse code for the company whatever the current filters are, so
        /// the filter choices do not shrink as Search or Warehouse narrow the stock list.
        /// </summary>
        public List<string>
            Warehouses { get; set; } = new();

        // =====================================================
        // GET
        // =====================================================

        public async Task<IActionResult>
            OnGetAsync()
        {

            // =================================================
            // SESSION CHECK
            // =================================================

            var companyId =
                HttpContext.Session.GetInt32(
                    "CompanyId");

            // A session without CompanyId is sent to login before any permission check or database
            // work.
            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            // =================================================
            // PERMISSION CHECK
            // =================================================

            if (!await
                _permissionService.HasPermission(
                    HttpContext,
                    "FINISHED_GOODS_STOCK_VIEW"))
            {
                // The permission check needs the session check to pass first, so an anonymous user
                // is sent to login, not to access denied.
                return RedirectToPage(
                    "/AccessDenied");
            }

            // =================================================
            // NORMALIZE INPUTS
            // =================================================

            Search =
                string.IsNullOrWhiteSpace(
                    Search)
                    ? null
                    : Search.Trim();

            // Blank or whitespace-only input becomes null, which turns on the "@X IS NULL" branch
            // in the SQL and so switches that filter off. Trimming lets " W1 " match the code W1.
            Warehouse =
                string.IsNullOrWhiteSpace(
                    Warehouse)
                    ? null
                    : Warehouse.Trim();

            // Zero or negative page numbers fall back to the first page. Numbers above the last
            // page are clamped only after the count is known.
            if (PageNumber < 1)
                PageNumber = 1;

            // =================================================
            // CONNECTION
            // =================================================

            await using var con =
                new SqlConnection(
                    _config.GetConnectionString(
                        "B2BDB"));

            // One connection serves all three queries, and await using disposes it when the method
            // returns.
            await con.OpenAsync();

            // =================================================
            // LOAD WAREHOUSES
            // =================================================

            var warehouses =
                await con.QueryAsync<string>(@"

                SELECT DISTINCT
                    WarehouseCode
                FROM dbo.FinishedGoodsStock
                WHERE CompanyId = @CompanyId
                  AND IsActive = 1
                ORDER BY WarehouseCode;

            ",
                new
                {
                    CompanyId = companyId.Value
                });

            // The warehouse codes come back distinct and sorted by the SQL.
            Warehouses =
                warehouses.ToList();

            // =================================================
            // TOTAL COUNT
            // =================================================

            var total =
                await con.ExecuteScalarAsync<int>(@"

                SELECT COUNT(*)
                FROM dbo.FinishedGoodsStock fg

                INNER JOIN dbo.Items i
                    ON i.ItemId = fg.ItemId
                   AND i.CompanyId = @CompanyId

                WHERE fg.CompanyId = @CompanyId
                  AND fg.IsActive = 1

                  AND
                  (
                        @Search IS NULL
                        OR fg.WarehouseCode LIKE '%' + @Search + '%'
                        OR i.ItemName LIKE '%' + @Search + '%'
                        OR i.SKU LIKE '%' + @Search + '%'
                  )

                  AND
                  (
                        @Warehouse IS NULL
                        OR fg.WarehouseCode = @Warehouse
                  );

            ",
                new
                {
                    CompanyId = companyId.Value,
                    Search = Search,
                    Warehouse = Warehouse
                });

            // The count query repeats the join and the WHERE clause of the page query exactly. If
            // either query changes alone, TotalPages stops matching the rows that can actually be
            // paged.
            TotalRows =
                total;

            // For example, 23 rows give 23 / 10 = 2.3, rounded up to 3 pages. Zero rows give 1
            // page, so the offset below works out to 0 and is never negative.
            TotalPages =
                TotalRows == 0 ? 1
                : (int)Math.Ceiling(
                    (double)TotalRows /
                    (double)PageSize);

            // Prevent invalid page
            if (PageNumber > TotalPages)
            {
                // A request for page 9 when only 3 pages exist shows page 3, not an empty page.
                // Offset is then (PageNumber - 1) * 10, which is 20 in this case.
                PageNumber = TotalPages;
            }

            // =================================================
            // CALCULATE OFFSET
            // =================================================

            int Offset =
                (PageNumber - 1) *
                PageSize;

            // =================================================
            // MAIN QUERY
            // =================================================

            var result =
                await con.QueryAsync<FinishedGoodsStockRow>(@"

                SELECT

                    fg.FinishedGoodsStockId,

                    fg.WarehouseCode,

                    i.ItemId,

                    i.SKU AS ItemCode,

                    i.ItemName,

                    i.UnitOfMeasure,

                    fg.AvailableQty,

                    fg.ReservedQty,

                    fg.ReorderLevel,

                    (
                        fg.AvailableQty
                        - fg.ReservedQty
                    ) AS NetAvailableQty,

                    fg.IsActive,

                    CASE
                        WHEN
                            (
                                fg.AvailableQty
                                - fg.ReservedQty
                            ) <= fg.ReorderLevel
                        THEN CAST(1 AS bit)
                        ELSE CAST(0 AS bit)
                    END AS IsLowStock

                FROM dbo.FinishedGoodsStock fg

                INNER JOIN dbo.Items i
                    ON i.ItemId = fg.ItemId
                   AND i.CompanyId = @CompanyId

                WHERE fg.CompanyId = @CompanyId
                  AND fg.IsActive = 1

                  AND
                  (
                        @Search IS NULL
                        OR fg.WarehouseCode LIKE '%' + @Search + '%'
                        OR i.ItemName LIKE '%' + @Search + '%'
                        OR i.SKU LIKE '%' + @Search + '%'
                  )

                  AND
                  (
                        @Warehouse IS NULL
                        OR fg.WarehouseCode = @Warehouse
                  )

                ORDER BY
                    fg.WarehouseCode,
                    i.ItemName,
                    fg.FinishedGoodsStockId

                OFFSET @Offset ROWS

                FETCH NEXT @PageSize ROWS ONLY;

            ",
                new
                {
                    CompanyId = companyId.Value,
                    Search = Search,
                    Warehouse = Warehouse,
                    Offset = Offset,
                    PageSize = PageSize
                });

            // The page query sorts by warehouse, then item name, then FinishedGoodsStockId as a
            // unique tie-breaker, so OFFSET paging stays stable between requests. The SQL computes
            // IsLowStock: with 50 available, 45 reserved and a reorder level of 5, the net is 5,
            // which is less than or equal to 5, so the row is flagged as low stock.
            Stock =
                result.ToList();

            // The page renders with Stock, Warehouses, the paging values and the normalized
            // filters, so the view shows the trimmed values and the clamped page.
            return Page();
        }
    }

    // =====================================================
    // VIEW MODEL
    // =====================================================

    public class FinishedGoodsStockRow
    {
        public int FinishedGoodsStockId { get; set; }

        /// <summary>
        /// Defaults to an empty string, whereas the item-side text properties stay nullable.
        /// </summary>
        public string WarehouseCode { get; set; } = "";

        public int ItemId { get; set; }

        /// <summary>
        /// Filled from Items.SKU through the "AS ItemCode" alias. The mapping relies on this alias
        /// because Dapper matches columns by name.
        /// </summary>
        public string? ItemCode { get; set; }

        public string? ItemName { get; set; }

        public string? UnitOfMeasure { get; set; }

        public decimal AvailableQty { get; set; }

        public decimal ReservedQty { get; set; }

        public decimal ReorderLevel { get; set; }

        /// <summary>
        /// Computed in SQL as AvailableQty minus ReservedQty. It is negative when more is reserved
        /// than is available.
        /// </summary>
        public decimal NetAvailableQty { get; set; }

        public bool IsActive { get; set; }

        /// <summary>
        /// True when NetAvailableQty is less than or equal to ReorderLevel, so a row exactly at its
        /// reorder level counts as low stock.
        /// </summary>
        public bool IsLowStock { get; set; }
    }
}
