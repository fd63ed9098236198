/*
 * Builds a company dashboard for a Razor page. After a permission check and a session lookup of
 * company and role, it opens one SQL connection and runs a series of Dapper queries, each limited
 * to the session's CompanyId. The role decides which queries run: ADMIN gets every figure, SALES
 * gets order, customer, item and salesperson figures, and FINANCE gets revenue and outstanding
 * amounts. Anything skipped keeps its property default. The report type picks SQL fragments for
 * chart labels, sort keys and a date window, which are spliced into the two chart queries and the
 * salesperson query.
 */
#nullable disable

using TalriVan.Services;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages;

/// <summary>
/// Page state doubles as the view's data. Lists start empty and the chart objects start null, so
/// the view sees those values for any section the role does not unlock.
/// </summary>
public class DashboardModel : PageModel
{
    private readonly IConfiguration _config;
    private readonly PermissionService _permissionService;

    public string Currency { get; set; } = "";
    public string UserRole { get; set; } = "";
    public string ReportType { get; set; } = "Monthly";
    public List<TopCustomerVM> TopCustomers { get; set; } = new();
    public List<TopItemVM> TopItems { get; set; } = new();
    public List<TopSalesPersonVM> TopSalesPersons { get; set; } = new();
    public List<RecentOrderVM> RecentOrders { get; set; } = new();
    public DashboardModel(IConfiguration config, PermissionService permissionService)
    {
        _config = config;
        _permissionService = permissionService;
    }
    public int TotalOrders { get; set; }
    public decimal TotalRevenue { get; set; }
    public decimal PendingPayments { get; set; }
    public int TotalCustomers { get; set; }
    public int TotalItems { get; set; }
    /// <summary>
    /// Holds an anonymous object with parallel labels and values sequences, one entry per period,
    /// and is set only for ADMIN and FINANCE.
    /// </summary>
    public object MonthlyRevenue { get; set; }
    /// <summary>
    /// Has the same shape as MonthlyRevenue but carries order counts, and is set only for ADMIN and
    /// SALES.
    /// </summary>
    public object MonthlyOrders { get; set; }

    private string Connection =>
        _config.GetConnectionString("B2BDB");

