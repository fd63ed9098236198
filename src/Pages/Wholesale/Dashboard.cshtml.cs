/*
 * Builds a wholesale dashboard for the session's company: currency, headline totals, a low-stock
 * count, two time-series charts, and top and recent lists. OnGetAsync sends a caller with no
 * CompanyId to /Login. Otherwise it runs its queries one after another on a single connection. The
 * type argument chooses SQL fragments for each chart's label, its sort key and its date window.
 * These are spliced into the two chart queries, and the order window is also appended to the
 * salesperson query. The low-stock settings are read first because they decide whether the stock
 * count runs and which default threshold it uses.
 */
using Dapper;
using TalriVan.Services;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

using Microsoft.Data.SqlClient;

using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Wholesale;

public class DashboardModel : PageModel
{
    private readonly IConfiguration _config;
    private readonly PermissionService _permissionService;

    /// <summary>
    /// Set from the first currency row found for the company's country.
    /// </summary>
    public string Currency { get; set; } = "";
    /// <summary>
    /// Echoes the type argument. Any value other than Daily, Weekly or Yearly takes the monthly
    /// path.
    /// </summary>
    public string ReportType { get; set; } = "Monthly";

    public DashboardModel(
        IConfiguration config,PermissionService permissionService)
    {
        _config = config;
        _permissionService = permissionService;
    }

    public int TotalOrders { get; set; }
    public decimal TotalSales { get; set; }
    public decimal PendingPayments { get; set; }

    public int TotalCustomers { get; set; }
    public int TotalItems { get; set; }

    public int LowStockItems { get; set; }

    public List<TopCustomerVM> TopCustomers { get; set; } = [];
    public List<TopItemVM> TopItems { get; set; } = [];
    public List<TopSalesPersonVM> TopSalesPersons { get; set; } = [];
    public List<RecentOrderVM> RecentOrders { get; set; } = [];
    public bool EnableLowStockAlerts { get; set; }

    /// <summary>
    /// Anonymous object holding two parallel sequences, labels and values, in sort-key order. The
    /// period each entry covers follows ReportType, not only months.
    /// </summary>
    public object? MonthlySalesChart { get; set; }
    public object? MonthlyOrdersChart { get; set; }

    private string Connection
        => _config.GetConnectionString(
            "B2BDB")!;

