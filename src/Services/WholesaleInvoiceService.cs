/*
 * Turns an order into a draft invoice. It loads the order for the company, takes the next invoice
 * number from a database sequence, picks the company's currency and inserts the header. It then
 * copies delivered order lines as invoice lines and writes their sum back onto the header. Each
 * statement is a separate Dapper call, which opens and closes the connection itself.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using System;
using System.Threading.Tasks;

namespace TalriVan.Services
{
    public class WholesaleInvoiceService
    {
        private readonly string _cs;

        public WholesaleInvoiceService(IConfiguration config)
        {
            _cs = config.GetConnectionString("B2BDB")!;
        }

        /// <summary>
        /// Returns the new InvoiceId, or 0 when no order matches. Only order lines with
        /// DeliveredQty above zero become invoice lines, numbered 1, 2, and so on in OrderLineId
        /// order, with ItemId stored as text and discount 0. LineTotal is DeliveredQty times
        /// UnitPrice, so 3 at 12.50 gives 37.50.
        /// </summary>
        public async Task<long> GenerateInvoiceFromOrder(long companyId, long orderId)
        {
            using var con = new SqlConnection(_cs);

            // 🔹 Fetch order
            var order = await con.QueryFirstOrDefaultAsync(@"
SELECT *
FROM OrderHeaders
WHERE OrderId = @OrderId
AND CompanyId = @CompanyId",
            new { OrderId = orderId, CompanyId = companyId });

            // Because the query also filters on CompanyId, another company's order returns 0 just
            // like a missing one, before any sequence value is drawn.
            if (order == null)
                return 0;

            // 🔹 GENERATE INVOICE NUMBER FROM SEQUENCE
            var seq = await con.ExecuteScalarAsync<int>(
                "SELECT NEXT VALUE FOR Seq_INVOICE");

            // Pads to nine digits, so sequence value 42 becomes "INV-000000042".
            string invoiceNumber =
                "INV-" + seq.ToString("000000000");

            var invoiceDate = DateTime.UtcNow;
            // Due 30 days after the UTC invoice date.
            var dueDate = invoiceDate.AddDays(30);

            // 🔹 Company currency
            var currency = await con.ExecuteScalarAsync<string>(@"
SELECT TOP 1 C.CurrencyCode
FROM Companies CO
JOIN Currencies C
    ON CO.Country = C.CountryCode
WHERE CO.CompanyId = @CompanyId",
new { CompanyId = companyId });

            // Used when the company's country has no Currencies row.
            currency ??= "SGD";

            // 🔹 INSERT INVOICE HEADER
            var invoiceId = await con.ExecuteScalarAsync<long>(@"
INSERT INTO InvoiceHeaders
(
    OrderId,
    InvoiceNumber,
    InvoiceDate,
    DueDate,
    Status,
    Currency,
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
    @DueDate,
    'DRAFT',
    @Currency,
    @CompanyId,
    @CustomerId,
    GETUTCDATE(),
    GETUTCDATE()
)",
            new
            {
                OrderId = orderId,
                InvoiceNumber = invoiceNumber,
                InvoiceDate = invoiceDate,
                DueDate = dueDate,
                Currency = currency,
                CompanyId = companyId,
                CustomerId = order.CustomerId
            });

            // 🔹 Insert invoice lines from order lines
            await con.ExecuteAsync(@"
INSERT INTO InvoiceLines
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
    ROW_NUMBER() OVER(ORDER BY OrderLineId),
    CAST(ItemId AS varchar(50)),
    DeliveredQty,
    UnitPrice,
    0,
    DeliveredQty * UnitPrice
FROM OrderLines
WHERE OrderId = @OrderId
AND DeliveredQty > 0",
            new { InvoiceId = invoiceId, OrderId = orderId });

            // 🔹 Update invoice totals
            var subtotal = await con.ExecuteScalarAsync<decimal>(@"
SELECT ISNULL(SUM(LineTotal),0)
FROM InvoiceLines
WHERE InvoiceId = @InvoiceId",
            new { InvoiceId = invoiceId });

            // Subtotal, GrandTotal and BalanceAmount all receive the summed line total, which
            // ISNULL turns into 0 when no line had a delivered quantity; payment status starts
            // UNPAID.
            await con.ExecuteAsync(@"
UPDATE InvoiceHeaders
SET
    Subtotal = @Subtotal,
    GrandTotal = @Subtotal,
    BalanceAmount = @Subtotal,
    PaymentStatus = 'UNPAID'
WHERE InvoiceId = @InvoiceId",
            new { InvoiceId = invoiceId, Subtotal = subtotal });

            return invoiceId;
        }
    }
}
