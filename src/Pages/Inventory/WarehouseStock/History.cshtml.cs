/*
 * Builds a company-scoped movement history for one item in one warehouse, for display on a Razor
 * page. The GET handler first requires a company in session and the INVENTORY_VIEW permission. It
 * then runs five separate queries: adjustments, inbound transfers, outbound transfers, production
 * and consumption transactions, and goods receipt lines. Each query maps its rows into
 * StockHistoryViewModel rows with a signed quantity, so increases are positive and decreases
 * negative. The results are merged in memory and sorted newest first. Four queries go through the
 * Entity Framework context, and the production query uses Dapper on its own SqlConnection.
 */
using TalriVan.Data;
using TalriVan.Models.ViewModels;
using TalriVan.Services;
using Dapper;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;

namespace TalriVan.Pages.Inventory.WarehouseStock
{
    public class HistoryModel : PageModel
    {
        private readonly ApplicationDbContext _db;
        private readonly PermissionService _permissionService;

        /// <summary>
        /// Used only to look up the B2BDB connection string for the Dapper query.
        /// </summary>
        private readonly IConfiguration _config;

        public string WarehouseName { get; set; } = "";
        public string ItemName { get; set; } = "";
        public List<StockHistoryViewModel> History { get; set; }
            = new List<StockHistoryViewModel>();

        public HistoryModel(
            ApplicationDbContext db,
            PermissionService permissionService,
            IConfiguration config)
        {
            _db = db;
            _permissionService = permissionService;
            _config = config;
        }

        /// <summary>
        /// Evaluated on each access. If the string is missing, the exception is thrown only at the
        /// Dapper step, after the Entity Framework queries have already run.
        /// </summary>
        private string ConnectionString =>
            _config.GetConnectionString("B2BDB")
            ?? throw new InvalidOperationException("Connection string 'B2BDB' was not found.");

        /// <summary>
        /// Bound from the query string on GET, so it is 0 when the parameter is absent; the queries
        /// then simply match nothing.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long WarehouseId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long ItemId { get; set; }

