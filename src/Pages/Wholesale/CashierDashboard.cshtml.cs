/*
 * Loads four same-day figures and the newest payment allocations for the company stored in the
 * session. These feed a cashier view. OnGetAsync reads CompanyId from the session and runs five
 * queries in turn on one SqlConnection, each filtered by that company. "Today" is the server's UTC
 * calendar day from SYSUTCDATETIME, and both sides are cast to DATE, so the time of day is
 * ignored.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient;
using Dapper;

namespace TalriVan.Pages.Wholesale;

public class CashierDashboardModel : PageModel
{
    private readonly IConfiguration _config;

    /// <summary>
    /// Starts empty so the page can still render its list when OnGetAsync returns early without a
    /// company.
    /// </summary>
    public List<RecentPaymentVM> RecentPayments { get; set; } = [];

    public CashierDashboardModel(IConfiguration config)
    {
        _config = config;
    }

    public decimal TodaySales { get; set; }

    public int TodayTransactions { get; set; }

    public decimal TodayCollections { get; set; }

    public int CustomerCount { get; set; }

    private string Connection
        => _config.GetConnectionString("B2BDB");

    public async Task OnGetAsync()
    {
        int? companyId =
            HttpContext.Session.GetInt32("CompanyId");

        // With no company in the session, the handler runs no query and still renders the page.
        // The figures stay 0 and the list stays empty; it does not redirect.
        if (companyId == null)
            return;

        using SqlConnection conn =
            new(Connection);

        // TOTAL SALES
        const string salesSql = @"
SELECT ISNULL(SUM(GrandTotal),0)
FROM InvoiceHeaders
WHERE CompanyId = @CompanyId
AND CAST(InvoiceDate AS DATE) =
    CAST(SYSUTCDATETIME() AS DATE)";

        // ISNULL turns a SUM over no rows into 0, so the decimal read never receives NULL.
        TodaySales =
            await conn.ExecuteScalarAsync<decimal>(
                salesSql,
                new { CompanyId = companyId.Value });

        // TRANSACTIONS
        const string txnSql = @"
SELECT COUNT(*)
FROM InvoiceHeaders
WHERE CompanyId = @CompanyId
AND CAST(InvoiceDate AS DATE) =
    CAST(SYSUTCDATETIME() AS DATE)";

        TodayTransactions =
            await conn.ExecuteScalarAsync<int>(
                txnSql,
                new { CompanyId = companyId.Value });

        // COLLECTIONS
        const string payFromAllocatedSql = @"
SELECT ISNULL(SUM(CPA.AllocatedAmount),0)
FROM CustomerPaymentAllocations CPA
INNER JOIN InvoiceHeaders IH
    ON CPA.InvoiceId = IH.InvoiceId
WHERE IH.CompanyId = @CompanyId
AND CAST(IH.InvoiceDate AS DATE) =
    CAST(SYSUTCDATETIME() AS DATE)";

        // Matches on the invoice's date, not the allocation's. For example, 40 allocated today
        // against yesterday's invoice is left out, while any allocation against an invoice dated
        // today is counted.
        TodayCollections =
            await conn.ExecuteScalarAsync<decimal>(
                payFromAllocatedSql,
                new { CompanyId = companyId.Value });

        // CUSTOMERS
        const string customerSql = @"
SELECT COUNT(*)
FROM Customers
WHERE CompanyId = @CompanyId
AND IsDeleted = 0";

        // Not limited to today: counts every customer of the company whose IsDeleted is 0.
        CustomerCount =
            await conn.ExecuteScalarAsync<int>(
                customerSql,
                new { CompanyId = companyId.Value });

        // RECENT PAYMENTS
        const string recentPaymentsSql = @"
SELECT TOP 10
    IH.InvoiceNumber,
    IH.InvoiceDate,
    CPA.AllocatedAmount AS Amount
FROM CustomerPaymentAllocations CPA
INNER JOIN InvoiceHeaders IH
    ON CPA.InvoiceId = IH.InvoiceId
WHERE IH.CompanyId = @CompanyId
ORDER BY CPA.CustomerPaymentAllocationId DESC";

        // Returns the ten newest allocations by CustomerPaymentAllocationId, from any date. Each row is one
        // allocation, so an invoice paid in parts can appear more than once.
        var recent =
            await conn.QueryAsync<RecentPaymentVM>(
                recentPaymentsSql,
                new { CompanyId = companyId.Value });

        RecentPayments =
            recent.ToList();
    }
}

/// <summary>
/// Dapper fills these properties by column name, and Amount receives the AllocatedAmount column
/// through its alias.
/// </summary>
public class RecentPaymentVM
{
    public string InvoiceNumber { get; set; } = "";
    public DateTime InvoiceDate { get; set; }
    public decimal Amount { get; set; }
}
