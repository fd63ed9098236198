/*
 * Shows one billing invoice to a signed-in company member and records the chosen payment for it.
 * The GET handler loads the invoice, filtered to the caller's company, fills the display
 * properties and offers a fixed list of methods; the POST handler reads BillingInvoiceId and
 * PaymentMethod back from the form. On POST the invoice row is always updated first with a fee, a
 * total and a new reference. Ordinary users are then redirected to the /Razorpay/Start page, while
 * super admins have the invoice marked paid at once, receive a success email and are sent to the
 * success page. Each handler opens its own connection and prefers the resolver's connection string
 * over the configured default.
 */
using Dapper;
using TalriVan.Models;
using TalriVan.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using System.Security.Claims;

namespace TalriVan.Pages.Billing
{
    /// <summary>
    /// Requests without an authenticated user are rejected before either handler runs, so the claim
    /// and member lookups below always have a signed-in user to read.
    /// </summary>
    [Authorize]
    public class PayInvoiceModel : PageModel
    {

        /// <summary>
        /// Fallback connection string from configuration, used only when the resolver returns null.
        /// </summary>
        private readonly string? _cs;
        private readonly IConnectionResolver _resolver;
        private readonly IEmailService _emailService;
        private readonly IWebHostEnvironment _env;

        public PayInvoiceModel(
            IConfiguration config,
            IConnectionResolver resolver,
            IEmailService emailService,
            IWebHostEnvironment env)
        {
            _cs = config.GetConnectionString("DefaultConnection");

            _resolver = resolver;

            _emailService = emailService;

            _env = env;
        }

        /// <summary>
        /// Bound on POST so the form carries the invoice id back; OnGetAsync also sets it so the
        /// page can render it into that form.
        /// </summary>
        [BindProperty]
        public long BillingInvoiceId { get; set; }

        public string? InvoiceNumber { get; set; }

        public decimal Amount { get; set; }

        public string? Currency { get; set; }

        public DateTime? DueDate { get; set; }

        public string? Status { get; set; }

        // =========================
        // PAYMENT METHODS
        // =========================

        [BindProperty]
        public string? PaymentMethod { get; set; }

        /// <summary>
        /// Starts empty so the page can still render on a POST that fails validation, because only
        /// OnGetAsync fills it.
        /// </summary>
        public List<string> AvailableMethods { get; set; }

            = new();

        // =========================
        // CARD
        // =========================

        [BindProperty]
        public string? CardNumber { get; set; }

        [BindProperty]
        public string? Expiry { get; set; }

        [BindProperty]
        public string? CVV { get; set; }

        // =========================
        // NET BANKING
        // =========================

        [BindProperty]
        public string? BankCode { get; set; }

        // =========================
        // UPI
        // =========================

        [BindProperty]
        public string? UpiId { get; set; }

        // =========================
        // GET
        // =========================

        public async Task<IActionResult> OnGetAsync(long id)
        {
            // The resolver's string takes priority; the null-forgiving fallback assumes
            // DefaultConnection is present in configuration.
            string constr =

                _resolver.GetConnectionString()
                ?? _cs!;

            using var con =
                new SqlConnection(constr);

            // Provisional value, replaced by the query result below once a row is found.
            InvoiceNumber = HttpContext.GetInvoiceNumber();
            // A missing member id becomes 0, which is passed unchanged to the company lookup.
            long Me = HttpContext.GetMemberId() ?? 0;

            // Filtering on both invoice id and company means an id owned by another company
            // returns no row and so a 404. The LEFT JOIN keeps the invoice even when no history
            // row shares its billing cycle, which leaves InvoiceNumber null.
            string sql = @"

            SELECT

                ih.InvoiceNumber,

                bi.Amount,

                bi.Currency,

                bi.PaymentDue,

                bi.Status

            FROM dbo.BillingInvoices bi

            LEFT JOIN dbo.InvoiceHistory ih
            ON ih.BillCycle =
               bi.BillingCycle

            WHERE
                bi.BillingInvoiceId =
                    @BillingInvoiceId
                AND bi.CompanyId=@CompanyId
            ";

            // The company id comes from a membership lookup on the same connection, awaited while
            // the parameter object is built and before the query runs; if several history rows
            // match, only the first is read.
            var row =
                await con.QueryFirstOrDefaultAsync(
                    sql,
                    new
                    {
                        BillingInvoiceId = id,
                        CompanyId = (await MemberInfoRepo.GetMembershipCompanyId(con, Me))
                    });

            if (row == null)
                return NotFound();

            // Set only after a row is found, so the form posts back an id that matched the
            // caller's company when the page was viewed.
            BillingInvoiceId = id;

            InvoiceNumber =
                row.InvoiceNumber;

            Amount =
                row.Amount;

            Currency =
                row.Currency;

            DueDate =
                row.PaymentDue;

            Status =
                row.Status;

            // Runs only after a successful load, so ids that return 404 are never marked as seen.
            await HttpContext.SeenInvoice(id);

            // =========================
            // PAYMENT METHODS
            // =========================

            AvailableMethods =
                new List<string>
                {
                "UPI",
                "CARD",
                "NETBANKING",
                "WALLET",
                "QR"
                };

            return Page();
        }

