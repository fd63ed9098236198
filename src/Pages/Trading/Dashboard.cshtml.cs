/*
 * Gathers one company's sales, profit, stock and record counts for a dashboard page, reading them
 * from SQL Server with Dapper. OnGetAsync takes the company id from session and redirects to login
 * without it. Otherwise it opens one connection and runs a fixed series of queries, each filtered
 * by that id, storing every result in a public property the page renders. Scalar totals come
 * first, then the month's margin is derived in memory from two of them, then the chart and table
 * lists are mapped onto the nested row classes. All date windows come from one reading of the
 * server's current date.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Trading;

/// <summary>
/// Sign-in alone is not enough: OnGetAsync also needs a CompanyId in session before it reads
/// anything.
/// </summary>
[Authorize]
public class DashboardModel : PageModel
{
    private readonly IConfiguration _configuration;

    public DashboardModel(
        IConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// Read from configuration on each access; the ! only silences the nullable warning and adds no
    /// check at run time.
    /// </summary>
    private string Connection =>
        _configuration.GetConnectionString("B2BDB")!;
    /// <summary>
    /// Left as an empty string when no currency row matches the company's country.
    /// </summary>
    public string Currency { get; set; } = "";
    /// <summary>
    /// Sum of GrandTotal for invoices dated today that are neither DRAFT nor CANCELLED; ISNULL
    /// turns an empty set into 0.
    /// </summary>
    public decimal TodaySales { get; set; }

    /// <summary>
    /// Each invoice line counts LineTotal minus Qty times the item's CostPrice, e.g. 120 - 3 x 30 =
    /// 30. The item is found by converting ItemCode to BIGINT, so a code that does not convert or
    /// match counts with cost 0, and its whole line total counts as profit.
    /// </summary>
    public decimal TodayGrossProfit { get; set; }

    /// <summary>
    /// Same filter as TodaySales, over the range from monthStart up to but not including nextMonth.
    /// </summary>
    public decimal MonthSales { get; set; }

    /// <summary>
    /// Same line-level formula as TodayGrossProfit, over the current month's window.
    /// </summary>
    public decimal MonthGrossProfit { get; set; }

    /// <summary>
    /// A percentage rounded to two places, e.g. profit 2500 on sales 10000 gives 25.00. It is set
    /// to 0 when MonthSales is 0 or less, which also avoids dividing by zero.
    /// </summary>
    public decimal GrossProfitMargin { get; set; }

    /// <summary>
    /// Sums positive BalanceAmount over non-draft, non-cancelled invoices of any date, not just
    /// this month.
    /// </summary>
    public decimal OutstandingReceivables { get; set; }

    /// <summary>
    /// AvailableQty times CostPrice over active stock rows whose item is active and not deleted; a
    /// null cost counts as 0.
    /// </summary>
    public decimal InventoryValue { get; set; }

    /// <summary>
    /// Counts orders in status DRAFT, SUBMITTED or PARTIAL_RECEIVED.
    /// </summary>
    public int PendingPurchaseOrders { get; set; }

    /// <summary>
    /// Items with ReOrderLevel 0 or less are left out, and an item sitting exactly at its level
    /// counts as low. This is the full count, while LowStockList keeps at most ten rows.
    /// </summary>
    public int LowStockItems { get; set; }

    /// <summary>
    /// Soft-deleted customers are excluded.
    /// </summary>
    public int TotalCustomers { get; set; }

    public int TotalSuppliers { get; set; }

    /// <summary>
    /// An item must be both active and not deleted to count.
    /// </summary>
    public int TotalItems { get; set; }

    /// <summary>
    /// Only the IsActive flag is checked for warehouses.
    /// </summary>
    public int TotalWarehouses { get; set; }
    /// <summary>
    /// Thirty points in ascending date order, oldest first, ending with today. Sales comes from the
    /// per-day subquery, while GrossProfit comes from the joined lines of the same day.
    /// </summary>
    public List<DailySalesPoint>
    DailySales
    { get; set; }
        = new();

    /// <summary>
    /// Covers the current month and the five before it. A month with no qualifying invoices has no
    /// row at all, not a zero row.
    /// </summary>
    public List<MonthlySalesPoint>
        MonthlySales
        { get; set; }
        = new();

    /// <summary>
    /// At most five entries, highest total first.
    /// </summary>
    public List<TopCustomer>
        TopCustomers
        { get; set; }
        = new();

    public List<TopItem>
        TopItems
        { get; set; }
        = new();

    /// <summary>
    /// At most ten entries.
    /// </summary>
    public List<LowStockItem>
        LowStockList
        { get; set; }
        = new();

    /// <summary>
    /// At most ten entries, newest first.
    /// </summary>
    public List<RecentSale>
        RecentSales
        { get; set; }
        = new();
    public async Task<IActionResult> OnGetAsync()
    {
        // A null result means the session holds no CompanyId, whether it was never set or has
        // expired.
        var companyId =
           HttpContext.Session.GetInt32(
               "CompanyId");

        // Returning here means no connection is opened and no property is filled.
        if (companyId == null)
            return RedirectToPage(
                "/Login");

        // One connection serves every query below. Each call is awaited before the next starts, so
        // it carries only one command at a time, and it is disposed when the method returns.
        using var con =
            new SqlConnection(
                Connection);

        await con.OpenAsync();

        // The company's currency is found by joining its Country to Currencies.CountryCode and
        // keeping the first matching row.
        var currency =
    await con.ExecuteScalarAsync<string>(
        @"
    SELECT TOP 1 C.CurrencyCode
    FROM Companies CO
    JOIN Currencies C
        ON CO.Country = C.CountryCode
    WHERE CO.CompanyId = @CompanyId",
        new { CompanyId = companyId.Value });

        Currency = currency ?? "";


        // Server-local date at midnight; every window below is built from this one value, so all
        // figures agree on what today is.
        var today =
    DateTime.Today;

        // Every range uses >= start and < end, so any time of day on the last day still counts. If
        // today is the 17th, monthStart is the 1st of this month and nextMonth the 1st of the
        // next.
        var monthStart =
            new DateTime(
                today.Year,
                today.Month,
                1);

        var nextMonth =
            monthStart.AddMonths(1);

        // Minus 29, not 30, because both ends are inclusive in the date series: today minus 29
        // through today is 30 days.
        var thirtyDaysAgo =
            today.AddDays(-29);


        // --------------------------------------------------
// Customers
// --------------------------------------------------

        TotalCustomers =
            await con.ExecuteScalarAsync<int>(
                @"
SELECT COUNT(*)
FROM Customers
WHERE CompanyId = @CompanyId
  AND IsDeleted = 0
",
                new
                {
                    CompanyId =
                        companyId.Value
                });

        // --------------------------------------------------
        // Suppliers
        // --------------------------------------------------

        TotalSuppliers =
            await con.ExecuteScalarAsync<int>(
                @"
SELECT COUNT(*)
FROM Suppliers
WHERE CompanyId = @CompanyId
  AND IsDeleted = 0
",
                new
                {
                    CompanyId =
                        companyId.Value
                });

        // --------------------------------------------------
        // Items
        // --------------------------------------------------

        TotalItems =
            await con.ExecuteScalarAsync<int>(
                @"
SELECT COUNT(*)
FROM Items
WHERE CompanyId = @CompanyId
  AND IsDeleted = 0
  AND IsActive = 1
",
                new
                {
                    CompanyId =
                        companyId.Value
                });

        // --------------------------------------------------
        // Warehouses
        // --------------------------------------------------

        TotalWarehouses =
            await con.ExecuteScalarAsync<int>(
                @"
SELECT COUNT(*)
FROM Warehouses
WHERE CompanyId = @CompanyId
  AND IsActive = 1
",
                new
                {
                    CompanyId =
                        companyId.Value
                });
        // --------------------------------------------------
        // Today's Sales
        // --------------------------------------------------

        TodaySales =
            await con.ExecuteScalarAsync<decimal>(
                @"
SELECT ISNULL(
           SUM(GrandTotal),
           0
       )
FROM InvoiceHeaders
WHERE CompanyId = @CompanyId
  AND InvoiceDate >= @Today
  AND InvoiceDate < DATEADD(DAY, 1, @Today)
  AND Status <> 'DRAFT'
  AND Status <> 'CANCELLED'
",
                new
                {
                    CompanyId =
                        companyId.Value,
                    Today =
                        today
                });

        // --------------------------------------------------
        // Today's Gross Profit
        // --------------------------------------------------

        TodayGrossProfit =
            await con.ExecuteScalarAsync<decimal>(
                @"
SELECT ISNULL(
    SUM(
        IL.LineTotal
        -
        (
            IL.Qty * ISNULL(I.CostPrice, 0)
        )
    ),
    0
)
FROM InvoiceHeaders IH
INNER JOIN InvoiceLines IL
    ON IH.InvoiceId = IL.InvoiceId
LEFT JOIN Items I
    ON TRY_CONVERT(BIGINT, IL.ItemCode) = I.ItemId
WHERE IH.CompanyId = @CompanyId
  AND IH.InvoiceDate >= @Today
  AND IH.InvoiceDate < DATEADD(DAY, 1, @Today)
  AND IH.Status <> 'DRAFT'
  AND IH.Status <> 'CANCELLED'
",
                new
                {
                    CompanyId =
                        companyId.Value,
                    Today = today
                });

        // --------------------------------------------------
        // Month Sales
        // --------------------------------------------------

        MonthSales =
            await con.ExecuteScalarAsync<decimal>(
                @"
SELECT ISNULL(
           SUM(GrandTotal),
           0
       )
FROM InvoiceHeaders
WHERE CompanyId = @CompanyId
  AND InvoiceDate >= @MonthStart
  AND InvoiceDate < @NextMonth
  AND Status <> 'DRAFT'
  AND Status <> 'CANCELLED'
",
                new
                {
                    CompanyId =
                        companyId.Value,
                    MonthStart =
                        monthStart,
                    NextMonth =
                        nextMonth
                });

        // --------------------------------------------------
        // Month Gross Profit
        // --------------------------------------------------

        MonthGrossProfit =
            await con.ExecuteScalarAsync<decimal>(
                @"
SELECT ISNULL(
    SUM(
        IL.LineTotal
        -
        (
            IL.Qty * ISNULL(I.CostPrice, 0)
        )
    ),
    0
)
FROM InvoiceHeaders IH
INNER JOIN InvoiceLines IL
    ON IH.InvoiceId = IL.InvoiceId
LEFT JOIN Items I
    ON TRY_CONVERT(BIGINT, IL.ItemCode) = I.ItemId
WHERE IH.CompanyId = @CompanyId
  AND IH.InvoiceDate >= @MonthStart
  AND IH.InvoiceDate < @NextMonth
  AND IH.Status <> 'DRAFT'
  AND IH.Status <> 'CANCELLED'
",
                new
                {
                    CompanyId =
                        companyId.Value,
                    MonthStart =
                        monthStart,
                    NextMonth =
                        nextMonth
                });

        // --------------------------------------------------
        // Gross Profit Margin
        // --------------------------------------------------

        GrossProfitMargin =
            MonthSales > 0
                ? Math.Round(
                    (
                        MonthGrossProfit
                        / MonthSales
                    ) * 100,
                    2
                )
                : 0;
        // --------------------------------------------------
        // Outstanding Receivables
        // --------------------------------------------------

        OutstandingReceivables =
            await con.ExecuteScalarAsync<decimal>(
                @"
SELECT ISNULL(
           SUM(BalanceAmount),
           0
       )
FROM InvoiceHeaders
WHERE CompanyId = @CompanyId
  AND Status <> 'DRAFT'
  AND Status <> 'CANCELLED'
  AND BalanceAmount > 0
",
                new
                {
                    CompanyId =
                        companyId.Value
                });

        // --------------------------------------------------
        // Inventory Value
        // --------------------------------------------------

        InventoryValue =
            await con.ExecuteScalarAsync<decimal>(
                @"
SELECT ISNULL(
    SUM(
        S.AvailableQty
        *
        ISNULL(I.CostPrice, 0)
    ),
    0
)
FROM InventoryStocks S
INNER JOIN Items I
    ON S.ItemId = I.ItemId
WHERE S.CompanyId = @CompanyId
  AND S.IsActive = 1
  AND I.IsActive = 1
  AND I.IsDeleted = 0
",
                new
                {
                    CompanyId =
                        companyId.Value
                });

        // --------------------------------------------------
        // Pending Purchase Orders
        // --------------------------------------------------

        PendingPurchaseOrders =
            await con.ExecuteScalarAsync<int>(
                @"
SELECT COUNT(*)
FROM PurchaseOrderHeaders
WHERE CompanyId = @CompanyId
  AND Status IN
      (
          'DRAFT',
          'SUBMITTED',
          'PARTIAL_RECEIVED'
      )
",
                new
                {
                    CompanyId =
                        companyId.Value
                });

        // --------------------------------------------------
        // Low Stock Items
        // --------------------------------------------------

        LowStockItems =
            await con.ExecuteScalarAsync<int>(
                @"
SELECT COUNT(*)
FROM Items
WHERE CompanyId = @CompanyId
  AND IsActive = 1
  AND IsDeleted = 0
  AND ReOrderLevel > 0
  AND StockQty <= ReOrderLevel
",
                new
                {
                    CompanyId =
                        companyId.Value
                });

        // A recursive CTE builds one row for every date from @StartDate to @EndDate. The invoice
        // filters sit in the LEFT JOIN's ON clause rather than in a WHERE, so a day with no sales
        // still appears, with 0 for both Sales and GrossProfit. MAXRECURSION 366 raises SQL
        // Server's default limit of 100 levels, and the 30-day window stays well under it. Sales sums
        // each invoice once in a subquery, since the line join repeats the header once per line.
        DailySales =
    (
        await con.QueryAsync<DailySalesPoint>(
            @"
WITH Dates AS
(
    SELECT CAST(@StartDate AS DATE) AS SalesDate

    UNION ALL

    SELECT DATEADD(
               DAY,
               1,
               SalesDate
           )
    FROM Dates
    WHERE SalesDate < @EndDate
)

SELECT
    D.SalesDate,

    ISNULL(
        (SELECT SUM(H.GrandTotal) FROM InvoiceHeaders H
         WHERE H.InvoiceDate >= D.SalesDate AND H.InvoiceDate < DATEADD(DAY, 1, D.SalesDate)
           AND H.CompanyId = @CompanyId AND H.Status <> 'DRAFT' AND H.Status <> 'CANCELLED'),
        0
    ) AS Sales,

    ISNULL(
        SUM(
            IL.LineTotal
            -
            (
                IL.Qty * ISNULL(I.CostPrice, 0)
            )
        ),
        0
    ) AS GrossProfit

FROM Dates D

LEFT JOIN InvoiceHeaders IH
    ON IH.InvoiceDate >= D.SalesDate
   AND IH.InvoiceDate < DATEADD(
       DAY,
       1,
       D.SalesDate
   )
   AND IH.CompanyId = @CompanyId
   AND IH.Status <> 'DRAFT'
   AND IH.Status <> 'CANCELLED'

LEFT JOIN InvoiceLines IL
    ON IH.InvoiceId = IL.InvoiceId

LEFT JOIN Items I
    ON TRY_CONVERT(
           BIGINT,
           IL.ItemCode
       ) = I.ItemId

GROUP BY
    D.SalesDate

ORDER BY
    D.SalesDate

OPTION (MAXRECURSION 366)
",
            new
            {
                CompanyId =
                    companyId.Value,
                StartDate =
                    thirtyDaysAgo,
                EndDate =
                    today
            }
        )
    ).ToList();

        // The lower bound is the first of the month five months back. In month 3 that is month 10
        // of the previous year, so grouping on year and month together keeps the order right
        // across the year change. No upper bound is applied.
        MonthlySales =
(
    await con.QueryAsync<MonthlySalesPoint>(
        @"
SELECT
    YEAR(InvoiceDate) AS SalesYear,

    MONTH(InvoiceDate) AS SalesMonth,

    SUM(GrandTotal) AS Sales

FROM InvoiceHeaders

WHERE CompanyId = @CompanyId
  AND InvoiceDate >= DATEADD(
        MONTH,
        -5,
        DATEFROMPARTS(
            YEAR(@Today),
            MONTH(@Today),
            1
      )
  )

  AND Status <> 'DRAFT'
  AND Status <> 'CANCELLED'

GROUP BY
    YEAR(InvoiceDate),
    MONTH(InvoiceDate)

ORDER BY
    SalesYear,
    SalesMonth
",
        new
        {
            CompanyId =
                companyId.Value,

            Today =
                today
        }
    )
).ToList();

        // Groups by CustomerName, so separate customers with the same name are added together into
        // one row.
        TopCustomers =
        (
            await con.QueryAsync<TopCustomer>(
                @"
SELECT TOP 5

    C.CustomerName,

    SUM(IH.GrandTotal) AS TotalSales

FROM InvoiceHeaders IH

INNER JOIN Customers C
    ON IH.CustomerId = C.CustomerId

WHERE IH.CompanyId = @CompanyId
  AND IH.Status <> 'DRAFT'
  AND IH.Status <> 'CANCELLED'

GROUP BY
    C.CustomerName

ORDER BY
    SUM(IH.GrandTotal) DESC
",
                new
                {
                    CompanyId =
                        companyId.Value
                }
            )
        ).ToList();

        // Ranked by quantity sold, not by SalesValue. The inner join on the BIGINT conversion of
        // ItemCode drops lines whose code matches no item.
        TopItems =
        (
            await con.QueryAsync<TopItem>(
                @"
SELECT TOP 5

    I.ItemName,

    SUM(IL.Qty) AS QuantitySold,

    SUM(IL.LineTotal) AS SalesValue

FROM InvoiceHeaders IH

INNER JOIN InvoiceLines IL
    ON IH.InvoiceId = IL.InvoiceId

INNER JOIN Items I
    ON TRY_CONVERT(
           BIGINT,
           IL.ItemCode
       ) = I.ItemId

WHERE IH.CompanyId = @CompanyId
  AND IH.Status <> 'DRAFT'
  AND IH.Status <> 'CANCELLED'

GROUP BY
    I.ItemName

ORDER BY
    SUM(IL.Qty) DESC
",
                new
                {
                    CompanyId =
                        companyId.Value
                }
            )
        ).ToList();

        // Uses the same filter as LowStockItems, so these rows are a subset of that count, lowest
        // stock first.
        LowStockList =
        (
            await con.QueryAsync<LowStockItem>(
                @"
SELECT TOP 10

    ItemName,

    StockQty,

    ReOrderLevel,

    UnitOfMeasure

FROM Items

WHERE CompanyId = @CompanyId
  AND IsActive = 1
  AND IsDeleted = 0
  AND ReOrderLevel > 0
  AND StockQty <= ReOrderLevel

ORDER BY
    StockQty ASC
",
                new
                {
                    CompanyId =
                        companyId.Value
                }
            )
        ).ToList();

        // The inner join to Customers leaves out any invoice whose CustomerId has no matching
        // customer.
        RecentSales =
        (
            await con.QueryAsync<RecentSale>(
                @"
SELECT TOP 10

    IH.InvoiceNumber,

    IH.InvoiceDate,

    C.CustomerName,

    IH.GrandTotal,

    IH.PaymentStatus

FROM InvoiceHeaders IH

INNER JOIN Customers C
    ON IH.CustomerId = C.CustomerId

WHERE IH.CompanyId = @CompanyId
  AND IH.Status <> 'DRAFT'
  AND IH.Status <> 'CANCELLED'

ORDER BY
    IH.InvoiceDate DESC
",
                new
                {
                    CompanyId =
                        companyId.Value
                }
            )
        ).ToList();

        // Every property is filled by this point, because each query above is awaited in turn.
        return Page();
    }

    /// <summary>
    /// One row of the daily series; Dapper fills it by matching the SalesDate, Sales and
    /// GrossProfit column aliases to these property names.
    /// </summary>
    public class DailySalesPoint
    {
        public DateTime SalesDate { get; set; }

        public decimal Sales { get; set; }

        public decimal GrossProfit { get; set; }
    }

    /// <summary>
    /// One month of the six-month series, keyed by calendar year and month number.
    /// </summary>
    public class MonthlySalesPoint
    {
        public int SalesYear { get; set; }

        public int SalesMonth { get; set; }

        public decimal Sales { get; set; }

        /// <summary>
        /// Builds the first day of that month and formats it with "MMM", the short month name in
        /// the current culture. SalesMonth always falls in 1 to 12 because it comes from SQL
        /// MONTH().
        /// </summary>
        public string MonthName =>
            new DateTime(
                SalesYear,
                SalesMonth,
                1)
            .ToString("MMM");
    }

    /// <summary>
    /// Row of the top-five customer ranking, where TotalSales is the summed GrandTotal.
    /// </summary>
    public class TopCustomer
    {
        public string CustomerName { get; set; } = "";

        public decimal TotalSales { get; set; }
    }

    /// <summary>
    /// Row of the top-five item ranking; both figures are sums over all qualifying invoice lines.
    /// </summary>
    public class TopItem
    {
        public string ItemName { get; set; } = "";

        public decimal QuantitySold { get; set; }

        public decimal SalesValue { get; set; }
    }

    /// <summary>
    /// One below-level item with its stock, reorder level and unit, as read from Items.
    /// </summary>
    public class LowStockItem
    {
        public string ItemName { get; set; } = "";

        public decimal StockQty { get; set; }

        public decimal ReOrderLevel { get; set; }

        public string UnitOfMeasure { get; set; } = "";
    }

    /// <summary>
    /// One of the ten most recent invoices, with PaymentStatus passed through as stored.
    /// </summary>
    public class RecentSale
    {
        public string InvoiceNumber { get; set; } = "";

        public DateTime InvoiceDate { get; set; }

        public string CustomerName { get; set; } = "";

        public decimal GrandTotal { get; set; }

        public string PaymentStatus { get; set; } = "";
    }

}