    public async Task<IActionResult>
        OnGetAsync(string type = "Monthly")
    {
        ReportType = type;

        int? companyId =
            HttpContext.Session.GetInt32("CompanyId");

        if (companyId == null)
            return RedirectToPage("/Login");

        using SqlConnection con =
            new(Connection);

        // CURRENCY

        const string currencySql = @"
SELECT TOP 1 C.CurrencyCode
FROM Companies CO
JOIN Countries CN
    ON CO.Country = CN.CountryCode
JOIN Currencies C
    ON CN.CountryCode = C.CountryCode
WHERE CO.CompanyId = @CompanyId
";

        // TOP 1 has no ORDER BY, so when a country maps to several currencies, whichever row the
        // server returns first is used.
        string currency =
            await con.ExecuteScalarAsync<string>(
                currencySql,
                new
                {
                    CompanyId = companyId
                });

        Currency = currency;

        // KPIs

        const string ordersSql = @"
SELECT COUNT(*)
FROM OrderHeaders
WHERE CompanyId=@CompanyId";

        TotalOrders =
            await con.ExecuteScalarAsync<int>(
                ordersSql,
                new
                {
                    CompanyId = companyId
                });


        const string salesSql = @"
SELECT ISNULL(SUM(GrandTotal),0)
FROM InvoiceHeaders
WHERE CompanyId=@CompanyId
AND PaymentStatus IN ('PAID','PARTIAL')";

        // Covers every date and adds the full GrandTotal of PAID and PARTIAL invoices. For
        // example, a PARTIAL invoice of 100 with 30 allocated adds 100 here and 70 to
        // PendingPayments.
        TotalSales =
            await con.ExecuteScalarAsync<decimal>(
                salesSql,
                new
                {
                    CompanyId = companyId
                });


        // The derived table sums allocations per invoice first, so an invoice with several
        // allocations gives one row. The LEFT JOIN with ISNULL counts an invoice with no
        // allocations at its full GrandTotal.
        const string pendingSql = @"
SELECT ISNULL(SUM(
    IH.GrandTotal - ISNULL(PA.PaidAmount,0)
),0)
FROM InvoiceHeaders IH
LEFT JOIN
(
    SELECT
        InvoiceId,
        SUM(AllocatedAmount) PaidAmount
    FROM CustomerPaymentAllocations
    GROUP BY InvoiceId
) PA
    ON IH.InvoiceId = PA.InvoiceId
WHERE IH.CompanyId=@CompanyId
AND IH.PaymentStatus IN ('UNPAID','PARTIAL','OVERDUE')
";

        decimal pending =
            await con.ExecuteScalarAsync<decimal>(
                pendingSql,
                new
                {
                    CompanyId = companyId
                });

        PendingPayments = pending;


        // ========================
        // CUSTOMERS / ITEMS
        // ========================

        const string customerCountSql = @"
SELECT COUNT(*)
FROM Customers
WHERE CompanyId=@CompanyId
AND Status='ACTIVE'
";

        // Counts only customers whose Status is 'ACTIVE'.
        int totalCustomers =
            await con.ExecuteScalarAsync<int>(
                customerCountSql,
                new
                {
                    CompanyId = companyId
                });

        TotalCustomers = totalCustomers;


        const string itemCountSql = @"
SELECT COUNT(*)
FROM Items
WHERE CompanyId=@CompanyId
AND IsActive=1
";

        int totalItems =
            await con.ExecuteScalarAsync<int>(
                itemCountSql,
                new
                {
                    CompanyId = companyId
                });

        TotalItems = totalItems;


        // ========================
        // LOW STOCK ALERT SETTINGS
        // ========================

        const string stockSettingsSql = @"
        SELECT
            EnableLowStockAlerts,
            DefaultLowStockLevel
        FROM CompanyERPSettings
        WHERE CompanyId = @CompanyId
        ";

        // Returns null when the company has no settings row. In that case alerts are off and the
        // fallback level is 10; when a row exists, its own values are used.
        var stockSettings =
            await con.QueryFirstOrDefaultAsync<LowStockSettings>(
                stockSettingsSql,
                new
                {
                    CompanyId = companyId
                });

        EnableLowStockAlerts =
            stockSettings?.EnableLowStockAlerts ?? false;

        int defaultLowStockLevel =
            stockSettings?.DefaultLowStockLevel ?? 10;


        // ========================
        // LOW STOCK ALERTS
        // ========================

        const string lowStockCountSql = @"
            SELECT COUNT(*)
            FROM InventoryStocks S
            INNER JOIN Warehouses W
                ON S.WarehouseId = W.WarehouseId
            INNER JOIN Items I
                ON S.ItemId = I.ItemId
            WHERE S.CompanyId = @CompanyId
              AND S.IsActive = 1
              AND W.CompanyId = @CompanyId
              AND W.IsActive = 1
              AND I.CompanyId = @CompanyId
              AND I.IsActive = 1
              AND S.AvailableQty <=
                  CASE
                      WHEN S.ReorderLevel > 0
                          THEN S.ReorderLevel
                      ELSE @DefaultLowStockLevel
                  END
            ";

        // Runs the count only when alerts are enabled, and gives 0 otherwise. A stock row counts
        // when stock, warehouse and item are all active and belong to the company, and
        // AvailableQty is at or below its ReorderLevel if that is positive, else the default.
        // Example: ReorderLevel 0, default 10, qty 10 counts; ReorderLevel 5, qty 8 does not.
        int lowCount =
            EnableLowStockAlerts
                ? await con.ExecuteScalarAsync<int>(
                    lowStockCountSql,
                    new
                    {
                        CompanyId = companyId,
                        DefaultLowStockLevel =
                            defaultLowStockLevel
                    })
                : 0;

        LowStockItems =
            lowCount;

        // GRAPH PERIOD LOGIC

        string period =
            "DATENAME(MONTH, IH.InvoiceDate) + ' ' + CAST(YEAR(IH.InvoiceDate) AS VARCHAR)";

        // The sort key for the monthly label: March of year N gives N*100+3, which sorts after
        // February's N*100+2 and before January of N+1 at (N+1)*100+1. Sorting the label text
        // itself would be alphabetical.
        string group =
            "YEAR(IH.InvoiceDate) * 100 + DATEPART(MONTH, IH.InvoiceDate)";

        string orderPeriodName =
            "DATENAME(MONTH, OH.OrderDate) + ' ' + CAST(YEAR(OH.OrderDate) AS VARCHAR)";

        string orderPeriodOrder =
            "YEAR(OH.OrderDate) * 100 + DATEPART(MONTH, OH.OrderDate)";

        // Stay empty until a branch sets them. They are pasted into the SQL as raw fragments that
        // begin with AND.
        string filter = "";
        string orderFilter = "";

        // The window is compared against the full timestamp, so it starts at the current UTC time
        // of day seven days back, not at midnight.
        if (type == "Daily")
        {
            period =
                "FORMAT(IH.InvoiceDate,'dd MMM yyyy')";

            group =
                "CAST(IH.InvoiceDate AS DATE)";

            orderPeriodName =
                "FORMAT(OH.OrderDate,'dd MMM yyyy')";

            orderPeriodOrder =
                "CAST(OH.OrderDate AS DATE)";

            filter =
                "AND IH.InvoiceDate >= DATEADD(DAY,-7,GETUTCDATE())";

            orderFilter =
                "AND OH.OrderDate >= DATEADD(DAY,-7,GETUTCDATE())";
        }

        else if (type == "Weekly")
        {
            // Label and sort key both use only DATEPART(WEEK), the week number within its year, so
            // rows are ordered by that number alone.
            period =
                "'Week ' + CAST(DATEPART(WEEK, IH.InvoiceDate) AS VARCHAR)";

            group =
                "DATEPART(WEEK, IH.InvoiceDate)";

            orderPeriodName =
                "'Week ' + CAST(DATEPART(WEEK, OH.OrderDate) AS VARCHAR)";

            orderPeriodOrder =
                "DATEPART(WEEK, OH.OrderDate)";

            filter =
                "AND IH.InvoiceDate >= DATEADD(WEEK,-12,GETUTCDATE())";

            orderFilter =
                "AND OH.OrderDate >= DATEADD(WEEK,-12,GETUTCDATE())";
        }

        else if (type == "Yearly")
        {
            // One point per calendar year over the last five years.
            period =
                "YEAR(IH.InvoiceDate)";

            group =
                "YEAR(IH.InvoiceDate)";

            orderPeriodName =
                "YEAR(OH.OrderDate)";

            orderPeriodOrder =
                "YEAR(OH.OrderDate)";

            filter =
                "AND IH.InvoiceDate >= DATEADD(YEAR,-5,GETUTCDATE())";

            orderFilter =
                "AND OH.OrderDate >= DATEADD(YEAR,-5,GETUTCDATE())";
        }

        else
        {
            // Monthly and every unrecognized type keep the initial month expressions and look back
            // 12 months.
            filter =
                "AND IH.InvoiceDate >= DATEADD(MONTH,-12,GETUTCDATE())";

            orderFilter =
                "AND OH.OrderDate >= DATEADD(MONTH,-12,GETUTCDATE())";
        }

        // ========================
// MONTHLY SALES
// ========================

        string monthlySql = $@"
SELECT
    {period} Period,
    SUM(IH.GrandTotal) Revenue
FROM InvoiceHeaders IH
WHERE IH.CompanyId=@CompanyId
AND IH.PaymentStatus IN ('PAID','PARTIAL')
{filter}
GROUP BY {period}, {group}
ORDER BY {group}
";

        // The label expression is grouped together with the sort key because the query orders by
        // that key. Only PAID and PARTIAL invoices contribute revenue.
        var monthly =
            await con.QueryAsync(
                monthlySql,
                new
                {
                    CompanyId = companyId
                });

        // QueryAsync without a type yields dynamic rows, which are read by column alias. Revenue
        // is cast to decimal for the chart values.
        MonthlySalesChart =
            new
            {
                labels =
                    monthly.Select(x =>
                        x.Period),

                values =
                    monthly.Select(x =>
                        (decimal)x.Revenue)
            };


        // ========================
// MONTHLY ORDERS
// ========================

        string orderSql = $@"
SELECT
    {orderPeriodName} Period,
    COUNT(*) TotalOrders
FROM OrderHeaders OH
WHERE OH.CompanyId=@CompanyId
{orderFilter}
GROUP BY {orderPeriodName}, {orderPeriodOrder}
ORDER BY {orderPeriodOrder}
";

        // Counts orders of every status within the chosen window.
        var monthlyOrders =
            await con.QueryAsync(
                orderSql,
                new
                {
                    CompanyId = companyId
                });

        // TotalOrders comes from COUNT(*) and is cast to int.
        MonthlyOrdersChart =
            new
            {
                labels =
                    monthlyOrders.Select(x =>
                        x.Period),

                values =
                    monthlyOrders.Select(x =>
                        (int)x.TotalOrders)
            };

        // TOP CUSTOMERS

        const string topCustomersSql = @"
SELECT TOP 5
    C.CustomerName,
    SUM(IH.GrandTotal) TotalRevenue
FROM InvoiceHeaders IH
JOIN Customers C
    ON IH.CustomerId = C.CustomerId
WHERE IH.CompanyId=@CompanyId
GROUP BY C.CustomerName
ORDER BY SUM(IH.GrandTotal) DESC
";

        // Covers every date. Rows are grouped by CustomerName, so distinct customers sharing a
        // name are summed together.
        var topCustomers =
            await con.QueryAsync<TopCustomerVM>(
                topCustomersSql,
                new
                {
                    CompanyId = companyId
                });

        TopCustomers =
            topCustomers.ToList();


        // TOP ITEMS

        const string topItemsSql = @"
SELECT TOP 5
    I.ItemName,
    SUM(IL.Qty) TotalQty
FROM InvoiceLines IL
JOIN InvoiceHeaders IH
    ON IL.InvoiceId = IH.InvoiceId
JOIN Items I
    ON IL.ItemCode = I.ItemId
WHERE IH.CompanyId=@CompanyId
GROUP BY I.ItemName
ORDER BY SUM(IL.Qty) DESC
";

        // Quantities are summed across all dates and grouped by ItemName.
        var topItems =
            await con.QueryAsync<TopItemVM>(
                topItemsSql,
                new
                {
                    CompanyId = companyId
                });

        TopItems =
            topItems.ToList();

        const string topSalesPersonSql = @"
SELECT
    OH.SalesPerson,
    COUNT(*) AS TotalOrders,
    SUM(GrandTotal) AS TotalSales
FROM OrderHeaders OH
WHERE CompanyId = @CompanyId
AND ISNULL(SalesPerson,'') <> ''
";

        // Has no TOP, so every salesperson with a non-null, non-empty name is returned.
        // orderFilter sits between the WHERE clause and GROUP BY, so this list uses the same
        // window as the orders chart.
        var topSalesPersons =
            await con.QueryAsync<TopSalesPersonVM>(
                topSalesPersonSql + orderFilter + @"
GROUP BY OH.SalesPerson
ORDER BY SUM(GrandTotal) DESC
",
                new
                {
                    CompanyId = companyId
                });

        TopSalesPersons =
            topSalesPersons.ToList();

        // RECENT ORDERS

        const string recentOrdersSql = @"
SELECT TOP 5
    OrderNumber,
    OrderDate,
    GrandTotal,
    Status
FROM OrderHeaders
WHERE CompanyId=@CompanyId
ORDER BY OrderDate DESC
";

        // The five newest orders by OrderDate, across all statuses.
        var recentOrders =
            await con.QueryAsync<RecentOrderVM>(
                recentOrdersSql,
                new
                {
                    CompanyId = companyId
                });

        RecentOrders =
            recentOrders.ToList();

        // Renders the page with every property set above.
        return Page();
    }
}

public class TopCustomerVM
{
    public string CustomerName { get; set; } = "";
    public decimal TotalRevenue { get; set; }
}



public class TopItemVM
{
    public string ItemName { get; set; } = "";
    public decimal TotalQty { get; set; }
}

/// <summary>
/// Filled by column name from the salesperson query: order count and summed GrandTotal per
/// SalesPerson.
/// </summary>
public class TopSalesPersonVM
{
    public string SalesPerson { get; set; } = "";

    public int TotalOrders { get; set; }

    public decimal TotalSales { get; set; }
}


public class RecentOrderVM
{
    public string OrderNumber { get; set; } = "";
    public DateTime OrderDate { get; set; }
    public decimal GrandTotal { get; set; }
    public string Status { get; set; } = "";
}

/// <summary>
/// Filled from CompanyERPSettings; OnGetAsync supplies its defaults only when no row exists.
/// </summary>
public class LowStockSettings
{
    public bool EnableLowStockAlerts { get; set; }

    public int DefaultLowStockLevel { get; set; }
}
