/*
 * Builds a manufacturing dashboard page for the company stored in the user's session by running a
 * series of read-only SQL queries through Dapper on one open connection. OnGetAsync first checks
 * the DASHBOARD_VIEW permission and the session company, then fills headline counts, today's
 * totals, a rejection rate, seven-day chart series, status breakdowns, a low-stock list and recent
 * orders. Each result is placed in a public property for the Razor view to read. Every query is
 * scoped by the company id, and the nested row classes receive Dapper's column-to-property mapping
 * by name.
 */
using TalriVan.Services;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using System.Data;

namespace TalriVan.Pages.Manufacturing;

[Authorize]
public class DashboardModel(
    Microsoft.Extensions.Configuration.IConfiguration config,
    PermissionService permissionService
) : PageModel
{
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config = config;
    private readonly PermissionService _permissionService = permissionService;

    /// <summary>
    /// Headline counts; the open-order counts leave out COMPLETED and CANCELLED orders, and the
    /// item counts include only active, non-deleted rows.
    /// </summary>
    public int TotalProducts { get; set; }
    public int TotalRawMaterials { get; set; }
    public int TotalBOMs { get; set; }
    public int TotalProductionOrders { get; set; }
    public int TotalWorkOrders { get; set; }

    public int TotalFinishedGoods { get; set; }
    public decimal FinishedGoodsStock { get; set; }

    public decimal TodayPlannedQuantity { get; set; }
    public decimal TodayProducedQuantity { get; set; }
    public decimal RejectionRate { get; set; }

    /// <summary>
    /// The lists start empty so the view always sees non-null collections; OnGetAsync replaces each
    /// one.
    /// </summary>
    public List<DailyProductionRow> DailyProductionData { get; set; } = new();
    public List<StatusCount> ProductionOrderStatuses { get; set; } = new();
    public List<StatusCount> WorkOrderStatuses { get; set; } = new();
    public List<ProductionByLineRow> ProductionByLine { get; set; } = new();
    public List<DailyConsumptionRow> DailyConsumptionData { get; set; } = new();
    public List<LowStockRow> LowStockItems { get; set; } = new();
    public List<RecentProductionOrderRow> RecentProductionOrders { get; set; } = new();

    /// <summary>
    /// Evaluated on every access and throws at that point if the B2BDB connection string is
    /// missing, so a bad configuration fails on the first query rather than at construction.
    /// </summary>
    private string ConnectionString =>
        _config.GetConnectionString("B2BDB")
        ?? throw new InvalidOperationException("Connection string 'B2BDB' was not found.");

    public async Task<IActionResult> OnGetAsync()
    {
        // The permission check runs before the session lookup, so a user without DASHBOARD_VIEW
        // goes to AccessDenied even when no company is in the session.
        var hasPermission = await _permissionService.HasPermission(
            HttpContext,
            "DASHBOARD_VIEW");

        if (!hasPermission)
        {
            return RedirectToPage("/AccessDenied");
        }

        var companyId = HttpContext.Session.GetInt32("CompanyId");

        if (companyId == null)
        {
            return RedirectToPage("/Login");
        }

        // One connection is opened and reused by every query below, which run one after another;
        // await using closes it when the method returns.
        await using var con = new SqlConnection(ConnectionString);

        await con.OpenAsync();

        long company = companyId.Value;

        // Dates come from the server's local clock, and today/tomorrow form a half-open range
        // [today, tomorrow) that matches any time on the current day.
        var today = DateTime.Today;
        var tomorrow = today.AddDays(1);

        // Going back six days and running up to today inclusive gives a seven-day window; if today
        // is the 10th, the charts cover the 4th through the 10th.
        var chartStart = today.AddDays(-6);

        // Both ItemType spellings are matched, and the raw-material count below likewise accepts
        // the singular and plural forms.
        TotalProducts = await con.ExecuteScalarAsync<int>(
            """
                SELECT COUNT(1)
                FROM dbo.Items
                WHERE CompanyId = @CompanyId
                  AND IsActive = 1
                  AND IsDeleted = 0
                  AND ItemType IN ('PRODUCT', 'FINISHED GOODS')
                """,
            new { CompanyId = company }
        );

        TotalRawMaterials = await con.ExecuteScalarAsync<int>(
            """
                SELECT COUNT(1)
                FROM dbo.Items
                WHERE CompanyId = @CompanyId
                  AND IsActive = 1
                  AND IsDeleted = 0
                  AND (
                        ItemType = 'RAW MATERIAL'
                        OR ItemType = 'RAW MATERIALS'
                      )
                """,
            new { CompanyId = company }
        );

        TotalBOMs = await con.ExecuteScalarAsync<int>(
            """
                SELECT COUNT(1)
                FROM dbo.BOMs
                WHERE CompanyId = @CompanyId
                  AND IsActive = 1
                  AND IsDeleted = 0
                """,
            new { CompanyId = company }
        );

        // ISNULL turns a NULL status into '', so orders with no status count as open; a bare NULL
        // NOT IN (...) would evaluate to unknown and drop them.
        TotalProductionOrders = await con.ExecuteScalarAsync<int>(
            """
                SELECT COUNT(1)
                FROM dbo.ProductionOrders
                WHERE CompanyId = @CompanyId
                  AND IsDeleted = 0
                  AND ISNULL(Status, '') NOT IN ('COMPLETED', 'CANCELLED')
                """,
            new { CompanyId = company }
        );

        TotalWorkOrders = await con.ExecuteScalarAsync<int>(
            """
                SELECT COUNT(1)
                FROM dbo.WorkOrders
                WHERE CompanyId = @CompanyId
                  AND IsDeleted = 0
                  AND IsActive = 1
                  AND ISNULL(Status, '') NOT IN ('COMPLETED', 'CANCELLED')
                """,
            new { CompanyId = company }
        );

        // This counts every FinishedGoods row for the company, with no status, active or deleted
        // filter, unlike the other counts.
        TotalFinishedGoods = await con.ExecuteScalarAsync<int>(
            """
                SELECT COUNT(1)
                FROM dbo.FinishedGoods
                WHERE CompanyId = @CompanyId
                """,
            new { CompanyId = company }
        );

        // ISNULL around SUM returns 0 instead of NULL when the company has no matching stock rows;
        // the same pattern is used in the other sums.
        FinishedGoodsStock = await con.ExecuteScalarAsync<decimal>(
            """
                SELECT ISNULL(SUM(FGS.AvailableQty), 0)
                FROM dbo.FinishedGoodsStock FGS
                WHERE FGS.CompanyId = @CompanyId
                  AND FGS.IsActive = 1
                """,
            new { CompanyId = company }
        );

        // Planned quantity counts only orders dated today and includes any status except
        // CANCELLED, so completed orders still add to the plan.
        TodayPlannedQuantity = await con.ExecuteScalarAsync<decimal>(
            """
                SELECT ISNULL(SUM(PlannedQuantity), 0)
                FROM dbo.ProductionOrders
                WHERE CompanyId = @CompanyId
                  AND IsDeleted = 0
                  AND OrderDate >= @Today
                  AND OrderDate < @Tomorrow
                  AND ISNULL(Status, '') <> 'CANCELLED'
                """,
            new
            {
                CompanyId = company,
                Today = today,
                Tomorrow = tomorrow
            }
        );

        // Produced quantity comes from COMPLETED finished-goods receipts dated today, not from
        // production orders.
        TodayProducedQuantity = await con.ExecuteScalarAsync<decimal>(
            """
                SELECT ISNULL(SUM(ProducedQuantity), 0)
                FROM dbo.FinishedGoods
                WHERE CompanyId = @CompanyId
                  AND ReceiptDate >= @Today
                  AND ReceiptDate < @Tomorrow
                  AND ISNULL(Status, '') = 'COMPLETED'
                """,
            new
            {
                CompanyId = company,
                Today = today,
                Tomorrow = tomorrow
            }
        );

        // The aggregate has no GROUP BY, so it always returns exactly one row, which
        // QuerySingleAsync requires; the totals cover all time, not just today.
        var rateRow = await con.QuerySingleAsync<ProductionRateRow>(
            """
                SELECT
                    ISNULL(SUM(ProducedQuantity), 0) AS ProducedQuantity,
                    ISNULL(SUM(RejectedQuantity), 0) AS RejectedQuantity
                FROM dbo.FinishedGoods
                WHERE CompanyId = @CompanyId
                  AND ISNULL(Status, '') = 'COMPLETED'
                """,
            new { CompanyId = company }
        );

        // Dividing before multiplying by 100 gives a percentage, for example 95 produced and 5
        // rejected makes 5 / 100 * 100 = 5. A zero total sets the rate to 0 to avoid dividing by
        // zero.
        var total = rateRow.ProducedQuantity + rateRow.RejectedQuantity;

        RejectionRate =
            total > 0
                ? (rateRow.RejectedQuantity / total) * 100
                : 0;

        // Groups planned quantities by calendar day over the chart window; days with no orders
        // return no row and are filled with zero further down.
        var plannedByDate = await con.QueryAsync<DailyProductionRow>(
            """
                SELECT
                    CAST(OrderDate AS date) AS ProductionDate,
                    ISNULL(SUM(PlannedQuantity), 0) AS PlannedQuantity
                FROM dbo.ProductionOrders
                WHERE CompanyId = @CompanyId
                  AND IsDeleted = 0
                  AND OrderDate >= @ChartStart
                  AND OrderDate < @Tomorrow
                  AND ISNULL(Status, '') <> 'CANCELLED'
                GROUP BY CAST(OrderDate AS date)
                """,
            new
            {
                CompanyId = company,
                ChartStart = chartStart,
                Tomorrow = tomorrow
            }
        );

        var producedByDate = await con.QueryAsync<DailyProductionRow>(
            """
                SELECT
                    CAST(ReceiptDate AS date) AS ProductionDate,
                    ISNULL(SUM(ProducedQuantity), 0) AS ProducedQuantity
                FROM dbo.FinishedGoods
                WHERE CompanyId = @CompanyId
                  AND ReceiptDate >= @ChartStart
                  AND ReceiptDate < @Tomorrow
                  AND ISNULL(Status, '') = 'COMPLETED'
                GROUP BY CAST(ReceiptDate AS date)
                """,
            new
            {
                CompanyId = company,
                ChartStart = chartStart,
                Tomorrow = tomorrow
            }
        );

        // GROUP BY on the cast date yields one row per day, so ToDictionary never meets a
        // duplicate key; .Date strips any time part so the keys match the loop dates.
        var plannedLookup = plannedByDate.ToDictionary(
            x => x.ProductionDate.Date,
            x => x.PlannedQuantity
        );

        var producedLookup = producedByDate.ToDictionary(
            x => x.ProductionDate.Date,
            x => x.ProducedQuantity
        );

        DailyProductionData = new List<DailyProductionRow>();

        // Walks every day from chartStart to today so the chart always has seven points in date
        // order; each day takes its value from the lookups, or 0 if absent.
        for (var date = chartStart.Date;
             date <= today.Date;
             date = date.AddDays(1))
        {
            DailyProductionData.Add(new DailyProductionRow
            {
                ProductionDate = date,

                PlannedQuantity =
                    plannedLookup.TryGetValue(date, out var planned)
                    ? planned : 0,

                ProducedQuantity =
                    producedLookup.TryGetValue(date, out var produced)
                    ? produced : 0
            });
        }

        // Trimming and NULLIF fold NULL, empty and whitespace-only statuses into one UNKNOWN
        // group, and the results are ordered with the most common status first.
        var productionOrderStatuses = await con.QueryAsync<StatusCount>(
            """
                    SELECT
                        ISNULL(NULLIF(LTRIM(RTRIM(Status)), ''), 'UNKNOWN') AS Status,
                        COUNT(1) AS Count
                    FROM dbo.ProductionOrders
                    WHERE CompanyId = @CompanyId
                      AND IsDeleted = 0
                    GROUP BY
                        ISNULL(NULLIF(LTRIM(RTRIM(Status)), ''), 'UNKNOWN')
                    ORDER BY COUNT(1) DESC
                    """,
            new { CompanyId = company }
        );

        ProductionOrderStatuses = productionOrderStatuses.ToList();

        // Unlike the work-order count above, this breakdown does not filter on IsActive, so
        // inactive non-deleted work orders are included.
        var workOrderStatuses = await con.QueryAsync<StatusCount>(
            """
                    SELECT
                        ISNULL(NULLIF(LTRIM(RTRIM(Status)), ''), 'UNKNOWN') AS Status,
                        COUNT(1) AS Count
                    FROM dbo.WorkOrders
                    WHERE CompanyId = @CompanyId
                      AND IsDeleted = 0
                    GROUP BY
                        ISNULL(NULLIF(LTRIM(RTRIM(Status)), ''), 'UNKNOWN')
                    ORDER BY COUNT(1) DESC
                    """,
            new { CompanyId = company }
        );

        WorkOrderStatuses = workOrderStatuses.ToList();

        // The LEFT JOIN keeps receipts with no matching line and groups them under 'No Production
        // Line'; the join also requires the same company on both sides.
        var productionByLine = await con.QueryAsync<ProductionByLineRow>(
            """
                    SELECT
                        ISNULL(PL.ProductionLineName, 'No Production Line')
                            AS ProductionLineName,
                        ISNULL(SUM(FG.ProducedQuantity), 0)
                            AS ProducedQuantity
                    FROM dbo.FinishedGoods FG
                    LEFT JOIN dbo.ProductionLines PL
                        ON PL.ProductionLineId = FG.ProductionLineId
                       AND PL.CompanyId = FG.CompanyId
                    WHERE FG.CompanyId = @CompanyId
                      AND FG.ReceiptDate >= @ChartStart
                      AND FG.ReceiptDate < @Tomorrow
                      AND ISNULL(FG.Status, '') = 'COMPLETED'
                    GROUP BY
                        ISNULL(PL.ProductionLineName, 'No Production Line')
                    ORDER BY
                        SUM(FG.ProducedQuantity) DESC
                    """,
            new
            {
                CompanyId = company,
                ChartStart = chartStart,
                Tomorrow = tomorrow
            }
        );

        ProductionByLine = productionByLine.ToList();

        // Company scoping comes through the Items join because the filter is on I.CompanyId. A row
        // matches if its transaction type is OUT or CONSUMPTION, or its reference type is
        // WORKORDER, compared without regard to case; a row meeting both tests is still counted
        // once.
        var dailyConsumption = await con.QueryAsync<DailyConsumptionRow>(
            """
                    SELECT
                        CAST(IT.CreatedAt AS date) AS ConsumptionDate,
                        ISNULL(SUM(ABS(IT.Quantity)), 0)
                            AS ConsumedQuantity
                    FROM dbo.InventoryTransactions IT
                    INNER JOIN dbo.Items I
                        ON I.ItemId = IT.ItemId
                    WHERE I.CompanyId = @CompanyId
                      AND I.IsDeleted = 0
                      AND IT.CreatedAt >= @ChartStart
                      AND IT.CreatedAt < @Tomorrow
                      AND (
                            UPPER(ISNULL(IT.TransactionType, '')) IN
                                ('OUT', 'CONSUMPTION')
                            OR UPPER(ISNULL(IT.ReferenceType, '')) =
                                'WORKORDER'
                          )
                    GROUP BY CAST(IT.CreatedAt AS date)
                    """,
            new
            {
                CompanyId = company,
                ChartStart = chartStart,
                Tomorrow = tomorrow
            }
        );

        // One row per day from the GROUP BY keeps the keys unique; the loop below fills missing
        // days with 0, as it does for the production series.
        var dailyConsumptionLookup =
            dailyConsumption.ToDictionary(
                x => x.ConsumptionDate.Date,
                x => x.ConsumedQuantity
            );

        DailyConsumptionData = new List<DailyConsumptionRow>();

        for (var date = chartStart.Date;
             date <= today.Date;
             date = date.AddDays(1))
        {
            DailyConsumptionData.Add(new DailyConsumptionRow
            {
                ConsumptionDate = date,

                ConsumedQuantity =
                    dailyConsumptionLookup.TryGetValue(
                        date,
                        out var consumedQuantity
                    )
                    ? consumedQuantity
                    : 0
            });
        }

        // The per-stock reorder level overrides the item's own level when it is set. If both are
        // NULL the <= comparison is unknown and the row is excluded. The ten rows with the lowest
        // available quantity are kept, with ties ordered by item name.
        var lowStockItems = await con.QueryAsync<LowStockRow>(
            """
                    SELECT TOP 10
                        I.ItemName,
                        I.SKU AS ItemCode,
                        W.WarehouseName,
                        ISNULL(IST.AvailableQty, 0) AS AvailableQty,
                        ISNULL(IST.ReorderLevel, I.ReOrderLevel) AS ReorderLevel
                    FROM dbo.InventoryStocks IST
                    INNER JOIN dbo.Items I
                        ON I.ItemId = IST.ItemId
                       AND I.CompanyId = @CompanyId
                    INNER JOIN dbo.Warehouses W
                        ON W.WarehouseId = IST.WarehouseId
                       AND W.CompanyId = @CompanyId
                    WHERE IST.CompanyId = @CompanyId
                      AND IST.IsActive = 1
                      AND I.IsActive = 1
                      AND I.IsDeleted = 0
                      AND ISNULL(IST.AvailableQty, 0)
                          <= ISNULL(IST.ReorderLevel, I.ReOrderLevel)
                    ORDER BY
                        ISNULL(IST.AvailableQty, 0) ASC,
                        I.ItemName ASC
                    """,
            new { CompanyId = company }
        );

        LowStockItems = lowStockItems.ToList();

        // The LEFT JOIN keeps orders whose product item is missing and shows '-' for them;
        // ProductionOrderId DESC decides the order among orders with the same OrderDate.
        var recentProductionOrders = await con.QueryAsync<RecentProductionOrderRow>(
            """
                    SELECT TOP 10
                        PO.ProductionOrderCode,
                        ISNULL(I.ItemName, '-') AS ProductName,
                        ISNULL(PO.PlannedQuantity, 0)
                            AS PlannedQuantity,
                        PO.UOM,
                        PO.DueDate,
                        ISNULL(PO.Status, 'UNKNOWN') AS Status
                    FROM dbo.ProductionOrders PO
                    LEFT JOIN dbo.Items I
                        ON I.ItemId = PO.ProductItemId
                       AND I.CompanyId = PO.CompanyId
                    WHERE PO.CompanyId = @CompanyId
                      AND PO.IsDeleted = 0
                    ORDER BY
                        PO.OrderDate DESC,
                        PO.ProductionOrderId DESC
                    """,
            new { CompanyId = company }
        );

        RecentProductionOrders =
            recentProductionOrders.ToList();

        return Page();
    }

    /// <summary>
    /// One status bucket from the grouped status queries; the Status and Count aliases bind to
    /// these properties by name.
    /// </summary>
    public sealed class StatusCount
    {
        public string Status { get; set; } = "";
        public int Count { get; set; }
    }

    /// <summary>
    /// One chart day. Each query sets only one of the two quantities; the fill loop then joins both
    /// into a single row per date.
    /// </summary>
    public sealed class DailyProductionRow
    {
        public DateTime ProductionDate { get; set; }
        public decimal PlannedQuantity { get; set; }
        public decimal ProducedQuantity { get; set; }
    }

    public sealed class DailyConsumptionRow
    {
        public DateTime ConsumptionDate { get; set; }
        public decimal ConsumedQuantity { get; set; }
    }

    public sealed class ProductionByLineRow
    {
        public string ProductionLineName { get; set; } = "";
        public decimal ProducedQuantity { get; set; }
    }

    /// <summary>
    /// ItemCode is nullable because it is read straight from SKU without ISNULL, unlike the other
    /// text columns.
    /// </summary>
    public sealed class LowStockRow
    {
        public string ItemName { get; set; } = "";
        public string? ItemCode { get; set; }
        public string WarehouseName { get; set; } = "";
        public decimal AvailableQty { get; set; }
        public decimal ReorderLevel { get; set; }
    }

    public sealed class RecentProductionOrderRow
    {
        public string ProductionOrderCode { get; set; } = "";
        public string ProductName { get; set; } = "";
        public decimal PlannedQuantity { get; set; }
        public string UOM { get; set; } = "";
        /// <summary>
        /// DueDate stays nullable because the query passes PO.DueDate through without a default.
        /// </summary>
        public DateTime? DueDate { get; set; }
        public string Status { get; set; } = "";
    }

    /// <summary>
    /// Private because only the rejection-rate calculation reads it; both sums arrive already
    /// defaulted to 0.
    /// </summary>
    private sealed class ProductionRateRow
    {
        public decimal ProducedQuantity { get; set; }
        public decimal RejectedQuantity { get; set; }
    }
}
