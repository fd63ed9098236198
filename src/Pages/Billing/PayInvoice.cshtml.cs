/*
 * Lets an admin of the signed-in company view one of that company's billing invoices and pay it
 * with a method allowed for the company's country. The GET handler checks the session, loads the
 * invoice filtered by the session's company, and fills the display properties and the method list.
 * The POST handler repeats the same checks and lookup using the posted invoice id. It then checks
 * the chosen method against the country's active methods and, for CARD, the card field formats. On
 * success it inserts a Payments row, marks the invoice PAID and redirects.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace TalriVan.Pages.Billing
{
    public class PayInvoiceModel : PageModel
    {
        private readonly IConfiguration _config;

        public PayInvoiceModel(IConfiguration config)
        {
            _config = config;
        }

        /// <summary>
        /// OnGetAsync sets this from its id argument. On POST it is read from the form and drives
        /// both the invoice lookup and the final UPDATE.
        /// </summary>
        [BindProperty]
        public long BillingInvoiceId { get; set; }

        /// <summary>
        /// These are not bound, so POST reloads them from the database before any Page() return and
        /// a redisplayed form still shows the invoice.
        /// </summary>
        public string InvoiceNumber { get; set; } = "";
        public decimal Amount { get; set; }
        public string Currency { get; set; } = "";
        public string Status { get; set; } = "";
        public DateTime? DueDate { get; set; }
        public string CountryCode { get; set; } = "";
        /// <summary>
        /// LoadPaymentMethods fills this list; it stays empty when the country has no active
        /// methods.
        /// </summary>
        public List<string> AvailableMethods { get; set; }
            = new List<string>();

        /// <summary>
        /// Defaults to CARD when the form omits it. The CARD branch in OnPostPayAsync uses exact,
        /// case-sensitive equality.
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
        /// Reads the CountryCode property, so it must run after CountryCode is set from the invoice
        /// row. Results follow DisplayOrder.
        /// </summary>
        private async Task LoadPaymentMethods(SqlConnection conn)
        {
            var methods = await conn.QueryAsync<string>(@"
SELECT pm.MethodCode
FROM CountryPaymentMethods cpm
JOIN PaymentMethods pm
    ON pm.PaymentMethodId = cpm.PaymentMethodId
WHERE cpm.CountryCode = @CountryCode
AND pm.IsActive = 1
ORDER BY cpm.DisplayOrder",
            new { CountryCode });

            AvailableMethods = methods.ToList();
        }
        /// <summary>
        /// Returns true when at least one active method with the posted code is mapped to
        /// CountryCode. For example, posting CARD for a country mapped to CARD gives a count of 1,
        /// so the result is true.
        /// </summary>
        private async Task<bool> IsPaymentMethodAllowed(SqlConnection conn)
        {
            int count = await conn.ExecuteScalarAsync<int>(@"
SELECT COUNT(1)
FROM CountryPaymentMethods cpm
JOIN PaymentMethods pm
    ON pm.PaymentMethodId = cpm.PaymentMethodId
WHERE cpm.CountryCode = @CountryCode
AND pm.MethodCode = @MethodCode
AND pm.IsActive = 1",
            new
            {
                CountryCode,
                MethodCode = PaymentMethod
            });

            return count > 0;
        }
        /// <summary>
        /// Checks format only. For example, "4111 1111 1111 1111" becomes 16 digits and passes,
        /// "13/25" fails because the month must be 01–12, and a CVV of "1234" fails.
        /// </summary>
        private bool ValidateCard()
        {
            if (string.IsNullOrWhiteSpace(CardNumber) ||
                string.IsNullOrWhiteSpace(Expiry) ||
                string.IsNullOrWhiteSpace(CVV))
            {
                return false;
            }

            // Only spaces are removed, so dashes or other separators make the digit pattern fail.
            var digits = CardNumber.Replace(" ", "");

            if (!Regex.IsMatch(digits, @"^\d{13,19}$"))
                return false;

            // Expiry format: MM/YY
            if (!Regex.IsMatch(Expiry, @"^(0[1-9]|1[0-2])\/\d{2}$"))
                return false;

            if (!Regex.IsMatch(CVV, @"^\d{3}$"))
                return false;

            return true;
        }
        public async Task<IActionResult> OnGetAsync(long id)
        {
            BillingInvoiceId = id;

            // A missing CompanyId redirects to login before the role check runs.
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (!companyId.HasValue)
                return RedirectToPage("/Login");

            // The role match ignores case, so "admin" passes; a missing role fails.
            if (!string.Equals(
                    HttpContext.Session.GetString("Role"),
                    "ADMIN",
                    StringComparison.OrdinalIgnoreCase))
                return RedirectToPage("/AccessDenied");

            using var conn = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            await conn.OpenAsync();

            // Filtering on CompanyId means an id belonging to another company returns null,
            // exactly like an unknown id.
            var invoice =
                await conn.QueryFirstOrDefaultAsync(
                @"
SELECT TOP 1
    bi.BillingInvoiceId,
    bi.InvoiceNumber,
    bi.Amount,
    bi.Currency,
    bi.Status,
    bi.DueDate,
    c.Country
FROM BillingInvoices bi
JOIN Companies c
    ON bi.CompanyId = c.CompanyId
WHERE bi.BillingInvoiceId = @Id
AND bi.CompanyId = @CompanyId",
                    new
                    {
                        Id = id,
                        CompanyId = companyId
                    });

            if (invoice == null)
                return RedirectToPage("/Subscription/Index");

            InvoiceNumber = invoice.InvoiceNumber;
            Amount = invoice.Amount;
            Currency = invoice.Currency;
            Status = invoice.Status;
            DueDate = invoice.DueDate;
            // The company's Country becomes the key for the payment-method queries.
            CountryCode = invoice.Country;
            
            await LoadPaymentMethods(conn);
            return Page();
        }

        public async Task<IActionResult> OnPostPayAsync()
        {
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (!companyId.HasValue)
                return RedirectToPage("/Login");

            if (!string.Equals(
                    HttpContext.Session.GetString("Role"),
                    "ADMIN",
                    StringComparison.OrdinalIgnoreCase))
                return RedirectToPage("/AccessDenied");

            using var conn = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            await conn.OpenAsync();

            // The invoice is read again here, and the payment amount and currency come from this
            // row, not from the form.
            var invoice =
                await conn.QueryFirstOrDefaultAsync(
                    @"
SELECT TOP 1
    bi.*,
    c.Country
FROM BillingInvoices bi
JOIN Companies c
    ON bi.CompanyId = c.CompanyId
WHERE bi.BillingInvoiceId = @BillingInvoiceId
AND bi.CompanyId = @CompanyId",
                    new
                    {
                        BillingInvoiceId,
                        CompanyId = companyId
                    });

            if (invoice == null)
                return RedirectToPage("/Subscription/Index");

            CountryCode = invoice.Country;
            InvoiceNumber = invoice.InvoiceNumber;
            Amount = invoice.Amount;
            Currency = invoice.Currency;
            Status = invoice.Status;
            DueDate = invoice.DueDate;

            // The method list is loaded before validation so the Page() returns below can render
            // it again.
            await LoadPaymentMethods(conn);
            
            bool allowed =
                await IsPaymentMethodAllowed(conn);

            if (!allowed)
            {
                ModelState.AddModelError("",
                    "Payment method not allowed");

                return Page();
            }

            // Methods other than CARD skip the card field checks.
            if (PaymentMethod == "CARD")
            {
                if (!ValidateCard())
                {
                    ModelState.AddModelError("",
                        "Invalid card details");

                    return Page();
                }
            }

            // Two sequences produce the TXN- and PAY- numbers, left-padded to 12 digits. For
            // example, the value 42 gives '000000000000' + '42', whose RIGHT 12 characters form
            // TXN-000000000042. A value longer than 12 digits loses its leading digits.
            await conn.ExecuteAsync(
                @"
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

    CONCAT(
        'TXN-',
        RIGHT(
            '000000000000' +
            CAST(NEXT VALUE FOR Seq_PAYMENT_TXN AS VARCHAR),
            12
        )
    ),

    @Amount,
    @Currency,
    @PaymentMethod,
   'SUCCESS',
@PaymentDate,

    CONCAT(
        'PAY-',
        RIGHT(
            '000000000000' +
            CAST(NEXT VALUE FOR Seq_PAYMENT_NUMBER AS VARCHAR),
            12
        )
    )
)",
                new
                {
                    CompanyId = companyId,
                    SubscriptionId = invoice.SubscriptionId,
                    Amount = invoice.Amount,
                    Currency = invoice.Currency,
                    PaymentMethod = PaymentMethod,
                    PaymentDate = DateTime.UtcNow
                });

            // Updates by BillingInvoiceId alone; the lookup above already confirmed the invoice
            // belongs to the session's company.
            await conn.ExecuteAsync(
    @"
UPDATE BillingInvoices
SET
    Status = 'PAID',
    InvoiceDate =  @InvoiceDate
WHERE BillingInvoiceId = @BillingInvoiceId",
    new
    {
        BillingInvoiceId,
        InvoiceDate = DateTime.UtcNow
    });
            
            // Redirecting after the post keeps a browser refresh from resubmitting the payment
            // form.
            return RedirectToPage("/Subscription/Index");
        }
    }
}
