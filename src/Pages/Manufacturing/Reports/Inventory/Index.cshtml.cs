/*
 * Builds a per-company inventory report that merges warehouse stock rows and finished-goods rows,
 * derives summary totals, and can also return the same rows as a CSV download. Both GET handlers
 * read the numeric CompanyId claim and then call LoadWarehousesAsync and LoadReportAsync in that
 * order. LoadReportAsync appends each query's rows to Rows, re-sorts the combined list, and then
 * computes the totals from it. The totals are therefore valid only after both queries have run.
 * The filters come from query-string bound properties.
 */
using System.Data;
using System.Text;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Manufacturing.Reports.Inventory;

public class IndexModel : PageModel
{
    private readonly IConfiguration _configuration;

    [BindProperty(SupportsGet = true)]
    public string SearchTerm { get; set; }

    [BindProperty(SupportsGet = true)]
    public string WarehouseCode { get; set; }

    /// <summary>
    /// Selects which queries run: "All" runs both, "RawMaterial" runs only warehouse stock and
    /// "FinishedGoods" runs only finished goods. The value is compared exactly, without trimming
    /// and case-sensitively. Any other value runs neither query, which leaves Rows empty and every
    /// total at zero.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string StockType { get; set; } = "All";

    [BindProperty(SupportsGet = true)]
    public DateTime? FromDate { get; set; }

    [BindProperty(SupportsGet = true)]
    public DateTime? ToDate { get; set; }

    /// <summary>
    /// Filled by LoadReportAsync, which appends rows from each query and then replaces the list
    /// with a sorted copy.
    /// </summary>
    public List<InventoryRow> Rows { get; set; } = new();

    public List<WarehouseOption> Warehouses { get; set; } = new();

    // Dashboard summaries

    public int TotalItems { get; set; }

    public decimal TotalAvailableQty { get; set; }

    public decimal TotalReservedQty { get; set; }

    /// <summary>
    /// Counts rows, not distinct items, so one SKU that is low in two warehouses adds two.
    /// </summary>
    public int LowStockItems { get; set; }

    /// <summary>
    /// Read each time a connection is created. It throws InvalidOperationException when "B2BDB" is
    /// not configured.
    /// </summary>
    private string ConnectionString
        => _configuration.GetConnectionString("B2BDB")
           ?? throw new InvalidOperationException(
               "Connection string 'B2BDB' was not found.");

