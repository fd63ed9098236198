/*
 * Turns a stored order into an invoice inside one SQL Server transaction, running every Dapper
 * query on a single connection. It first locks and checks for an invoice already tied to the
 * order, returning that id if found, then loads the order and the customer's payment terms to set
 * the due date. A new header is inserted with zero totals, the order lines are copied in as
 * invoice lines, and totals are summed from those lines and written back to the header. Finally
 * the order is marked invoiced and the transaction commits.
 */
using Dapper;
using Microsoft.Extensions.Options;

using Microsoft.Data.SqlClient;


namespace TalriVan.Services
{
    public partial class InvoiceService
    {

        /// <summary>
        /// Returns the new invoice id, the id of an invoice that already exists for the order, or 0
        /// when no order matches both ids.
        /// </summary>
        public async Task<long> GenerateInvoiceFromOrder(
    long companyId,
    long orderId)
        {
            // The connection stays open for the whole call so every step runs in one transaction.
            using var con = new SqlConnection(_cs);
            await con.OpenAsync();
            // Any return before Commit lets the using disposal roll the transaction back, so the
            // early exits below leave no rows behind.
            using var tx = con.BeginTransaction();

            // ---------------------------------------
            // EXISTING INVOICE CHECK (IDEMPOTENCY)
            // ---------------------------------------
            const string checkSql =
            @"SELECT InvoiceId
          FROM InvoiceHeaders WITH (UPDLOCK, HOLDLOCK)
          WHERE OrderId = @OrderId
          AND CompanyId = @CompanyId";

            // UPDLOCK with HOLDLOCK keeps a range lock on the matching rows until commit, so a
            // concurrent call for the same order waits here and then finds the invoice this call
            // created instead of inserting a second one.
            var existingInvoiceId =
                await con.ExecuteScalarAsync<long?>(
                    checkSql,
                    new { OrderId = orderId, CompanyId = companyId },
                    transaction: tx);

            if (existingInvoiceId.HasValue)
            {
                return existingInvoiceId.Value;
            }

            // ---------------------------------------
            // LOAD ORDER
            // ---------------------------------------
            var order = await con.QueryFirstOrDefaultAsync(
                @"SELECT OrderId
      ,OrderNumber
      ,OrderDate
      ,Status
      ,QuoteId
      ,Remarks
      ,CreatedAt
      ,UpdatedAt
      ,CompanyId
      ,CustomerId
      ,Subtotal
      ,TaxPercent
      ,TaxAmount
      ,GrandTotal
      ,TaxId
      ,Currency
      ,ExpectedDeliveryDate
      ,PaymentStatus
      ,CustomerPO
      ,Notes
      ,DeliveryTerms
      ,SourceQuoteNumber
      ,PaymentTerms
      ,ShippingAddress
      ,SalesPerson
  ,DeliveryAmount
          FROM OrderHeaders
          WHERE OrderId = @OrderId
          AND CompanyId = @CompanyId",
                new { OrderId = orderId, CompanyId = companyId },
                transaction: tx);

            if (order == null)
                return 0;

            var customerPaymentTermText =
                await con.ExecuteScalarAsync<string>(
                    @"SELECT PaymentTerms
          FROM Customers
          WHERE CustomerId = @CustomerId
          AND CompanyId = @CompanyId",
                    new
                    {
                        CustomerId = order.CustomerId,
                        CompanyId = companyId
                    }, transaction: tx);

            // A missing customer row or any unlisted text, including null, falls to the default of
            // 7 days; "30 Days" with an invoice dated the 1st gives a due date on the 31st.
            int dueDays =
                customerPaymentTermText switch
                {
                    "Immediate" => 0,
                    "7 Days" => 7,
                    "15 Days" => 15,
                    "30 Days" => 30,
                    "60 Days" => 60,
                    _ => 7
                };

            var invoiceDate = DateTime.UtcNow;
            var dueDate = invoiceDate.AddDays(dueDays);

            // ---------------------------------------
            // INVOICE DOC SERIES
            // ---------------------------------------
            int invoiceSeqId =
                await con.ExecuteScalarAsync<int>(
                    "SELECT NEXT VALUE FOR Seq_INVOICE", transaction: tx);

            // The sequence value is zero-padded to nine digits, so 42 becomes "INV-000000042";
            // values past nine digits simply print longer.
            string invoiceNumber =
                "INV-" + invoiceSeqId.ToString("000000000");

            // The header takes the company's currency from this helper, which is passed the same
            // connection and transaction, rather than the order's Currency column.
            var currency =
                await GetCompanyCurrencyAsync(con, companyId, tx);

            // Totals start at zero because they can only be computed after the lines below are
            // inserted; the later UPDATE fills them in.
            const string insertHeaderSql =
            @"INSERT INTO InvoiceHeaders
(
    OrderId,
    InvoiceNumber,
    InvoiceDate,
    DeliveryTerms,
    DueDate,
    Status,
    Currency,
    Subtotal,
    TaxAmount,
    TaxPercent,
    DiscountAmount,
 DeliveryAmount,
    GrandTotal,
    PaidAmount,
    BalanceAmount,
    PaymentStatus,
    CompanyId,
    CustomerId,
    CreatedAt,
    UpdatedAt
)
OUTPUT INSERTED.InvoiceId
VALUES
(
    @OrderId,
    @InvoiceNumber,
    @InvoiceDate,
    @DeliveryTerms,
    @DueDate,
    'DRAFT',
    @Currency,
    0,
    0,
    @TaxPercent,
    0,
    0,
@DeliveryAmount,
    0,
    0,
    'UNPAID',
    @CompanyId,
    @CustomerId,
   SYSUTCDATETIME(),
   SYSUTCDATETIME()
)";

            var invoiceId =
                await con.ExecuteScalarAsync<long>(
                    insertHeaderSql,
                    new
                    {
                        OrderId = orderId,
                        InvoiceNumber = invoiceNumber,
                        InvoiceDate = invoiceDate,
                        DeliveryTerms = order.DeliveryTerms,
                        DueDate = dueDate,
                        Currency = currency,
                        CompanyId = companyId,
                        CustomerId = order.CustomerId,
                        TaxPercent = order.TaxPercent,
                        DeliveryAmount = order.DeliveryAmount ?? 0m
                    }, transaction: tx);

            // Lines are numbered 1, 2, 3 in OrderLineId order, and each total is net of its
            // discount: quantity 3 at 10.00 with 5 percent gives ROUND(3 * 10 * 0.95, 2) = 28.50.
            const string insertLinesSql =
            @"INSERT INTO InvoiceLines
        (
            InvoiceId,
            LineNumber,
            ItemCode,
            Qty,
            UnitPrice,
            DiscountPercent,
            LineTotal
        )
        SELECT
            @InvoiceId,
            ROW_NUMBER() OVER (ORDER BY OrderLineId),
            ItemId,
            Quantity,
            UnitPrice,
            ISNULL(DiscountPercent,0),
            ROUND(Quantity * UnitPrice * (1 - ISNULL(DiscountPercent,0)/100.0), 2)
        FROM OrderLines
        WHERE OrderId = @OrderId";

            await con.ExecuteAsync(
                insertLinesSql,
                new
                {
                    InvoiceId = invoiceId,
                    OrderId = orderId
                }, transaction: tx);

            // The discount is recovered as gross minus net per line, so the example line above
            // adds 30.00 - 28.50 = 1.50; ISNULL returns 0 for an order with no lines.
            const string totalsSql =
            @"SELECT
          ISNULL(SUM(LineTotal), 0) AS Subtotal,
          ISNULL(SUM(Qty * UnitPrice - LineTotal), 0) AS DiscountAmount
      FROM InvoiceLines
      WHERE InvoiceId = @InvoiceId";

            var totals =
                await con.QueryFirstAsync(
                    totalsSql,
                    new { InvoiceId = invoiceId },
                    transaction: tx);

            // The casts succeed even with no lines because the ISNULL wrappers never return null.
            decimal subtotal = (decimal)totals.Subtotal;
            decimal discountAmount = (decimal)totals.DiscountAmount;
            decimal deliveryAmount = order.DeliveryAmount ?? 0m;
            // Tax is taken as stored on the order, not recomputed from the invoice lines or
            // TaxPercent.
            decimal taxAmount =
                order.TaxAmount ?? 0m;

            // Subtotal is already net of discounts, so the discount is not subtracted again: 28.50
            // + 2.85 tax + 5.00 delivery gives 36.35.
            var grandTotal = Math.Round(
                subtotal
                + taxAmount
                + deliveryAmount,
                2,
                MidpointRounding.AwayFromZero);

            // Balance starts equal to the grand total because nothing has been paid yet.
            const string updateTotalsSql =
            @"UPDATE InvoiceHeaders
       SET Subtotal = @Subtotal,
    DiscountAmount = @DiscountAmount,
    TaxPercent = @TaxPercent,
    TaxAmount = @TaxAmount,
    DeliveryAmount = @DeliveryAmount,
    GrandTotal = @GrandTotal,
    BalanceAmount = @GrandTotal,
    PaidAmount = 0,
    PaymentStatus = 'UNPAID'
          WHERE InvoiceId = @InvoiceId";

            await con.ExecuteAsync(
                updateTotalsSql,
                new
                {
                    InvoiceId = invoiceId,
                    Subtotal = subtotal,
                    DiscountAmount = discountAmount,
                    TaxPercent = order.TaxPercent ?? 0m,
                    TaxAmount = taxAmount,
                    DeliveryAmount = deliveryAmount,
                    GrandTotal = grandTotal
                }, transaction: tx);

            // Only an order in CONFIRMED status changes to INVOICED; for any other status this
            // updates no row, yet the invoice is still committed.
            await con.ExecuteAsync(
                @"
    UPDATE OrderHeaders
    SET
        Status = 'INVOICED',
        UpdatedAt = SYSUTCDATETIME()
    WHERE OrderId = @OrderId
      AND CompanyId = @CompanyId
      AND Status = 'CONFIRMED'
    ",
                new
                {
                    OrderId = orderId,
                    CompanyId = companyId
                }, transaction: tx);
            tx.Commit();
            return invoiceId;
        }
    }
}