    /// <summary>
    /// type comes from the query string; any value other than Daily, Weekly or Yearly gets monthly
    /// grouping over the last 12 months.
    /// </summary>
    public async Task<IActionResult> OnGet(string type = "Monthly")
    {
        var hasDashboardAccess = await _permissionService.HasPermission(
            HttpContext,
            "DASHBOARD_VIEW");
        // Permission is checked before the session is read, so a user without DASHBOARD_VIEW goes
        // to AccessDenied even when no CompanyId is set.
        if (!hasDashboardAccess)
        {
            return RedirectToPage("/AccessDenied");
        }
        ReportType = type;

        var companyId = HttpContext.Session.GetInt32("CompanyId");
        UserRole = HttpContext.Session.GetString("Role") ?? "";

        // Every query below filters by this id, so without a company in session nothing can be
        // scoped and the user is sent to log in.
        if (companyId == null)
            return RedirectToPage("/Login");

        // One connection serves every query: Dapper opens and closes it around each call because
        // it is handed over closed, and using disposes it when OnGet returns.
        using var con =
            new SqlConnection(Connection);

        // The currency is found by joining company to country to currency; TOP 1 picks one row if
        // a country has several, and no match leaves Currency null.
        var currencyCode =
    await con.ExecuteScalarAsync<string>(@"SELECT TOP 1 C.CurrencyCode
FROM Companies CO
JOIN Countries CN
    ON CO.Country = CN.Countrycode
JOIN Currencies C
    ON CN.CountryCode = C.CountryCode
WHERE CO.CompanyId = @CompanyId",
        new { CompanyId = companyId });

        Currency = currencyCode;

        // Role strings are compared exactly and case-sensitively, so a role outside ADMIN, SALES
        // and FINANCE leaves every figure at zero.
        if (UserRole == "ADMIN" || UserRole == "SALES")
        {
            var orders =
                await con.ExecuteScalarAsync<int>(
                @"SELECT COUNT(*) 
              FROM OrderHeaders 
              WHERE CompanyId=@CompanyId",
                    new { CompanyId = companyId });

            TotalOrders = orders;
        }

        // Revenue counts PAID and PARTIAL invoices at their full GrandTotal; ISNULL turns an empty
        // sum into 0, so a company with no invoices shows 0.
        if (UserRole == "ADMIN" || UserRole == "FINANCE")
        {
            var revenue =
                await con.ExecuteScalarAsync<decimal>(
                @"SELECT ISNULL(SUM(GrandTotal),0)
              FROM InvoiceHeaders
              WHERE CompanyId=@CompanyId
              AND PaymentStatus IN ('PAID','PARTIAL')",
                    new { CompanyId = companyId });

            TotalRevenue = revenue;

            // Outstanding is each open invoice's total minus its summed allocations. For example,
            // an invoice of 1000 with allocations of 300 and 200 adds 500, and one with no
            // allocations adds its full 1000 through the inner ISNULL.
            var pending =
    await con.ExecuteScalarAsync<decimal>(
        @"
SELECT ISNULL(SUM(
    IH.GrandTotal - ISNULL(PA.PaidAmount,0)
),0)
FROM InvoiceHeaders IH
LEFT JOIN
(
    SELECT
        InvoiceId,
        SUM(AllocatedAmount) AS PaidAmount
    FROM CustomerPaymentAllocations
    GROUP BY InvoiceId
) PA
    ON IH.InvoiceId = PA.InvoiceId
WHERE IH.CompanyId = @CompanyId
AND IH.PaymentStatus IN ('UNPAID','PARTIAL','OVERDUE')
",
new { CompanyId = companyId });

            PendingPayments = pending;
        }

        if (UserRole == "ADMIN" || UserRole == "SALES")
        {
            var customers =
                await con.ExecuteScalarAsync<int>(
                @"SELECT COUNT(*) 
              FROM Customers 
              WHERE CompanyId=@CompanyId
              AND Status='ACTIVE'",
                    new { CompanyId = companyId });

            TotalCustomers = customers;
        }

        if (UserRole == "ADMIN" || UserRole == "SALES")
        {
            var items =
                await con.ExecuteScalarAsync<int>(
                @"SELECT COUNT(*) 
              FROM Items 
              WHERE CompanyId=@CompanyId
              AND IsActive=1",
                    new { CompanyId = companyId });

            TotalItems = items;
        }

        // ---------- PERIOD LOGIC ----------

        string period =
            "DATENAME(MONTH, IH.InvoiceDate) + ' ' + CAST(YEAR(IH.InvoiceDate) AS VARCHAR)";

        // The defaults are monthly: the label is the month name plus the year, and the sort key is
        // year*100+month. December of year Y gives Y*100+12, which sorts before January of Y+1 at
        // (Y+1)*100+1. Label and key are both grouped on so the key can appear in ORDER BY.
        string periodOrder =
            "YEAR(IH.InvoiceDate) * 100 + DATEPART(MONTH, IH.InvoiceDate)";

        // The order fragments mirror the invoice ones with the OH alias and OrderDate, because the
        // order chart reads OrderHeaders.
        string orderPeriodName =
            "DATENAME(MONTH, OH.OrderDate) + ' ' + CAST(YEAR(OH.OrderDate) AS VARCHAR)";

        string orderPeriodOrder =
            "YEAR(OH.OrderDate) * 100 + DATEPART(MONTH, OH.OrderDate)";

        // Every branch below replaces these. Each fragment starts with AND so it can follow a
        // WHERE clause that already filters by CompanyId.
        string dateFilter = "";
        string orderFilter = "";

        // Daily groups by calendar date over the 7 days back from the current UTC time. The date
        // cast is the sort key, and FORMAT gives labels of two-digit day, short month name and
        // year.
        if (type == "Daily")
        {
            period =
                "FORMAT(IH.InvoiceDate,'dd MMM yyyy')";

            periodOrder =
                "CAST(IH.InvoiceDate AS DATE)";

            orderPeriodName =
                "FORMAT(OH.OrderDate,'dd MMM yyyy')";

            orderPeriodOrder =
                "CAST(OH.OrderDate AS DATE)";

            dateFilter =
                "AND IH.InvoiceDate >= DATEADD(DAY,-7,GETUTCDATE())";

            orderFilter =
                "AND OH.OrderDate >= DATEADD(DAY,-7,GETUTCDATE())";
        }

        else if (type == "Weekly")
        {
            // Weekly labels and sorts by the week-of-year number from DATEPART over a 12-week
            // window.
            period =
                "'Week ' + CAST(DATEPART(WEEK, IH.InvoiceDate) AS VARCHAR)";

            periodOrder =
                "DATEPART(WEEK, IH.InvoiceDate)";

            orderPeriodName =
                "'Week ' + CAST(DATEPART(WEEK, OH.OrderDate) AS VARCHAR)";

            orderPeriodOrder =
                "DATEPART(WEEK, OH.OrderDate)";

            dateFilter =
                "AND IH.InvoiceDate >= DATEADD(WEEK,-12,GETUTCDATE())";

            orderFilter =
                "AND OH.OrderDate >= DATEADD(WEEK,-12,GETUTCDATE())";
        }

        else if (type == "Yearly")
        {
            // Yearly uses the year number as both label and sort key over the last 5 years.
            period =
                "YEAR(IH.InvoiceDate)";

            periodOrder =
                "YEAR(IH.InvoiceDate)";

            orderPeriodName =
                "YEAR(OH.OrderDate)";

            orderPeriodOrder =
                "YEAR(OH.OrderDate)";

            dateFilter =
                "AND IH.InvoiceDate >= DATEADD(YEAR,-5,GETUTCDATE())";

            orderFilter =
                "AND OH.OrderDate >= DATEADD(YEAR,-5,GETUTCDATE())";
        }

        else
        {
            // Monthly keeps the default label and key fragments and only adds a 12-month window.
            dateFilter =
                "AND IH.InvoiceDate >= DATEADD(MONTH,-12,GETUTCDATE())";

            orderFilter =
                "AND OH.OrderDate >= DATEADD(MONTH,-12,GETUTCDATE())";
        }

        // The fragments are fixed strings chosen above and interpolated into the SQL, while
        // CompanyId stays a parameter. Rows come back dynamic, which is why the chart values are
        // cast explicitly.
        if (UserRole == "ADMIN" || UserRole == "FINANCE")
        {
            var monthly =
                await con.QueryAsync(
                    $@"
SELECT 
    {period} Period,
    SUM(IH.GrandTotal) Revenue
FROM InvoiceHeaders IH
WHERE IH.CompanyId=@CompanyId
AND IH.PaymentStatus IN ('PAID','PARTIAL')
{dateFilter}
GROUP BY {period}, {periodOrder}
ORDER BY {periodOrder}
",
                    new { CompanyId = companyId });

            // labels and values are lazy Select projections over the same rows, so they are
            // evaluated whenever they are enumerated.
            MonthlyRevenue = new
            {
                labels = monthly.Select(x => x.Period),
                values = monthly.Select(x => (decimal)x.Revenue)
            };
        }

        if (UserRole == "ADMIN" || UserRole == "SALES")
        {
            var orders =
                await con.QueryAsync(
                    $@"
SELECT 
    {orderPeriodName} Period,
    COUNT(*) TotalOrders
FROM OrderHeaders OH
WHERE OH.CompanyId=@CompanyId
{orderFilter}
GROUP BY {orderPeriodName}, {orderPeriodOrder}
ORDER BY {orderPeriodOrder}
",
                    new { CompanyId = companyId });

            // The int cast matches COUNT(*), which SQL Server returns as int.
            MonthlyOrders = new
            {
                labels = orders.Select(x => x.Period),
                values = orders.Select(x => (int)x.TotalOrders)
            };
        }

        if (UserRole == "ADMIN" || UserRole == "SALES")
        {
            // Customers are ranked by invoiced total over all time because no date filter is
            // appended. Grouping by name merges customers that share a name.
            var topCustomers =
    await con.QueryAsync<TopCustomerVM>(
        @"
SELECT TOP 5
    C.CustomerName,
    SUM(IH.GrandTotal) AS TotalRevenue
FROM InvoiceHeaders IH
JOIN Customers C
    ON IH.CustomerId = C.CustomerId
WHERE IH.CompanyId = @CompanyId
AND IH.PaymentStatus IN ('PAID','PARTIAL')
GROUP BY C.CustomerName
ORDER BY SUM(IH.GrandTotal) DESC
",
        new { CompanyId = companyId });

            TopCustomers = topCustomers.ToList();
        }

        if (UserRole == "ADMIN" || UserRole == "SALES")
        {
            // Item quantities are summed across all of the company's invoices, whatever their
            // payment status or date.
            var topItems =
    await con.QueryAsync<TopItemVM>(
        @"
SELECT TOP 5
    I.ItemName,
    SUM(IL.Qty) AS TotalQty
FROM InvoiceLines IL
JOIN InvoiceHeaders IH
    ON IL.InvoiceId = IH.InvoiceId
JOIN Items I
    ON IL.ItemCode = I.ItemId
WHERE IH.CompanyId = @CompanyId
GROUP BY I.ItemName
ORDER BY SUM(IL.Qty) DESC
",
        new { CompanyId = companyId });

            TopItems = topItems.ToList();
        }

        if (UserRole == "ADMIN" || UserRole == "SALES")
        {
            // Unlike the other rankings, this returns every salesperson with a non-empty name. It
            // is limited by the report's order window and sorted by sales total.
            var topSales =
    await con.QueryAsync<TopSalesPersonVM>(
       @"
SELECT
    OH.SalesPerson,
    COUNT(*) AS TotalOrders,
    SUM(OH.GrandTotal) AS TotalSales
FROM OrderHeaders OH
WHERE OH.CompanyId = @CompanyId
AND ISNULL(OH.SalesPerson,'') <> ''
" + orderFilter + @"
GROUP BY OH.SalesPerson
ORDER BY SUM(OH.GrandTotal) DESC
",
new { CompanyId = companyId });

            TopSalesPersons = topSales.ToList();
        }
        // This is set for every role, and it is 0 when the salesperson query did not run.
        ViewData["SalesCount"] =
    TopSalesPersons.Count;

        if (UserRole == "ADMIN" || UserRole == "SALES")
        {
            // These are the five latest orders by OrderDate, with no date window.
            var recentOrders =
                await con.QueryAsync<RecentOrderVM>(
                    @"
SELECT TOP 5
    OrderNumber,
    OrderDate,
    GrandTotal,
    Status
FROM OrderHeaders
WHERE CompanyId=@CompanyId
ORDER BY OrderDate DESC
",
                    new { CompanyId = companyId });

            RecentOrders = recentOrders.ToList();
        }

        return Page();
    }
}

/// <summary>
/// Dapper maps result columns to these properties by name, so the SQL aliases must match the
/// property names.
/// </summary>
public class TopCustomerVM
{
    public string CustomerName { get; set; }
    public decimal TotalRevenue { get; set; }
}

public class TopItemVM
{
    public string ItemName { get; set; }
    public decimal TotalQty { get; set; }
}

/// <summary>
/// TotalOrders receives COUNT(*) and TotalSales receives the summed GrandTotal from the salesperson
/// query.
/// </summary>
public class TopSalesPersonVM
{
    public string SalesPerson { get; set; } = "";
    public int TotalOrders { get; set; }
    public decimal TotalSales { get; set; }
}

public class RecentOrderVM
{
    public string OrderNumber { get; set; }
    public DateTime OrderDate { get; set; }
    public decimal GrandTotal { get; set; }
    public string Status { get; set; }
}
