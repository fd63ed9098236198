/*
 * Serves the subscription page for a signed-in company. The GET handler expires lapsed
 * subscriptions, then loads the pending invoice, the current plan, the history and the plans the
 * company may pick. The POST handler checks a plan choice: priced plans go to checkout, and a
 * zero-priced plan is activated directly with a PAID invoice. Both handlers run the same gate in
 * the same order: permission check, company existence check, ADMIN role check from session, then
 * company country lookup. Prices, the current plan and plan lists are filtered by the company's
 * country and by the session BusinessType, which defaults to B2B.
 */
using Dapper;
using TalriVan.Models;
using TalriVan.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace TalriVan.Pages.Subscription
{
    /// <summary>
    /// Page model whose handlers each open their own SqlConnection from the B2BDB connection
    /// string. CompanyId is read from the CompanyId claim; a missing or non-numeric claim yields 0,
    /// which is then checked against the Companies table like any other id.
    /// </summary>
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        public IndexModel(IConfiguration config, PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        // =========================
        // COMPANY ID
        // =========================
        private long CompanyId =>
            long.TryParse(User.FindFirst("CompanyId")?.Value, out var id) ? id : 0;

        /// <summary>
        /// Most recent subscription row for this company and business type. It is null when no row
        /// joins to a price for the company's country.
        /// </summary>
        public CurrentSubscription Current { get; set; }

        /// <summary>
        /// Trial plans before the company has any subscription, higher levels afterwards.
        /// </summary>
        public List<PlanView> Plans { get; set; } = new();

        /// <summary>
        /// Newest PENDING invoice by BillingInvoiceId, or null when there is none.
        /// </summary>
        public BillingInvoiceViewModel? PendingInvoice { get; set; }

        public List<SubscriptionHistory> History { get; set; } = new();
        
        /// <summary>
        /// Maps the session business type to its dashboard. ToUpper makes the match ignore case. A
        /// null type stays null and, like any unlisted value, falls to /Dashboard, the same target
        /// as B2B.
        /// </summary>
        private IActionResult RedirectToBusinessDashboard(string businessType)
        {
            return businessType?.ToUpper() switch
            {
                "B2B" => RedirectToPage("/Dashboard"),
                "WHOLESALER" => RedirectToPage("/Wholesale/Dashboard"),
                "RETAIL" => RedirectToPage("/Retail/Dashboard"),
                "RESTAURANT" => RedirectToPage("/Restaurant/Dashboard"),
                "MANUFACTURING" => RedirectToPage("/Manufacturing/Dashboard"),
                "CONSTRUCTION" => RedirectToPage("/Construction/Dashboard"),
                "HEALTHCARE" => RedirectToPage("/Healthcare/Dashboard"),
                "EDUCATION" => RedirectToPage("/Education/Dashboard"),
                "SERVICES" => RedirectToPage("/Services/Dashboard"),
                "TRADING" => RedirectToPage("/Trading/Dashboard"),
                _ => RedirectToPage("/Dashboard")
            };
        }

        /// <summary>
        /// Builds the page data after the shared gate. Current is the highest SubscriptionId among
        /// this company's rows whose plan has the session business type and a price row for the
        /// company's country. Because the price join is an inner join, a plan without a price for
        /// that country hides the subscription entirely.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {
            // SUBSCRIPTION_VIEW guards reading; the POST handler checks SUBSCRIPTION_CHANGE
            // instead.
            bool allowed = await _permissionService.HasPermission(
                HttpContext,
                "SUBSCRIPTION_VIEW");

            if (!allowed)
                return RedirectToPage("/AccessDenied");

            using var conn = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            await conn.OpenAsync();

            // A count of 0 sends the user to login. This also covers the CompanyId of 0 from a
            // missing claim, unless a company row with that id exists.
            var companyExists = await conn.ExecuteScalarAsync<int>(
                @"
SELECT COUNT(*)
FROM Companies
WHERE CompanyId = @CompanyId",
                new { CompanyId });

            if (companyExists == 0)
                return RedirectToPage("/Login");

            var role = HttpContext.Session.GetString("Role");

            // A missing session value falls back to B2B, and that value then filters every plan
            // query below.
            var businessType =
                HttpContext.Session.GetString("BusinessType")
                ?? "B2B";

            // Users who pass the permission check but whose session role is not ADMIN go to their
            // business dashboard instead of this page.
            if (role != "ADMIN")
            {
                return RedirectToBusinessDashboard(businessType);
            }

            // =========================
            // COMPANY COUNTRY
            // =========================
            string? companyCountry;

            companyCountry = await conn.ExecuteScalarAsync<string>(
                @"
SELECT Country
FROM Companies
WHERE CompanyId = @CompanyId",
                new { CompanyId });

            // =========================
            // COUNTRY VALIDATION
            // =========================
            
            if (string.IsNullOrWhiteSpace(companyCountry))
            {
                TempData["Error"] =
                    "Company country not configured.";

                // Redirects back to this same page with the message held in TempData.
                return RedirectToPage();
            }
            
            // Runs before any reads so the statuses loaded below reflect lapsed end dates. The
            // statement has no CompanyId filter, so it marks every company's ACTIVE rows whose
            // EndDate is before now as EXPIRED.
            await conn.ExecuteAsync(@"
    UPDATE CompanySubscriptions
    SET SubscriptionStatus = 'EXPIRED'
   WHERE EndDate < @UtcNow
   AND SubscriptionStatus IN ('ACTIVE')
", new
            {
                UtcNow = DateTime.UtcNow
            });
            
            // Only the highest-id PENDING invoice is loaded, even if several exist.
            PendingInvoice = await conn.QueryFirstOrDefaultAsync<BillingInvoiceViewModel>(@"
SELECT TOP 1
    BillingInvoiceId,
    InvoiceNumber,
    Amount,
    Currency,
    Status,
    InvoiceDate,
    DueDate
FROM BillingInvoices
WHERE CompanyId = @CompanyId
AND Status = 'PENDING'
ORDER BY BillingInvoiceId DESC",
                new { CompanyId });
            

            // =========================
            // CURRENT SUBSCRIPTION
            // =========================
            Current = await conn.QueryFirstOrDefaultAsync<CurrentSubscription>(
                @"
SELECT TOP 1
    p.PlanId,
    p.PlanLevel,
    p.PlanName,
    pp.Price,
    cs.StartDate,
    cs.EndDate,
    cs.SubscriptionStatus,
    c.TimeZoneId

FROM CompanySubscriptions cs

JOIN Companies c
    ON cs.CompanyId = c.CompanyId

JOIN SubscriptionPlans p
    ON cs.PlanId = p.PlanId

JOIN PlanPrices pp
    ON p.PlanId = pp.PlanId
    AND pp.CountryCode = @CountryCode

WHERE cs.CompanyId = @CompanyId
AND p.BusinessType = @BusinessType

ORDER BY cs.SubscriptionId DESC",
                new { CompanyId , CountryCode = companyCountry, BusinessType = businessType});
            // =========================
            // SUBSCRIPTION HISTORY
            // =========================
            var db = await conn.QueryAsync<SubscriptionHistory>(@"
                SELECT
                    p.PlanName,
                    cs.SubscriptionStatus,
                    cs.StartDate,
                    cs.EndDate
                FROM CompanySubscriptions cs
                JOIN SubscriptionPlans p
                    ON cs.PlanId = p.PlanId
                WHERE cs.CompanyId = @CompanyId
AND p.BusinessType = @BusinessType
                  ORDER BY cs.StartDate DESC, cs.SubscriptionId DESC",
                new { CompanyId, BusinessType = businessType });

            // History lists every subscription of this business type, newest start first, with
            // SubscriptionId breaking ties between equal start dates. Unlike Current, it does not
            // need a country price row.
            History = db.ToList();

            // =========================
            // AVAILABLE PLANS
            // =========================
            var planCount = await conn.ExecuteScalarAsync<int>(
                @"
SELECT COUNT(*)
FROM CompanySubscriptions
WHERE CompanyId=@CompanyId",
                new { CompanyId });

            string plansSql;

            // The count covers all of the company's subscription rows in any status and any
            // business type. For example, a company whose only row is an expired trial has a count
            // of 1, so it is offered only plans with PlanLevel above 1.
            if (planCount == 0)
            {
                // Level 1 is the trial tier; with no prior subscription only these plans are
                // listed, cheapest first.
                plansSql = @"
SELECT
    p.PlanId,
    p.PlanName,
    p.PlanLevel,
    p.BillingCycle,
    p.MaxUsers,
    p.MaxCustomers,
    p.MaxItems,
    p.MaxOrdersPerMonth,
    p.EmployeeLimit,
    pp.Price,
    pp.Currency
FROM SubscriptionPlans p
JOIN PlanPrices pp
ON p.PlanId=pp.PlanId
WHERE
p.IsActive=1
AND pp.IsActive=1
AND pp.CountryCode=@CountryCode
AND p.BusinessType=@BusinessType
AND p.PlanLevel=1
ORDER BY pp.Price";
            }
            else
            {
                // Same query but with PlanLevel above 1, so the trial is no longer offered once
                // any subscription exists.
                plansSql = @"
SELECT
    p.PlanId,
    p.PlanName,
    p.PlanLevel,
    p.BillingCycle,
    p.MaxUsers,
    p.MaxCustomers,
    p.MaxItems,
    p.MaxOrdersPerMonth,
    p.EmployeeLimit,
    pp.Price,
    pp.Currency
FROM SubscriptionPlans p
JOIN PlanPrices pp
ON p.PlanId=pp.PlanId
WHERE
p.IsActive=1
AND pp.IsActive=1
AND pp.CountryCode=@CountryCode
AND p.BusinessType=@BusinessType
AND p.PlanLevel>1
ORDER BY pp.Price";
            }

            // Both the plan and its price row must be active, and the price must be for the
            // company's country.
            var data = await conn.QueryAsync<PlanView>(
                plansSql,
                new
                {
                    CountryCode = companyCountry,
                    BusinessType = businessType
                });

            Plans = data.ToList();

            return Page();
        }

        /// <summary>
        /// Checks the chosen plan and switches the company to it. Checks run in this order: already
        /// on this plan, plan exists for this country and business type, trial reuse, downgrade,
        /// pending invoice. A price above zero then sends the user to checkout. Only a plan priced
        /// at zero or below reaches the writes that cancel active rows and insert the new
        /// subscription and invoice.
        /// </summary>
        public async Task<IActionResult> OnPostSubscribeAsync(int planId)
        {
            bool allowed = await _permissionService.HasPermission(
                HttpContext,
                "SUBSCRIPTION_CHANGE");

            if (!allowed)
                return RedirectToPage("/AccessDenied");

            using var conn =
                new SqlConnection(_config.GetConnectionString("B2BDB"));

            await conn.OpenAsync();

            var companyExists = await conn.ExecuteScalarAsync<int>(
                @"
SELECT COUNT(*)
FROM Companies
WHERE CompanyId = @CompanyId",
                new { CompanyId });

            if (companyExists == 0)
                return RedirectToPage("/Login");

            var role = HttpContext.Session.GetString("Role");

            var businessType =
                HttpContext.Session.GetString("BusinessType")
                ?? "B2B";

            if (role != "ADMIN")
            {
                return RedirectToBusinessDashboard(businessType);
            }

            var companyCountry = await conn.ExecuteScalarAsync<string>(
                @"
SELECT Country
FROM Companies
WHERE CompanyId = @CompanyId",
                new { CompanyId });

            if (string.IsNullOrWhiteSpace(companyCountry))
            {
                TempData["Error"] =
                    "Company country not configured.";

                return RedirectToPage();
            }

            // Unlike the GET query, this one selects no TimeZoneId, so that property keeps its
            // initial UTC value here.
            var current =
                await conn.QueryFirstOrDefaultAsync<CurrentSubscription>(
                    @"
SELECT TOP 1
    p.PlanId,
    p.PlanLevel,
    p.PlanName,
    pp.Price,
    cs.StartDate,
    cs.EndDate,
    cs.SubscriptionStatus
FROM CompanySubscriptions cs
JOIN SubscriptionPlans p
    ON cs.PlanId = p.PlanId
JOIN PlanPrices pp
    ON p.PlanId = pp.PlanId
    AND pp.CountryCode = @CountryCode
WHERE cs.CompanyId = @CompanyId
AND p.BusinessType = @BusinessType
ORDER BY cs.SubscriptionId DESC",
            new
            {
                CompanyId,
                CountryCode = companyCountry,
                BusinessType = businessType
            });

            // Choosing the current plan again is refused only while it is ACTIVE. An expired or
            // cancelled current plan can be chosen again.
            if (current != null &&
                current.SubscriptionStatus == "ACTIVE" &&
                current.PlanId == planId)
            {
                TempData["Error"] =
                    "You are already subscribed to this plan.";

                return RedirectToPage();
            }

            // The plan must belong to the session business type and have a price for the company's
            // country. A plan id from another type or country returns no row.
            var plan = await conn.QueryFirstOrDefaultAsync<PlanView>(
                @"
SELECT 
    p.PlanId,
    p.PlanName,
    p.PlanLevel,
    p.BillingCycle,
    p.MaxUsers,
p.MaxCustomers,
p.MaxItems,
p.MaxOrdersPerMonth,
p.EmployeeLimit,
    pp.Price,
    pp.Currency
FROM SubscriptionPlans p
JOIN PlanPrices pp
    ON p.PlanId = pp.PlanId
WHERE p.PlanId = @PlanId
AND pp.CountryCode = @CountryCode
AND p.BusinessType = @BusinessType",
                new
                {
                    PlanId = planId,
                    CountryCode = companyCountry,
                    BusinessType = businessType
                });

            // A PlanId of 0 or less is treated the same as a missing row.
            if (plan == null || plan.PlanId <= 0)
            {
                TempData["Error"] =
                    "Invalid subscription plan.";

                return RedirectToPage();
            }

            if (plan.PlanLevel == 1)
            {
                // Counts trial subscriptions in any status and any business type, so one trial
                // anywhere blocks another.
                var usedTrial =
                    await conn.ExecuteScalarAsync<int>(
                        @"
SELECT COUNT(*)
FROM CompanySubscriptions cs
INNER JOIN SubscriptionPlans p
ON cs.PlanId=p.PlanId
WHERE cs.CompanyId=@CompanyId
AND p.PlanLevel=1",
                        new { CompanyId });

                if (usedTrial > 0)
                {
                    TempData["Error"] =
                        "Free Trial has already been used.";

                    return RedirectToPage();
                }
            }

            // For example, an ACTIVE plan at level 3 blocks a move to level 2. Once the current
            // row is expired or cancelled, the same choice passes.
            if (current != null &&
                current.SubscriptionStatus == "ACTIVE" &&
                plan.PlanLevel < current.PlanLevel)
            {
                TempData["Error"] =
                    "Downgrade not allowed while subscription is active.";

                return RedirectToPage();
            }

            var pendingInvoices =
                await conn.ExecuteScalarAsync<int>(
                    @"
SELECT COUNT(*)
FROM BillingInvoices
WHERE CompanyId = @CompanyId
AND Status = 'PENDING'",
                    new { CompanyId });

            // Any PENDING invoice blocks every plan change, including free ones and the checkout
            // redirect below.
            if (pendingInvoices > 0)
            {
                TempData["Error"] =
                    "A pending invoice already exists.";

                return RedirectToPage();
            }

            // Priced plans leave here for checkout, carrying the plan id. Nothing is written to
            // the database on this path.
            if (plan.Price > 0)
            {
                return RedirectToPage(
                    "/Billing/Checkout",
                    new { planId });
            }

            var activeSubs =
                await conn.ExecuteScalarAsync<int>(
                    @"
SELECT COUNT(*)
FROM CompanySubscriptions
WHERE CompanyId=@CompanyId
AND SubscriptionStatus IN ('ACTIVE')",
                    new { CompanyId });

            // Zero or one active row may go on; two or more stop the change before any write.
            if (activeSubs > 1)
            {
                TempData["Error"] =
                    "Multiple active subscriptions detected. Please contact support.";

                return RedirectToPage();
            }

            // Cancels the existing ACTIVE rows, ending them now. This runs before the insert so
            // that the new row is the only ACTIVE one afterwards.
            await conn.ExecuteAsync(
    @"
UPDATE CompanySubscriptions
SET SubscriptionStatus = 'CANCELLED',
    EndDate = @EndDate
WHERE CompanyId = @CompanyId
AND SubscriptionStatus IN ('ACTIVE')",
    new
    {
        CompanyId,
        EndDate = DateTime.UtcNow
    });

            // Start date of the new subscription; the invoice date below takes its own UtcNow
            // reading.
            var now = DateTime.UtcNow;

            DateTime endDate;

            if (plan.PlanLevel == 1)
            {
                // Trial plans last 60 days whatever their BillingCycle.
                endDate = now.AddDays(60);
            }
            else if (plan.BillingCycle.Equals(
                     "YEARLY",
                     StringComparison.OrdinalIgnoreCase))
            {
                // YEARLY is matched ignoring case. AddYears(1) from Feb 29 gives Feb 28 of the
                // next year.
                endDate = now.AddYears(1);
            }
            else
            {
                // Any other cycle counts as monthly. AddMonths(1) clamps to the month's end, so
                // Jan 31 becomes Feb 28 or 29.
                endDate = now.AddMonths(1);
            }
            // OUTPUT INSERTED.SubscriptionId returns the new row's id, which the invoice insert
            // links to.
            var subscriptionId =
                await conn.ExecuteScalarAsync<long>(@"
                INSERT INTO CompanySubscriptions
                (
                    CompanyId,
                    PlanId,
                    SubscriptionStatus,
                    StartDate,
                    EndDate
                )
                OUTPUT INSERTED.SubscriptionId
                VALUES
                (
                    @CompanyId,
                    @PlanId,
                     @Status,
                    @StartDate,
                    @EndDate
                )",
                    new
                    {
                        CompanyId,
                        PlanId = planId,
                        Status = "ACTIVE",
                        StartDate = now,
                        EndDate = endDate
                    });
            // A plan priced exactly 0 is recorded as PAID.
            var status = plan.Price == 0 ? "PAID" : "PENDING";

            // The invoice number pads the next Seq_BillingInvoices value to 12 digits. For 42,
            // twelve zeros plus '42' makes 14 characters, RIGHT keeps the last 12, and the result
            // is INV-000000000042.
            await conn.ExecuteAsync(@"
INSERT INTO BillingInvoices
(
    CompanyId,
    SubscriptionId,
    InvoiceNumber,
    Amount,
Currency,
    Status,
    InvoiceDate
)
VALUES
(
    @CompanyId,
    @SubscriptionId,
     CONCAT('INV-', RIGHT('000000000000' + CAST(NEXT VALUE FOR Seq_BillingInvoices AS VARCHAR),12)),
    @Amount,
  @Currency,
   @Status,
@InvoiceDate
)", new {

        CompanyId,
        SubscriptionId = subscriptionId,
        Amount = plan.Price,
        Currency = plan.Currency,
        Status = status,
        InvoiceDate = DateTime.UtcNow
            });
            


            // Records in session that the company now has a subscription.
            HttpContext.Session.SetString(
                "HasSubscription",
                "1");

            // After success the user goes to the dashboard for the session business type rather
            // than back here.
            return RedirectToBusinessDashboard(businessType);
        }

        /// <summary>
        /// Row shape for the plan lists and the single-plan lookup in POST; Dapper maps the
        /// selected columns by name.
        /// </summary>
        public class PlanView
        {
            public int PlanId { get; set; }
            public string PlanName { get; set; } = "";
            public decimal Price { get; set; }
            public string Currency { get; set; } = "";
            public int MaxUsers { get; set; }
            public int PlanLevel { get; set; }
            public string BillingCycle { get; set; } = "";
            /// <summary>
            /// These limits are nullable so NULL columns map without error.
            /// </summary>
            public int? MaxCustomers { get; set; }
            public int? MaxItems { get; set; }
            public int? MaxOrdersPerMonth { get; set; }
            public int? EmployeeLimit { get; set; }
        }

        /// <summary>
        /// Row shape for the latest subscription, joined with its plan and its country price.
        /// </summary>
        public class CurrentSubscription
        {
            public int PlanId { get; set; }
            public int PlanLevel { get; set; }
            public string PlanName { get; set; } =
                "";
            public string SubscriptionStatus { get; set; } =
                "";
            public decimal Price { get; set; }

            public string TimeZoneId { get; set; } = "UTC";

            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; }
        }

        /// <summary>
        /// History row; the dates are nullable so rows without a start or end date still map.
        /// </summary>
        public class SubscriptionHistory
        {
            public string PlanName { get; set; } = "";
            public string SubscriptionStatus { get; set; } = "";
            public DateTime? StartDate { get; set; }
            public DateTime? EndDate { get; set; }
        }
    }
}
