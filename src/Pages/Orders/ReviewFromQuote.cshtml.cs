/*
 * Turns an accepted quote into a sales order through a review page. OnGet checks the ORDERS_CREATE
 * permission, then loads the quote header, customer name and quote lines for the signed-in user's
 * company into display properties and sets default order fields. OnPostCreateOrder checks the
 * permission again and reloads the page through OnGet when validation fails. Otherwise it works
 * inside one SQL transaction: it blocks a second active order for the quote, requires ACCEPTED
 * status and checks the stored grand total against the lines. It then inserts the order header,
 * copies the lines and closes the linked RFQ before committing.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using System;
using System.ComponentModel.DataAnnotations;


namespace TalriVan.Pages.Orders
{
    /// <summary>
    /// Page state is rebuilt on every request; only the properties marked BindProperty come back
    /// from the form on post.
    /// </summary>
    public class ReviewFromQuoteModel : PageModel
    {
        private readonly IConfiguration _config;
        /// <summary>
        /// Both handlers ask it for ORDERS_CREATE before any database work.
        /// </summary>
        private readonly PermissionService _permissionService;

        // ===============================
        // DISPLAY PROPERTIES
        // ===============================

        public string QuoteNumber { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string Currency { get; set; } = "";
        public string DeliveryTerms { get; set; } = "";
        public string SalesPerson { get; set; } = "";
        public string QuoteStatus { get; set; } = "";
        public string ShippingAddress { get; set; } = "";

        /// <summary>
        /// Read-only view of the quote lines; the order copies its lines straight from QuoteLines
        /// in SQL, not from this list.
        /// </summary>
        public List<QuoteOrderLineVM> Lines { get; set; } = new();

        // ===============================
        // CTOR
        // ===============================

        public ReviewFromQuoteModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        // ===============================
        // ORDER FIELDS
        // ===============================

        public long QuoteId { get; set; }

        /// <summary>
        /// Prefilled from the quote's Remarks by OnGet; on post, the bound value is what the order
        /// header stores.
        /// </summary>
        [BindProperty]
        [StringLength(500, ErrorMessage =
   "Notes cannot exceed 500 characters.")]
        public string? Notes { get; set; }

        /// <summary>
        /// Prefilled from the quote; the posted value, not the quote's, goes into the order header.
        /// </summary>
        [BindProperty]
        public string PaymentTerms { get; set; } = "";

        /// <summary>
        /// Accepted range is 0 to 999999999, and the post also clamps any negative value to zero.
        /// It is added on top of the quote total, e.g. 94.50 + 12.00 gives an order grand total of
        /// 106.50.
        /// </summary>
        [BindProperty]
        [Range(0, 999999999,
            ErrorMessage = "Delivery charge cannot be negative.")]
        public decimal DeliveryCharge { get; set; }

        /// <summary>
        /// Subtotal through GrandTotal are display copies of the quote's stored figures; they are
        /// not bound, and the post recomputes totals from the database instead.
        /// </summary>
        public decimal Subtotal { get; set; }

        public decimal TaxPercent { get; set; }

        public decimal TaxAmount { get; set; }

        public decimal GrandTotal { get; set; }

        /// <summary>
        /// Defaults to the current UTC time in OnGet; the inserted header takes its order date from
        /// SYSUTCDATETIME() on the server.
        /// </summary>
        [BindProperty]
        public DateTime OrderDate { get; set; }

        /// <summary>
        /// Nullable; stored as the header's expected delivery date.
        /// </summary>
        [BindProperty]
        public DateTime? DeliveryDate { get; set; }

        /// <summary>
        /// Not set by OnGet, so it starts empty and only the posted value is stored.
        /// </summary>
        [BindProperty]
        [StringLength(50, ErrorMessage =
            "Customer PO cannot exceed 50 characters.")]
        public string? CustomerPO { get; set; }

        // ===============================
        // CONNECTION
        // ===============================

        private string Connection =>
            _config.GetConnectionString("B2BDB");

        // ===============================
        // COMPANY
        // ===============================

        private long CompanyId =>
            long.Parse(User.FindFirst("CompanyId")!.Value);

        // ===============================
        // GET
        // ===============================

        public async Task<IActionResult> OnGet(long quoteId)
        {
            // Checked first, so users without the permission see no quote data.
            var permitted =
                await _permissionService.HasPermission(
                    HttpContext,
                    "ORDERS_CREATE");

            if (!permitted)
                return RedirectToPage("/AccessDenied");

            // Defaults for a new order: a UTC time on day D gives an expected delivery at midnight
            // of D plus seven, with no delivery charge.
            OrderDate = DateTime.UtcNow;
            DeliveryDate = OrderDate.Date.AddDays(7);
            DeliveryCharge = 0;

            // CompanyId reads the CompanyId claim on each access and throws if the claim is
            // missing or not a number.
            using var con =
                new SqlConnection(Connection);

            // Filters by both quote id and company, so a quote of another company yields no row
            // and QueryFirstAsync throws instead of showing it. The result is dynamic, so the
            // column aliases are the property names read next.
            var quote = await con.QueryFirstAsync(@"
SELECT
    QuoteNumber,
    q.Currency,
    Subtotal,
    TaxPercent,
    TaxAmount,
    GrandTotal,
    q.CustomerId,
    q.PaymentTerms,
    q.DeliveryTerms,
    q.Status,
    q.Remarks AS Notes,
    u.FullName AS SalesPerson,
    c.ShippingAddress
FROM QuoteHeaders q
LEFT JOIN Users u
    ON q.CreatedBy = u.UserId
LEFT JOIN Customers c
    ON q.CustomerId = c.CustomerId
WHERE q.QuoteId = @quoteId
AND q.CompanyId = @CompanyId",
    new { quoteId, CompanyId });

            // These assignments also overwrite any posted PaymentTerms and Notes, which matters
            // when the post handler calls back into this method.
            QuoteNumber = quote.QuoteNumber;
            Currency = quote.Currency;
            PaymentTerms = quote.PaymentTerms;

            QuoteStatus = quote.Status;

            DeliveryTerms =
                quote.DeliveryTerms;

            Notes =
                quote.Notes;
            SalesPerson =
                quote.SalesPerson;
            Subtotal = quote.Subtotal;
            TaxPercent =
                quote.TaxPercent;

            TaxAmount =
                quote.TaxAmount;

            GrandTotal =
                quote.GrandTotal;
            // May be null when the LEFT JOIN finds no customer row.
            ShippingAddress =
                quote.ShippingAddress;
            // GET CUSTOMER NAME

            CustomerName =
                await con.ExecuteScalarAsync<string>(@"
SELECT CustomerName
FROM Customers
WHERE CustomerId = @CustomerId",
                    new
                    {
                        quote.CustomerId
                    });

            // The join to QuoteHeaders restricts lines to the user's company; Dapper maps the
            // selected columns onto QuoteOrderLineVM by name.
            Lines =
                (await con.QueryAsync<QuoteOrderLineVM>(@"
SELECT
    i.ItemName,
    l.Quantity,
    l.UnitPrice,
    l.DiscountPercent
FROM QuoteLines l
JOIN Items i
    ON l.ItemId = i.ItemId
JOIN QuoteHeaders q
    ON l.QuoteId = q.QuoteId
WHERE l.QuoteId = @QuoteId
AND q.CompanyId = @CompanyId",
new { QuoteId = quoteId, CompanyId }))
            .ToList();

            return Page();
        }

        // ===============================
        // POST
        // ===============================

        public async Task<IActionResult> OnPostCreateOrder(long quoteId)
        {
            // Same gate as OnGet, repeated because a post can arrive without the page being loaded
            // first.
            var permitted =
                await _permissionService.HasPermission(
                    HttpContext,
                    "ORDERS_CREATE");

            if (!permitted)
                return RedirectToPage("/AccessDenied");

            // Assigned only here; OnGet never sets it.
            QuoteId = quoteId;
            if (!ModelState.IsValid)
            {
                // OnGet resets DeliveryCharge to zero, so the typed charge is saved and put back;
                // Notes, PaymentTerms and the dates take the quote's or default values again,
                // while CustomerPO keeps what was posted.
                decimal enteredDeliveryCharge = DeliveryCharge;

                await OnGet(quoteId);

                DeliveryCharge = enteredDeliveryCharge;
                return Page();
            }
            if (DeliveryCharge < 0)
                DeliveryCharge = 0;


            using var con =
                new SqlConnection(Connection);

            // Opened explicitly because BeginTransaction needs an open connection.
            await con.OpenAsync();

            using var tran =
                con.BeginTransaction();

            // Every query below passes tran, so all reads and writes share one transaction, and
            // any exception rolls it back in the catch.
            try
            {
                // ===============================
                // DUPLICATE PROTECTION
                // ===============================
                var orderId =
                    await con.ExecuteScalarAsync<long?>(
                        @"
SELECT OrderId
FROM OrderHeaders WITH (UPDLOCK, HOLDLOCK)
WHERE QuoteId = @QuoteId
AND Status NOT IN ('CANCELLED')",
                        new { QuoteId = quoteId },
                        tran);

                // The lookup above takes update and range locks held until the transaction ends,
                // so two posts for the same quote cannot both find no order; the second waits and
                // then sees the first's order. Cancelled orders are ignored, so a quote whose
                // order was cancelled can be converted again.
                if (orderId != null)
                {
                    tran.Rollback();

                    TempData["Error"] =
                        "An active order already exists for this quote.";

                    // Sends the user to the existing order rather than back to the quote.
                    return RedirectToPage(
                        "/Orders/Details",
                        new { id = orderId });
                }
                // ===============================
                // QUOTE MODIFICATION PROTECTION
                // ===============================

                var quote = await con.QueryFirstAsync(@"
SELECT
    q.*,
    u.FullName AS SalesPerson,
    c.ShippingAddress
FROM QuoteHeaders q
LEFT JOIN Users u
    ON q.CreatedBy = u.UserId
LEFT JOIN Customers c
    ON q.CustomerId = c.CustomerId
WHERE q.QuoteId = @QuoteId
AND q.CompanyId = @CompanyId",
    new
    {
        QuoteId = quoteId,
        CompanyId = CompanyId
    },
    tran);

                // A quote missing for this company makes QueryFirstAsync throw, which the catch
                // rolls back. The status test ignores case, so accepted and ACCEPTED both pass.
                if (!string.Equals((string)quote.Status, "ACCEPTED", StringComparison.OrdinalIgnoreCase))
                {
                    tran.Rollback();
                    TempData["Error"] =
                        "Only an accepted quote can be converted to an order.";

                    return RedirectToPage(
                        "/Quotes/Details",
                        new { id = quoteId });
                }

                // Recomputes the subtotal from QuoteLines as quantity times price less percent
                // discount, a null discount counting as none; e.g. 2 × 50.00 with 10 off gives
                // 90.00.
                var serverSubtotal =
    await con.QueryFirstAsync(@"
SELECT
    SUM(
        l.Quantity *
        l.UnitPrice *
        (1 - ISNULL(l.DiscountPercent, 0) / 100)
    ) AS Subtotal
FROM QuoteLines l
WHERE l.QuoteId = @QuoteId",
        new { QuoteId = quoteId },
        tran);

                decimal subtotal =
    Math.Round(serverSubtotal.Subtotal, 2, MidpointRounding.AwayFromZero);

                // Tax uses the quote's own percent on the rounded subtotal, rounded half away from
                // zero: 90.00 at 5 gives 4.50, total 94.50.
                decimal tax =
    Math.Round(subtotal * quote.TaxPercent / 100,
               2,
               MidpointRounding.AwayFromZero);

                decimal total =
    Math.Round(subtotal + tax, 2, MidpointRounding.AwayFromZero);

                decimal quoteGrandTotal =
    Math.Round((decimal)quote.GrandTotal, 2, MidpointRounding.AwayFromZero);

                // Any difference from the stored grand total after rounding, even one cent, means
                // the lines no longer match the quote's saved totals, so the order is refused.
                // Delivery charge is not part of this comparison.
                if (total != quoteGrandTotal)
                {
                    tran.Rollback();
                    TempData["Error"] =
                    "Quote was modified. Please save the quote before creating order.";

                    return RedirectToPage(
                        "/Quotes/Details",
                        new { id = quoteId }
                    );
                }



                // ===============================
                // GENERATE ORDER NUMBER
                // ===============================
                decimal entered =
    Math.Round(total + DeliveryCharge,
               2,
               MidpointRounding.AwayFromZero);
                // The number is ORD- plus the next Seq_ORDER value padded to nine digits, e.g. 42
                // gives ORD-000000042; a sequence value taken here is not given back by a later
                // rollback. The header inserted next keeps the quote's subtotal, tax percent and
                // tax amount, stores the rounded total plus delivery charge as its grand total,
                // starts in status NEW and returns its id through OUTPUT INSERTED.OrderId.
                var newOrderNo =
                    await con.ExecuteScalarAsync<string>(
                        @"
SELECT
    'ORD-' +
    RIGHT(
        '000000000' +
        CAST(NEXT VALUE FOR Seq_ORDER AS VARCHAR),
        9
    )",
                        transaction: tran);

                // ===============================
                // INSERT ORDER HEADER
                // ===============================

                orderId =
                    await con.ExecuteScalarAsync<long>(@"
INSERT INTO OrderHeaders
(
    OrderNumber,
    OrderDate,
    ExpectedDeliveryDate,
    PaymentTerms,
    CustomerPO,
    DeliveryTerms,
    Notes,
    Status,
    QuoteId,
    CompanyId,
    CustomerId,
    Subtotal,
    TaxPercent,
    TaxAmount,
  DeliveryAmount,
    GrandTotal,
    Currency,
    SalesPerson,
    ShippingAddress
)
OUTPUT INSERTED.OrderId
VALUES
(
    @OrderNumber,
    SYSUTCDATETIME(),
    @DeliveryDate,
    @PaymentTerms,
    @CustomerPO,
    @DeliveryTerms,
    @Notes,
    'NEW',
    @QuoteId,
    @CompanyId,
    @CustomerId,
    @Subtotal,
    @TaxPercent,
    @TaxAmount,
    @DeliveryCharge,
    @GrandTotal,
    @Currency,
    @SalesPerson,
    @ShippingAddress
)",
                    new
                    {
                        OrderNumber = newOrderNo,

                        OrderDate = OrderDate,
                        DeliveryDate = DeliveryDate,

                        PaymentTerms = PaymentTerms,
                        CustomerPO = CustomerPO,
                        DeliveryTerms = quote.DeliveryTerms,

                        Notes = Notes,

                        QuoteId = quote.QuoteId,

                        CompanyId = quote.CompanyId,
                        CustomerId = quote.CustomerId,

                        Subtotal = quote.Subtotal,
                        TaxPercent = quote.TaxPercent,
                        TaxAmount = quote.TaxAmount,
                        DeliveryCharge = DeliveryCharge,
                        GrandTotal = entered,

                        Currency = quote.Currency,
                        SalesPerson = quote.SalesPerson,
                        ShippingAddress = quote.ShippingAddress
                    },
                    tran);

                // ===============================
                // INSERT ORDER LINES
                // ===============================

                await con.ExecuteAsync(@"
INSERT INTO OrderLines
(
    OrderId,
    ItemId,
    Quantity,
    UnitPrice,
    DiscountPercent
)
SELECT
    @OrderId,
    ItemId,
    Quantity,
    UnitPrice,
    DiscountPercent
FROM QuoteLines
WHERE QuoteId = @QuoteId",
    new
    {
        OrderId = orderId,
        QuoteId = quoteId
    },
     tran);

                // Runs after the quote lines are copied into OrderLines under the new id. Closes
                // the RFQ the quote came from unless that RFQ is cancelled; a quote with no RFQ
                // matches no row and changes nothing.
                await con.ExecuteAsync(@"
UPDATE RFQ
SET Status = 'CLOSED'
WHERE RFQId = (
    SELECT RFQId
    FROM QuoteHeaders
    WHERE QuoteId = @QuoteId
)
AND Status <> 'CANCELLED'",
    new { QuoteId = quoteId },
    tran);

                // None of the inserts or the RFQ update are visible to other sessions until here.
                tran.Commit();

                return RedirectToPage(
                    "/Orders/Details",
                    new { id = orderId });
            }
            catch
            {
                // Rolls back on any failure and rethrows the same exception to the caller.
                tran.Rollback();
                throw;
            }
        }
    }
}
