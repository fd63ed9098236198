/*
 * Shows one subscription and lets it be extended, with a matching invoice, or cancelled.
 * OnGetAsync loads the row by id using the same display-status rule as the list page and falls
 * back to an empty model when nothing matches. Both post handlers identify the row by the
 * form-bound Subscription.SubscriptionId, and the extend handler also reads ExtendMonths.
 * Extending updates the end date and status, then reads the plan price for the company's country,
 * computes an amount and inserts a pending invoice; both handlers then redirect to Index.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
namespace TalriVan.Pages.SuperAdmin.Subscriptions
{
    public class ManageModel : PageModel
    {
        private readonly IConfiguration _config;

        public ManageModel(IConfiguration config)
        {
            _config = config;
        }

        [BindProperty]
        public SubscriptionViewModel Subscription { get; set; } = new SubscriptionViewModel();

        [BindProperty]
        public int ExtendMonths { get; set; } = 1;


        public async Task OnGetAsync(long id)
        {
            using var conn = new SqlConnection(_config.GetConnectionString("B2BDB"));

            var query = @"
                SELECT
    cs.SubscriptionId,
    c.CompanyName,
    p.PlanName,

    CASE 
        WHEN cs.SubscriptionStatus = 'CANCELLED' THEN 'CANCELLED'
     WHEN cs.EndDate < GETUTCDATE() THEN 'EXPIRED'
        ELSE cs.SubscriptionStatus
    END AS Status,

    cs.StartDate,
    cs.EndDate,
    cs.TrialEndDate
FROM CompanySubscriptions cs
JOIN Companies c ON cs.CompanyId = c.CompanyId
JOIN SubscriptionPlans p ON cs.PlanId = p.PlanId
JOIN Users u ON c.CompanyId = u.CompanyId AND u.IsSystemAdmin = 0
                WHERE cs.SubscriptionId = @id";

            // The Users join returns a row only when the company has at least one user with
            // IsSystemAdmin = 0; otherwise the result is null.
            var result = await conn.QueryFirstOrDefaultAsync<SubscriptionViewModel>(
                query, new { id });

            Subscription = result ?? new SubscriptionViewModel();
        }


        public async Task<IActionResult> OnPostExtendAsync()
        {
            if (!ModelState.IsValid)
                return Page();

            // Allowed range is 1 to 24; outside it the error is kept in TempData and the page
            // reloads for the same subscription.
            if (ExtendMonths < 1 || ExtendMonths > 24)
            {
                TempData["Error"] = "Extension must be between 1 and 24 months.";
                return RedirectToPage(new { id = Subscription.SubscriptionId });
            }

            using var conn = new SqlConnection(_config.GetConnectionString("B2BDB"));

            // Counts from the later of now and the current EndDate: a lapsed subscription extended
            // 3 months ends 3 months from now, one ending in the future gains 3 months on its own
            // date. Status becomes ACTIVE whatever it was.
            var query = @"
                UPDATE CompanySubscriptions
                SET 
                    EndDate = DATEADD(month, @ExtendMonths,
        CASE 
           WHEN EndDate < GETUTCDATE() THEN GETUTCDATE()
            ELSE EndDate
        END),
                    SubscriptionStatus = 'ACTIVE',
    UpdatedAt = GETUTCDATE()
                WHERE SubscriptionId = @SubscriptionId";

            await conn.ExecuteAsync(query, new
            {
                ExtendMonths,
                Subscription.SubscriptionId
            });
            // The price is chosen by matching the company's Country to a country code and taking
            // an active PlanPrices row for that country and plan.
            var getPlanQuery = @"
SELECT 
    cs.CompanyId,
    cs.SubscriptionId,
    sp.PlanName,
 sp.BillingCycle,
    pp.Price,
    pp.Currency
FROM CompanySubscriptions cs

JOIN Companies c
    ON cs.CompanyId = c.CompanyId

JOIN Countries ct
    ON c.Country = ct.Countrycode

JOIN SubscriptionPlans sp
    ON cs.PlanId = sp.PlanId

JOIN PlanPrices pp
    ON sp.PlanId = pp.PlanId
    AND pp.CountryCode = ct.CountryCode

WHERE cs.SubscriptionId = @SubscriptionId
AND pp.IsActive = 1";

            // QueryFirstAsync needs at least one row; if several active prices match, the first
            // returned is used.
            var dynamic = await conn.QueryFirstAsync(getPlanQuery, new { Subscription.SubscriptionId });

            string billingCycle = Convert.ToString(dynamic.BillingCycle ?? "").ToUpper();
            decimal price = Convert.ToDecimal(dynamic.Price);

            decimal amount;

            // A yearly price is spread per month and rounded to 2 decimals: 1200 for 3 months
            // gives 100 × 3 = 300.00. Any other cycle multiplies the price directly, so 50 for 3
            // months gives 150.
            if (billingCycle == "YEARLY")
            {
                amount = Math.Round((price / 12) * ExtendMonths,2);
            }
            else
            {
                amount = price * ExtendMonths;
            }

            // The invoice number comes from a database sequence padded to 12 digits, so 42 becomes
            // INV-000000000042; the invoice is due seven days after it is issued.
            await conn.ExecuteAsync(@"
        INSERT INTO BillingInvoices
        (
            CompanyId,
            SubscriptionId,
            InvoiceNumber,
            Amount,
            Currency,
            Status,
            InvoiceDate,
            DueDate
        )
        VALUES
        (
            @CompanyId,
            @SubscriptionId,
            CONCAT('INV-', RIGHT('000000000000' + CAST(NEXT VALUE FOR Seq_BillingInvoices AS VARCHAR),12)),
            @Amount,
            @Currency,
            'PENDING',
          GETUTCDATE(),
DATEADD(day,7,GETUTCDATE())
        )",
new
{
    dynamic.CompanyId,
    dynamic.SubscriptionId,
    Amount = amount,
    dynamic.Currency
});


            return RedirectToPage("Index");
        }

        /// <summary>
        /// Only the status changes and EndDate is left as is; the display CASE checks cancellation
        /// first, so the row shows as CANCELLED.
        /// </summary>
        public async Task<IActionResult> OnPostCancelAsync()
        {
            using var conn = new SqlConnection(_config.GetConnectionString("B2BDB"));

            var query = @"
                UPDATE CompanySubscriptions
                SET SubscriptionStatus = 'CANCELLED',
    UpdatedAt = GETUTCDATE()
                WHERE SubscriptionId = @SubscriptionId";

            await conn.ExecuteAsync(query, new
            {
                Subscription.SubscriptionId
            });

            return RedirectToPage("Index");
        }
    }
}
