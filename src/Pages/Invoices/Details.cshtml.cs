/*
 * Backs a Razor page that shows one invoice of the signed-in user's company and offers three
 * actions on it: downloading it as a PDF, emailing it to the customer, and marking it paid. Every
 * handler first checks a permission through PermissionService and redirects to /AccessDenied when
 * it is missing. Each handler then opens its own SqlConnection and scopes each invoice header
 * query by the CompanyId claim. OnGet fills the public properties the page renders, converting
 * stored UTC times into the session's time zone; the other handlers fill none of them and end in a
 * file result or a redirect back to this page. Sending and marking paid change invoice status in
 * the database, and marking paid also writes a payment, its allocation and order status in one
 * transaction.
 */
using TalriVan.Models;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Dapper;
using System.Security.Claims;

namespace TalriVan.Pages.Invoices;

public class DetailsModel : PageModel
{
    private readonly InvoiceService _service;
    private readonly InvoicePdfService _pdfService;
    private readonly IConfiguration _config;
    private readonly EmailService _email;

    private readonly PermissionService _permissionService;

    public DetailsModel(
        InvoiceService service,
        InvoicePdfService pdfService,
        IConfiguration config,
        EmailService email,
        PermissionService permissionService)
    {
        _service = service;
        _pdfService = pdfService;
        _config = config;
        _email = email;
        _permissionService = permissionService;
    }


    /// <summary>
    /// Null until OnGet finds the invoice; OnGet returns the page only after this has been set.
    /// </summary>
    public InvoiceHeader? Invoice { get; set; }

    public List<InvoiceLine> Lines { get; set; } = new();
    public List<InvoicePaymentVM> Payments { get; set; } = new();

    /// <summary>
    /// These three are set only by OnGet. PaidAmount and Balance come from the header's stored
    /// PaidAmount and BalanceAmount columns, with null read as 0; they are not summed from
    /// Payments.
    /// </summary>
    public string Currency { get; set; } = "";
    public decimal PaidAmount { get; set; }
    public decimal Balance { get; set; }

    /// <summary>
    /// Read on each use; the null-forgiving operator assumes the B2BDB connection string is
    /// configured.
    /// </summary>
    private string Connection =>
        _config.GetConnectionString("B2BDB")!;

    /// <summary>
    /// Parsed on every access from the CompanyId claim; a missing claim or a non-numeric value
    /// throws. Invoice header queries filter on it, so an id belonging to another company finds no
    /// row.
    /// </summary>
    private long CompanyId =>
    long.Parse(User.FindFirst("CompanyId")!.Value);