    public IndexModel(
        IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public async Task<IActionResult> OnGetAsync()
    {
        var companyIdClaim =
            User.FindFirst("CompanyId");

        // A missing claim or a non-numeric claim value sends the user to the access-denied page.
        // The export handler answers the same cases with Forbid instead.
        if (companyIdClaim == null)
            return RedirectToPage("/AccessDenied");

        if (!long.TryParse(
            companyIdClaim.Value,
            out long companyId))
        {
            return RedirectToPage("/AccessDenied");
        }

        await LoadWarehousesAsync(companyId);
        await LoadReportAsync(companyId);

        return Page();
    }

    private async Task LoadWarehousesAsync(
        long companyId)
    {
        await using var con =
            new SqlConnection(ConnectionString);

        // Loads only the company's active warehouses, ordered by name. This runs regardless of the
        // report filters.
        Warehouses = (
            await con.QueryAsync<WarehouseOption>(@"
SELECT
    WarehouseCode,
    WarehouseName
FROM dbo.Warehouses
WHERE CompanyId = @CompanyId
  AND IsActive = 1
ORDER BY WarehouseName;
",
            new
            {
                CompanyId = companyId
            })
        ).ToList();
    }

    private async Task LoadReportAsync(
        long companyId)
    {
        await using var con =
            new SqlConnection(ConnectionString);

        // Blank search and warehouse values become null, so the SQL IS NULL branch disables those
        // filters. A blank StockType falls back to "All".
        var parameters = new
        {
            CompanyId = companyId,

            SearchTerm =
                string.IsNullOrWhiteSpace(SearchTerm)
                    ? null
                    : SearchTerm.Trim(),

            WarehouseCode =
                string.IsNullOrWhiteSpace(WarehouseCode)
                    ? null
                    : WarehouseCode.Trim(),

            StockType =
                string.IsNullOrWhiteSpace(StockType)
                    ? "All"
                    : StockType
        };

        // RAW MATERIALS

        if (parameters.StockType == "All"
            || parameters.StockType == "RawMaterial")
        {
            // The inner joins drop stock rows whose item or warehouse has no match for the same
            // company, and inactive warehouses are excluded. The search is a substring match on
            // item name, SKU, warehouse name or warehouse code.
            var rows =
                await con.QueryAsync<InventoryRow>(@"

SELECT

    'Warehouse Stock' AS StockType,

    w.WarehouseCode,

    w.WarehouseName,

    i.SKU,

    i.ItemName,

    i.UnitOfMeasure AS UOM,

    CAST(s.AvailableQty AS decimal(18,2))
        AS AvailableQty,

    CAST(s.ReservedQty AS decimal(18,2))
        AS ReservedQty,

    CAST(
        ISNULL(s.ReorderLevel, 0)
        AS decimal(18,2)
    ) AS ReorderLevel

FROM dbo.InventoryStocks s

INNER JOIN dbo.Warehouses w
    ON w.WarehouseId = s.WarehouseId
   AND w.CompanyId = s.CompanyId

INNER JOIN dbo.Items i
    ON i.ItemId = s.ItemId
   AND i.CompanyId = s.CompanyId

WHERE s.CompanyId = @CompanyId

  AND s.IsActive = 1

  AND w.IsActive = 1

  AND
  (
      @WarehouseCode IS NULL
      OR @WarehouseCode = ''
      OR w.WarehouseCode = @WarehouseCode
  )

  AND
  (
      @SearchTerm IS NULL
      OR @SearchTerm = ''
      OR i.ItemName LIKE '%' + @SearchTerm + '%'
      OR i.SKU LIKE '%' + @SearchTerm + '%'
      OR w.WarehouseName LIKE '%' + @SearchTerm + '%'
      OR w.WarehouseCode LIKE '%' + @SearchTerm + '%'
  )

  AND
  (
      @StockType = 'All'
      OR @StockType = 'RawMaterial'
  )

ORDER BY
    w.WarehouseName,
    i.ItemName;

",
                    parameters);

            Rows.AddRange(rows);
        }

        // FINISHED GOODS

        if (parameters.StockType == "All"
            || parameters.StockType == "FinishedGoods")
        {
            // The left join keeps finished-goods rows whose WarehouseCode matches no warehouse,
            // and WarehouseName then falls back to the code. Unlike the warehouse stock query,
            // this query does not check whether the warehouse is active.
            var rows =
                await con.QueryAsync<InventoryRow>(@"

SELECT

    'Finished Goods' AS StockType,

    fgs.WarehouseCode,

    ISNULL(
        w.WarehouseName,
        fgs.WarehouseCode
    ) AS WarehouseName,

    i.SKU,

    i.ItemName,

    i.UnitOfMeasure AS UOM,

    CAST(
        fgs.AvailableQty
        AS decimal(18,2)
    ) AS AvailableQty,

    CAST(
        fgs.ReservedQty
        AS decimal(18,2)
    ) AS ReservedQty,

    CAST(
        ISNULL(fgs.ReorderLevel, 0)
        AS decimal(18,2)
    ) AS ReorderLevel

FROM dbo.FinishedGoodsStock fgs

INNER JOIN dbo.Items i
    ON i.ItemId = fgs.ItemId
   AND i.CompanyId = fgs.CompanyId

LEFT JOIN dbo.Warehouses w
    ON w.WarehouseCode = fgs.WarehouseCode
   AND w.CompanyId = fgs.CompanyId

WHERE fgs.CompanyId = @CompanyId

  AND fgs.IsActive = 1

  AND
  (
      @WarehouseCode IS NULL
      OR @WarehouseCode = ''
      OR fgs.WarehouseCode = @WarehouseCode
  )

  AND
  (
      @SearchTerm IS NULL
      OR @SearchTerm = ''
      OR i.ItemName LIKE '%' + @SearchTerm + '%'
      OR i.SKU LIKE '%' + @SearchTerm + '%'
      OR fgs.WarehouseCode LIKE '%' + @SearchTerm + '%'
      OR ISNULL(w.WarehouseName, '') LIKE '%' + @SearchTerm + '%'
  )

  AND
  (
      @StockType = 'All'
      OR @StockType = 'FinishedGoods'
  )

ORDER BY
    WarehouseName,
    i.ItemName;

",
                    parameters);

            Rows.AddRange(rows);
        }

        // Each query is sorted only on its own, so the merged list is sorted again. Rows that tie
        // on warehouse and item name order by label, which puts "Finished Goods" before "Warehouse
        // Stock".
        Rows =
            Rows
                .OrderBy(x => x.WarehouseName)
                .ThenBy(x => x.ItemName)
                .ThenBy(x => x.StockType)
                .ToList();

        // KPIs

        TotalItems =
            Rows
                .Select(x => x.SKU)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();

        // TotalItems above counts distinct SKUs ignoring case, so "ab1" and "AB1" in two
        // warehouses count as one item. The quantity totals add up every row, whatever its UOM.
        TotalAvailableQty =
            Rows.Sum(x => x.AvailableQty);

        TotalReservedQty =
            Rows.Sum(x => x.ReservedQty);

        // A row is low when ReorderLevel is positive and AvailableQty is at or below it. For
        // example, reorder 5 with 5 available counts, while reorder 0 never counts; the SQL maps a
        // NULL reorder level to 0.
        LowStockItems =
            Rows.Count(x =>
                x.ReorderLevel > 0
                && x.AvailableQty <= x.ReorderLevel);
    }

    /// <summary>
    /// Runs the same load with the same bound filters, so the file holds exactly the rows the page
    /// shows. A missing or invalid claim returns 403 instead of a redirect.
    /// </summary>
    public async Task<IActionResult> OnGetExportExcelAsync()
    {
        var companyIdClaim =
            User.FindFirst("CompanyId");

        if (companyIdClaim == null)
            return Forbid();

        if (!long.TryParse(
            companyIdClaim.Value,
            out long companyId))
        {
            return Forbid();
        }

        await LoadWarehousesAsync(companyId);
        await LoadReportAsync(companyId);

        var csv =
            new StringBuilder();

        csv.AppendLine(
            "Stock Type,Warehouse,Item Code,Item Name,UOM,Available Qty,Reserved Qty,Reorder Level,Status");

        foreach (var item in Rows)
        {
            // Uses the same rule as LowStockItems, so the rows marked "Low Stock" match that
            // count.
            string status =
                item.ReorderLevel > 0 &&
                item.AvailableQty <= item.ReorderLevel
                    ? "Low Stock"
                    : "Available";

            // Text fields go through Csv for quoting. The quantities are written unquoted with two
            // decimals, e.g. 12.5 becomes 12.50.
            csv.AppendLine(string.Join(",", new[]
            {
                Csv(item.StockType),
                Csv(item.WarehouseName),
                Csv(item.SKU),
                Csv(item.ItemName),
                Csv(item.UOM),

                item.AvailableQty.ToString("0.00"),
                item.ReservedQty.ToString("0.00"),
                item.ReorderLevel.ToString("0.00"),

                Csv(status)
            }));
        }

        // Prepends the UTF-8 byte-order mark so that readers which check for it decode the file as
        // UTF-8.
        var bytes =
            Encoding.UTF8.GetPreamble()
            .Concat(
                Encoding.UTF8.GetBytes(
                    csv.ToString()))
            .ToArray();

        // The file name is stamped with the server's local time, e.g.
        // Inventory_Report_<yyyyMMdd_HHmmss>.csv.
        return File(
            bytes,
            "text/csv",
            $"Inventory_Report_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
    }

    /// <summary>
    /// Always returns a quoted field and doubles any embedded quotes, so a"b becomes "a""b". Null
    /// or empty input becomes "", and commas inside the value stay within the field.
    /// </summary>
    private static string Csv(string value)
    {
        if (string.IsNullOrEmpty(value))
            return "\"\"";

        return
            "\"" +
            value.Replace("\"", "\"\"") +
            "\"";
    }

    /// <summary>
    /// Dapper maps each query column onto this type by alias name. StockType holds the SQL label
    /// "Warehouse Stock" or "Finished Goods", not the filter value.
    /// </summary>
    public class InventoryRow
    {
        public string StockType { get; set; } = string.Empty;
        public string WarehouseCode { get; set; } = string.Empty;
        public string WarehouseName { get; set; } = string.Empty;
        public string SKU { get; set; } = string.Empty;
        public string ItemName { get; set; } = string.Empty;
        public string UOM { get; set; } = string.Empty;

        public decimal AvailableQty { get; set; }

        public decimal ReservedQty { get; set; }

        public decimal ReorderLevel { get; set; }
    }

    /// <summary>
    /// One active warehouse returned by LoadWarehousesAsync, exposed to the page through
    /// Warehouses.
    /// </summary>
    public class WarehouseOption
    {
        public string WarehouseCode { get; set; } = string.Empty;
        public string WarehouseName { get; set; } = string.Empty;
    }
}
