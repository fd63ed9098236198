/*
 * Turns an approved progress billing into a draft invoice within one SQL transaction. It reads the
 * billing header, derives the due date from the customer's payment terms, and takes an invoice
 * number from a database sequence. It then inserts the invoice header and one invoice line per
 * billing line with positive quantity, and writes the new invoice id back onto the billing. Every
 * command shares one connection and transaction, so an exception undoes all writes. A billing that
 * already carries an InvoiceId returns that id without writing anything.
 */
using Dapper;
using Microsoft.Data.SqlClient;

namespace TalriVan.Services
{
    public partial class InvoiceService
    {
        /// <summary>
        /// Returns the id of the invoice for the billing, either existing or newly created;
        /// companyId scopes the billing header, customer and update lookups.
        /// </summary>
        public async Task<long> GenerateInvoiceFromProgressBillingAsync(
            long companyId,
            long progressBillingId)
        {
            using var con = new SqlConnection(_cs);
            await con.OpenAsync();

            // Every later command passes this transaction, as SqlClient requires for commands on a
            // connection with a pending local transaction.
            using var transaction = con.BeginTransaction();

            try
            {
                // Yields a dynamic row; a billing that is soft-deleted or belongs to another
                // company comes back null, like a missing one.
                var billing = await con.QueryFirstOrDefaultAsync(@"
            SELECT
                ProgressBillingId,
                CompanyId,
                CustomerId,
                BillingNo,
                BillingDate,
                CurrencyCode,
                CurrentBillingAmount,
                RetentionPercent,
                RetentionAmount,
                TaxPercent,
                TaxAmount,
                Subtotal,
                GrandTotal,
                InvoiceId,
                Status
            FROM dbo.ProgressBillingHeaders
            WHERE ProgressBillingId = @ProgressBillingId
              AND CompanyId = @CompanyId
              AND IsDeleted = 0
            ",
                        new
                        {
                            ProgressBillingId = progressBillingId,
                            CompanyId = companyId
                        },
                        transaction);

                if (billing == null)
                    throw new Exception("Progress billing not found.");

                // Status is compared ignoring case, so "approved" passes as well as "APPROVED".
                if (!string.Equals((string)billing.Status, "APPROVED", StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Only APPROVED progress billing can generate an invoice.");

                // Makes repeated calls return the same invoice: nothing has been written yet, so
                // leaving without Commit loses no work.
                if (billing.InvoiceId != null)
                    return (long)billing.InvoiceId;

                // A missing customer row or a NULL PaymentTerms both fall back to "Immediate".
                string paymentTerms = await con.QueryFirstOrDefaultAsync<string>(@"
            SELECT
                PaymentTerms
            FROM dbo.Customers
            WHERE CustomerId = @CustomerId
              AND CompanyId = @CompanyId
            ",
                    new
                    {
                        CustomerId = (long)billing.CustomerId,
                        CompanyId = companyId
                    },
                    transaction) ?? "Immediate";

                // Invoice currency comes from the company via GetCompanyCurrencyAsync, not from
                // the billing's CurrencyCode column.
                string currency = await GetCompanyCurrencyAsync(con, companyId, transaction);

                // Matching is exact and case-sensitive; any other text, such as "45 Days" or "30
                // days", gives 0, making the due date equal the invoice date.
                int addDays = paymentTerms switch
                {
                    "Immediate" => 0,
                    "7 Days" => 7,
                    "15 Days" => 15,
                    "30 Days" => 30,
                    "60 Days" => 60,
                    _ => 0
                };

                // Drops the time of day, so a billing stamped at 14:30 with "30 Days" terms is
                // dated midnight and falls due 30 calendar days after that midnight.
                DateTime invoiceDate = ((DateTime)billing.BillingDate).Date;
                DateTime dueDate = invoiceDate.AddDays(addDays);

                int invoiceSeq = await con.ExecuteScalarAsync<int>(
                    "SELECT NEXT VALUE FOR Seq_INVOICE",
                    transaction: transaction);

                // Pads to nine digits: sequence value 42 gives "INV-000000042".
                string invoiceNumber = "INV-" + invoiceSeq.ToString("000000000");

                // OUTPUT INSERTED.InvoiceId returns the generated key. The header starts as DRAFT
                // and UNPAID with no discount, nothing paid, and a balance equal to GrandTotal.
                // Its amounts are copied from the billing header rather than summed from the
                // lines.
                long invoiceId = await con.ExecuteScalarAsync<long>(@"
                INSERT INTO dbo.InvoiceHeaders
                (
                    OrderId,
                    InvoiceNumber,
                    InvoiceDate,
                    DueDate,
                    Status,
                    Currency,
                    Subtotal,
                    TaxAmount,
                    TaxPercent,
                    DiscountAmount,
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
                    NULL,
                    @InvoiceNumber,
                    @InvoiceDate,
                    @DueDate,
                    'DRAFT',
                    @Currency,
                    @Subtotal,
                    @TaxAmount,
                    @TaxPercent,
                    0,
                    @GrandTotal,
                    0,
                    @GrandTotal,
                    'UNPAID',
                    @CompanyId,
                    @CustomerId,
                    SYSUTCDATETIME(),
                    SYSUTCDATETIME()
                )
                ",
                            new
                            {
                                InvoiceNumber = invoiceNumber,
                                InvoiceDate = invoiceDate,
                                DueDate = dueDate,
                                Currency = currency,
                                Subtotal = (decimal)billing.Subtotal,
                                TaxAmount = (decimal)billing.TaxAmount,
                                TaxPercent = (decimal)billing.TaxPercent,
                                GrandTotal = (decimal)billing.GrandTotal,
                                CompanyId = companyId,
                                CustomerId = (long)billing.CustomerId
                            },
                            transaction);

                // Only lines with CurrentQuantity above zero are copied, in LineNumber order.
                // ItemId is aliased as ItemCode so it can fill InvoiceLines.ItemCode. This query
                // filters by billing id alone.
                var billingLines = await con.QueryAsync<dynamic>(@"
            SELECT
                pbl.LineNumber,
                pbl.ItemId,
                pbl.Description,
                pbl.UnitOfMeasure,
                pbl.CurrentQuantity,
                pbl.ContractRate,
                pbl.CurrentAmount,
                pbl.ItemId AS ItemCode
            FROM dbo.ProgressBillingLines pbl
                      WHERE pbl.ProgressBillingId = @ProgressBillingId
              AND pbl.CurrentQuantity > 0
            ORDER BY pbl.LineNumber
            ",
                    new
                    {
                        ProgressBillingId = progressBillingId
                    },
                    transaction);

                // A billing with no positive-quantity lines still produces an invoice header with
                // no lines.
                foreach (var line in billingLines)
                {
                    // Each line keeps the billing's LineNumber. Its LineTotal is the stored
                    // CurrentAmount, not recomputed as quantity times ContractRate.
                    await con.ExecuteAsync(@"
                INSERT INTO dbo.InvoiceLines
                (
                    InvoiceId,
                    LineNumber,
                    ItemCode,
                    Description,
                    Qty,
                    UnitPrice,
                    DiscountPercent,
                    LineTotal,
                    ReturnedQty
                )
                VALUES
                (
                    @InvoiceId,
                    @LineNumber,
                    @ItemCode,
                    @Description,
                    @Qty,
                    @UnitPrice,
                    0,
                    @LineTotal,
                    0
                )
                ",
                        new
                        {
                            InvoiceId = invoiceId,
                            LineNumber = (int)line.LineNumber,
                            ItemCode = (object)line.ItemCode,
                            Description = (object)line.Description,
                            Qty = (decimal)line.CurrentQuantity,
                            UnitPrice = (decimal)line.ContractRate,
                            LineTotal = (decimal)line.CurrentAmount
                        },
                        transaction);
                }

                // Repeats the APPROVED and not-deleted filters. If the row no longer matches, zero
                // rows change without an error, and the invoice is still committed unlinked.
                await con.ExecuteAsync(@"
         UPDATE dbo.ProgressBillingHeaders
SET
    InvoiceId = @InvoiceId
            WHERE ProgressBillingId = @ProgressBillingId
              AND CompanyId = @CompanyId
              AND IsDeleted = 0
              AND Status = 'APPROVED';
            ",
                    new
                    {
                        InvoiceId = invoiceId,
                        ProgressBillingId = progressBillingId,
                        CompanyId = companyId
                    },
                    transaction);

                // Header, lines and billing link become visible together only here.
                transaction.Commit();

                return invoiceId;
            }
            catch
            {
                // Undoes the header, lines and link; throw rethrows the original exception with
                // its stack trace intact.
                transaction.Rollback();
                throw;
            }
        }
    }
}