        public async Task<IActionResult> OnGetAsync()
        {
            // A missing session company sends the user to login before any permission check or
            // data access.
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (!companyId.HasValue)
                return RedirectToPage("/Login");

            bool allowed = await _permissionService.HasPermission
                (HttpContext, "INVENTORY_VIEW");

            if (!allowed)
                return RedirectToPage("/AccessDenied");

            // Both names are filtered by company as well as id, so an id belonging to another
            // company, or an unknown id, leaves the name as "" and the page still renders.
            WarehouseName = await _db.Warehouses
                .Where(x => x.WarehouseId == WarehouseId
                        && x.CompanyId == companyId.Value)
                .Select(x => x.WarehouseName)
                .FirstOrDefaultAsync() ?? "";

            ItemName = await _db.Items
                .Where(x => x.ItemId == ItemId
                        && x.CompanyId == companyId.Value)
                .Select(x => x.ItemName)
                .FirstOrDefaultAsync() ?? "";

            // Only "INCREASE" keeps its sign; any other adjustment type is negated. For example, a
            // type other than INCREASE with quantity 5 is shown as -5.
            var adjustments = await _db.InventoryAdjustments
                .Where(x => x.CompanyId == companyId.Value
                         && x.WarehouseId == WarehouseId
                         && x.ItemId == ItemId)
                .Select(x => new StockHistoryViewModel
                {
                    Date = x.CreatedAt,
                    TransactionType = x.AdjustmentType,
                    Quantity = x.AdjustmentType == "INCREASE"
                        ? x.Quantity
                        : -x.Quantity,
                    Remarks = x.Remarks
                })
                .ToListAsync();

            // A transfer whose source and destination are both this warehouse matches this query
            // and the next, so it appears twice as +q and -q and nets to zero.
            var transfersIn = await _db.InventoryTransfers
                .Where(x => x.CompanyId == companyId.Value
                         && x.ToWarehouseId == WarehouseId
                         && x.ItemId == ItemId)
                .Select(x => new StockHistoryViewModel
                {
                    Date = x.CreatedAt,
                    TransactionType = "TRANSFER IN",
                    Quantity = x.Quantity,
                    Remarks = x.Remarks
                })
                .ToListAsync();

            var transfersOut = await _db.InventoryTransfers
                .Where(x => x.CompanyId == companyId.Value
                         && x.FromWarehouseId == WarehouseId
                         && x.ItemId == ItemId)
                .Select(x => new StockHistoryViewModel
                {
                    Date = x.CreatedAt,
                    TransactionType = "TRANSFER OUT",
                    Quantity = -x.Quantity,
                    Remarks = x.Remarks
                })
                .ToListAsync();

            await using var conn = new SqlConnection(ConnectionString);

            // Column aliases match the view model's property names so Dapper can map the rows. OUT
            // and STOCK_OUT both display as STOCK OUT, and a null quantity becomes 0. A row with
            // ReferenceId 42 and a null ReferenceType gets the remark "REFERENCE #42". Company
            // scoping comes from the inner join on Items.
            var productionConsumption = (await conn.QueryAsync<StockHistoryViewModel>(@"
SELECT
    t.CreatedAt AS Date,

    CASE
        WHEN t.TransactionType = 'PRODUCTION'
            THEN 'FINISHED GOOD PRODUCTION'
        WHEN t.TransactionType = 'CONSUMPTION'
            THEN 'MATERIAL CONSUMPTION'
        ELSE 'STOCK OUT'
    END AS TransactionType,

    CASE
        WHEN t.TransactionType = 'PRODUCTION'
            THEN ISNULL(t.Quantity, 0)
        ELSE -ISNULL(t.Quantity, 0)
    END AS Quantity,

    CASE
        WHEN t.ReferenceId IS NOT NULL
            THEN ISNULL(t.ReferenceType, 'REFERENCE')
                 + ' #' + CAST(t.ReferenceId AS varchar(50))
        ELSE ISNULL(t.ReferenceType, '')
    END AS Remarks

FROM dbo.InventoryTransactions t

INNER JOIN dbo.Items i
    ON i.ItemId = t.ItemId
   AND i.CompanyId = @CompanyId

LEFT JOIN dbo.Warehouses w
    ON w.WarehouseId = t.WarehouseId
   AND w.CompanyId = @CompanyId

WHERE t.ItemId = @ItemId
  AND t.WarehouseId = @WarehouseId
  AND t.TransactionType IN
      ('CONSUMPTION', 'OUT', 'STOCK_OUT', 'PRODUCTION')

ORDER BY t.CreatedAt DESC;
",
                new
                {
                    CompanyId = companyId.Value,
                    ItemId,
                    WarehouseId
                })).ToList();

            // Goods receipt lines carry no company or warehouse, so they are joined to their
            // header to filter by both. The row date is the header's ReceivedDate.
            var grn = await _db.GoodsReceiptLines
                .Join(_db.GoodsReceiptHeaders,
                    grnLine => grnLine.GRNId,
                    grn => grn.GRNId,
                    (grnLine, grn) => new { grnLine, grn })
                .Where(x => x.grn.CompanyId == companyId.Value
                         && x.grn.WarehouseId == WarehouseId
                         && x.grnLine.ItemId == ItemId)
                .Select(x => new StockHistoryViewModel
                {
                    Date = x.grn.ReceivedDate,
                    TransactionType = "GOODS RECEIPT",
                    Quantity = x.grnLine.ReceivedQty,
                    Remarks = x.grn.GRNNumber
                })
                .ToListAsync();

            // The final sort replaces the SQL ORDER BY. Because LINQ ordering is stable, rows with
            // equal dates keep their concatenation order, with adjustments first and goods
            // receipts last.
            History = adjustments
                .Concat(transfersIn)
                .Concat(transfersOut)
                .Concat(productionConsumption)
                .Concat(grn)
                .OrderByDescending(x => x.Date)
                .ToList();

            return Page();
        }
    }
}
