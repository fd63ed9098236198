/*
 * Lists subscription plan prices per country for a super-admin page, with filtering, paging and
 * per-country activation toggles. OnGetAsync builds one WHERE fragment from the query-bound filter
 * properties. It uses that fragment first in a count query that sets TotalCount, then in a paged
 * query that fills Plans, and finally loads the dropdown lists. The two POST handlers each flip
 * IsActive on a single PlanPrices row identified by plan id and country code, then redirect back
 * so a fresh GET reloads the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.SuperAdmin.SubscriptionPlans
{
    public class IndexModel : PageModel
    {
        /// <summary>
        /// Supplies the B2BDB connection string; each handler opens and disposes its own
        /// SqlConnection.
        /// </summary>
        private readonly IConfiguration _config;

        public IndexModel(IConfiguration config)
        {
            _config = config;
        }

        // ----------------------------
        // Filters
        // ----------------------------
        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        /// <summary>
        /// Exact-match filters; a null or empty value leaves its condition out of the WHERE clause
        /// entirely.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? PlanName { get; set; }

        [BindProperty(SupportsGet = true)]
        public string? BillingCycle { get; set; }

        [BindProperty(SupportsGet = true)]
        public string? CountryName { get; set; }

        // ----------------------------
        // Pagination
        // ----------------------------
        public int PageNumber { get; set; } = 1;
        public int PageSize { get; set; } = 10;
        public int TotalCount { get; set; }

        /// <summary>
        /// Rounds up so a partial last page still counts: 23 rows at PageSize 10 gives 2.3, so 3
        /// pages, and zero rows gives 0 pages.
        /// </summary>
        public int TotalPages =>
            (int)Math.Ceiling((double)TotalCount / PageSize);

        // ----------------------------
        // Data
        // ----------------------------
        public List<PlanCountryView> Plans { get; set; } = new();
        /// <summary>
        /// Dropdown options, loaded without regard to the current filters or page.
        /// </summary>
        public List<string> PlanList { get; set; } = new();
        public List<string> BillingList { get; set; } = new();
        public List<string> CountryList { get; set; } = new();

        // ----------------------------
        // GET
        // ----------------------------
        public async Task OnGetAsync(int pageNumber = 1)
        {
            // The page number comes from the handler argument rather than from property binding.
            PageNumber = pageNumber;

            var connStr = _config.GetConnectionString("B2BDB");

            using var conn = new SqlConnection(connStr);

            // ----------------------------
            // BUILD WHERE CLAUSE
            // ----------------------------
            string where = " WHERE 1=1 ";

            // The clause starts with 1=1 so each optional filter can append with AND whichever
            // ones came before. Search matches plan name, country name or currency as a substring,
            // because its parameter is wrapped in % on both sides.
            if (!string.IsNullOrEmpty(Search))
            {
                where += " AND (p.PlanName LIKE @Search OR c.CountryName LIKE @Search OR pp.Currency LIKE @Search)";
            }

            if (!string.IsNullOrEmpty(PlanName))
            {
                where += " AND p.PlanName = @PlanName";
            }

            if (!string.IsNullOrEmpty(BillingCycle))
            {
                where += " AND p.BillingCycle = @BillingCycle";
            }

            if (!string.IsNullOrEmpty(CountryName))
            {
                where += " AND c.CountryName = @CountryName";
            }

            // COUNT QUERY
            string countSql = $@"
                SELECT COUNT(*)
                FROM SubscriptionPlans p
                JOIN PlanPrices pp ON p.PlanId = pp.PlanId
                JOIN Countries c ON pp.CountryCode = c.CountryCode
AND c.IsActive = 1
                {where}";

            // Shares the joins and WHERE fragment of the page query so TotalCount matches the rows
            // that can be paged through. Only active countries are joined, while price rows are
            // kept whether active or not, so inactive prices stay listed and can be reactivated.
            // Search is always passed but is only referenced when its filter was added.
            var total = await conn.ExecuteScalarAsync<int>(
                countSql,
                new
                {
                    Search = $"%{Search}%",
                    PlanName,
                    BillingCycle,
                    CountryName
                });

            TotalCount = total;

            // PAGING QUERY
            string sql = $@"
                SELECT
    p.PlanId,
    p.PlanName,
    p.BillingCycle,
    pp.CountryCode,
    c.CountryName,
    pp.Currency,
    pp.Price,
    p.MaxUsers,
    p.MaxCustomers,
    p.MaxOrdersPerMonth,
    pp.IsActive
FROM SubscriptionPlans p
JOIN PlanPrices pp ON p.PlanId = pp.PlanId
JOIN Countries c ON pp.CountryCode = c.CountryCode
AND c.IsActive = 1
                {where}
                ORDER BY p.PlanName, p.PlanId, pp.CountryCode
                OFFSET @Offset ROWS
                FETCH NEXT @PageSize ROWS ONLY";

            // Ordering by plan name, plan id and country code gives a fixed sequence for
            // OFFSET/FETCH. For example, PageNumber 3 with PageSize 10 gives Offset 20 and returns
            // rows 21 to 30.
            var plans = await conn.QueryAsync<PlanCountryView>(
                sql,
                new
                {
                    Search = $"%{Search}%",
                    PlanName,
                    BillingCycle,
                    CountryName,
                    Offset = (PageNumber - 1) * PageSize,
                    PageSize
                });

            Plans = plans.ToList();

            // ----------------------------
            // FILTER DROPDOWNS
            // ----------------------------
            var planNames = await conn.QueryAsync<string>(
                "SELECT DISTINCT PlanName FROM SubscriptionPlans");

            PlanList = planNames.ToList();

            var billingCycles = await conn.QueryAsync<string>(
                "SELECT DISTINCT BillingCycle FROM SubscriptionPlans");

            BillingList = billingCycles.ToList();

            // Country options are limited to active countries, matching the join condition in the
            // list queries.
            var countries = await conn.QueryAsync<string>(
                "SELECT CountryName FROM Countries WHERE IsActive = 1");

            CountryList = countries.ToList();
        }
        // ----------------------------
        // Post
        // ----------------------------
        public async Task<IActionResult> OnPostDeactivateAsync(int planId, string countryCode)
        {
            // A non-positive id or blank country code redirects without touching the database.
            if (planId <= 0 || string.IsNullOrWhiteSpace(countryCode))
            {
                return RedirectToPage();
            }

            var connStr = _config.GetConnectionString("B2BDB");

            using var conn = new SqlConnection(connStr);

            string sql = @"UPDATE PlanPrices
               SET IsActive = 0,
    UpdatedAt = GETUTCDATE()
                WHERE PlanId = @PlanId
                AND CountryCode = @CountryCode";

            // Updates the one price row for this plan and country and stamps UpdatedAt in UTC; if
            // no row matches, nothing changes and the redirect still happens.
            await conn.ExecuteAsync(sql, new { PlanId = planId, CountryCode = countryCode });

            // Redirecting after the POST makes the browser reload the list through OnGetAsync.
            return RedirectToPage();
        }


        /// <summary>
        /// Mirrors OnPostDeactivateAsync with the same validation and redirect, but sets IsActive
        /// back to 1.
        /// </summary>
        public async Task<IActionResult> OnPostActivateAsync(int planId, string countryCode)
        {
            if (planId <= 0 || string.IsNullOrWhiteSpace(countryCode))
            {
                return RedirectToPage();
            }

            var connStr = _config.GetConnectionString("B2BDB");

            using var conn = new SqlConnection(connStr);

            string sql = @"UPDATE PlanPrices
             SET IsActive = 1,
    UpdatedAt = GETUTCDATE()
                WHERE PlanId = @PlanId
                AND CountryCode = @CountryCode";

            await conn.ExecuteAsync(sql, new { PlanId = planId, CountryCode = countryCode });

            return RedirectToPage();
        }
    }

    // --------------------------- ModAL OF CARD --------------------- /
    public class PlanCountryView
    {
        /// <summary>
        /// Each instance is one plan priced in one country; Dapper maps the paging query's columns
        /// onto these properties by name.
        /// </summary>
        public int PlanId { get; set; }
        public string PlanName { get; set; } = "";
        public string BillingCycle { get; set; } = "";

        public string CountryCode { get; set; } = "";
        public string CountryName { get; set; } = "";

        public string Currency { get; set; } = "";
        public decimal Price { get; set; }

        public int MaxUsers { get; set; }
        public int MaxCustomers { get; set; }
        public int MaxOrdersPerMonth { get; set; }

        /// <summary>
        /// Comes from PlanPrices.IsActive, the flag the activate and deactivate handlers toggle,
        /// not from the country's flag.
        /// </summary>
        public bool IsActive { get; set; }
    }
}
