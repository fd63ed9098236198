/*
 * Lists a company's customer payments with text, customer and date filters and paging, and serves
 * a payment receipt PDF either as a download or as an email attachment. Each handler first checks
 * a permission through PermissionService, then reads the company id from the "CompanyId" claim and
 * passes it to every query it runs, so rows from other companies never match. OnGet loads the
 * customer dropdown, counts matching payments to set TotalPages and clamp PageNumber, then fetches
 * one page and shifts each payment date from UTC into the session time zone. The download and send
 * handlers both look up the company currency and pass it, with the session time zone, to
 * PaymentPdfService.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System.ComponentModel.DataAnnotations;

namespace TalriVan.Pages.Payments
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PaymentPdfService _pdfService;
        private readonly EmailService _emailService;
        private readonly PermissionService _permissionService;

        /// <summary>
        /// Filled by OnGet with at most PageSize rows, with PaymentDate already converted to the
        /// session time zone.
        /// </summary>
        public List<CustomerPaymentVM> Payments { get; set; }
            = new();

        public List<CustomerDropdownVM> Customers { get; set; }
            = new();

        public string Currency { get; set; } = "";

        /// <summary>
        /// One-based page index bound from the query string; OnGet clamps it to between 1 and
        /// TotalPages, or to 1 when nothing matches.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// Not bound from the request, so every page holds 10 rows; it feeds both the TotalPages
        /// arithmetic and the OFFSET.
        /// </summary>
        public int PageSize { get; set; } = 10;

        public IndexModel(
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

        [BindProperty(SupportsGet = true)]
        public string? SearchTerm { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime? FromDate { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime? ToDate { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? CustomerId { get; set; }

        public int TotalPages { get; set; }

        public int TotalRecords { get; set; }

        private string Connection =>
            _config.GetConnectionString("B2BDB");

        /// <summary>
        /// Throws when the claim is missing, because the null-forgiving access still dereferences
        /// it, and throws a FormatException when the value is not numeric.
        /// </summary>
        private long GetCompanyId()
        {
            return long.Parse(
                User.FindFirst("CompanyId")!.Value);
        }

        private async Task<string> GetCurrency(
            long companyId)
        {
            using SqlConnection con =
                new(Connection);

            // Follows company country to currency; with no ORDER BY, TOP 1 gives no defined choice
            // if a country has several currencies.
            var sql = @"
SELECT TOP 1 C.CurrencyCode
FROM Companies CO
JOIN Countries CN
    ON CO.Country = CN.CountryCode
JOIN Currencies C
    ON CN.CountryCode = C.CountryCode
WHERE CO.CompanyId = @CompanyId";

            var currencyCode =
                await con.ExecuteScalarAsync<string>(
                    sql,
                    new
                    {
                        CompanyId = companyId
                    });

            // ExecuteScalarAsync yields null when no row joins, so a company without a country or
            // currency makes every caller fail with this exception.
            if (string.IsNullOrWhiteSpace(
                currencyCode))
            {
                throw new Exception(
                    "Company currency is not configured.");
            }

            return currencyCode;
        }

        public async Task<IActionResult> OnGet()
        {
            var hasPermission =
                await _permissionService.HasPermission(
                    HttpContext,
                    "PAYMENTS_VIEW");

            if (!hasPermission)
            {
                return RedirectToPage(
                    "/AccessDenied");
            }

            long companyId = GetCompanyId();

            using SqlConnection con =
                new(Connection);

            // GetCurrency opens its own connection rather than using con.
            Currency =
                await GetCurrency(companyId);

            // LOAD CUSTOMERS
            var customerSql = @"
SELECT
    CustomerId,
    CustomerName
FROM Customers
WHERE CompanyId = @CompanyId
ORDER BY CustomerName";

            var customers =
                await con.QueryAsync<CustomerDropdownVM>(
                    customerSql,
                    new
                    {
                        CompanyId = companyId
                    });

            Customers = customers.ToList();

            // Wraps the term in wildcards so it matches anywhere, e.g. "12" becomes "%12%"; null
            // turns the whole search block off through "@Search IS NULL".
            string? searchValue =
                string.IsNullOrWhiteSpace(SearchTerm)
                    ? null
                    : "%" + SearchTerm.Trim() + "%";

            if (FromDate.HasValue)
            {
                FromDate = DateTime.SpecifyKind(FromDate.Value, DateTimeKind.Utc);
            }

            // The filter compares against DATEADD(DAY, 1, @ToDate), so a ToDate at midnight admits
            // payments up to just before the following midnight, making the whole end day
            // inclusive.
            if (ToDate.HasValue)
            {
                ToDate = DateTime.SpecifyKind(ToDate.Value, DateTimeKind.Utc);
            }

            // PAYMENT FILTERS
            var where = @"
WHERE p.CompanyId = @CompanyId

AND (
    @Search IS NULL
    OR i.InvoiceNumber LIKE @Search
    OR p.PaymentNumber LIKE @Search
    OR cu.CustomerName LIKE @Search
    OR p.ReferenceNumber LIKE @Search
)

AND (
    @CustomerId IS NULL
    OR p.CustomerId = @CustomerId
)

AND (
    @FromDate IS NULL
   OR p.PaymentDate >= @FromDate
)

AND (
    @ToDate IS NULL
 OR p.PaymentDate < DATEADD(DAY, 1, @ToDate)
)";

            // COUNT
            var countSql = @"
SELECT COUNT(DISTINCT p.CustomerPaymentId)

FROM CustomerPayments p

JOIN Customers cu
    ON p.CustomerId = cu.CustomerId

LEFT JOIN CustomerPaymentAllocations a
    ON p.CustomerPaymentId = a.CustomerPaymentId

LEFT JOIN InvoiceHeaders i
    ON a.InvoiceId = i.InvoiceId

" + where;

            // Allocations are left joined, so a payment split over three invoices yields three
            // joined rows; COUNT(DISTINCT) still counts it once, and the shared WHERE text keeps
            // this count in step with the page query.
            TotalRecords =
                await con.ExecuteScalarAsync<int>(
                    countSql,
                    new
                    {
                        CompanyId = companyId,
                        Search = searchValue,
                        CustomerId = CustomerId,
                        FromDate = FromDate,
                        ToDate = ToDate
                    });

            // For example 25 records give 2.5, rounded up to 3 pages, while 0 records give 0
            // pages.
            TotalPages =
                (int)Math.Ceiling(
                    TotalRecords /
                    (double)PageSize);

            if (PageNumber < 1)
            {
                PageNumber = 1;
            }

            // This clamp must run before the offset is computed below; with 0 pages PageNumber
            // falls back to 1, giving offset 0 and an empty list.
            if (PageNumber > TotalPages)
            {
                PageNumber =
                    TotalPages == 0
                        ? 1
                        : TotalPages;
            }

            // DATA
            var sql = @"
SELECT

    p.CustomerPaymentId,
    p.PaymentNumber,
    p.PaymentDate,
    p.Amount,
    p.PaymentMethod,
    p.ReferenceNumber,

    cu.CustomerName,

    u.FullName AS CreatedBy,

STRING_AGG(i.InvoiceNumber, ', ')
    AS InvoiceNumbers
      

FROM CustomerPayments p

JOIN Customers cu
    ON p.CustomerId = cu.CustomerId

LEFT JOIN Users u
    ON p.CreatedBy = u.UserId

LEFT JOIN CustomerPaymentAllocations a
    ON p.CustomerPaymentId = a.CustomerPaymentId

LEFT JOIN InvoiceHeaders i
    ON a.InvoiceId = i.InvoiceId

" + where + @"

GROUP BY

    p.CustomerPaymentId,
    p.PaymentNumber,
    p.PaymentDate,
    p.Amount,
    p.PaymentMethod,
    p.ReferenceNumber,
    cu.CustomerName,
    u.FullName

ORDER BY p.PaymentDate DESC

OFFSET @Offset ROWS
FETCH NEXT @PageSize ROWS ONLY";

            // GROUP BY folds the per-invoice rows back to one row per payment, and STRING_AGG
            // joins its invoice numbers with ", " (null when no invoice matched); page 3 skips (3
            // - 1) * 10 = 20 rows of the newest-first order.
            var data =
                await con.QueryAsync<
                    CustomerPaymentVM>(
                    sql,
                    new
                    {
                        CompanyId = companyId,
                        Search = searchValue,
                        CustomerId = CustomerId,
                        FromDate = FromDate,
                        ToDate = ToDate,
                        Offset =
                            (PageNumber - 1)
                            * PageSize,
                        PageSize =
                            PageSize
                    });

            Payments =
                data.ToList();

            // Falls back to "UTC" when the session has no time zone; an id the system does not
            // know makes FindSystemTimeZoneById throw.
            var tz =
                TimeZoneInfo.FindSystemTimeZoneById(
                    HttpContext.Session.GetString("TimeZoneId") ?? "UTC");

            foreach (
            var p in Payments)
            {
                // Marks the database value as UTC before conversion so it is read as UTC rather
                // than by its unspecified kind.
                p.PaymentDate =
                    TimeZoneInfo.ConvertTimeFromUtc(
                        DateTime.SpecifyKind(p.PaymentDate, DateTimeKind.Utc),
                        tz);
            }

            return Page();
        }

        /// <summary>
        /// Filled by column name from the page query; CreatedBy comes from the user's FullName
        /// alias and stays null when the left join finds no user.
        /// </summary>
        public class CustomerPaymentVM
        {
            public long CustomerPaymentId { get; set; }

            public string PaymentNumber { get; set; } = "";

            public DateTime PaymentDate { get; set; }

            public string CustomerName { get; set; } = "";

            public decimal Amount { get; set; }

            public string? PaymentMethod { get; set; }

            public string? ReferenceNumber { get; set; }

            public string? CreatedBy { get; set; }

            public string? InvoiceNumbers { get; set; }
        }

        /// <summary>
        /// Rows for the customer filter, loaded in name order for the current company only.
        /// </summary>
        public class CustomerDropdownVM
        {
            public long CustomerId { get; set; }

            public string CustomerName { get; set; } = "";
        }

        /// <summary>
        /// Needs only PAYMENTS_VIEW, the same permission as the list.
        /// </summary>
        public async Task<IActionResult> OnGetDownload(long id)
        {
            var hasPermission =
                await _permissionService.HasPermission(
                    HttpContext,
                    "PAYMENTS_VIEW");

            if (!hasPermission)
            {
                return RedirectToPage(
                    "/AccessDenied");
            }

            long companyId =
                GetCompanyId();

            using SqlConnection con =
                new(Connection);

            // The number is used only for the download file name; the PDF itself is built from id
            // and companyId.
            string paymentNumber =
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

            var currency =
                await GetCurrency(companyId);

            // Passes the same session time zone fallback as OnGet, so the receipt and the list can
            // use the same zone.
            var file =
                await _pdfService.GeneratePdf(
                    id,
                    companyId,
                    currency, HttpContext.Session.GetString("TimeZoneId") ?? "UTC");

            return File(
                file,
                "application/pdf",
                $"Payment-{paymentNumber}.pdf");
        }

        /// <summary>
        /// Emailing requires PAYMENTS_MANAGE rather than the view permission used for listing and
        /// downloading.
        /// </summary>
        public async Task<IActionResult> OnGetSend(
    long id)
        {
            var hasPermission =
                await _permissionService.HasPermission(
                    HttpContext,
                    "PAYMENTS_MANAGE");

            if (!hasPermission)
            {
                return RedirectToPage(
                    "/AccessDenied");
            }

            using SqlConnection con =
                new(Connection);

            long companyId =
                GetCompanyId();

            // Returns a dynamic row, or null when the id does not belong to this company, so
            // another company's payment reads as not found.
            var payment =
                await con.QueryFirstOrDefaultAsync(
                    @"
SELECT
    p.PaymentNumber,
    c.CustomerName,
    c.Email

FROM CustomerPayments p

JOIN Customers c
    ON p.CustomerId = c.CustomerId

WHERE p.CustomerPaymentId = @Id
AND p.CompanyId = @CompanyId",
                    new
                    {
                        Id = id,
                        CompanyId = companyId
                    });

            if (payment == null)
            {
                TempData["Error"] =
                    "Payment not found.";

                return RedirectToPage(
                    "Index");
            }

            if (string.IsNullOrWhiteSpace(
                payment.Email))
            {
                TempData["Error"] =
                    "Customer email not found.";

                return RedirectToPage();
            }

            // The currency lookup and PDF generation run only after both checks pass, so nothing
            // is generated for a payment without an email address.
            var currency =
                await GetCurrency(companyId);

            byte[] pdf =
                await _pdfService.GeneratePdf(
                    id,
                    companyId,
                    currency, HttpContext.Session.GetString("TimeZoneId") ?? "UTC");

            // Only the send is guarded: its exception is swallowed and reported through TempData,
            // while failures in currency lookup or PDF generation above escape the handler.
            try
            {
                await _emailService.SendEmailAsync(
                    payment.Email,
                    $"Payment Receipt {payment.PaymentNumber}",
                    $"Dear {payment.CustomerName},<br/><br/>Please find attached payment receipt.",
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

            // Redirects after the send so the TempData message appears on a fresh load of the
            // list.
            return RedirectToPage();
        }
    }
}
