/*
 * Turns one completed job schedule into a single-line invoice inside one SQL Server transaction.
 * It locks the schedule row, checks that it is completed and not yet invoiced, prices the linked
 * item with its discount and tax, and draws an invoice number from a database sequence. It then
 * inserts the header and the line, and writes the new invoice id back onto the schedule. All
 * queries share one connection and transaction, so the writes commit or roll back together.
 */
using Dapper;
using Microsoft.Data.SqlClient;

namespace TalriVan.Services
{
    public partial class InvoiceService
    {
        /// <summary>
        /// Returns the id of the schedule's invoice, creating one when none exists. It throws when
        /// the schedule is missing, not completed, or lacks a customer or item; companyId scopes
        /// every lookup and update.
        /// </summary>
        public async Task<long> GenerateInvoiceFromJobScheduleAsync(
            long companyId,
            long jobScheduleId)
        {
            using SqlConnection con = new SqlConnection(_cs);

            await con.OpenAsync();

            using SqlTransaction transaction = con.BeginTransaction();

            try
            {
                // UPDLOCK with HOLDLOCK keeps the schedule row locked until the transaction ends.
                // A second concurrent call for the same schedule waits here and then sees the
                // InvoiceId written by the first. Inner joins drop the row when its work order or
                // customer is absent for the company, while the left join keeps it with null item
                // columns.
                var job = await con.QueryFirstOrDefaultAsync<dynamic>(@"
            SELECT
                js.JobScheduleId,
                js.JobScheduleCode,
                js.CompanyId,
                js.WorkOrderId,
                js.CustomerId,
                js.ItemId,
                js.Status,
                js.InvoiceId,

                wo.WorkOrderCode,

                c.CustomerName,
                c.PaymentTerms,
            
                i.SKU,
                i.ItemName,
                i.DefaultPrice,
                i.TaxPercent,
                i.DiscountPercent

            FROM dbo.JobSchedules js WITH (UPDLOCK, HOLDLOCK)

            INNER JOIN dbo.WorkOrders wo
                ON js.WorkOrderId = wo.WorkOrderId
               AND wo.CompanyId = js.CompanyId

            INNER JOIN dbo.Customers c
                ON js.CustomerId = c.CustomerId
               AND c.CompanyId = js.CompanyId

            LEFT JOIN dbo.Items i
                ON js.ItemId = i.ItemId
               AND i.CompanyId = js.CompanyId

            WHERE js.JobScheduleId = @JobScheduleId
              AND js.CompanyId = @CompanyId
              AND js.IsDeleted = 0
            ",
                    new
                    {
                        JobScheduleId = jobScheduleId,
                        CompanyId = companyId
                    },
                    transaction: transaction
                );

                // Null covers a wrong id, another company's schedule, a deleted schedule, or a
                // missing work order or customer.
                if (job == null)
                    throw new Exception("Job Schedule not found.");

                // The comparison ignores case, so 'completed' also passes; a null status fails the
                // comparison and throws.
                if (!string.Equals(
                        (string)job.Status,
                        "COMPLETED",
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception(
                        "Only completed Job Schedules can generate an invoice.");
                }

                // An already linked invoice is returned as is, so repeated calls for the same
                // schedule yield one invoice.
                if (job.InvoiceId != null)
                {
                    return (long)job.InvoiceId;
                }

                if (job.CustomerId == null)
                {
                    throw new Exception(
                        "Customer is not assigned to this Job Schedule.");
                }

                // A missing item id stops here. An item id whose item row is absent passes, and
                // its price, tax and discount then default to zero below.
                if (job.ItemId == null)
                {
                    throw new Exception(
                        "Service / Item is not assigned to this Job Schedule.");
                }

                // A customer without payment terms is treated as Immediate.
                string paymentTerms =
                    (string)(job.PaymentTerms ?? "Immediate");

                string currency =
                    await GetCompanyCurrencyAsync(
                        con,
                        companyId,
                        transaction
                    );

                // Labels must match exactly, including case. Any other text, such as '45 Days',
                // falls to zero, so the due date equals the invoice date.
                int pt = paymentTerms switch
                {
                    "Immediate" => 0,
                    "7 Days" => 7,
                    "15 Days" => 15,
                    "30 Days" => 30,
                    "60 Days" => 60,
                    _ => 0
                };

                // Stored as UTC; with '30 Days' the due date lands 30 days later at the same UTC
                // time.
                DateTime invoiceDate = DateTime.UtcNow;

                DateTime dueDate =
                    invoiceDate.AddDays(pt);

                decimal unitPrice =
                    job.DefaultPrice != null
                    ? (decimal)job.DefaultPrice
                    : 0m;

                // Only negative prices are rejected; a zero price still produces an invoice with
                // all amounts zero.
                if (unitPrice < 0)
                {
                    throw new Exception(
                        "Invalid service / item price.");
                }

                decimal taxPercent =
                    job.TaxPercent != null
                    ? (decimal)job.TaxPercent
                    : 0m;

                decimal discountPercent =
                    job.DiscountPercent != null
                    ? (decimal)job.DiscountPercent
                    : 0m;

                // Worked example: price 100, discount 10 and tax 5 give discount 10.00, subtotal
                // 90.00, tax 4.50 and grand total 94.50. Each step rounds to two places with
                // Math.Round's default banker's rounding, so 0.125 becomes 0.12, and tax is
                // charged on the discounted amount.
                decimal discountAmount =
                    Math.Round(
                        unitPrice *
                        discountPercent /
                        100m,
                        2
                    );

                decimal subtotal =
                    Math.Round(
                        unitPrice - discountAmount,
                        2
                    );

                decimal taxAmount =
                    Math.Round(
                        subtotal *
                        taxPercent /
                        100m,
                        2
                    );

                decimal grandTotal =
                    Math.Round(
                        subtotal + taxAmount,
                        2
                    );

                int next = await con.ExecuteScalarAsync<int>(
                    "SELECT NEXT VALUE FOR Seq_INVOICE",
                    transaction: transaction
                );

                // The sequence value is read as int and padded to nine digits, so 42 becomes
                // INV-000000042.
                string invoiceNumber =
                    "INV-" + next.ToString("000000000");

                // The header starts as DRAFT and UNPAID with no order, nothing paid and the
                // balance equal to the grand total. OUTPUT INSERTED.InvoiceId hands back the new
                // id.
                long invoiceId =
                    await con.ExecuteScalarAsync<long>(@"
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
                    @DiscountAmount,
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
                            Subtotal = subtotal,
                            TaxAmount = taxAmount,
                            TaxPercent = taxPercent,
                            DiscountAmount = discountAmount,
                            GrandTotal = grandTotal,
                            CompanyId = companyId,
                            CustomerId = (long)job.CustomerId
                        },
                        transaction: transaction
                    );

                // The single line has quantity 1 and uses the item id as its item code and the
                // item name or 'Service Job' as its description. Its line total is the discounted,
                // pre-tax subtotal, so the line total plus the header tax equals the grand total.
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
                1,
                @ItemCode,
                @Description,
                1,
                @UnitPrice,
                @DiscountPercent,
                @LineTotal,
                0
            )
            ",
                    new
                    {
                        InvoiceId = invoiceId,
                        ItemCode = job.ItemId,
                        Description =
                            job.ItemName ??
                            "Service Job",
                        UnitPrice = unitPrice,
                        DiscountPercent = discountPercent,
                        LineTotal = subtotal
                    },
                    transaction: transaction
                );

                // Writing the invoice id back onto the schedule is what the InvoiceId check above
                // relies on for later calls.
                await con.ExecuteAsync(@"
            UPDATE dbo.JobSchedules
            SET
                InvoiceId = @InvoiceId,
                UpdatedAt = SYSUTCDATETIME()

            WHERE JobScheduleId = @JobScheduleId
              AND CompanyId = @CompanyId
              AND IsDeleted = 0
            ",
                    new
                    {
                        InvoiceId = invoiceId,
                        JobScheduleId = jobScheduleId,
                        CompanyId = companyId
                    },
                    transaction: transaction
                );

                transaction.Commit();

                return invoiceId;
            }
            catch
            {
                // Undoes both inserts and the schedule update; throw; then rethrows the original
                // exception with its stack trace.
                transaction.Rollback();
                throw;
            }
        }
    }
}
