/*
 * Shows a checkout page to a company admin and, on post, records a new subscription with one
 * payment and one invoice. Both handlers read CompanyId and Role from session, look up the
 * company's stored country, then fetch a price for the plan in that country. The GET handler then
 * fills the page lists. The POST handler checks the chosen method against the country and
 * validates card fields, then cancels any active subscription, inserts the new one and links a
 * Payments row and a BillingInvoices row to its id. CountryCode must be assigned before any helper
 * runs, because each helper uses it as a query parameter.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Billing
{
    public class CheckoutModel : PageModel
    {
        private readonly IConfiguration _config;

        /// <summary>
        /// Starts as an empty PlanView so the page can render before a price is found; it is
        /// replaced on GET and on every failed post.
        /// </summary>
        public PlanView Plan { get; set; } = new();
        /// <summary>
        /// Shared state: set from the Companies row in both handlers and read by
        /// LoadPaymentMethods, LoadBanks and IsPaymentMethodAllowed.
        /// </summary>
        public string CountryCode { get; set; } = "";
        public List<string> AvailableMethods { get; set; } = new();
        public List<string> Banks { get; set; } = new();
        public CheckoutModel(IConfiguration config)
        {
            _config = config;
        }
        /// <summary>
        /// Defaults to "CARD", so card validation applies unless the form posts another method
        /// code.
        /// </summary>
        [BindProperty]
        public string PaymentMethod { get; set; } = "CARD";

        [BindProperty]
        public string CardNumber { get; set; } = "";

        [BindProperty]
        public string Expiry { get; set; } = "";

        [BindProperty]
        public string CVV { get; set; } = "";

        /// <summary>
        /// GET copies the incoming planId here so the form can post it back; POST reads the posted
        /// value.
        /// </summary>
        [BindProperty]
        public int PlanId { get; set; }

        /// <summary>
        /// Replaces AvailableMethods with the codes enabled for CountryCode, ordered by
        /// DisplayOrder; methods flagged inactive in PaymentMethods are left out.
        /// </summary>
        private async Task LoadPaymentMethods(SqlConnection conn)
        {
            var methods = await conn.QueryAsync<string>(@"
                SELECT pm.MethodCode
                FROM CountryPaymentMethods cpm
                JOIN PaymentMethods pm ON pm.PaymentMethodId = cpm.PaymentMethodId
                WHERE cpm.CountryCode = @CountryCode
                AND pm.IsActive = 1
                ORDER BY cpm.DisplayOrder", new { CountryCode });

            AvailableMethods = methods.ToList();
        }
        /// <summary>
        /// Replaces Banks rather than appending, so the failed-post paths can call it again without
        /// duplicating entries.
        /// </summary>
        private async Task LoadBanks(SqlConnection conn)
        {
            var banks = await conn.QueryAsync<string>(@"
                SELECT BankName
                FROM Banks
                WHERE CountryCode = @CountryCode
                AND IsActive = 1
                ORDER BY BankName", new { CountryCode });

            Banks = banks.ToList();
        }

        public async Task<IActionResult> OnGetAsync(int planId)
        {
            // Without a CompanyId in session the user is sent to login before any database work.
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }
            var role = HttpContext.Session.GetString("Role");

            // The comparison ignores case, so "admin" passes; a missing role is null and is
            // redirected.
            if (!string.Equals(role,"ADMIN",StringComparison.OrdinalIgnoreCase))
            {
                return RedirectToPage("/AccessDenied");
            }
            PlanId = planId;
            using var conn = new SqlConnection(_config.GetConnectionString("B2BDB"));

            await conn.OpenAsync();

            // =========================
            // Get company country
            // =========================

            var country = await conn.ExecuteScalarAsync<string>(@"
                SELECT Country FROM Companies WHERE CompanyId = @CompanyId", new { CompanyId = companyId });

            // If no company row matches, CountryCode becomes null; the price query's "=
            // @CountryCode" then matches nothing and the user is redirected.
            CountryCode = country;

            // =========================
            // Get plan price
            // =========================

            var plan = await conn.QueryFirstOrDefaultAsync<PlanView>(@"
                SELECT p.PlanId, p.PlanName, p.BillingCycle, p.MaxUsers,
                       pp.Price, pp.Currency
                FROM SubscriptionPlans p
                JOIN PlanPrices pp ON p.PlanId = pp.PlanId
                WHERE p.PlanId = @planId
                AND p.IsActive = 1
                AND pp.IsActive = 1
                AND pp.CountryCode = @CountryCode", new { planId, CountryCode });

            // Null when the plan or its price is inactive or absent, or when the plan has no price
            // row for this country.
            if (plan == null)
            {
                return RedirectToPage("/Subscription/Index");
            }

            Plan = plan;
            // Both loaders depend on CountryCode having been set above.
            await LoadPaymentMethods(conn);
            await LoadBanks(conn);
            return Page();
        }
        /// <summary>
        /// Checks format only, after stripping spaces from the card number: "4111 1111 1111 1111"
        /// becomes 16 digits and passes the 13–19 digit rule. Expiry must be MM/YY, so "07/27"
        /// passes while "13/27" or "7/27" fail. CVV must be exactly three digits, so a four-digit
        /// code fails.
        /// </summary>
        private bool ValidateCard()
        {
            if (string.IsNullOrWhiteSpace(CardNumber) ||
                string.IsNullOrWhiteSpace(Expiry) ||
                string.IsNullOrWhiteSpace(CVV))
                return false;

            var card = CardNumber.Replace(" ", "");

            if (!System.Text.RegularExpressions.Regex.IsMatch(card, @"^\d{13,19}$"))
                return false;

            if (!System.Text.RegularExpressions.Regex.IsMatch(Expiry, @"^(0[1-9]|1[0-2])\/\d{2}$"))
                return false;

            if (!System.Text.RegularExpressions.Regex.IsMatch(CVV, @"^\d{3}$"))
                return false;

            return true;
        }


        /// <summary>
        /// Counts the country-method links for the posted PaymentMethod whose method is active; any
        /// count above zero allows the method.
        /// </summary>
        private async Task<bool> IsPaymentMethodAllowed(SqlConnection conn)
        {
            var count = await conn.ExecuteScalarAsync<int>(@"
                SELECT COUNT(1)
                FROM CountryPaymentMethods cpm
                JOIN PaymentMethods pm ON pm.PaymentMethodId = cpm.PaymentMethodId
                WHERE cpm.CountryCode = @CountryCode
                AND pm.MethodCode = @MethodCode
                AND pm.IsActive = 1",
                new { CountryCode, MethodCode = PaymentMethod });

            return count > 0;
        }

        public async Task<IActionResult> OnPostPayAsync()
        {
            // The same session and role gate as GET, because a post can arrive without a prior
            // GET.
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }
            var role = HttpContext.Session.GetString("Role");

            if (!string.Equals(role, "ADMIN", StringComparison.OrdinalIgnoreCase))
            {
                return RedirectToPage("/AccessDenied");
            }
            using var conn = new SqlConnection(_config.GetConnectionString("B2BDB"));

            await conn.OpenAsync();

            // =========================
            // GET COMPANY COUNTRY
            // =========================
            var country = await conn.ExecuteScalarAsync<string>(@"
                SELECT Country FROM Companies WHERE CompanyId = @CompanyId", new { CompanyId = companyId });

            // Derived from the session's company rather than from the form, so the price and
            // allowed methods follow the stored country.
            CountryCode = country;

            var plan = await conn.QueryFirstOrDefaultAsync<PlanView>(@"
                SELECT p.PlanId, p.PlanName, p.BillingCycle, p.MaxUsers,
                       pp.Price, pp.Currency
                FROM SubscriptionPlans p
                JOIN PlanPrices pp ON p.PlanId = pp.PlanId
                WHERE p.PlanId = @planId
                AND pp.CountryCode = @CountryCode", new { planId = PlanId, CountryCode });

            if (plan == null)
                return RedirectToPage("/Subscription/Index");

            // Checked before card validation, so a disallowed method reports only this error.
            var allowed = await IsPaymentMethodAllowed(conn);

            if (!allowed)
            {
                // Redisplaying the page needs Plan and both lists reloaded; bound form values such
                // as PaymentMethod and PlanId are kept.
                ModelState.AddModelError("", "Payment method not allowed");
                Plan = plan;
                await LoadPaymentMethods(conn);
                await LoadBanks(conn);
                return Page();
            }

            // Card fields are validated only when the method is exactly "CARD"; other allowed
            // methods go straight to the writes.
            if (PaymentMethod == "CARD" && !ValidateCard())
            {
                ModelState.AddModelError("", "Invalid card details");
                Plan = plan;
                await LoadPaymentMethods(conn);
                await LoadBanks(conn);
                return Page();
            }
            

            // start becomes the new StartDate. The cancel step below reads DateTime.UtcNow
            // separately, so the old EndDate and the new StartDate may differ by a few moments.
            var start = DateTime.UtcNow;

            // Any cycle other than "YEARLY", including an empty one, gets one month. AddMonths
            // clamps to the month's end, so a start on the 31st ends on the 30th when the next
            // month has 30 days.
            var end = plan.BillingCycle == "YEARLY"
                ? start.AddYears(1)
                : start.AddMonths(1);

            // =========================
            // cancel existing subscription
            // =========================

            await conn.ExecuteAsync(@"
                UPDATE CompanySubscriptions
                SET SubscriptionStatus = 'CANCELLED', EndDate = @EndDate
                WHERE CompanyId = @CompanyId AND SubscriptionStatus = 'ACTIVE'",
                new { CompanyId = companyId, EndDate = DateTime.UtcNow });

            // =========================
            // create subscription
            // =========================

            var subscriptionId = await conn.ExecuteScalarAsync<long>(@"
                INSERT INTO CompanySubscriptions
                (CompanyId, PlanId, SubscriptionStatus, StartDate, EndDate)
                OUTPUT INSERTED.SubscriptionId
                VALUES (@CompanyId, @PlanId, 'ACTIVE', @Start, @End)",
                new { CompanyId = companyId, PlanId, Start = start, End = end });

            // =========================
            // create payment
            // =========================

            await conn.ExecuteAsync(@"
                INSERT INTO Payments
                (
                    CompanyId,
                    SubscriptionId,
                    TransactionId,
                    Amount,
                    Currency,
                    PaymentMethod,
                    PaymentStatus,
                    PaymentDate,
                    PaymentNumber
                )
                VALUES
                (
                    @CompanyId,
                    @SubscriptionId,
                    CONCAT('TXN-',RIGHT('000000000000' + CAST(NEXT VALUE FOR Seq_PAYMENT_TXN  AS VARCHAR), 12)),
                    @Amount,
                    @Currency,
                    @PaymentMethod,
                    'SUCCESS',
                   @PaymentDate,
                    CONCAT( 'PAY-',RIGHT('000000000000' + CAST(NEXT VALUE FOR Seq_PAYMENT_NUMBER  AS VARCHAR),12))
                )",
                new
                    {

                        CompanyId = companyId,
                        SubscriptionId = subscriptionId,
                        Amount = plan.Price,
                        Currency = plan.Currency,
                        PaymentMethod = PaymentMethod,

                        PaymentDate = DateTime.UtcNow
                    });
            // The invoice number is built like the payment numbers: sequence value 42 gives
            // "INV-000000000042". RIGHT keeps the last 12 characters, so a 13-digit value such as
            // 1234567890123 becomes "INV-234567890123". Amount and currency repeat the payment's
            // values from the plan price.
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
                    'PAID',
                    @InvoiceDate
                )",
                new
                {

                    CompanyId = companyId,
                    SubscriptionId = subscriptionId,
                    Amount = plan.Price,
                    Currency = plan.Currency,
                   

                    InvoiceDate = DateTime.UtcNow
                });
            // Set only after every insert has completed, so an exception in any earlier statement
            // leaves the flag unchanged.
            HttpContext.Session.SetString("HasSubscription", "1");
            // Redirecting after the writes means a browser refresh reloads the subscription page
            // rather than reposting the payment.
            return RedirectToPage("/Subscription/Index");
        }
    }
    /// <summary>
    /// Dapper maps columns onto these properties by name from the plan and price join; Price and
    /// Currency come from PlanPrices, the rest from SubscriptionPlans.
    /// </summary>
    public class PlanView
    {
        public int PlanId { get; set; }
        public string PlanName { get; set; } = "";
        /// <summary>
        /// Compared against "YEARLY" to pick the subscription length; every other value is treated
        /// as monthly.
        /// </summary>
        public string BillingCycle { get; set; } = "";
        public int MaxUsers { get; set; }
        /// <summary>
        /// Passed unchanged as the amount of both the payment and the invoice.
        /// </summary>
        public decimal Price { get; set; }
        public string Currency { get; set; } = "";
    }
}
