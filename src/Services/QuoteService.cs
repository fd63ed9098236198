/*
 * Reads quote data from SQL Server through Dapper, stores manual price overrides and turns a quote
 * into an order. Each public method opens its own connection from the "B2BDB" connection string
 * and filters by company id as well as quote id, except where noted. The read methods return
 * dynamic rows or a scalar. ConvertToOrder runs its steps in a single transaction: it checks the
 * quote total, numbers and inserts the order header, copies the lines, snapshots totals, and then
 * marks the quote as ordered.
 */
using Dapper;
using Microsoft.Data.SqlClient;

namespace TalriVan.Services
{

    /// <summary>
    /// A flat line model whose string properties default to empty text rather than null; LineTotal
    /// is stored as assigned and is never computed from the other fields.
    /// </summary>
    public class QuotePdfLineVM
    {
        public string ItemName { get; set; } = "";
        public string Description { get; set; } = "";
        public string UnitOfMeasure { get; set; } = "";

        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }

        public decimal DiscountPercent { get; set; }
        public decimal LineTotal { get; set; }
    }

    public class QuoteService
    {
        private readonly string _cs;

        public QuoteService(IConfiguration config)
        {
            // The ! only silences the nullable warning, so a missing connection-string entry is
            // not caught here.
            _cs = config.GetConnectionString("B2BDB")!;
        }

        /// <summary>
        /// Each call gets a new connection; Dapper opens a closed connection for the length of a
        /// single query and closes it again.
        /// </summary>
        private SqlConnection GetConnection()
        {
            return new SqlConnection(_cs);
        }

        // =====================================================
        // 🔷 GET QUOTE HEADER
        // =====================================================

        public async Task<dynamic?> GetQuoteHeader(long companyId, long quoteId)
        {
            using var con = GetConnection();

            string sql = @"
SELECT 
    q.QuoteId,
    q.QuoteNumber,
r.RFQNumber,
    c.CustomerName
FROM QuoteHeaders q
JOIN Customers c 
    ON q.CustomerId = c.CustomerId
LEFT JOIN RFQ r
    ON q.RFQId = r.RFQId
WHERE q.QuoteId = @QuoteId
AND q.CompanyId = @CompanyId";

            // Returns null when no quote matches within the company, or when its customer row is
            // missing, because that join is inner; RFQNumber is null when the quote has no RFQ.
            return await con.QueryFirstOrDefaultAsync(
                sql,
                new
                {
                    QuoteId = quoteId,
                    CompanyId = companyId
                });
        }

        // =====================================================
        // 🔷 GET QUOTE ITEMS (WITH CUSTOMER PRICE FALLBACK)
        // =====================================================

        public async Task<List<dynamic>> GetQuoteItems(
            long companyId,
            long quoteId)
        {
            using var con = GetConnection();

            // A customer-specific price overrides the stored line price, for example quantity 10,
            // customer price 5 and discount 20 give 10 × 5 × (1 − 0.2) = 40.
            string sql = @"
SELECT 
    ql.QuoteLineId,
    i.ItemName,
i.SKU,
    i.Description,
    i.UnitOfMeasure,        -- ✅ Added UOM
    ql.Quantity,

    -- Customer price OR existing quote price
    ISNULL(cp.UnitPrice, ql.UnitPrice) AS UnitPrice,

    ISNULL(ql.DiscountPercent,0) AS DiscountPercent,

    ql.Quantity * 
    ISNULL(cp.UnitPrice, ql.UnitPrice) *
    (1 - ISNULL(ql.DiscountPercent,0) / 100.0) AS Total

FROM QuoteLines ql

JOIN Items i
    ON ql.ItemId = i.ItemId

JOIN QuoteHeaders q
    ON ql.QuoteId = q.QuoteId

LEFT JOIN CustomerItemPrices cp
    ON cp.ItemId = ql.ItemId
    AND cp.CustomerId = q.CustomerId
    AND cp.CompanyId = q.CompanyId

WHERE ql.QuoteId = @QuoteId
AND q.CompanyId = @CompanyId

ORDER BY ql.QuoteLineId";

            var result = await con.QueryAsync(
                sql,
                new
                {
                    QuoteId = quoteId,
                    CompanyId = companyId
                });

            // Rows come back ordered by QuoteLineId, and the list is empty when the quote has no
            // lines.
            return result.ToList();
        }

        // =====================================================
        // 🔷 SAVE QUOTE PRICES (MANUAL OVERRIDE)
        // =====================================================

        public async Task SavePrices(
            long companyId,
            long quoteId,
            Dictionary<long, decimal> prices)
        {
            using var con = GetConnection();

            // Keys are QuoteLineIds, and each one gets its own UPDATE with no transaction, so a
            // failure partway through keeps the earlier updates. Ids outside this quote or company
            // match no rows and are skipped silently.
            foreach (var item in prices)
            {
                string sql = @"
UPDATE ql
SET UnitPrice = @Price
FROM QuoteLines ql
JOIN QuoteHeaders q 
    ON ql.QuoteId = q.QuoteId
WHERE ql.QuoteLineId = @LineId
AND ql.QuoteId = @QuoteId
AND q.CompanyId = @CompanyId";

                await con.ExecuteAsync(
                    sql,
                    new
                    {
                        Price = item.Value,
                        LineId = item.Key,
                        QuoteId = quoteId,
                        CompanyId = companyId
                    });
            }
        }

        // =====================================================
        // 🔷 GET QUOTE TOTAL (WITH DISCOUNT)
        // =====================================================

        public async Task<decimal> GetQuoteTotal(long companyId, long quoteId)
        {
            using var con = GetConnection();

            string sql = @"
SELECT 
ISNULL(SUM(
    ql.Quantity *
    ql.UnitPrice *
    (1 - ISNULL(ql.DiscountPercent,0) / 100.0)
),0)

FROM QuoteLines ql
JOIN QuoteHeaders q 
    ON ql.QuoteId = q.QuoteId

WHERE ql.QuoteId = @QuoteId
AND q.CompanyId = @CompanyId";

            // ISNULL makes a quote without lines return 0; this sum uses only the stored line
            // price, unlike the customer-price fallback in GetQuoteItems.
            return await con.ExecuteScalarAsync<decimal>(
                sql,
                new
                {
                    QuoteId = quoteId,
                    CompanyId = companyId
                });
        }



        // =====================================================
        // 🔷 CONVERT TO ORDER
        // =====================================================

        public async Task<long> ConvertToOrder(long companyId, long quoteId)
        {
            using var con = GetConnection();
            await con.OpenAsync();
            // If any later step throws before Commit, disposing the transaction rolls back
            // everything written so far.
            using var tx = con.BeginTransaction();

            // ==============================
            // 1️⃣ GET QUOTE TOTAL
            // ==============================

            string totalSql = @"
SELECT ISNULL(SUM(
    ql.Quantity *
    ql.UnitPrice *
    (1 - ISNULL(ql.DiscountPercent,0) / 100.0)
),0)
FROM QuoteLines ql
JOIN QuoteHeaders q WITH (UPDLOCK) ON ql.QuoteId = q.QuoteId
WHERE ql.QuoteId = @QuoteId
AND q.CompanyId = @CompanyId
AND NOT EXISTS (SELECT 1 FROM OrderHeaders o WHERE o.QuoteId = q.QuoteId AND o.Status NOT IN ('CANCELLED'))";

            // UPDLOCK holds the header rows until commit. NOT EXISTS makes the sum 0 when the
            // quote already has an order whose status is other than CANCELLED.
            decimal amount = await con.ExecuteScalarAsync<decimal>(
                totalSql,
                new
                {
                    QuoteId = quoteId,
                    CompanyId = companyId
                }, tx);

            // Besides an empty or zero-priced quote, this also rejects a quote that is already
            // ordered, one from another company and a negative total.
            if (amount <= 0)
                throw new Exception("Quote total cannot be zero.");

            // ==============================
            // 2️⃣ GENERATE ORDER NUMBER
            // ==============================

            string seqSql = @"SELECT NEXT VALUE FOR Seq_ORDER";

            // The sequence value is consumed even if the transaction later rolls back, so order
            // numbers can have gaps.
            long seq = await con.ExecuteScalarAsync<long>(seqSql, transaction: tx);

            // D6 pads to six digits, so 42 becomes ORD-000042; values above 999999 simply get
            // longer.
            string orderNumber = $"ORD-{seq:D6}";

            // ==============================
            // 3️⃣ INSERT ORDER HEADER
            // ==============================

            string insertHeader = @"
INSERT INTO OrderHeaders
(
    OrderNumber,
    QuoteId,
    CompanyId,
    CustomerId,
    Status,
    CreatedAt,
    UpdatedAt
)
SELECT
    @OrderNumber,
    q.QuoteId,
    q.CompanyId,
    q.CustomerId,
    'NEW',
    GETUTCDATE(),
    GETUTCDATE()
FROM QuoteHeaders q
WHERE q.QuoteId = @QuoteId
AND q.CompanyId = @CompanyId;

SELECT CAST(SCOPE_IDENTITY() as bigint);";

            // SCOPE_IDENTITY returns the identity created by this INSERT in the same batch.
            long orderId = await con.ExecuteScalarAsync<long>(
                insertHeader,
                new
                {
                    OrderNumber = orderNumber,
                    QuoteId = quoteId,
                    CompanyId = companyId
                }, tx);

            // ==============================
            // 4️⃣ INSERT ORDER LINES
            // ==============================

            string insertLines = @"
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
    ISNULL(DiscountPercent,0)
FROM QuoteLines
WHERE QuoteId = @QuoteId";

            // This copy filters on QuoteId only and takes the stored UnitPrice, not any customer
            // price.
            await con.ExecuteAsync(
                insertLines,
                new
                {
                    OrderId = orderId,
                    QuoteId = quoteId
                }, tx);

            // ==============================
            // 5️⃣ SNAPSHOT TOTALS
            // ==============================

            string totalCalc = @"
SELECT ISNULL(SUM(
    (Quantity * UnitPrice) *
    (1 - ISNULL(DiscountPercent,0) / 100.0)
),0)
FROM OrderLines
WHERE OrderId = @OrderId";

            // The subtotal is recomputed from the order lines that were just inserted, so the
            // header matches what was copied.
            decimal total = await con.ExecuteScalarAsync<decimal>(
                totalCalc,
                new { OrderId = orderId }, tx);

            // TaxPercent is read from the header row itself, and null counts as 0; a subtotal of
            // 100 with TaxPercent 8 gives tax 8 and a grand total of 108.
            string updateTotals = @"
UPDATE OrderHeaders
SET
Subtotal = @Subtotal,
TaxAmount = (@Subtotal * ISNULL(TaxPercent,0) / 100),
GrandTotal = @Subtotal + (@Subtotal * ISNULL(TaxPercent,0) / 100),
UpdatedAt = GETUTCDATE()
WHERE OrderId = @OrderId";

            await con.ExecuteAsync(
                updateTotals,
                new
                {
                    OrderId = orderId,
                    Subtotal = total
                }, tx);

            // ==============================
            // 6️⃣ UPDATE QUOTE STATUS
            // ==============================

            string updateQuote = @"
UPDATE QuoteHeaders
SET Status = 'ORDERED'
WHERE QuoteId = @QuoteId
AND CompanyId = @CompanyId";

            // Marking the quote ORDERED happens inside the same transaction, so it only persists
            // together with the order.
            await con.ExecuteAsync(
                updateQuote,
                new
                {
                    QuoteId = quoteId,
                    CompanyId = companyId
                }, tx);

            // Commit only happens after every step has succeeded.
            tx.Commit();

            return orderId;
        }


    }

}
