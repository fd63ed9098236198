/*
 * Lists stock per item and warehouse for the signed-in user's company and derives headline figures
 * from the returned rows. OnGetAsync checks the company claim, then runs one query filtered by
 * optional warehouse, category and item text. It then computes item count, total quantity, total
 * value and low-stock count in memory from that same list, so the figures match the rows shown.
 * Only active, non-deleted items and active stock records belonging to the company are included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Claims;

using Dapper;

using Microsoft.AspNetCore.Authorization;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Reports
{
    public class InventoryModel : PageModel
    {
        private readonly
            Microsoft.Extensions.Configuration.IConfiguration _config;

        /// <summary>
        /// One entry per stock record, so an item stocked in two warehouses appears twice.
        /// </summary>
        public List<InventoryRow> InventoryList { get; set; }
            = new();

        //
        // ==========================================
        // CONSTRUCTOR
        // ==========================================
        //

        public InventoryModel(
            Microsoft.Extensions.Configuration.IConfiguration config)
        {
            _config = config;
        }

        //
        // ==========================================
        // FILTERS
        // ==========================================
        //

        [BindProperty(SupportsGet = true)]
        public string? Warehouse { get; set; }

        /// <summary>
        /// Matched against category name only; null or empty disables this filter.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Category { get; set; }

        /// <summary>
        /// Matched against item name or SKU.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Item { get; set; }

        //
        // ==========================================
        // KPI PROPERTIES
        // ==========================================
        //

        public int TotalItems { get; set; }

        public decimal TotalQty { get; set; }

        public decimal TotalValue { get; set; }

        /// <summary>
        /// Counts rows, not distinct items: one item that is low in two warehouses adds 2.
        /// </summary>
        public int LowStockItems { get; set; }

        //
        // ==========================================
        // COMPANY ID
        // ==========================================
        //

        private long CompanyId =>
            long.TryParse(
                User.FindFirst("CompanyId")?.Value,
                out long companyId)
                ? companyId
                : 0;

        //
        // ==========================================
        // GET
        // ==========================================
        //

        public async Task<IActionResult> OnGetAsync()
        {
            // The claim parses to 0 when it is missing or not a number, and such requests go to
            // the login page before any query runs.
            if (CompanyId <= 0)
                return RedirectToPage("/Login");

            using SqlConnection con =
                new(_config.GetConnectionString("B2BDB"));

            //
            // ==========================================
            // INVENTORY QUERY
            // ==========================================
            //

            const string sql =
            @"

SELECT

    i.ItemId,

    i.ItemName,

    ISNULL(i.SKU, '') AS SKU,

    ISNULL(c.CategoryName, 'Uncategorized')
        AS Category,

    ISNULL(w.WarehouseName, 'Unknown Warehouse')
        AS Warehouse,

    ISNULL(ws.AvailableQty, 0)
        AS Qty,

    ISNULL(i.CostPrice, 0)
        AS CostPrice,

    ISNULL(ws.AvailableQty, 0)
        *
        ISNULL(i.CostPrice, 0)
        AS StockValue,

    ISNULL(ws.ReorderLevel, 0)
        AS ReorderLevel,

    ISNULL(ws.ReservedQty, 0)
        AS ReservedQty

FROM InventoryStocks ws

INNER JOIN Items i
    ON i.ItemId = ws.ItemId

LEFT JOIN Categories c
    ON c.CategoryId = i.CategoryId

LEFT JOIN Warehouses w
    ON w.WarehouseId = ws.WarehouseId

WHERE ws.CompanyId = @CompanyId

  AND ws.IsActive = 1

  AND i.CompanyId = @CompanyId

  AND i.IsActive = 1

  AND i.IsDeleted = 0

  AND
  (
        @Warehouse IS NULL
        OR @Warehouse = ''
        OR w.WarehouseName LIKE @WarehouseSearch
        OR w.WarehouseCode LIKE @WarehouseSearch
  )

  AND
  (
        @Category IS NULL
        OR @Category = ''
        OR c.CategoryName LIKE @CategorySearch
  )

  AND
  (
        @Item IS NULL
        OR @Item = ''
        OR i.ItemName LIKE @ItemSearch
        OR i.SKU LIKE @ItemSearch
  )

ORDER BY
    i.ItemName,
    w.WarehouseName;
";

            // The raw filter values decide whether a filter applies, while the trimmed values
            // inside % wildcards do the matching. A filter of only spaces is not empty, so it
            // stays on with the pattern %%. That pattern matches any non-null name, and rows whose
            // warehouse or category join found nothing drop out.
            var rows =
                await con.QueryAsync<InventoryRow>(
                    sql,
                    new
                    {
                        CompanyId,

                        Warehouse = Warehouse,
                        Category = Category,
                        Item = Item,

                        WarehouseSearch =
                            $"%{Warehouse?.Trim()}%",

                        CategorySearch =
                            $"%{Category?.Trim()}%",

                        ItemSearch =
                            $"%{Item?.Trim()}%"
                    });

            InventoryList = rows.ToList();

            //
            // ==========================================
            // KPI CALCULATIONS
            // ==========================================
            //

            TotalItems =
                InventoryList
                    .Select(x => x.ItemId)
                    .Distinct()
                    .Count();

            // Example: one item holding 10 in one warehouse and 5 in another adds 15 here, while
            // TotalItems counts that item once.
            TotalQty =
                InventoryList.Sum(x => x.Qty);

            // StockValue is available quantity times cost price, computed in SQL with missing
            // values treated as 0.
            TotalValue =
                InventoryList.Sum(x => x.StockValue);

            // A reorder level of 0 means no threshold, so such rows never count. A row with
            // quantity 5 and reorder level 5 does count because the test is <=, and ReservedQty
            // plays no part.
            LowStockItems =
                InventoryList.Count(x =>
                    x.ReorderLevel > 0 &&
                    x.Qty <= x.ReorderLevel);

            return Page();
        }

        //
        // ==========================================
        // CLEAR FILTER
        // ==========================================
        //

        public IActionResult OnGetClear()
        {
            // Redirects to this page with only PageNumber = 1 as a route value, so the next GET
            // binds no filters.
            return RedirectToPage(new
            {
                PageNumber = 1
            });
        }

        //
        // ==========================================
        // ROW MODEL
        // ==========================================
        //

        public class InventoryRow
        {
            /// <summary>
            /// Each property is filled from the column alias of the same name; ISNULL in the query
            /// keeps every numeric column non-null.
            /// </summary>
            public long ItemId { get; set; }

            public string ItemName { get; set; } = "";

            public string SKU { get; set; } = "";

            public string Category { get; set; } = "";

            public string Warehouse { get; set; } = "";

            public decimal Qty { get; set; }

            public decimal CostPrice { get; set; }

            public decimal StockValue { get; set; }

            /// <summary>
            /// It is 0 when the stock record has no reorder level, which the low-stock count reads
            /// as no threshold.
            /// </summary>
            public decimal ReorderLevel { get; set; }

            public decimal ReservedQty { get; set; }
        }
    }
}
