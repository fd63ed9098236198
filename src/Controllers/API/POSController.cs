/*
 * Serves a point-of-sale screen over HTTP by reading and writing a SQL Server database through
 * Dapper, and most queries are limited to the company id parsed from the caller's "CompanyId"
 * claim. Lookup endpoints fill the cart: customers, items by barcode or text, payment methods,
 * sales people and currency. CreateSale writes the order header, its lines and the stock
 * reductions in one transaction. It then passes the order id to the invoice service and, for
 * walk-in sales, records a payment and marks the invoice paid and the order delivered.
 * CompleteReturn reprices lines from the invoice, writes return lines, raises the returned
 * quantities and restocks, all in one transaction. The hold endpoints save a cart as JSON, list
 * open holds and fetch one back, and CreateSale closes a hold once the sale is done.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using System.Security.Claims;

namespace TalriVan.Controllers.API
{
    /// <summary>
    /// ApiController makes the body parameters of the POST actions bind from JSON and answers
    /// invalid model state with a 400 before the action runs; every route is prefixed with api/pos.
    /// </summary>
    [ApiController]
    [Route("api/pos")]
    public class POSController : ControllerBase
    {
        /// <summary>
        /// Used only to read the "B2BDB" connection string; every action builds and disposes its
        /// own SqlConnection from it.
        /// </summary>
        private readonly IConfiguration _config;
        private readonly IPOSService _posService;
        /// <summary>
        /// Called once per sale in CreateSale, after the order transaction commits, to turn the
        /// order into an invoice and return the new invoice id.
        /// </summary>
        private readonly InvoiceService _invoiceService;
        /// <summary>
        /// Produces the PDF bytes that Receipt streams back; it is given the invoice, company,
        /// currency and time zone.
        /// </summary>
        private readonly POSReceiptPdfService _receiptService;

        public POSController(
            IConfiguration config,
            IPOSService posService,
            InvoiceService invoiceService,
            POSReceiptPdfService receiptService)
        {
            _config = config;
            _posService = posService;
            _invoiceService = invoiceService;
            _receiptService = receiptService;
        }

        // CUSTOMER SEARCH
        [HttpGet("customers/search")]
        public async Task<IActionResult> SearchCustomers(string term = "")
        {
            // Dapper opens a closed connection for each query and closes it again afterwards, so
            // no explicit OpenAsync is needed here; the using disposes the connection when the
            // method ends.
            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            var companyClaim =
            User.FindFirst("CompanyId");

            // Without the claim the request gets 401 before any query runs, because all data is
            // filtered by company.
            if (companyClaim == null)
                return Unauthorized();

            // long.Parse throws a FormatException if the claim value is not a whole number, so
            // this action and the others like it fail rather than fall back to a default company.
            var companyId =
            long.Parse(companyClaim.Value);

            // The term defaults to an empty string, which makes the pattern '%%' and returns every
            // active customer of the company in name order.
            const string sql = @"
SELECT     CustomerId,
    CustomerName
FROM Customers
WHERE CompanyId = @CompanyId
AND Status = 'ACTIVE'
AND CustomerName LIKE '%' + @term + '%'
ORDER BY CustomerName";

            // Each row comes back as a dynamic object holding only CustomerId and CustomerName.
            var result =
            await con.QueryAsync(sql, new
            {
                CompanyId = companyId,
                term
            });

            return Ok(result);
        }

        // ============================================================
        // GET COMPANY CURRENCY
        // ============================================================

        [HttpGet("currency")]
        public async Task<IActionResult> GetCurrency()
        {
            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            var companyClaim =
                User.FindFirst("CompanyId");

            if (companyClaim == null)
                return Unauthorized();

            long companyId =
                long.Parse(companyClaim.Value);

            // The currency comes from the company's Country matched to Currencies.CountryCode;
            // ExecuteScalar takes the first column of the first row, so with no match the value is
            // null, and with several matches one unordered row wins.
            const string sql = @"
SELECT c.CurrencyCode
FROM Companies co
JOIN Currencies c
    ON c.CountryCode = co.Country
WHERE co.CompanyId = @CompanyId";

            var currency =
                await con.ExecuteScalarAsync<string>(
                    sql,
                    new { CompanyId = companyId });

            return Ok(currency);
        }


        // ============================================================
        // GET PAYMENT METHODS
        // ============================================================

        [HttpGet("paymentmethods")]
        public async Task<IActionResult> GetPaymentMethods()
        {
            using var con =
            new SqlConnection(
            _config.GetConnectionString("B2BDB"));

            // Not filtered by company: every active payment method is listed, sorted by name.
            const string sql = @"
SELECT
    PaymentMethodId,
    MethodName
FROM PaymentMethods
WHERE IsActive = 1
ORDER BY MethodName";

            var result =
            await con.QueryAsync(sql);

            return Ok(result);
        }

        // ============================================================
        // GET SALES PERSONS
        // ============================================================
        [HttpGet("salespersons")]
        public async Task<IActionResult> GetSalesPersons()
        {
            using var con =
            new SqlConnection(
            _config.GetConnectionString("B2BDB"));

            var companyClaim =
            User.FindFirst("CompanyId");

            if (companyClaim == null)
                return Unauthorized();

            long companyId =
            long.Parse(companyClaim.Value);

            // Only active users whose Role is exactly 'SALES' are offered as sales people.
            const string sql = @"
SELECT
    UserId,
    FullName
FROM Users
WHERE CompanyId = @CompanyId
AND Status = 'ACTIVE'
AND Role = 'SALES'
ORDER BY FullName";

            var result =
            await con.QueryAsync(
            sql,
            new { CompanyId = companyId });

            return Ok(result);
        }


        [HttpGet("items/search")]
        public async Task<IActionResult> SearchItems(string term)
        {
            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            // A null term stays null. It then skips the barcode branch, and in the LIKE search SQL
            // Server's default null concatenation turns the pattern into NULL, which matches no
            // rows.
            term = term?.Trim();

            var companyClaim =
                User.FindFirst("CompanyId");

            if (companyClaim == null)
                return Unauthorized();

            long companyId =
                long.Parse(companyClaim.Value);

            // BARCODE SEARCH
            if (!string.IsNullOrWhiteSpace(term)
                && term.All(char.IsDigit)
                && term.Length >= 8)
            {
                // A barcode lookup returns only exact matches, possibly an empty list, and does
                // not fall back to the text search; unlike the text search it also returns
                // ImageUrl.
                const string barcodeSql = @"
SELECT
    ItemId,
    SKU,
    ItemName,
    Barcode,
    TaxPercent,
    DiscountPercent,
    DefaultPrice AS SellingPrice,
    ImageUrl
FROM Items
WHERE CompanyId = @CompanyId
AND IsActive = 1
AND Barcode = @term";

                var barcodeResult =
                    await con.QueryAsync(
                        barcodeSql,
                        new
                        {
                            CompanyId = companyId,
                            term
                        });

                return Ok(barcodeResult);
            }

            // NORMAL SEARCH
            const string sql = @"
SELECT
    ItemId,
    SKU,
    ItemName,
    Barcode,
    TaxPercent,
    DiscountPercent,
    DefaultPrice AS SellingPrice
FROM Items
WHERE CompanyId = @CompanyId
AND IsActive = 1
AND
(
    SKU LIKE '%' + @term + '%'
 OR ItemName LIKE '%' + @term + '%'
)
ORDER BY ItemName";

            // The text search matches the term anywhere in either the SKU or the item name, over
            // active items of the company, ordered by name.
            var result =
                await con.QueryAsync(
                    sql,
                    new
                    {
                        CompanyId = companyId,
                        term
                    });

            return Ok(result);
        }

        [HttpGet("items/all")]
        public async Task<IActionResult> GetAllItems()
        {
            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            var companyClaim =
                User.FindFirst("CompanyId");

            if (companyClaim == null)
                return Unauthorized();

            long companyId =
                long.Parse(companyClaim.Value);

            // Unlike the searches, this list also leaves out rows with IsDeleted set, and it
            // includes ImageUrl for the item grid.
            const string sql = @"
SELECT
    ItemId,
    SKU,
    ItemName,
    TaxPercent,
    DiscountPercent,
    DefaultPrice AS SellingPrice,
    ImageUrl
FROM Items
WHERE CompanyId = @CompanyId
AND IsActive = 1
AND IsDeleted = 0
ORDER BY ItemName";

            var result =
                await con.QueryAsync(
                sql,
                new { CompanyId = companyId });

            return Ok(result);
        }

        [HttpGet("item/{id}")]
        public async Task<IActionResult> GetItem(long id)
        {
            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            var companyClaim =
                User.FindFirst("CompanyId");

            if (companyClaim == null)
                return Unauthorized();

            long companyId =
                long.Parse(companyClaim.Value);

            // Filtering on both id and company makes another company's item id look like a missing
            // item; there is no IsActive check, so an inactive item is still returned by id.
            const string sql = @"
SELECT
    ItemId,
    SKU,
    ItemName,
   TaxPercent,
    DiscountPercent,
     DefaultPrice AS SellingPrice
FROM Items
WHERE ItemId = @id
AND CompanyId = @CompanyId";

            var item =
                await con.QueryFirstOrDefaultAsync(
                    sql,
                    new { id, CompanyId = companyId });

            // QueryFirstOrDefaultAsync yields null when no row matches, which becomes a 404.
            if (item == null)
                return NotFound();

            return Ok(item);
        }

        // ============================================================
        // CREATE SALE
        // ============================================================

        [HttpPost("create")]
        public async Task<IActionResult> CreateSale(
        [FromBody] POSSaleViewModel model)
        {
            // An empty cart is rejected before any database work.
            if (model == null || model.Items.Count == 0)
                return BadRequest("Cart empty");

            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            var companyClaim =
            User.FindFirst("CompanyId");

            if (companyClaim == null)
                return Unauthorized();

            long companyId =
            long.Parse(companyClaim.Value);

            // The walk-in customer is found by the fixed name 'Walk-In Customer' with ACTIVE
            // status in the caller's company; if several rows match, ExecuteScalar takes the first
            // one returned.
            long? walkInCustomerId =
            await con.ExecuteScalarAsync<long?>(
            @"
SELECT CustomerId
FROM Customers
WHERE CompanyId = @CompanyId
AND CustomerName = 'Walk-In Customer'
AND Status = 'ACTIVE'",
            new
            {
                CompanyId = companyId
            });

            // A sale counts as walk-in when no customer is sent or when the sent id is the walk-in
            // customer's id; walk-in sales are the only ones paid automatically further down.
            bool isWalkIn =
            model.CustomerId == null ||
            model.CustomerId == walkInCustomerId;

            // Every sale, walk-in or not, needs the walk-in customer to exist, because its id is
            // the fallback CustomerId for the order and the payment.
            if (walkInCustomerId == null)
                return BadRequest("Walk-In Customer not configured.");

            // A named customer only has to exist in the caller's company; its Status is not
            // checked here.
            if (!isWalkIn && await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(1)
FROM Customers
WHERE CustomerId = @CustomerId
AND CompanyId = @CompanyId",
            new
            {
                model.CustomerId,
                CompanyId = companyId
            }) == 0)
                return BadRequest("Customer not found.");

            // ------------------- CALCULATIONS -------------------

            decimal subtotal = 0;
            decimal discountTotal = 0;
            decimal taxTotal = 0;

            // Each line's discount applies to qty × price, and tax applies to the discounted
            // amount. For example, with Qty 2, UnitPrice 50, 10% discount and 5% tax: gross 100,
            // discount 10, net 90, tax 4.5. Decimal arithmetic is used and nothing is rounded.
            foreach (var item in model.Items)
            {
                decimal grossLine = item.Qty * item.UnitPrice;

                decimal discountAmount =
                    grossLine * item.DiscountPercent / 100;

                decimal netLine = grossLine - discountAmount;

                decimal tax =
                    netLine * item.TaxPercent / 100;

                subtotal += grossLine;
                discountTotal += discountAmount;
                taxTotal += tax;
            }

            // Continuing the example: subtotal 100 − discount 10 + tax 4.5 gives 94.5. The
            // Subtotal stored on the header is the gross before discount, so the discount only
            // shows up in GrandTotal.
            decimal grandTotal =
                subtotal - discountTotal + taxTotal;

            // Get PaymentMethod Name

            string? paymentMethod = null;

            // The payment method is looked up only for walk-in sales, where its name goes on the
            // automatic payment. Named-customer sales skip this check, and their invoices are left
            // as the invoice service creates them.
            if (isWalkIn)
            {
                paymentMethod =
                await con.ExecuteScalarAsync<string>(
                @"
SELECT MethodName
FROM PaymentMethods
WHERE PaymentMethodId = @PaymentMethodId
AND IsActive = 1",
                new
                {
                    PaymentMethodId =
                    model.PaymentMethodId
                });

                if (string.IsNullOrEmpty(paymentMethod))
                    return BadRequest("Invalid payment method.");
            }

            // ------------------- ORDER CREATION -------------------

            long nextOrder = await con.ExecuteScalarAsync<long>(
            "SELECT NEXT VALUE FOR Seq_ORDER");

            // The sequence value is padded to nine digits, so 42 becomes "ORD-000000042", and
            // larger values print in full. The sequence is read before the transaction, so its
            // value is used up even if the sale is rejected later.
            string orderNumber =
                $"ORD-{nextOrder:000000000}";

            // GET CURRENCY

            string currency =
            await con.ExecuteScalarAsync<string>(
            @"
SELECT c.CurrencyCode
FROM Currencies c
JOIN Companies co
    ON c.CountryCode = co.Country
WHERE co.CompanyId = @CompanyId",
            new
            {
                CompanyId = companyId
            });

            // get sales person name 
            string? salesPersonName = null;

            // The sales person's name, not the id, goes into OrderHeaders.SalesPerson; an id
            // unknown in the company gives a null name instead of an error.
            if (model.SalesPersonId != null)
            {
                salesPersonName =
                await con.ExecuteScalarAsync<string>(
                @"
SELECT FullName
FROM Users
WHERE UserId = @UserId
AND CompanyId = @CompanyId",
                new
                {
                    UserId =
                    model.SalesPersonId,
                    CompanyId = companyId
                });
            }

            // The connection must be opened explicitly before BeginTransaction; the earlier Dapper
            // calls opened and closed it on their own.
            await con.OpenAsync();

            // The transaction covers the header, the lines and the stock changes. Disposing it
            // without Commit rolls it back, so the 400 responses returned from inside the line
            // loop also undo the header and any lines already written.
            using var tran = con.BeginTransaction();

            // New orders start with status 'NEW' and UTC timestamps, and OUTPUT INSERTED.OrderId
            // hands back the new key as the scalar result.
            const string orderHeaderSql = @"
INSERT INTO OrderHeaders
(
    OrderNumber,
    CustomerId,
    CompanyId,
 SalesPerson,
    OrderDate,
    Status,
    Currency,
    Subtotal,
    TaxAmount,
    GrandTotal,
    CreatedAt
)
OUTPUT INSERTED.OrderId
VALUES
(
    @OrderNumber,
    @CustomerId,
    @CompanyId,
@SalesPerson,
    SYSUTCDATETIME(),
    'NEW',
    @Currency,
    @Subtotal,
    @TaxAmount,
    @GrandTotal,
    SYSUTCDATETIME()
)";

            // A missing CustomerId falls back to the walk-in customer; the totals are the ones
            // summed over all lines above.
            long orderId = await con.ExecuteScalarAsync<long>(
            orderHeaderSql,
            new
            {
                OrderNumber = orderNumber,
                CustomerId = model.CustomerId ?? walkInCustomerId.Value,
                CompanyId = companyId,
                SalesPerson = salesPersonName,
                Currency = currency,
                Subtotal = subtotal,
                TaxAmount = taxTotal,
                GrandTotal = grandTotal
            },
            transaction: tran);

            // ------------------- ORDER LINES + STOCK -------------------

            foreach (var item in model.Items)
            {
                // The line figures repeat the header formula, so the LineTotal values add up to
                // the header GrandTotal; in the earlier example LineTotal is 90 + 4.5 = 94.5.
                decimal gross = item.Qty * item.UnitPrice;
                decimal discount = gross * item.DiscountPercent / 100;
                decimal net = gross - discount;
                decimal tax = net * item.TaxPercent / 100;
                decimal lineTotal = net + tax;

                // DeliveredQty is set to the ordered quantity because the goods leave the counter
                // with the sale.
                const string lineSql = @"
INSERT INTO OrderLines
(
    OrderId,
    ItemId,
    Quantity,
    UnitPrice,
    DiscountPercent,
    TaxPercent,
    TaxAmount,
    LineTotal,
    DeliveredQty
)
VALUES
(
    @OrderId,
    @ItemId,
    @Quantity,
    @UnitPrice,
    @DiscountPercent,
    @TaxPercent,
    @TaxAmount,
    @LineTotal,
    @Quantity
)";

                // Every command after BeginTransaction has to pass transaction: tran; SqlClient
                // refuses to run a command on a connection with a pending local transaction unless
                // that transaction is attached.
                await con.ExecuteAsync(
                    lineSql,
                    new
                    {
                        OrderId = orderId,
                        item.ItemId,
                        Quantity = item.Qty,
                        UnitPrice = item.UnitPrice,
                        item.DiscountPercent,
                        item.TaxPercent,
                        TaxAmount = tax,
                        LineTotal = lineTotal
                    },
                    transaction: tran);

                // CHECK TOTAL STOCK

                const string totalStockSql = @"
SELECT SUM(AvailableQty)
FROM InventoryStocks
WHERE CompanyId = @CompanyId
AND ItemId = @ItemId
AND IsActive = 1";

                // The total is summed over all active stock rows of the item, so the check runs
                // against the company-wide quantity and not against a single row.
                var availableStock =
                await con.ExecuteScalarAsync<decimal?>(
                    totalStockSql,
                    new
                    {
                        CompanyId = companyId,
                        item.ItemId
                    },
                    transaction: tran);

                // A null sum means there are no active stock rows for the item at all; returning
                // here rolls the whole order back when the transaction is disposed.
                if (availableStock == null)
                    return BadRequest(
                    $"No inventory record found for ItemId {item.ItemId}");

                // For example, 3 available against a request for 5 gives "Insufficient stock.
                // Available: 3", and nothing from this sale is kept.
                if (availableStock < item.Qty)
                    return BadRequest(
                    $"Insufficient stock. Available: {availableStock}");

                // STOCK UPDATE ACROSS ROWS

                const string fifoStockSql = @"
WITH StockRows AS
(
    SELECT
        InventoryStockId,
        AvailableQty,
        SUM(AvailableQty) OVER
        (
            ORDER BY AvailableQty DESC, InventoryStockId
            ROWS UNBOUNDED PRECEDING
        ) - AvailableQty AS PriorQty
    FROM InventoryStocks
    WHERE CompanyId = @CompanyId
    AND ItemId = @ItemId
    AND IsActive = 1
    AND AvailableQty > 0
)
UPDATE s
SET AvailableQty =
    s.AvailableQty -
    CASE
        WHEN r.PriorQty + r.AvailableQty <= @Qty
            THEN r.AvailableQty
        ELSE @Qty - r.PriorQty
    END,
    UpdatedAt = SYSUTCDATETIME()
FROM InventoryStocks s
JOIN StockRows r
    ON r.InventoryStockId = s.InventoryStockId
WHERE r.PriorQty < @Qty";

                // Stock is taken from the rows in order of largest AvailableQty first, with ties
                // broken by id; PriorQty is the sum held by the rows ahead of each one. For
                // example, with rows of 5, 3 and 2 and Qty 7, the first row drops to 0 and the
                // second gives up 7 − 5 = 2 and drops to 1. The third has PriorQty 8, which is not
                // below 7, so it is untouched.
                await con.ExecuteAsync(
                    fifoStockSql,
                    new
                    {
                        CompanyId = companyId,
                        item.ItemId,
                        Qty = item.Qty
                    },
                    transaction: tran);

            }

            // doing instant billing 

            tran.Commit();

            // ------------------- INVOICE CREATION -------------------

            long generatedInvoiceId =
            await _invoiceService.GenerateInvoiceFromOrder(
            companyId,
            orderId);

            // ------------------- AUTO PAYMENT FOR WALK-IN -------------------

            if (isWalkIn)
            {
                // Mark Invoice as Paid

                await con.ExecuteAsync(
                @"
UPDATE InvoiceHeaders
SET
    PaymentStatus='PAID',
    Status='PAID',
    PaidAmount=GrandTotal,
    BalanceAmount=0,
    UpdatedAt=SYSUTCDATETIME()
WHERE InvoiceId=@InvoiceId",
                new
                {
                    InvoiceId = generatedInvoiceId
                });

                // Mark Order Delivered

                await con.ExecuteAsync(
                @"
UPDATE OrderHeaders
SET
    Status='DELIVERED'
WHERE OrderId=@OrderId",
                new
                {
                    OrderId = orderId
                });

                // Create Payment

                long paymentSequence =
                await con.ExecuteScalarAsync<long>(
                "SELECT NEXT VALUE FOR Seq_PAYMENT");

                // The payment sequence is padded to eight digits, one fewer than order and return
                // numbers, so 7 becomes "PAY-00000007".
                string paymentNumber =
                $"PAY-{paymentSequence:00000000}";

                // The automatic payment and the status updates around it run after Commit with no
                // transaction, so each statement takes effect on its own. The payment stores the
                // invoice id as ReferenceNumber, the sales person id (possibly null) as CreatedBy,
                // and the grand total as Amount; the allocation then ties the full amount to the
                // same invoice.
                long paymentId =
                await con.ExecuteScalarAsync<long>(
                @"
INSERT INTO CustomerPayments
(
    CompanyId,
    CustomerId,
    PaymentDate,
    Amount,
    Currency,
    PaymentMethod,
    ReferenceNumber,
    Notes,
    CreatedBy,
    CreatedAt,
    PaymentNumber,
    Status
)
OUTPUT INSERTED.CustomerPaymentId
VALUES
(
    @CompanyId,
    @CustomerId,
    SYSUTCDATETIME(),
    @Amount,
    @Currency,
    @PaymentMethod,
    @InvoiceId,
    'Auto payment for Walk-In POS Sale',
    @CreatedBy,
    SYSUTCDATETIME(),
    @PaymentNumber,
    'COMPLETED'
)",
                new
                {
                    CompanyId = companyId,

                    CustomerId =
                    walkInCustomerId.Value,

                    Amount =
                    grandTotal,

                    Currency =
                    currency,

                    PaymentMethod =
                    paymentMethod,

                    InvoiceId =
                    generatedInvoiceId,

                    PaymentNumber = paymentNumber,

                    CreatedBy = model.SalesPersonId,

                });

                // Allocate Payment

                await con.ExecuteAsync(
                @"
INSERT INTO CustomerPaymentAllocations
(
    CustomerPaymentId,
    InvoiceId,
    AllocatedAmount
)
VALUES
(
    @PaymentId,
    @InvoiceId,
    @Amount
)",
                new
                {
                    PaymentId =
                    paymentId,

                    InvoiceId =
                    generatedInvoiceId,

                    Amount =
                    grandTotal
                });

            }

            // Finishing a sale that started as a held bill sets that hold to COMPLETED, which
            // removes it from GetHeldBills because that list shows only the 'HOLD' status.
            if (model.HoldBillId != null &&
           model.HoldBillId > 0)
            {
                await con.ExecuteAsync(
                @"
UPDATE POSHoldBills
SET Status = 'COMPLETED'
WHERE HoldBillId = @HoldBillId
AND CompanyId = @CompanyId",
                new
                {
                    model.HoldBillId,
                    CompanyId = companyId
                });
            }

            // Despite its name, this variable holds the invoice number that the invoice service
            // assigned, read back so the client can show it.
            var pdf = await con.ExecuteScalarAsync<string>(
                @"
SELECT InvoiceNumber
FROM InvoiceHeaders
WHERE InvoiceId=@InvoiceId",
                new { InvoiceId = generatedInvoiceId });

            // The client receives both ids and both numbers; the invoice id is the one the receipt
            // endpoint expects.
            return Ok(new
            {
                Success = true,
                OrderId = orderId,
                InvoiceId = generatedInvoiceId,
                InvoiceNumber = pdf,
                OrderNumber = orderNumber
            });
        }

        //----------// RETURN BILL CODES ----------//


        [HttpPost("return")]
        public async Task<IActionResult> CompleteReturn(
        [FromBody] POSSaleViewModel model)
        {
            // Unlike a sale, a return does everything below inside one transaction that is opened
            // up front.
            if (model == null || model.Items.Count == 0)
                return BadRequest("No items selected.");

            using var con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

            // Opened explicitly because BeginTransaction requires an open connection.
            await con.OpenAsync();

            using var tran = con.BeginTransaction();

            // Any exception inside the block, including a missing claim (the null-forgiving access
            // then throws) and an over-return, rolls back and comes back as a 400 carrying the
            // exception message. The early BadRequest returns leave without Rollback, and the
            // disposed transaction undoes their work.
            try
            {
                long companyId =
                    long.Parse(
                        User.FindFirst("CompanyId")!.Value);

                // ================= RETURN NUMBER GENERATION =================

                long nextRet =
                    await con.ExecuteScalarAsync<long>(
                        "SELECT NEXT VALUE FOR Seq_RETURN",transaction: tran);

                // Same nine-digit padding as orders, for example "RET-000000005"; the sequence is
                // read on the transaction, but its value is used up even after a rollback.
                string returnNumber =
                    $"RET-{nextRet:000000000}";

                // ================= PRICES AS SOLD =================
                // Price and discount come from the invoice line and tax from the item, as the
                // return search shows them, not from the request.
                foreach (var item in model.Items)
                {
                    (item.UnitPrice, item.DiscountPercent, item.TaxPercent) =
                        await con.QuerySingleOrDefaultAsync<(decimal, decimal, decimal)>(
                            @"
SELECT il.UnitPrice, ISNULL(il.DiscountPercent,0), ISNULL(i.TaxPercent,0)
FROM InvoiceLines il
INNER JOIN InvoiceHeaders ih
    ON ih.InvoiceId = il.InvoiceId
INNER JOIN Items i
    ON i.ItemId = TRY_CAST(il.ItemCode AS BIGINT)
WHERE il.InvoiceLineId=@InvoiceLineId
AND ih.CompanyId=@CompanyId",
                            new
                            {
                                InvoiceLineId = item.InvoiceLineId,
                                CompanyId = companyId
                            },
                            transaction: tran);
                }

                // ================= CALCULATE RETURN TOTAL =================
                decimal returnTotal = model.Items.Sum(x =>
                {
                    // The prices come from the overwrite loop above, so the request's own price
                    // fields do not count. A line id the lookup did not find has zero price,
                    // discount and tax and adds nothing here; the line loop later rejects it.
                    // Example: Qty 1 at 50 with 10% discount and 5% tax gives 45 + 2.25 = 47.25.
                    decimal gross = x.Qty * x.UnitPrice;
                    decimal discount = gross * x.DiscountPercent / 100;
                    decimal net = gross - discount;

                    decimal tax = net * x.TaxPercent / 100;

                    return net + tax;
                });

                // ================= INSERT RETURN HEADER =================

                const string retHeaderSql = @"
INSERT INTO POSReturnHeaders
(
    ReturnNumber,
    CompanyId,
    InvoiceId,
    CustomerId,
    ReturnDate,
    Subtotal,
    TaxAmount,
    GrandTotal,
    CreatedBy
)
OUTPUT INSERTED.ReturnId
VALUES
(
    @ReturnNumber,
    @CompanyId,
    @InvoiceId,
    @CustomerId,
    SYSUTCDATETIME(),
    @GrandTotal,
    0,
    @GrandTotal,
    @CreatedBy
)";

                // The header stores the tax-inclusive return total as both Subtotal and
                // GrandTotal, with TaxAmount fixed at 0. InvoiceId and CustomerId are written as
                // the request sent them.
                long returnId =
                    await con.ExecuteScalarAsync<long>(
                        retHeaderSql,
                        new
                        {
                            ReturnNumber = returnNumber,
                            CompanyId = companyId,
                            model.InvoiceId,
                            CustomerId = model.CustomerId,
                            GrandTotal = returnTotal,
                            CreatedBy = model.SalesPersonId
                        },
                        transaction: tran);

                // ================= RETURN LINES =================

                foreach (var item in model.Items)
                {
                    // This check runs after the header insert, so leaving here discards the header
                    // along with everything else when the transaction is disposed.
                    if (item.InvoiceLineId <= 0)
                        return BadRequest(
                            "InvoiceLineId is missing from request.");

                    // QuerySingleOrDefaultAsync on a value tuple yields (0, 0) when no line
                    // matches the id in the caller's company, and the next check uses that as the
                    // not-found signal.
                    var line =
                        await con.QuerySingleOrDefaultAsync<(decimal SoldQty, decimal ReturnedQty)>(
                            @"
SELECT il.Qty, il.ReturnedQty
FROM InvoiceLines il
INNER JOIN InvoiceHeaders ih
    ON ih.InvoiceId = il.InvoiceId
WHERE il.InvoiceLineId=@InvoiceLineId
AND ih.CompanyId=@CompanyId",
                            new
                            {
                                InvoiceLineId = item.InvoiceLineId,
                                CompanyId = companyId
                            },
                            transaction: tran);

                    // A real invoice line with both sold and returned quantity of zero would also
                    // be reported as not found.
                    if (line.SoldQty == 0 &&
                        line.ReturnedQty == 0)
                        return BadRequest(
                            $"InvoiceLine not found. InvoiceLineId = {item.InvoiceLineId}");

                    // The cumulative return may not exceed the sold quantity. For example, sold 5
                    // and already returned 2 allows at most 3 more, so a request for 4 gives 6 > 5
                    // and throws, which rolls back the whole return.
                    if ((line.ReturnedQty + item.Qty) > line.SoldQty)
                        throw new Exception(
                            "Return quantity exceeds sold quantity.");

                    // Recomputed with the same formula as the total above, so the LineTotal values
                    // of the return lines sum to the header GrandTotal.
                    decimal gross =
                        item.Qty * item.UnitPrice;

                    decimal discount =
                        gross * item.DiscountPercent / 100;

                    decimal net =
                        gross - discount;

                    decimal tax =
                        net * item.TaxPercent / 100;

                    decimal lineInclusive =
                        net + tax;

                    const string lineSql = @"
INSERT INTO POSReturnLines
(
    ReturnId,
    InvoiceLineId,
    ItemId,
    Qty,
    UnitPrice,
    DiscountPercent,
    TaxPercent,
    TaxAmount,
    LineTotal
)
VALUES
(
    @ReturnId,
    @InvoiceLineId,
    @ItemId,
    @Qty,
    @UnitPrice,
  @DiscountPercent,
@TaxPercent,
@TaxAmount,
@LineTotal
)";

                    // After this insert the invoice line's ReturnedQty rises by the quantity. The
                    // whole quantity then goes back to the item's stock row with the lowest
                    // InventoryStockId, whether or not that row is active; an item with no stock
                    // rows is restocked nowhere and no error is raised.
                    await con.ExecuteAsync(
                        lineSql,
                        new
                        {
                            ReturnId = returnId,
                            InvoiceLineId = item.InvoiceLineId,
                            item.ItemId,
                            Qty = item.Qty,
                            item.UnitPrice,
                            item.DiscountPercent,
                            item.TaxPercent,
                            TaxAmount = tax,
                            LineTotal = lineInclusive
                        },
                        transaction: tran);

                    // Update returned qty

                    await con.ExecuteAsync(
                        @"
UPDATE InvoiceLines
SET ReturnedQty = ReturnedQty + @Qty
WHERE InvoiceLineId=@InvoiceLineId",
                        new
                        {
                            item.Qty,
                            InvoiceLineId = item.InvoiceLineId
                        },
                        transaction: tran);

                    // Update inventory

                    await con.ExecuteAsync(
                        @"
UPDATE InventoryStocks
SET AvailableQty = AvailableQty + @Qty,
    UpdatedAt = SYSUTCDATETIME()
WHERE InventoryStockId =
(
    SELECT TOP 1 InventoryStockId
    FROM InventoryStocks
    WHERE CompanyId=@CompanyId
      AND ItemId=@ItemId
    ORDER BY InventoryStockId
)",
                        new
                        {
                            CompanyId = companyId,
                            item.ItemId,
                            item.Qty
                        },
                        transaction: tran);

                }

                // Commit makes the header, the lines, the returned quantities and the stock
                // changes visible together.
                tran.Commit();

                return Ok(new
                {
                    Success = true,
                    ReturnNumber = returnNumber
                });


            }
            catch (Exception ex)
            {
                // Rollback here undoes every statement run on the transaction so far, including
                // the header insert.
                tran.Rollback();
                // The exception text goes back to the client as the 400 body, for example "Return
                // quantity exceeds sold quantity."
                return BadRequest(ex.Message);
            }
        }

        // ============================================================
        // SALES RECEIPT
        // ============================================================
        [HttpGet("receipt/{invoiceId}")]
        public async Task<IActionResult> Receipt(
    long invoiceId)
        {
            // The claim is checked before anything else, since the invoice and company lookups
            // both depend on it.
            var companyClaim =
        User.FindFirst("CompanyId");

            if (companyClaim == null)
                return Unauthorized();

            long companyId =
            long.Parse(companyClaim.Value);

            using var con =
            new SqlConnection(
            _config.GetConnectionString("B2BDB"));

            // GET CURRENCY

            var currency =
            await con.ExecuteScalarAsync<string>(
            @"
SELECT Currency
FROM InvoiceHeaders
WHERE InvoiceId=@InvoiceId
AND CompanyId=@CompanyId",
            new { invoiceId, CompanyId = companyId });

            // The company's TimeZoneId is passed to the receipt service together with the invoice
            // currency; a currency lookup that finds no invoice in this company passes null.
            var timeZoneId =
await con.ExecuteScalarAsync<string>(
@"
SELECT TimeZoneId
FROM Companies
WHERE CompanyId=@CompanyId",
new { CompanyId = companyId });

            // A company without a time zone falls back to "Singapore Standard Time".
            timeZoneId ??= "Singapore Standard Time";

            byte[] pdf;

            // The receipt service reports an unknown invoice as an ArgumentException with
            // ParamName "invoiceId", which maps to 404; any other exception propagates.
            try
            {
                pdf =
                await _receiptService
                .GeneratePdf(invoiceId,
                companyId,
                currency,
                timeZoneId);
            }
            catch (ArgumentException ex) when (ex.ParamName == "invoiceId")
            {
                return NotFound("Invoice not found.");
            }

            // The inline disposition lets a browser show the PDF instead of downloading it, with a
            // file name such as Receipt-1001.pdf.
            Response.Headers["Content-Disposition"] =
            $"inline; filename=Receipt-{invoiceId}.pdf";

            return File(pdf, "application/pdf");
        }

        [HttpGet("return/matches")]
        public async Task<IActionResult>
        SearchReturnMatches(string term)
        {
            using var con =
            new SqlConnection(
            _config.GetConnectionString("B2BDB"));

            var company =
            User.FindFirst("CompanyId");

            if (company == null)
                return Unauthorized();

            long companyId =
            long.Parse(company.Value);

            // A missing term is treated as empty.
            term = term?.Trim() ?? "";

            // A blank term returns an empty list without querying, so typing nothing does not list
            // every invoice.
            if (term.Length == 0)
                return Ok(new List<object>());

            // Up to 10 invoices whose number contains the term, newest first; the LEFT JOIN keeps
            // invoices with no matching customer row and labels them 'Walk-In Customer'.
            const string sql = @"
SELECT TOP 10
    ih.InvoiceId,
    ih.InvoiceNumber,
    ih.InvoiceDate,
    ISNULL(c.CustomerName, 'Walk-In Customer') AS CustomerName,
    ih.GrandTotal
FROM InvoiceHeaders ih

LEFT JOIN Customers c
    ON ih.CustomerId = c.CustomerId

WHERE ih.CompanyId = @CompanyId
AND ih.InvoiceNumber LIKE '%' + @Term + '%'

ORDER BY ih.InvoiceDate DESC
";

            var result =
            await con.QueryAsync(
             sql,
             new { CompanyId = companyId, Term = term });

            return Ok(result);
        }

        [HttpGet("return/search")]
        public async Task<IActionResult> SearchReturn(
        string invoiceNo)
        {
            using var con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

            var company =
                User.FindFirst("CompanyId");

            if (company == null)
                return Unauthorized();

            long companyId =
                long.Parse(company.Value);

            // Unlike the match search, this needs the exact invoice number in the caller's
            // company.
            var invoice =
                await con.QueryFirstOrDefaultAsync(
                @"
SELECT
    InvoiceId,
    InvoiceNumber,
    CustomerId
FROM InvoiceHeaders
WHERE CompanyId=@CompanyId
AND InvoiceNumber=@InvoiceNumber",
                new
                {
                    CompanyId = companyId,
                    InvoiceNumber = invoiceNo
                });

            if (invoice == null)
                return NotFound("Invoice not found.");

            // Invoice lines are linked to items by casting ItemCode to BIGINT. TRY_CAST yields
            // NULL for a non-numeric code, so the inner join drops that line. ReturnedQty is sent
            // along so the client can limit what is still returnable.
            var items =
                await con.QueryAsync(
                @"
SELECT
    il.InvoiceLineId,
    i.ItemId,
    i.SKU,
    i.ItemName,
    il.Qty,
    il.ReturnedQty,
    il.UnitPrice,
    il.DiscountPercent,
    i.TaxPercent
FROM InvoiceLines il
INNER JOIN Items i
    ON i.ItemId = TRY_CAST(il.ItemCode AS BIGINT)
WHERE il.InvoiceId = @InvoiceId
AND i.CompanyId = @CompanyId
ORDER BY il.LineNumber",
                new
                {
                    invoice.InvoiceId,
                    CompanyId = companyId
                });

            // CustomerId and the InvoiceLineId values here are what CompleteReturn later expects
            // back in its request.
            return Ok(new
            {
                invoice.InvoiceId,
                invoice.InvoiceNumber,
                invoice.CustomerId,
                Items = items
            });
        }

        [HttpPost("hold")]
        public async Task<IActionResult> HoldBill(
        [FromBody] POSSaleViewModel model)
        {
            // Unlike CreateSale, this also rejects a null Items list instead of dereferencing it.
            if (model == null ||
                model.Items == null ||
                model.Items.Count == 0)
                return BadRequest("Cart empty");

            using var con =
            new SqlConnection(
            _config.GetConnectionString("B2BDB"));

            var claim =
            User.FindFirst("CompanyId");

            if (claim == null)
                return Unauthorized();

            long companyId =
            long.Parse(claim.Value);

            // The hold number is the server's local time to the second in yyyyMMddHHmmss form, so
            // two holds created in the same second get the same number.
            var holdNo =
            $"HOLD-{DateTime.Now:yyyyMMddHHmmss}";

            const string sql = @"
INSERT INTO POSHoldBills
(
    CompanyId,
    CustomerId,
    HoldNumber,
    CartJson,
    TotalAmount
)
VALUES
(
    @CompanyId,
    @CustomerId,
    @HoldNumber,
    @CartJson,
    @TotalAmount
)";

            // The cart is stored as System.Text.Json output of the item list, and TotalAmount is
            // the plain sum of qty × price, with no discount or tax, unlike a sale's grand total.
            await con.ExecuteAsync(
            sql,
            new
            {
                CompanyId = companyId,
                model.CustomerId,
                HoldNumber = holdNo,
                CartJson =
                    System.Text.Json.JsonSerializer.Serialize(model.Items),
                TotalAmount =
                    model.Items.Sum(x => x.Qty * x.UnitPrice)
            });

            return Ok(holdNo);
        }

        [HttpGet("holds")]
        public async Task<IActionResult> GetHeldBills()
        {
            using var con =
            new SqlConnection(
            _config.GetConnectionString("B2BDB"));

            var claim =
            User.FindFirst("CompanyId");

            if (claim == null)
                return Unauthorized();

            long companyId =
            long.Parse(claim.Value);

            // Only holds still in 'HOLD' status are listed, newest id first; completed holds drop
            // out.
            const string sql = @"
SELECT
    HoldBillId,
    HoldNumber,
    TotalAmount,
    CreatedAt
FROM POSHoldBills
WHERE CompanyId = @CompanyId
AND Status = 'HOLD'
ORDER BY HoldBillId DESC";

            var result =
            await con.QueryAsync(
            sql,
            new { CompanyId = companyId });

            return Ok(result);
        }

        [HttpGet("hold/{id}")]
        public async Task<IActionResult> GetHold(long id)
        {
            using var con =
            new SqlConnection(
            _config.GetConnectionString("B2BDB"));

            var claim =
            User.FindFirst("CompanyId");

            if (claim == null)
                return Unauthorized();

            long companyId =
            long.Parse(claim.Value);

            // SELECT * returns every column, including the raw CartJson string, which the client
            // parses back into a cart; the company filter turns another company's hold id into a
            // 404.
            const string sql = @"
SELECT *
FROM POSHoldBills
WHERE HoldBillId = @Id
AND CompanyId = @CompanyId";

            var hold =
            await con.QueryFirstOrDefaultAsync(
            sql,
            new { Id = id, CompanyId = companyId });

            if (hold == null)
                return NotFound();

            return Ok(hold);
        }


    }
}
