/*
 * Lists each company's latest subscription (the row with the highest SubscriptionId per company),
 * with optional search, plan and status filters, ten rows per page. OnGetAsync builds one shared
 * WHERE fragment and appends it to both a count query and a paged data query over the same derived
 * table, passing the same filter values, so TotalCount and the page rows come from the same
 * filtered set. The status shown is computed in SQL: cancelled stays cancelled, a passed EndDate
 * shows as expired, and anything else keeps its stored value. The method then loads plan names and
 * a fixed status list for the filter dropdowns. OnPostReactivateAsync refuses cancelled
 * subscriptions and otherwise marks the row active, moving a passed end date to one month from
 * now.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
namespace TalriVan.Pages.SuperAdmin.Subscriptions
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;

        public IndexModel(IConfiguration config)
        {
            _config = config;
        }

        // Data
        public List<SubscriptionView> Subscriptions { get; set; } = new();
        public List<string> PlanList { get; set; } = new();
        public List<string> StatusList { get; set; } = new();

        // Filters
        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        [BindProperty(SupportsGet = true)]
        public string? PlanName { get; set; }

        [BindProperty(SupportsGet = true)]
        public string? Status { get; set; }

        // Pagination
        public int PageNumber { get; set; } = 1;
        public int PageSize { get; set; } = 10;   // 👈 must be 10
        public int TotalCount { get; set; }
        /// <summary>
        /// Rounds up, so 21 rows at 10 per page gives 2.1 and then 3 pages; zero rows gives 0
        /// pages.
        /// </summary>
        public int TotalPages => (int)Math.Ceiling(TotalCount / (double)PageSize);

        // MAIN METHOD
        public async Task OnGetAsync(int pageNumber = 1)
        {
            // Stored on the model so the view and the offset calculation below use the same page
            // number.
            PageNumber = pageNumber;

            string connectionString = _config.GetConnectionString("B2BDB");

            using var conn = new SqlConnection(connectionString);

            // 🔥 WHERE CONDITION
            string where = " AND 1 = 1 ";
// One parameter is matched against both company name and plan name; it is wrapped in % wildcards
// where the parameters are built.
if (!string.IsNullOrEmpty(Search))
{
    where += " AND (c.CompanyName LIKE @Search OR p.PlanName LIKE @Search)";
}

            if (!string.IsNullOrEmpty(PlanName))
            {
                where += " AND p.PlanName = @PlanName";
            }
        
            // A Status outside this set is cleared, so the status filter is skipped rather than
            // matching nothing.
            var validStatus = new[] { "ACTIVE", "TRIAL", "EXPIRED", "CANCELLED" };

if (!string.IsNullOrEmpty(Status) && !validStatus.Contains(Status))
{
    Status = null;
}
if (!string.IsNullOrEmpty(Status))
{
    // EXPIRED is not matched against the stored status; it follows the display CASE instead,
    // selecting any non-cancelled row whose EndDate has passed.
    if (Status == "EXPIRED")
    {
        where += @"
AND cs.SubscriptionStatus <> 'CANCELLED'
AND cs.EndDate < GETUTCDATE()";
    }
    else
    {
        where += @"
AND cs.SubscriptionStatus = @Status";

        // Rows stored as ACTIVE but past their EndDate are displayed as EXPIRED, so ACTIVE also
        // requires an end date not yet reached; TRIAL and CANCELLED match the stored value only.
        if (Status == "ACTIVE")
        {
            where += @"
AND cs.EndDate >= GETUTCDATE()";
        }
    }
}


            // ✅ COUNT QUERY
            string countQuery = @"
SELECT COUNT(*)
FROM
(
    SELECT cs.*
    FROM CompanySubscriptions cs
    INNER JOIN
    (
        SELECT CompanyId, MAX(SubscriptionId) AS LatestSubscription
        FROM CompanySubscriptions
        GROUP BY CompanyId
    ) latest
    ON cs.SubscriptionId = latest.LatestSubscription
) cs
JOIN Companies c ON cs.CompanyId = c.CompanyId
JOIN SubscriptionPlans p ON cs.PlanId = p.PlanId
WHERE 1 = 1
" + where;

            // A search for acme becomes %acme%; with no search the value is %%, but the clause
            // using it is not appended then.
            TotalCount = await conn.ExecuteScalarAsync<int>(countQuery, new
            {
                Search = $"%{Search}%",
                PlanName,
                Status
            });

            // ✅ DATA QUERY
            string dataQuery = @"
SELECT
    cs.SubscriptionId,
    c.CompanyName,
    p.PlanName,
    CASE
    WHEN cs.SubscriptionStatus = 'CANCELLED'
        THEN 'CANCELLED'

    WHEN cs.EndDate < GETUTCDATE()
        THEN 'EXPIRED'

    ELSE cs.SubscriptionStatus
END AS SubscriptionStatus,
    cs.StartDate,
    cs.EndDate,
    cs.TrialEndDate
FROM
(
    SELECT cs.*
    FROM CompanySubscriptions cs
    INNER JOIN
    (
        SELECT CompanyId, MAX(SubscriptionId) AS LatestSubscription
        FROM CompanySubscriptions
        GROUP BY CompanyId
    ) latest
    ON cs.SubscriptionId = latest.LatestSubscription
) cs
JOIN Companies c ON cs.CompanyId = c.CompanyId
JOIN SubscriptionPlans p ON cs.PlanId = p.PlanId
WHERE 1 = 1
" + where + @"
ORDER BY cs.SubscriptionId DESC
OFFSET @Offset ROWS
FETCH NEXT @PageSize ROWS ONLY";

            // Offset skips earlier pages: page 3 with size 10 skips 20 rows, and rows are ordered
            // newest subscription first.
            var result = await conn.QueryAsync<SubscriptionView>(dataQuery, new
            {
                Search = $"%{Search}%",
                PlanName,
                Status,
                Offset = (PageNumber - 1) * PageSize,
                PageSize
            });

            this.Subscriptions = result.ToList();

            // 🔽 FILTER DROPDOWNS
            var plans = await conn.QueryAsync<string>(@"SELECT DISTINCT PlanName
                  FROM SubscriptionPlans
                  ORDER BY PlanName");

            this.PlanList = plans.ToList();

            // Same four values accepted by the status check above.
            this.StatusList = new List<string> { "ACTIVE", "TRIAL", "EXPIRED", "CANCELLED" };
        }

       

        /// <summary>
        /// The parameter name binds the posted SubscriptionId form value.
        /// </summary>
        public async Task<IActionResult> OnPostReactivateAsync(long SubscriptionId)
        {
            using var conn = new SqlConnection(_config.GetConnectionString("B2BDB"));

            // 🔒 BLOCK CANCELLED SUBSCRIPTIONS
            var status = await conn.ExecuteScalarAsync<string>(@"
SELECT SubscriptionStatus
FROM CompanySubscriptions
WHERE SubscriptionId = @SubscriptionId",
            new { SubscriptionId });

            // A missing row gives a null status, which passes this check; the update below then
            // changes no rows.
            if (status == "CANCELLED")
            {
                TempData["Error"] = "Cancelled subscriptions cannot be reactivated.";
                return RedirectToPage();
            }

            // ✅ REACTIVATE
            await conn.ExecuteAsync(@"
UPDATE CompanySubscriptions
SET
    SubscriptionStatus = 'ACTIVE',

    EndDate =
        CASE
            WHEN EndDate < GETUTCDATE()
                THEN DATEADD(month, 1, GETUTCDATE())
            ELSE EndDate
        END,

    UpdatedAt = GETUTCDATE()

WHERE SubscriptionId = @SubscriptionId",
            new { SubscriptionId });

            return RedirectToPage();
        }
    }

/// <summary>
/// ViewModel for displaying subscription data in the Index page
/// </summary>
public class SubscriptionView
{
    /// <summary>
    /// Property names match the data query's column aliases, which Dapper uses to map each row;
    /// SubscriptionStatus receives the computed display status, not necessarily the stored one.
    /// </summary>
    public int SubscriptionId { get; set; }
    public string CompanyName { get; set; } = "";
    public string PlanName { get; set; } = "";
    public string SubscriptionStatus { get; set; } = "";
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public DateTime? TrialEndDate { get; set; }
}
}