    /// <summary>
    /// Joins the company's Country to Currencies.CountryCode and takes one row. With no company or
    /// no matching currency it returns an empty string, which callers pass on as the display or PDF
    /// currency.
    /// </summary>
    private async Task<string> GetCurrency(long companyId)
    {
        using var con = new SqlConnection(Connection);

        string? currency = await con.ExecuteScalarAsync<string?>(@"
SELECT TOP 1 C.CurrencyCode
FROM Companies CO
JOIN Currencies C 
    ON CO.Country = C.CountryCode
WHERE CO.CompanyId = @CompanyId", new { CompanyId = companyId });

        return currency ?? "";
    }
    /// <summary>
    /// Loads the header, lines and payments on one connection, and sends the user back to the
    /// invoice list when the id does not belong to the company.
    /// </summary>
    public async Task<IActionResult> OnGet(long id)
    {
        var hasAccess = await _permissionService
        .HasPermission(HttpContext, "ORDERS_VIEW");

        if (!hasAccess)
            return RedirectToPage("/AccessDenied");

        using var con = new SqlConnection(Connection);

        Invoice = await con.QueryFirstOrDefaultAsync<InvoiceHeader>(@"
SELECT 
    i.*,
    c.CustomerName,
    c.Email,
    c.Phone,
    c.PaymentTerms,
    o.OrderNumber,
    o.Status AS OrderStatus
FROM InvoiceHeaders i
LEFT JOIN Customers c ON i.CustomerId = c.CustomerId
LEFT JOIN OrderHeaders o ON i.OrderId = o.OrderId
WHERE i.InvoiceId = @Id
AND i.CompanyId = @CompanyId
", new { Id = id, CompanyId });

        if (Invoice == null)
            return RedirectToPage("/Invoices/Index");

        // The session's TimeZoneId falls back to UTC when unset; FindSystemTimeZoneById throws for
        // an id the system does not know.
        var tz = TimeZoneInfo.FindSystemTimeZoneById(
            HttpContext.Session.GetString("TimeZoneId") ?? "UTC");

        // Stored times are treated as UTC. SpecifyKind marks them as UTC so that
        // ConvertTimeFromUtc accepts them; a stored 14:00 shows as 16:00 for a zone two hours
        // ahead of UTC.
        Invoice.InvoiceDate =
            TimeZoneInfo.ConvertTimeFromUtc(
            DateTime.SpecifyKind(Invoice.InvoiceDate, DateTimeKind.Utc), tz);

        // DueDate is optional, so it is converted only when present.
        if (Invoice.DueDate != null)
            Invoice.DueDate =
                TimeZoneInfo.ConvertTimeFromUtc(
                DateTime.SpecifyKind(Invoice.DueDate.Value, DateTimeKind.Utc), tz);

        // The item's name is returned in the ItemCode field. The LEFT JOIN keeps lines whose
        // ItemCode matches no ItemId, leaving that field null. These lines are read only after the
        // header check above has confirmed the invoice belongs to the company.
        var lines = await con.QueryAsync<InvoiceLine>(@"
SELECT
    l.InvoiceLineId,
    l.InvoiceId,
    l.LineNumber,
    i.ItemName AS ItemCode,
    l.Qty,
    l.UnitPrice,
    l.DiscountPercent,
    l.LineTotal
FROM InvoiceLines l
LEFT JOIN Items i ON l.ItemCode = i.ItemId
WHERE l.InvoiceId = @InvoiceId
ORDER BY l.LineNumber
", new { InvoiceId = id });

        Lines = lines.ToList();

        // There is one row per allocation against this invoice, so a payment split across several
        // invoices shows only the part applied here, ordered oldest first.
        var payments = await con.QueryAsync<InvoicePaymentVM>(@"
SELECT
p.CustomerPaymentId,
p.PaymentNumber,
p.PaymentDate,
p.PaymentMethod,
a.AllocatedAmount
FROM CustomerPaymentAllocations a
JOIN CustomerPayments p
ON a.CustomerPaymentId = p.CustomerPaymentId
WHERE a.InvoiceId = @InvoiceId
ORDER BY p.PaymentDate
", new { InvoiceId = id });

        Payments = payments.ToList();

        // Payment dates get the same UTC-to-local conversion as the header dates, using the zone
        // resolved above.
        foreach (var p in Payments)
        {
            p.PaymentDate =
                TimeZoneInfo.ConvertTimeFromUtc(
                    DateTime.SpecifyKind(p.PaymentDate, DateTimeKind.Utc), tz);
        }

        PaidAmount = Invoice.PaidAmount ?? 0;
        Balance = Invoice.BalanceAmount ?? 0;


        Currency = await GetCurrency(CompanyId);

        return Page();
    }
    /// <summary>
    /// The PDF is built before the invoice number is read; the number is only used to name the
    /// downloaded file.
    /// </summary>
    public async Task<IActionResult> OnGetDownload(long id)
    {
        var hasAccess = await _permissionService.HasPermission(HttpContext, "ORDERS_VIEW");
        if (!hasAccess) return RedirectToPage("/AccessDenied");

        string currency = await GetCurrency(CompanyId);
        var pdf = await _pdfService.GeneratePdf(id, CompanyId, currency);

        using var con = new SqlConnection(Connection);

        var invoiceNumber = await con.ExecuteScalarAsync<string>(@"
SELECT InvoiceNumber 
FROM InvoiceHeaders 
WHERE InvoiceId = @Id
AND CompanyId = @CompanyId
", new { Id = id, CompanyId });

        return File(pdf, "application/pdf",
            $"Invoice-{invoiceNumber}.pdf");
    }

    /// <summary>
    /// Needs ORDERS_EDIT rather than the ORDERS_VIEW permission used for viewing and downloading.
    /// </summary>
    public async Task<IActionResult> OnPostSend(long id)
    {
        var hasAccess = await _permissionService.HasPermission(HttpContext, "ORDERS_EDIT");
        if (!hasAccess) return RedirectToPage("/AccessDenied");

        using var con = new SqlConnection(Connection);

        // Returns a dynamic row. The inner join on Customers means an invoice without a customer
        // row gives null and ends with the same error as a customer without an email.
        var header = await con.QueryFirstOrDefaultAsync(@"
SELECT i.InvoiceNumber, c.Email, c.CustomerName
FROM InvoiceHeaders i
JOIN Customers c ON i.CustomerId = c.CustomerId
WHERE i.InvoiceId = @Id
AND i.CompanyId = @CompanyId
", new { Id = id, CompanyId = CompanyId });

        if (header == null || string.IsNullOrEmpty(header.Email))
        {
            TempData["Error"] = "Customer email not found.";
            return RedirectToPage(new { id });
        }

        // This conditional update acts as a claim: only one request can move the invoice to SENT,
        // and zero rows means it was already SENT. A PAID invoice can still be sent and keeps PAID.
        // It runs before the PDF is built, so a second concurrent send is turned away without doing that work.
        var updated = await con.ExecuteAsync(@"
UPDATE InvoiceHeaders
SET Status = CASE WHEN Status = 'PAID' THEN Status ELSE 'SENT' END
WHERE InvoiceId = @Id
AND CompanyId = @CompanyId
AND Status != 'SENT'
", new { Id = id, CompanyId });

        if (updated == 0)
        {
            TempData["Error"] = "Invoice already sent.";
            return RedirectToPage(new { id });
        }

        string currency = await GetCurrency(CompanyId);
        var pdf = await _pdfService.GeneratePdf(id, CompanyId, currency);

        string body = $@"
<p>Dear {header.CustomerName},</p>
<p>Please find attached invoice <b>{header.InvoiceNumber}</b>.</p>";

        // The loop makes a single attempt; any exception from SendEmailAsync is swallowed and
        // leaves sent false.
        bool sent = false;

        for (int i = 0; i < 1; i++)
        {
            try
            {
                await _email.SendEmailAsync(
                    header.Email!,
                    $"Invoice {header.InvoiceNumber}",
                    body,
                    pdf,
                    $"Invoice_{header.InvoiceNumber}.pdf");

                sent = true;
                break;
            }
            catch { }
        }

        // Undoes the claim. Only a row still in SENT is reset, to DRAFT, so an invoice that stayed
        // PAID through the claim keeps PAID.
        if (!sent)
        {
            await con.ExecuteAsync(@"
UPDATE InvoiceHeaders
SET Status = 'DRAFT'
WHERE InvoiceId = @Id
AND CompanyId = @CompanyId
AND Status = 'SENT'
", new { Id = id, CompanyId });

            TempData["Error"] = "Email sending failed.";
            return RedirectToPage(new { id });
        }

        TempData["Success"] = "Invoice sent successfully.";
        return RedirectToPage(new { id });
    }

    /// <summary>
    /// Settles whatever is still owed with one generated payment. All writes share one transaction,
    /// and every early return leaves without Commit, so disposing the transaction rolls those
    /// writes back; only the Commit at the end makes them stick.
    /// </summary>
    public async Task<IActionResult> OnPostMarkPaid(long id)
    {
        var hasAccess = await _permissionService.HasPermission(
            HttpContext, "PAYMENTS_MANAGE");

        if (!hasAccess)
            return RedirectToPage("/AccessDenied");

        // CreatedBy is null when there is no NameIdentifier claim; a non-numeric value makes
        // long.Parse throw.
        var userIdClaim = User.FindFirst(ClaimTypes.NameIdentifier);

        long? createdBy = userIdClaim != null
            ? long.Parse(userIdClaim.Value)
            : null;

        using var con = new SqlConnection(Connection);
        // The connection is opened explicitly because BeginTransaction requires an open
        // connection.
        await con.OpenAsync();
        // UPDLOCK on the header read below holds the invoice row until commit. A second MarkPaid
        // for the same invoice therefore waits, then sees the new allocation, gets a zero balance
        // and returns without writing.
        using var tx = con.BeginTransaction();

        // -----------------------------------------
        // 1️⃣ LOAD INVOICE
        // -----------------------------------------

        var invoice = await con.QueryFirstOrDefaultAsync(@"
SELECT InvoiceId, CustomerId, OrderId, GrandTotal
FROM InvoiceHeaders WITH (UPDLOCK, ROWLOCK)
WHERE InvoiceId = @InvoiceId
AND CompanyId = @CompanyId",
        new { InvoiceId = id, CompanyId }, transaction: tx);

        if (invoice == null)
            return RedirectToPage("/Invoices/Index");

        // -----------------------------------------
        // 2️⃣ CALCULATE BALANCE
        // -----------------------------------------

        var allocated = await con.ExecuteScalarAsync<decimal>(@"
SELECT ISNULL(SUM(AllocatedAmount),0)
FROM CustomerPaymentAllocations
WHERE InvoiceId = @InvoiceId",
        new { InvoiceId = id }, transaction: tx);

        // Balance is recomputed from allocations, not taken from the header's BalanceAmount. A
        // GrandTotal of 1000 with 250 allocated gives 750, and the payment and allocation below
        // are both 750, bringing allocations to 1000.
        decimal balance = invoice.GrandTotal - allocated;

        // Nothing is owed, or more was allocated than the total, so nothing is written.
        if (balance <= 0)
            return RedirectToPage(new { id });

        // -----------------------------------------
        // 3️⃣ UPDATE INVOICE
        // -----------------------------------------

        await con.ExecuteAsync(@"
UPDATE InvoiceHeaders
SET Status = 'PAID',
    PaymentStatus = 'PAID',
    PaymentDate = SYSUTCDATETIME(),
    PaidAmount = GrandTotal,
    BalanceAmount = 0
WHERE InvoiceId = @InvoiceId
AND CompanyId = @CompanyId",
        new
        {
            InvoiceId = id,
            CompanyId
        }, transaction: tx);

        // -----------------------------------------
        // 4️⃣ CREATE PAYMENT
        // -----------------------------------------

        var rawNumber = await con.ExecuteScalarAsync<int>(@"SELECT NEXT VALUE FOR Seq_PAYMENT", transaction: tx);
        // A sequence value of 42 becomes PAY-00000042; values longer than eight digits print in
        // full.
        var paymentNo = "PAY-" + rawNumber.ToString("00000000");

        long paymentId = await con.ExecuteScalarAsync<long>(@"
INSERT INTO CustomerPayments
(
CompanyId,
CustomerId,
PaymentNumber,
PaymentDate,
Amount,
PaymentMethod,
Status,
CreatedBy
)
VALUES
(
@CompanyId,
@CustomerId,
@PaymentNumber,
SYSUTCDATETIME(),
@Amount,
'INVOICE',
'COMPLETED',
@CreatedBy
);
SELECT CAST(SCOPE_IDENTITY() AS BIGINT);",
        new
        {
            CompanyId = CompanyId,
            CustomerId = invoice.CustomerId,
            PaymentNumber = paymentNo,
            Amount = balance,
            CreatedBy = createdBy
        }, transaction: tx);

        // -----------------------------------------
        // 5️⃣ ALLOCATE PAYMENT
        // -----------------------------------------

        await con.ExecuteAsync(@"
INSERT INTO CustomerPaymentAllocations
(CustomerPaymentId,InvoiceId,AllocatedAmount)
VALUES
(@PaymentId,@InvoiceId,@Amount)",
        new
        {
            PaymentId = paymentId,
            InvoiceId = id,
            Amount = balance
        }, transaction: tx);

        // -----------------------------------------
        // 6️⃣ UPDATE ORDER PAYMENT STATUS
        // -----------------------------------------

        await con.ExecuteAsync(@"
UPDATE OrderHeaders
SET PaymentStatus = 'PAID'
WHERE OrderId = @OrderId
AND CompanyId = @CompanyId",
        new
        {
            invoice.OrderId,
            CompanyId
        }, transaction: tx);

        // -----------------------------------------
        // 7️⃣ COMPLETE ORDER IF SHIPPED
        // -----------------------------------------

        await con.ExecuteAsync(@"
UPDATE OrderHeaders
SET Status = 'COMPLETED'
WHERE OrderId = @OrderId
AND CompanyId = @CompanyId
AND Status = 'SHIPPED'",
        new
        {
            invoice.OrderId,
            CompanyId
        }, transaction: tx);

        // Makes the header, payment, allocation and order changes visible together. The order
        // updates above match no row when OrderId is null, and only an order in SHIPPED moves to
        // COMPLETED.
        tx.Commit();

        return RedirectToPage(new { id });
    }
    /// <summary>
    /// Row shape for the payments query. Dapper fills it by column name, and OnGet rewrites
    /// PaymentDate in place to local time.
    /// </summary>
    public class InvoicePaymentVM
    {
        public long CustomerPaymentId { get; set; }
        public string PaymentNumber { get; set; } = "";
        public DateTime PaymentDate { get; set; }
        public string PaymentMethod { get; set; }
        /// <summary>
        /// The part of the payment applied to this invoice, not the payment's total.
        /// </summary>
        public decimal AllocatedAmount { get; set; }
    }
}
