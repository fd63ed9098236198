/*
 * Builds the system-administrator dashboard by running a series of SQL Server queries through
 * Dapper and storing the results on page properties for the Razor view. A request is first checked
 * for a system-admin claim; anyone else is redirected away. All queries then run one after another
 * on a single open connection, each filling one counter or list. The small classes at the end are
 * row shapes that Dapper fills by matching column aliases to property names.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.SuperAdmin
{
    public class SuperAdminDashboardModel : PageModel
    {
        /// <summary>
        /// Only used to read the "B2BDB" connection string when the page is requested.
        /// </summary>
        private readonly IConfiguration _config;

        /// <summary>
        /// Headline counters, left at zero until OnGetAsync assigns them.
        /// </summary>
        public int TotalCompanies { get; set; }
        public int TotalUsers { get; set; }
        public int ActiveSubscriptions { get; set; }
        public int ActiveUsersToday { get; set; }
        public int ActiveCompaniesToday { get; set; }
        public int TotalRequestsToday { get; set; }
        public int ErrorsToday { get; set; }

        // REVENUE BY CURRENCY
        public List<CurrencyRevenue> RevenueByCurrency { get; set; } = new();

        // REVENUE BY COUNTRY
        public List<CountryRevenue> RevenueByCountry { get; set; } = new();

        // MONTHLY REVENUE
        public List<MonthlyRevenue> MonthlyRevenue { get; set; } = new();

        // TOP 5 COMPANIES
        public List<TopCompany> TopCompanies { get; set; } = new();

        // SUBSCRIPTION GROWTH
        public List<SubscriptionGrowth> SubscriptionGrowthData { get; set; } = new();

        // TOP 5 USERS ACTIVITY
        public List<TopUserActivity> TopUsers { get; set; } = new();

        // TOP 5 COMPANIES ACTIVITY
        public List<TopCompanyActivity> TopActiveCompanies { get; set; } = new();

        public SuperAdminDashboardModel(IConfiguration config)
        {
            _config = config;
        }

        public async Task<IActionResult> OnGetAsync()
        {
            // A missing claim gives null, and any value other than the exact string "1" is also
            // rejected.
            var systemClaim = User.FindFirst("IsSystemAdmin")?.Value;

            if (systemClaim != "1")
            {
                return RedirectToPage("/Dashboard");
            }

            // The using declaration disposes the connection when OnGetAsync returns, including
            // when a query throws.
            using var con = new SqlConnection(_config.GetConnectionString("B2BDB"));

            // Opened once up front so every query below reuses the same open connection.
            await con.OpenAsync();

            // Total Companies
            var companies = await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM Companies
WHERE CompanyId NOT IN
(
    SELECT CompanyId
    FROM Users
    WHERE IsSystemAdmin = 1
    AND CompanyId IS NOT NULL
)");
            // Companies linked to a system-admin user are excluded. The inner IS NOT NULL filter
            // matters because, in SQL, a NULL in a NOT IN list makes the condition unknown for
            // every row, so the count would be zero.
            TotalCompanies = companies;

            // Total Users
            var users = await con.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM Users WHERE IsSystemAdmin = 0");
            TotalUsers = users;

            // Active Subscriptions
            var activeSubs = await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM CompanySubscriptions
WHERE SubscriptionStatus = 'ACTIVE'");
            ActiveSubscriptions = activeSubs;

            // REVENUE BY CURRENCY
            var revenueCurrency = await con.QueryAsync<CurrencyRevenue>(@"
SELECT 
    ISNULL(Currency,'N/A') Currency,
    SUM(Amount) Amount
FROM Payments
WHERE PaymentStatus='SUCCESS'
GROUP BY Currency
ORDER BY Currency
");
            // Only successful payments are summed, and payments with no currency are grouped
            // together under 'N/A'.
            RevenueByCurrency = revenueCurrency.ToList();

            // REVENUE BY COUNTRY
            var revenueCountry = await con.QueryAsync<CountryRevenue>(@"
SELECT 
    ISNULL(c.Country,'N/A') Country,
    ISNULL(p.Currency,'N/A') Currency,
    SUM(p.Amount) Amount
FROM Payments p
JOIN Companies c ON p.CompanyId = c.CompanyId
WHERE p.PaymentStatus='SUCCESS'
GROUP BY c.Country, p.Currency
ORDER BY c.Country
");
            // One row per country and currency pair. The inner join drops payments whose CompanyId
            // matches no company.
            RevenueByCountry = revenueCountry.ToList();

            // MONTHLY REVENUE
            var monthly = await con.QueryAsync<MonthlyRevenue>(@"
SELECT 
    CONVERT(VARCHAR(7), PaymentDate, 120) Month,
    SUM(Amount) Amount
FROM Payments
WHERE PaymentStatus='SUCCESS'
GROUP BY CONVERT(VARCHAR(7), PaymentDate, 120)
ORDER BY Month
");
            // Style 120 formats dates as yyyy-mm-dd hh:mi:ss, and VARCHAR(7) keeps only the
            // leading yyyy-mm. Sorting that text therefore gives chronological order.
            MonthlyRevenue = monthly.ToList();

            // TOP 5 COMPANIES BY REVENUE
            var top = await con.QueryAsync<TopCompany>(@"
SELECT TOP 5
    c.CompanyName,
    ISNULL(p.Currency,'N/A') Currency,
    SUM(p.Amount) Amount
FROM Payments p
JOIN Companies c ON p.CompanyId = c.CompanyId
WHERE p.PaymentStatus='SUCCESS'
GROUP BY c.CompanyName, p.Currency
ORDER BY SUM(p.Amount) DESC
");
            // The grouping is by company and currency, so a company paying in two currencies can
            // appear twice. Amounts in different currencies are ranked against each other as raw
            // numbers.
            TopCompanies = top.ToList();

            // SUBSCRIPTION GROWTH (MONTHLY)
            var growth = await con.QueryAsync<SubscriptionGrowth>(@"
SELECT 
    CONVERT(VARCHAR(7), StartDate, 120) Month,
    COUNT(*) Total
FROM CompanySubscriptions
GROUP BY CONVERT(VARCHAR(7), StartDate, 120)
ORDER BY Month
");
            // Counts every subscription by the month it started, whatever its current status.
            SubscriptionGrowthData = growth.ToList();

            // Active Users Today
            var activeUsersToday = await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(DISTINCT UserId)
FROM SystemLogs
WHERE CAST(CreatedAt AS DATE) = CAST(GETUTCDATE() AS DATE)
AND UserId IS NOT NULL");
            // Comparing dates after CAST AS DATE drops the time of day, so "today" means the
            // current UTC calendar day on the database server.
            ActiveUsersToday = activeUsersToday;

            // Active Companies Today
            var activeCompaniesToday = await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(DISTINCT CompanyId)
FROM SystemLogs
WHERE CAST(CreatedAt AS DATE) = CAST(GETUTCDATE() AS DATE)
AND CompanyId IS NOT NULL");
            ActiveCompaniesToday = activeCompaniesToday;

            // Total Requests Today
            var requests = await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM SystemLogs
WHERE CAST(CreatedAt AS DATE) = CAST(GETUTCDATE() AS DATE)");
            TotalRequestsToday = requests;

            // Errors Today
            var errors = await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM SystemLogs
WHERE LogLevel = 'ERROR'
AND CAST(CreatedAt AS DATE) = CAST(GETUTCDATE() AS DATE)");
            // Matches only the exact LogLevel text 'ERROR'.
            ErrorsToday = errors;

            // Top Users
            var topUsers = await con.QueryAsync<TopUserActivity>(@"
SELECT TOP 5
    u.Email,
    COUNT(*) Requests
FROM SystemLogs l
JOIN Users u ON l.UserId = u.UserId
WHERE l.UserId IS NOT NULL
GROUP BY u.Email
ORDER BY COUNT(*) DESC
");
            // Unlike the daily counters, this ranking covers every log row, not just today.
            TopUsers = topUsers.ToList();

            // Top Companies
            var topCompaniesLogs = await con.QueryAsync<TopCompanyActivity>(@"
SELECT TOP 5
    c.CompanyName,
    COUNT(*) Requests
FROM SystemLogs l
JOIN Companies c ON l.CompanyId = c.CompanyId
WHERE l.CompanyId IS NOT NULL
GROUP BY c.CompanyName
ORDER BY COUNT(*) DESC
");
            // Same all-time ranking as TopUsers, keyed by company name, so companies sharing a
            // name are merged.
            TopActiveCompanies = topCompaniesLogs.ToList();

            return Page();
        }
    }

    // CURRENCY MODEL
    public class CurrencyRevenue
    {
        /// <summary>
        /// Dapper fills these by matching the SQL aliases Currency and Amount. The empty-string
        /// default means the view never sees null for a new instance.
        /// </summary>
        public string Currency { get; set; } = "";
        public decimal Amount { get; set; }
    }

    // COUNTRY MODEL
    public class CountryRevenue
    {
        public string Country { get; set; } = "";
        public string Currency { get; set; } = "";
        public decimal Amount { get; set; }
    }

    // MONTHLY REVENUE MODEL
    public class MonthlyRevenue
    {
        /// <summary>
        /// Holds the yyyy-mm text produced by the monthly query.
        /// </summary>
        public string Month { get; set; } = "";
        public decimal Amount { get; set; }
    }

    // TOP COMPANY MODEL
    public class TopCompany
    {
        public string CompanyName { get; set; } = "";
        public string Currency { get; set; } = "";
        public decimal Amount { get; set; }
    }

    // SUBSCRIPTION GROWTH MODEL
    public class SubscriptionGrowth
    {
        public string Month { get; set; } = "";
        /// <summary>
        /// Number of subscriptions whose StartDate falls in Month.
        /// </summary>
        public int Total { get; set; }
    }

    public class TopUserActivity
    {
        public string Email { get; set; } = "";
        /// <summary>
        /// Count of log rows for this email across all time.
        /// </summary>
        public int Requests { get; set; }
    }

    public class TopCompanyActivity
    {
        public string CompanyName { get; set; } = "";
        public int Requests { get; set; }
    }
}
