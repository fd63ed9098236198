/*
 * Serves the page for one quote, limited to the signed-in user's company. It shows the quote's
 * header and lines, lets an editor change unit prices and discounts and recompute the totals in
 * one transaction, returns a PDF, and emails the customer a PDF with a link carrying a new public
 * token. Each handler first checks its own permission code and then opens its own SqlConnection.
 * Every query about the quote filters by the CompanyId claim. The quote status read at the start
 * of saving and sending decides whether the action runs and what status the quote moves to.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using TalriVan.Services;
using Microsoft.Data.SqlClient;
using Dapper;

namespace TalriVan.Pages.Quotes
{
    public class DetailsModel : PageModel
    {
        /// <summary>
        /// Used only to read the "B2BDB" connection string for each handler's connection.
        /// </summary>
        private readonly IConfiguration _config;
        private readonly EmailService _email;
        private readonly QuotePdfService _pdf;

        public string QuoteNumber { get; set; } = "";
        public string RFQNumber { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string Status { get; set; } = "";
        public string CurrencySymbol { get; set; } = "";
        public string SalesPerson { get; set; } = "";

        public string PaymentTerms { get; set; } = "";
        public string DeliveryTerms { get; set; } = "";

        public string QuoteNotes { get; set; } = "";

        public string CustomerResponseStatus { get; set; } = "";

        public string CustomerRemarks { get; set; } = "";
        /// <summary>
        /// Each handler asks this service for its permission code before any database work and
        /// redirects to /AccessDenied when refused.
        /// </summary>
        private readonly PermissionService _permissionService;
        public DetailsModel(
            IConfiguration config,
            EmailService email,
            QuotePdfService pdf,
            PermissionService permissionService)
        {
            _config = config;
            _email = email;
            _pdf = pdf;
            _permissionService = permissionService;
        }
        public long QuoteId { get; set; }
        public bool OrderCancelled { get; set; }
        public DateTime QuoteDate { get; set; }
        public DateTime ValidUntil { get; set; }
        public DateTime? CustomerRespondedAt { get; set; }
        public decimal SubTotal { get; set; }
        public decimal TaxPercent { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal GrandTotal { get; set; }
        /// <summary>
        /// Bound from the posted form, so OnPostSave receives the edited prices, discounts and line
        /// ids. OnGet fills it from the database for display.
        /// </summary>
        [BindProperty]
        public List<QuoteLineVM> Lines { get; set; } = new();

        string Connection => _config.GetConnectionString("B2BDB")!;
        /// <summary>
        /// Read on every use, and throws if the claim is absent or not numeric. Quote queries add
        /// it to their WHERE clause, so a quote id from another company finds no rows.
        /// </summary>
        long CompanyId => long.Parse(User.FindFirst("CompanyId")!.Value);

        public async Task<IActionResult> OnGet(long id)
        {
            var permission = await _permissionService.HasPermission(HttpContext, "QUOTES_VIEW");

            if (!permission)
            {
                return RedirectToPage("/AccessDenied");
            }
            QuoteId = id;
            using var con = new SqlConnection(Connection);
            // The session may hold a time zone id, with UTC as the fallback. An id unknown to the
            // system makes FindSystemTimeZoneById throw.
            var timeZoneId = HttpContext.Session.GetString("TimeZoneId") ?? "UTC";

            var timezone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            // Customers is an inner join, so a quote without a matching customer comes back null,
            // the same as a wrong id or company. Users and RFQ are left joins, so SalesPerson and
            // RFQNumber may be null.
            var row = await con.QueryFirstOrDefaultAsync(@"
SELECT
q.QuoteNumber,
q.Status,
q.Subtotal,
q.TaxPercent,
q.TaxAmount,
q.GrandTotal,
q.Currency,
q.QuoteDate,
q.ExpiryDate,
q.PaymentTerms,
q.DeliveryTerms,
q.Remarks AS QuoteNotes,
q.CustomerResponseStatus,
q.CustomerRemarks,
q.CustomerRespondedAt,
r.RFQNumber, 
c.CustomerName,
u.FullName AS SalesPerson
FROM QuoteHeaders q
JOIN Customers c ON q.CustomerId = c.CustomerId
LEFT JOIN Users u ON q.CreatedBy = u.UserId
LEFT JOIN RFQ r  ON q.RFQId = r.RFQId
WHERE q.QuoteId = @id
AND q.CompanyId = @CompanyId
", new { id, CompanyId });
            if (row == null)
                return RedirectToPage("/Quotes/Index");

            QuoteNumber = row.QuoteNumber;
            RFQNumber = row.RFQNumber;
            CustomerName = row.CustomerName;
            Status = row.Status;
            // Dates are stored as UTC, but SQL values carry no DateTimeKind. Marking them UTC
            // before converting makes the shift explicit. For example, 10:00 stored becomes 15:30
            // in a +05:30 zone.
            QuoteDate = TimeZoneInfo.ConvertTimeFromUtc(
    DateTime.SpecifyKind(row.QuoteDate, DateTimeKind.Utc),
    timezone);
            ValidUntil = TimeZoneInfo.ConvertTimeFromUtc(
    DateTime.SpecifyKind(row.ExpiryDate, DateTimeKind.Utc),
    timezone);
            PaymentTerms = row.PaymentTerms;
            DeliveryTerms = row.DeliveryTerms;
            QuoteNotes = row.QuoteNotes;
            SalesPerson = row.SalesPerson;
            CustomerResponseStatus = row.CustomerResponseStatus;
            CustomerRemarks = row.CustomerRemarks;
            // The response time stays null when the customer has not responded, so it is checked
            // before converting.
            CustomerRespondedAt = row.CustomerRespondedAt == null
    ? (DateTime?)null
    : TimeZoneInfo.ConvertTimeFromUtc(
        DateTime.SpecifyKind(row.CustomerRespondedAt, DateTimeKind.Utc),
        timezone);
            // Totals may be null in the header and are shown as 0 in that case.
            SubTotal = row.Subtotal ?? 0;
            TaxPercent = row.TaxPercent ?? 0;
            TaxAmount = row.TaxAmount ?? 0;
            GrandTotal = row.GrandTotal ?? 0;
            CurrencySymbol = row.Currency;
            // True only when the newest order for the quote, by highest OrderId, is CANCELLED.
            // With no order, the subquery yields NULL, the comparison fails, and the result is 0.
            OrderCancelled = await con.ExecuteScalarAsync<bool>(@"
SELECT CASE 
WHEN (
    SELECT TOP 1 Status
    FROM OrderHeaders
    WHERE QuoteId = @QuoteId
    ORDER BY OrderId DESC
) = 'CANCELLED'
THEN 1 ELSE 0 END", new { QuoteId = id });
            // A missing discount reads as 0, so the page and the save arithmetic treat it as no
            // discount.
            var lines = await con.QueryAsync<QuoteLineVM>(
@"
SELECT
l.QuoteLineId,
i.ItemName,
i.SKU, 
i.Description,
i.UnitOfMeasure,
l.Quantity,
l.UnitPrice,
ISNULL(l.DiscountPercent,0) DiscountPercent
FROM QuoteLines l
JOIN Items i ON l.ItemId = i.ItemId
JOIN QuoteHeaders q ON l.QuoteId = q.QuoteId
WHERE l.QuoteId = @id
AND q.CompanyId = @CompanyId
",
new { id, CompanyId }
);
            Lines = lines.ToList();

            return Page();
        }

        public async Task<IActionResult> OnPostSave(long id)
        {
            var permission = await _permissionService.HasPermission(HttpContext, "QUOTES_EDIT");

            if (!permission)
            {
                return RedirectToPage("/AccessDenied");
            }
            using var con = new SqlConnection(Connection);
            // This status is read before the transaction. It is used both to refuse editing and,
            // after saving, to choose whether the quote moves to REVISING.
            var quoteStatus = await con.ExecuteScalarAsync<string>(@"
SELECT Status
FROM QuoteHeaders
WHERE QuoteId = @QuoteId
AND CompanyId = @CompanyId
", new { QuoteId = id, CompanyId });

            var orderStatus = await con.ExecuteScalarAsync<string>(@"
SELECT TOP 1 Status
FROM OrderHeaders
WHERE QuoteId = @QuoteId
ORDER BY OrderId DESC", new { QuoteId = id });

            // The quote is locked only while it is ORDERED and its newest order is not cancelled.
            // If there is no order row, orderStatus is null, which also counts as not cancelled,
            // so an ORDERED quote stays locked.
            if (quoteStatus == "ORDERED" && orderStatus != "CANCELLED")
            {
                TempData["Error"] = "Quote cannot be edited because the order is active.";
                return RedirectToPage(new { id });
            }

            // VALIDATION
            foreach (var line in Lines)
            {
                // All posted lines are checked before the transaction starts. The first failing
                // line rejects the whole save, and nothing is written.
                if (line.UnitPrice < 0.01m)
                {
                    TempData["Error"] = "Unit price must be at least 0.01.";
                    return RedirectToPage(new { id });
                }

                if (line.UnitPrice > 999999999.99m)
                {
                    TempData["Error"] = "Unit price cannot exceed 999999999.99.";
                    return RedirectToPage(new { id });
                }

                // Rounding to two places must leave the value unchanged. 12.30 passes, while
                // 12.345 rounds to 12.34, differs, and is refused.
                if (decimal.Round(line.UnitPrice, 2) != line.UnitPrice)
                {
                    TempData["Error"] = "Unit price can have a maximum of 2 decimal places.";
                    return RedirectToPage(new { id });
                }

                // Zero and 100 are both allowed. Unlike the price, the discount gets no check on
                // its decimal places.
                if (line.DiscountPercent < 0 || line.DiscountPercent > 100)
                {
                    TempData["Error"] = "Discount must be between 0 and 100.";
                    return RedirectToPage(new { id });
                }
            }
            await con.OpenAsync();
            using var tran = con.BeginTransaction();
            try
            {
                decimal subtotal = 0;

                foreach (var line in Lines)
                {
                    // Quantity comes from the posted form and is never written back. For example,
                    // 3 × 10.00 × (1 − 15/100) = 25.50.
                    var lineTotal = line.Quantity * line.UnitPrice * (1 - line.DiscountPercent / 100);

                    // The limit is checked before rounding. Returning here leaves the transaction
                    // uncommitted, so disposing it discards any line updates already made in this
                    // loop.
                    if (lineTotal > 999999999.99m)
                    {
                        TempData["Error"] = $"Line total cannot exceed 999999999.99 for item {line.ItemName}.";
                        return RedirectToPage(new { id });
                    }

                    // Rounding is away from zero, so 25.505 becomes 25.51 rather than the banker's
                    // 25.50.
                    lineTotal = Math.Round(lineTotal, 2, MidpointRounding.AwayFromZero);

                    subtotal += lineTotal;
                    // The line id, quote id and company must all match. A posted line id belonging
                    // to another quote or company updates nothing.
                    await con.ExecuteAsync(@"
UPDATE l
SET
UnitPrice = @UnitPrice,
DiscountPercent = @DiscountPercent
FROM QuoteLines l
JOIN QuoteHeaders q ON l.QuoteId = q.QuoteId
WHERE l.QuoteLineId = @QuoteLineId
AND l.QuoteId = @QuoteId
AND q.CompanyId = @CompanyId",
                        new
                        {
                            line.UnitPrice,
                            line.DiscountPercent,
                            line.QuoteLineId,
                            QuoteId = id,
                            CompanyId
                        }, tran);
                }

                // This read runs inside the transaction, so it sees the updates just made. It also
                // covers lines that were not posted, with null prices or discounts read as 0.
                var savedLines = await con.QueryAsync<QuoteLineVM>(@"
SELECT
l.Quantity,
ISNULL(l.UnitPrice,0) UnitPrice,
ISNULL(l.DiscountPercent,0) DiscountPercent
FROM QuoteLines l
JOIN QuoteHeaders q ON l.QuoteId = q.QuoteId
WHERE l.QuoteId = @QuoteId
AND q.CompanyId = @CompanyId", new { QuoteId = id, CompanyId }, tran);

                // The header totals are rebuilt from the stored rows, using their stored
                // quantities, rather than from the posted values summed above.
                subtotal = 0;
                foreach (var saved in savedLines)
                {
                    subtotal += Math.Round(saved.Quantity * saved.UnitPrice * (1 - saved.DiscountPercent / 100), 2, MidpointRounding.AwayFromZero);
                }
                // The tax rate is not editable on this page; it always comes from the stored
                // header.
                var taxPercent = await con.ExecuteScalarAsync<decimal>(@"
SELECT TaxPercent
FROM QuoteHeaders
WHERE QuoteId = @QuoteId
AND CompanyId = @CompanyId", new { QuoteId = id, CompanyId }, tran);

                decimal taxRate = taxPercent;

                // Each step rounds to two places, away from zero. For example, a subtotal of 25.50
                // at 18% gives tax 4.59 and a grand total of 30.09.
                decimal taxAmount = Math.Round(subtotal * taxRate / 100, 2, MidpointRounding.AwayFromZero);

                decimal grandTotal = Math.Round(subtotal + taxAmount, 2, MidpointRounding.AwayFromZero);

                // These limits apply after computing. Any failure returns before Commit, so every
                // update in this transaction is discarded.
                if (subtotal > 9999999999999.99m)
                {
                    TempData["Error"] = "Subtotal exceeds allowed limit.";
                    return RedirectToPage(new { id });
                }

                if (taxAmount > 9999999999999.99m)
                {
                    TempData["Error"] = "Tax amount exceeds allowed limit.";
                    return RedirectToPage(new { id });
                }

                if (grandTotal > 9999999999999.99m)
                {
                    TempData["Error"] = "Grand total exceeds allowed limit.";
                    return RedirectToPage(new { id });
                }
                await con.ExecuteAsync(@"
UPDATE QuoteHeaders
SET
Subtotal = @Subtotal,
TaxAmount = @TaxAmount,
GrandTotal = @GrandTotal
WHERE QuoteId = @QuoteId
AND CompanyId = @CompanyId",
new { Subtotal = subtotal, TaxAmount = taxAmount, GrandTotal = grandTotal, QuoteId = id, CompanyId }, tran);

                // Only REJECTED, REVISION_REQUESTED and SENT quotes move to REVISING when saved.
                // Every other status, DRAFT included, keeps its value.
                if (quoteStatus == "REJECTED" || quoteStatus == "REVISION_REQUESTED" || quoteStatus == "SENT")
                {
                    await con.ExecuteAsync(@"
    UPDATE QuoteHeaders
    SET Status = 'REVISING'
    WHERE QuoteId = @QuoteId
    AND CompanyId = @CompanyId",
                        new { QuoteId = id, CompanyId }, tran);
                }

                tran.Commit();

                TempData["Success"] = "Quote updated successfully";

                return RedirectToPage(new { id });
            }
            catch
            {
                // Any exception undoes all line and header changes and is then rethrown to the
                // caller.
                tran.Rollback();
                throw;
            }
        }
        public async Task<IActionResult> OnGetDownload(long id)
        {
            var permission = await _permissionService.HasPermission(HttpContext, "QUOTES_VIEW");

            if (!permission)
            {
                return RedirectToPage("/AccessDenied");
            }
            using var con = new SqlConnection(Connection);
            // A PDF is refused while any line of the quote has no price, or a price of zero or
            // less.
            var missing = await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM QuoteLines l
JOIN QuoteHeaders q
ON l.QuoteId = q.QuoteId
WHERE l.QuoteId = @id
AND q.CompanyId = @CompanyId
AND (l.UnitPrice IS NULL OR l.UnitPrice <= 0)
", new { id, CompanyId });

            if (missing > 0)
            {
                TempData["Error"] =
                    "Please enter unit price and save the quote before downloading PDF.";
                return RedirectToPage(new { id });
            }

            // This value is used only in the download file name.
            var quoteNumber = await con.ExecuteScalarAsync<string>(@"
SELECT QuoteNumber
FROM QuoteHeaders
WHERE QuoteId = @id
AND CompanyId = @CompanyId
", new { id, CompanyId });
            var pdf = await _pdf.GeneratePdf(id, CompanyId); return File(
pdf,
"application/pdf",
$"Quote_{quoteNumber}.pdf"
);

        }

        public async Task<IActionResult> OnPostSendQuote(long id)
        {
            var permission = await _permissionService.HasPermission(HttpContext, "QUOTES_SEND");

            if (!permission)
            {
                return RedirectToPage("/AccessDenied");
            }
            using var con = new SqlConnection(Connection);
            var quoteStatus = await con.ExecuteScalarAsync<string>(@"
SELECT Status
FROM QuoteHeaders
WHERE QuoteId = @QuoteId
AND CompanyId = @CompanyId", new { QuoteId = id, CompanyId = CompanyId });

            // Only an ACCEPTED quote is blocked. Every other status may be sent again.
            if (quoteStatus == "ACCEPTED")
            {
                TempData["Error"] = "Accepted quotation cannot be resent.";
                return RedirectToPage(new { id });
            }
            var missing = await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM QuoteLines l
JOIN QuoteHeaders q
ON l.QuoteId = q.QuoteId
WHERE l.QuoteId = @id
AND q.CompanyId = @CompanyId
AND (l.UnitPrice IS NULL OR l.UnitPrice <= 0)
", new { id, CompanyId });

            if (missing > 0)
            {
                TempData["Error"] =
                    "Please enter unit price and save the quote before sending email.";

                return RedirectToPage(new { id });
            }
            // This runs after the price check. QueryFirstAsync throws when no row matches the id
            // and company, unlike the OrDefault read in OnGet.
            var row = await con.QueryFirstAsync(
@"
SELECT
q.QuoteNumber,
q.ExpiryDate,
q.Currency,
q.GrandTotal,
c.CustomerName,
c.Email
FROM QuoteHeaders q
JOIN Customers c ON q.CustomerId = c.CustomerId
WHERE q.QuoteId = @id
AND q.CompanyId = @CompanyId
",
new { id, CompanyId });

            if (string.IsNullOrEmpty(row.Email))
            {
                TempData["Error"] = "Customer email not found";
                return RedirectToPage(new { id });
            }

            // Generate secure token (GUID)
            var token = Guid.NewGuid().ToString("N");

            // Save token to QuoteHeaders
            await con.ExecuteAsync(
    @"
UPDATE QuoteHeaders
SET PublicToken = @token
WHERE QuoteId = @QuoteId
AND CompanyId = @CompanyId",
    new
    {
        token,
        QuoteId = id,
        CompanyId = CompanyId
    });
            // The token saved just above overwrites any token from an earlier send. The link's
            // base comes from the current request's scheme and host.
            var httpContext = HttpContext.Request;
            var baseUrl =
                $"{httpContext.Scheme}://{httpContext.Host}";
            var quoteLink = $"{baseUrl}/q/{token}";

            var pdf = await _pdf.GeneratePdf(id, CompanyId);
            var timeZoneId = HttpContext.Session.GetString("TimeZoneId") ?? "UTC";

            var timezone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);

            // The expiry date is shown in the sender's session time zone, converted the same way
            // as in OnGet.
            var validUntilLocal = TimeZoneInfo.ConvertTimeFromUtc(
                DateTime.SpecifyKind(row.ExpiryDate, DateTimeKind.Utc),
                timezone);
            // {3:0.00} prints the grand total with two decimals, such as "USD 30.09".
            // {4:dd/MM/yyyy} prints the local expiry date as day, month and year.
            var body = string.Format(
@"
<p>Dear {0},</p>

<p>
Please find attached quotation
<b>{1}</b>.
</p>

<p>
<b>Total:</b>
{2} {3:0.00}
</p>

<p>
<b>Valid Until:</b>
{4:dd/MM/yyyy}
</p>

<p>
You can review using this link:
</p>

<p>
<a href='{5}'>View Quote</a>
</p>",
row.CustomerName,
row.QuoteNumber,
row.Currency,
row.GrandTotal,
validUntilLocal,
quoteLink);
            // The email goes out before the status changes. If sending throws, the new token stays
            // saved but the status is not updated.
            await _email.SendEmailAsync(
row.Email,
$"Quotation {row.QuoteNumber}",
body,
pdf,
$"Quote_{row.QuoteNumber}.pdf");
            // A DRAFT quote becomes SENT. Any other status, including SENT, REVISING or REJECTED,
            // becomes REVISED.
            var newStatus = quoteStatus == "DRAFT" ? "SENT" : "REVISED";

            // Both updates run as one batch with no transaction. The RFQ is found through the
            // quote's RFQId; if that is NULL, no RFQ row changes.
            await con.ExecuteAsync(@"
UPDATE QuoteHeaders
SET Status = @newStatus
WHERE QuoteId = @QuoteId
AND CompanyId = @CompanyId;

UPDATE RFQ
SET Status = 'QUOTED'
WHERE RFQId = (
    SELECT RFQId
    FROM QuoteHeaders
    WHERE QuoteId = @QuoteId
    AND CompanyId = @CompanyId
);
",
new
{
    newStatus,
    QuoteId = id,
    CompanyId = CompanyId
});

            TempData["Success"] =
"Quote email sent successfully";

            return RedirectToPage(new { id });
        }
    }
}
