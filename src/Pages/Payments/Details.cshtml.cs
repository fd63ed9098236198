/*
 * Serves a page that shows one customer payment and the invoices it was allocated to, and offers
 * two more handlers: one streams the payment receipt as a PDF, the other emails that PDF to the
 * customer. Each handler first checks a permission, then filters its queries by the company id
 * taken from the user's "CompanyId" claim, so an id belonging to another company finds no row and
 * leads back to Index. The currency code comes from GetCurrencyCode on its own connection.
 * Download and Send pass the same four arguments to GeneratePdf, with the session time zone id
 * falling back to "UTC".
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Payments
{
    public class DetailsModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PaymentPdfService _pdfService;
        private readonly EmailService _emailService;
        private readonly PermissionService _permissionService;

        public DetailsModel(
    IConfiguration config,
    PaymentPdfService pdfService,
    EmailService emailService,
    PermissionService permissionService)
        {
            _config = config;
            _pdfService = pdfService;
            _emailService = emailService;
            _permissionService = permissionService;
        }

        public PaymentVM Payment { get; set; } = new();

        public List<InvoiceAllocationVM> Allocations { get; set; } = new();

        public string CurrencyCode { get; set; } = "";

        /// <summary>
        /// The null-forgiving operator only silences the compiler; the value is read afresh each
        /// time a connection is created.
        /// </summary>
        private string Connection =>
            _config.GetConnectionString("B2BDB")!;

        /// <summary>
        /// A missing claim becomes "0" and so company id 0; a non-numeric claim makes long.Parse
        /// throw.
        /// </summary>
        private long CompanyId =>
            long.Parse(User.FindFirst("CompanyId")?.Value ?? "0");

        public async Task<IActionResult> OnGet(long id)
        {

            bool allowed =
        await _permissionService.HasPermission(
            HttpContext,
            "PAYMENTS_VIEW");

            if (!allowed)
                return RedirectToPage("/AccessDenied");

            using var con = new SqlConnection(Connection);

            var companyId = CompanyId;

            // The currency is fetched on a separate connection before the payment is loaded, so it
            // runs even when the payment is later not found.
            CurrencyCode = await GetCurrencyCode(companyId);

            const string sql = @"
SELECT
p.CustomerPaymentId,
p.PaymentNumber,
p.PaymentDate,
p.Amount,
p.PaymentMethod,
p.ReferenceNumber,
c.CustomerName,
c.Email
FROM CustomerPayments p
JOIN Customers c ON p.CustomerId = c.CustomerId
WHERE p.CustomerPaymentId = @Id
AND p.CompanyId = @CompanyId";

            // Dapper maps the selected columns onto PaymentVM by name and returns null when no row
            // matches both the id and the company.
            Payment = await con.QueryFirstOrDefaultAsync<PaymentVM>(
                sql,
                new
                {
                    Id = id,
                    CompanyId = companyId
                });

            if (Payment == null)
                return RedirectToPage("Index");

            // FindSystemTimeZoneById throws if the session holds an id the host does not know.
            var istZone =
    TimeZoneInfo.FindSystemTimeZoneById(
        HttpContext.Session.GetString("TimeZoneId")
        ?? "UTC");

            // SpecifyKind marks the stored value as UTC so ConvertTimeFromUtc accepts it; for
            // example, a stored 18:30 in a zone at +05:30 becomes 00:00 of the next day.
            Payment.PaymentDate =
                TimeZoneInfo.ConvertTimeFromUtc(
                    DateTime.SpecifyKind(
                        Payment.PaymentDate,
                        DateTimeKind.Utc),
                    istZone);

            // Allocations are filtered by the invoice's company and ordered by invoice date, so
            // the earliest invoice comes first.
            const string allocSql = @"
SELECT
i.InvoiceId,
i.InvoiceNumber,
a.AllocatedAmount
FROM CustomerPaymentAllocations a
JOIN InvoiceHeaders i
ON a.InvoiceId = i.InvoiceId
WHERE a.CustomerPaymentId = @PaymentId
AND i.CompanyId = @CompanyId
ORDER BY i.InvoiceDate";

            var allocRows =
                await con.QueryAsync<InvoiceAllocationVM>(
                    allocSql,
                    new
                    {
                        PaymentId = id,
                        CompanyId = companyId
                    });

            // A payment with no allocations leaves an empty list, not null.
            Allocations = allocRows.ToList();

            return Page();
        }


        public async Task<IActionResult> OnGetDownload(long id)
        {

            bool allowed =
       await _permissionService.HasPermission(
           HttpContext,
           "PAYMENTS_VIEW");

            if (!allowed)
                return RedirectToPage("/AccessDenied");

            using var con = new SqlConnection(Connection);

            var companyId = CompanyId;

            // Only the payment number is read, both to prove the payment exists for this company
            // and to build the file name.
            var paymentNumber =
                await con.ExecuteScalarAsync<string>(
                    @"
SELECT PaymentNumber
FROM CustomerPayments
WHERE CustomerPaymentId = @Id
AND CompanyId = @CompanyId",
                    new
                    {
                        Id = id,
                        CompanyId = companyId
                    });

            // A null or blank number is treated the same as a missing payment.
            if (string.IsNullOrWhiteSpace(paymentNumber))
                return RedirectToPage("Index");

            var currency =
                await GetCurrencyCode(companyId);

            // The PDF service gets the raw time zone id string and does its own conversion.
            var pdf = await _pdfService.GeneratePdf(
    id,
    companyId,
    currency,
    HttpContext.Session.GetString("TimeZoneId") ?? "UTC");

            // A payment number such as "P-12" gives the download name "Payment-P-12.pdf".
            return File(
                pdf,
                "application/pdf",
                $"Payment-{paymentNumber}.pdf");
        }

        public async Task<IActionResult>
OnGetSend(long id)
        {

            // Sending needs PAYMENTS_MANAGE, whereas viewing and downloading need PAYMENTS_VIEW.
            bool allowed =
        await _permissionService.HasPermission(
            HttpContext,
            "PAYMENTS_MANAGE");

            if (!allowed)
                return RedirectToPage("/AccessDenied");

            using var con =
                new SqlConnection(Connection);

            var companyId = CompanyId;

            // This query selects only the columns the email needs, so the unselected PaymentVM
            // properties keep their defaults.
            const string sql = @"
SELECT
p.CustomerPaymentId,
p.PaymentNumber,
c.CustomerName,
c.Email
FROM CustomerPayments p
JOIN Customers c ON p.CustomerId = c.CustomerId
WHERE p.CustomerPaymentId = @Id
AND p.CompanyId = @CompanyId";

            var payment =
                await con.QueryFirstOrDefaultAsync<PaymentVM>(
                    sql,
                    new
                    {
                        Id = id,
                        CompanyId = companyId
                    });

            if (payment == null)
            {
                TempData["Error"] = "Payment not found.";
                return RedirectToPage("Index");
            }

            // The request stops here before any PDF is generated, so there is no wasted work when
            // there is no address to send to.
            if (string.IsNullOrWhiteSpace(payment.Email))
            {
                TempData["Error"] = "Customer email not found.";
                return RedirectToPage();
            }

            var currency =
                await GetCurrencyCode(companyId);

            var pdf = await _pdfService.GeneratePdf(
    id,
    companyId,
    currency,
    HttpContext.Session.GetString("TimeZoneId") ?? "UTC");

            string subject =
                $"Payment Receipt {payment.PaymentNumber}";

            // The body is HTML, and the customer name and payment number are inserted as they are.
            string body =
            $@"
Dear {payment.CustomerName},<br/><br/>
Please find attached payment receipt <b>{payment.PaymentNumber}</b>.<br/><br/>
Regards,<br/>
Sylevo Solutions";

            // Any exception from sending is caught and only a generic error message is kept; both
            // outcomes then end at the same redirect.
            try
            {
                await _emailService.SendEmailAsync(
                    payment.Email,
                    subject,
                    body,
                    pdf,
                    $"Payment-{payment.PaymentNumber}.pdf");

                TempData["Success"] =
                    "Payment receipt sent successfully.";
            }
            catch
            {
                TempData["Error"] =
                    "Failed to send payment receipt.";
            }

            return RedirectToPage();
        }

        private async Task<string>
GetCurrencyCode(long companyId)
        {
            using var con =
                new SqlConnection(Connection);

            // TOP 1 picks one currency when several share the company's country; the LEFT JOIN
            // yields a null code when none match, and an unknown company yields no row at all.
            const string sql = @"
SELECT TOP 1 c.CurrencyCode
FROM Companies co
LEFT JOIN Currencies c
    ON co.Country = c.CountryCode
WHERE co.CompanyId = @CompanyId";

            var code =
                await con.ExecuteScalarAsync<string>(
                    sql,
                    new
                    {
                        CompanyId = companyId
                    });

            // Both null cases become an empty string for the page and the PDF.
            return code ?? "";
        }

        /// <summary>
        /// PaymentVM is filled by both the Details and the Send queries, each setting only the
        /// columns it selects.
        /// </summary>
        public class PaymentVM
        {
            public long CustomerPaymentId { get; set; }

            public string PaymentNumber { get; set; } = "";

            public DateTime PaymentDate { get; set; }

            public string CustomerName { get; set; } = "";

            public decimal Amount { get; set; }

            public string PaymentMethod { get; set; }

            public string ReferenceNumber { get; set; }
            public string Email { get; set; }
        }

        /// <summary>
        /// Each row pairs an invoice with the share of this payment allocated to it.
        /// </summary>
        public class InvoiceAllocationVM
        {
            public long InvoiceId { get; set; }

            public string InvoiceNumber { get; set; } = "";

            public decimal AllocatedAmount { get; set; }
        }
    }
}