        // =========================
        // PAY
        // =========================

        public async Task<IActionResult> OnPostPay()
        {

            // An invalid ModelState re-renders the page without reloading the invoice, so the
            // display properties keep their defaults and AvailableMethods stays empty.
            if (!ModelState.IsValid)
                return Page();

            string constr =

                _resolver.GetConnectionString()
                ?? _cs!;

            using var con =
                new SqlConnection(constr);

            // =====================================================
            // ADMIN CHECK
            // =====================================================

            var role =
                HttpContext.User.FindFirst(ClaimTypes.Role)?.Value;

            // Uppercases the first role claim and tests for a substring: "Super Admin" and
            // "Company Super Admin" both match, but "Admin" alone does not. When a user has
            // several role claims, only the first is checked.
            bool isAdmin =

                role != null &&

                role.ToUpper()
                .Contains("SUPER ADMIN");


            long memberId = HttpContext.GetMemberId() ?? 0;

            // The company comes from the request context here, not from the membership lookup used
            // on GET; a missing value becomes 0.
            long companyId = HttpContext.GetCompanyId() ?? 0;


            // =====================================================
            // INVOICE AMOUNT
            // =====================================================

            Amount =

                await con.ExecuteScalarAsync<decimal?>(

                    @"SELECT Amount
                      FROM dbo.BillingInvoices
                      WHERE BillingInvoiceId = @BillingInvoiceId
                      AND CompanyId = @CompanyId",

                    new
                    {
                        BillingInvoiceId,
                        CompanyId = companyId
                    }) ?? 0m;


            // =====================================================
            // PAYMENT GATEWAY ONLY FOR NON-ADMIN
            // =====================================================

            string paymentReference;

            // The fee is 2% of the stored amount, rounded to two places with Math.Round's default
            // to-even rounding. For example, 1250.00 gives 25.00 and a total of 1275.00, and 99.99
            // gives 1.9998, stored as 2.00, for a total of 101.99. Amount is re-read from the
            // database with the invoice and company filter; when nothing matches it becomes 0, so
            // the fee and total are 0 as well.
            decimal gatewayFee =
                Math.Round(
                    Amount * 0.02m,
                    2);

            decimal totalAmount =
                Amount + gatewayFee;

            // Both branches take the first 16 of the 32 hex digits of a new GUID in "N" format,
            // giving a 22-character ADMIN- reference or a 20-character PAY- reference; the prefix
            // is the only sign of which path created it.
            if (isAdmin)
            {
                paymentReference =
                    "ADMIN-" +
                    Guid.NewGuid()
                        .ToString("N")
                        .Substring(0, 16);
            }
            else
            {

                paymentReference =
                    "PAY-" +
                    Guid.NewGuid()
                        .ToString("N")
                        .Substring(0, 16);

            }


            // =====================================================
            // PROCESSOR AUTO SELECT
            // =====================================================

            string? paymentProcessor =
            "Cashfree";

            // The comparison is exact and case-sensitive, so any other value, including null,
            // keeps the default processor.
            if (PaymentMethod == "UPI"
                || PaymentMethod == "WALLET")
            {
                paymentProcessor = "Razorpay";
            }


            // =====================================================
            // UPDATE INVOICE (Cashfree)
            // =====================================================

            string updateSql = @"

            UPDATE dbo.BillingInvoices

            SET

                Status =

                    CASE

                        WHEN @MarkPaid = 1

                        THEN 'Paid'

                        ELSE Status

                    END,

                PaymentMethod = @PaymentMethod,

                PaymentReference = @PaymentReference,

                PaymentProcessor = @PaymentProcessor,

                Currency = @Currency,

                TaxAmount = @TaxAmount,

                TotalAmount = @TotalAmount,

                PaidDate =

                    CASE

                        WHEN @MarkPaid = 0

                        THEN PaidDate

                        WHEN @PaymentMethod IN
                             (
                                'UPI',
                                'WALLET'
                             )

                        THEN NULL

                        ELSE GETDATE()

                    END,

                InvalidateCache = 1

            WHERE
                BillingInvoiceId =
                    @BillingInvoiceId
                AND CompanyId = @CompanyId
            ";


            // =====================================================
            // CASHFREE AUTO SAVE FOR ADMIN
            // =====================================================

            await con.ExecuteAsync(

                updateSql,

                new
                {
                    BillingInvoiceId,

                    PaymentMethod =

                        isAdmin

                        ? "Cashfree"

                        : PaymentMethod,

                    PaymentReference =
                        paymentReference,

                    PaymentProcessor =
                        paymentProcessor,

                    Currency =
                        "INR",

                    TaxAmount =
                        gatewayFee,

                    TotalAmount =
                        totalAmount,

                    MarkPaid =
                        isAdmin,

                    CompanyId = companyId
                });


            // =====================================================
            // NON-ADMIN NORMAL FLOW
            // =====================================================

            if (!isAdmin)
            {

                // For non-admins the update ran with MarkPaid false, so Status and PaidDate were
                // left unchanged and only the method, reference, processor, INR currency, the fee
                // as TaxAmount, the total and the cache flag were written. For admins the stored
                // method is the literal "Cashfree", so the UPI/WALLET branch of the PaidDate CASE
                // never applies and PaidDate becomes GETDATE() along with Status 'Paid'. The
                // redirect carries the invoice id and the posted method, whichever processor was
                // recorded.
                return RedirectToPage(

                    "/Razorpay/Start",

                    new
                    {
                        billId = BillingInvoiceId,

                        method = PaymentMethod
                    });
            }


            // =====================================================
            // LOAD INVOICE HISTORY DATA
            // =====================================================

            string sqlData = @"

            SELECT

                ih.InvoiceNumber,

                ih.CompanyId,

                bi.PlanId,

                bi.BillingCycle,

                bi.Amount,

                bi.TaxAmount,

                bi.TotalAmount,

                bi.Currency,

                bi.PaidDate,

                bi.BillingPeriodStart,

                bi.BillingPeriodEnd

            FROM dbo.BillingInvoices bi

            LEFT JOIN dbo.InvoiceHistory ih
            ON ih.BillCycle =
               bi.BillingCycle

            WHERE

                bi.BillingInvoiceId =
                    @BillingInvoiceId
                AND bi.CompanyId = @CompanyId
                ";


            // =====================================================
            // SINGLE ROW LOAD
            // =====================================================

            var rows =

                await con.QueryAsync(

                    sqlData,

                    new
                    {
                        BillingInvoiceId,
                        CompanyId = companyId
                    });

            // This query uses the same LEFT JOIN as the GET query, so several history rows sharing
            // the billing cycle produce several rows and only the first is used. Its CompanyId and
            // InvoiceNumber come from the history side and are null when no history row matches.
            var d =
                rows.FirstOrDefault();

            // Reached when the invoice no longer matches the id and company; the update has
            // already been applied, so the user lands on the subscription index and no email is
            // sent.
            if (d == null)
                return RedirectToPage(
                    "/Subscription/Index");


            // =====================================================
            // MEMBER LOOKUP
            // =====================================================

            string memberSql = @"

            SELECT

                Email,

                Mobile,

                FirstName,

                CompanyName

            FROM dbo.CompanyMembers

            WHERE
                CompanyId =
                @CompanyId";


            // Takes whichever member row the query returns first for the company. When the history
            // CompanyId is null, the parameter is null, no row matches, and the fallback names in
            // the email call are used instead.
            var member =

                await con.QueryFirstOrDefaultAsync(

                    memberSql,

                    new
                    {
                        CompanyId =
                            (long?)d.CompanyId
                    });


            // =====================================================
            // TOTAL CALCULATION
            // =====================================================

            decimal total =

                d.Amount +

                d.TaxAmount;


            // =====================================================
            // SEND EMAIL
            // =====================================================

            await _emailService.SendPaymentSuccessEmail(

                "billing@portal.example",

                member?.FirstName
                ?? "Company Admin",

                member?.CompanyName
                ?? "Company",

                member?.Email,

                (int?)(long?)d.InvoiceNumber ?? 0,

                total,

                (int?)(long?)d.PlanId ?? 0,

                "Subscription Active",

                DateTime.Now,

                PaymentReference: paymentReference);


            // =====================================================

            await HttpContext.UpdateResolvedSubscription(companyId);
            

            // Before this redirect, the success email was sent with Amount plus TaxAmount as read
            // back after the update, for example 1250.00 + 25.00 = 1275.00. The invoice number and
            // plan id were narrowed to int and default to 0, and the resolved subscription was
            // refreshed for companyId. The success page receives the history invoice number, not
            // the BillingInvoiceId.
            return RedirectToPage(

                "PaymentSuccess",

                new
                {
                    id = (long)d.InvoiceNumber
                });
        }
    }
}
