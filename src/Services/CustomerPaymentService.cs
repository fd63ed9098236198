/*
 * Records a customer payment against one invoice and carries the new paid total through the
 * invoice, its linked student fee rows and the invoice's order, all inside the caller's
 * transaction. Each update reads the PaymentStatus that the statement before it wrote, so the
 * statements must stay in this order.
 */
using Dapper;
using TalriVan.Models;

namespace TalriVan.Services
{
    public class CustomerPaymentService
    {

        /// <summary>
        /// Uses the caller's open connection and transaction, so everything here commits or rolls
        /// back together with the caller's own work. Returns the new payment id.
        /// </summary>
        public async Task<long> CreatePaymentForInvoice(

            Microsoft.Data.SqlClient.SqlConnection con,

            Microsoft.Data.SqlClient.SqlTransaction tran,

            long companyId,

            long customerId,

            long invoiceId,
            decimal amount,
            string paymentMethod,
            string referenceNumber,
            long? createdBy
            )
        {

            // Sequence values are not given back on rollback, so payment numbers can have gaps.
            var next =
            await con.ExecuteScalarAsync<long>(
            @"SELECT NEXT VALUE FOR Seq_PAYMENT",
            transaction: tran
            );
            long number = next;
            // The number is zero-padded to eight digits: sequence value 42 gives PAY-00000042.
            string paymentNumber =
            $"PAY-{number:00000000}";

            // SCOPE_IDENTITY returns the id that this INSERT generated, and both dates come from
            // the server's UTC clock.
            var paymentId =
                await con.ExecuteScalarAsync<long>(

                @"

INSERT INTO CustomerPayments
(
    CompanyId,
    CustomerId,
    PaymentNumber,
    PaymentDate,
    Amount,
    PaymentMethod,
    ReferenceNumber,
    Status,
    CreatedBy,
    CreatedAt
)

VALUES
(
    @CompanyId,
    @CustomerId,
    @PaymentNumber,
    SYSUTCDATETIME(),
    @Amount,
    @PaymentMethod,
    @ReferenceNumber,
    'COMPLETED',
    @CreatedBy,
    SYSUTCDATETIME()
);

SELECT CAST(SCOPE_IDENTITY() AS BIGINT);

",

                new
                {
                    CompanyId = companyId,
                    CustomerId = customerId,
                    PaymentNumber = paymentNumber,
                    Amount = amount,
                    PaymentMethod = paymentMethod,
                    ReferenceNumber = referenceNumber,
                    CreatedBy = createdBy
                },

                tran);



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
)

",

            new
            {
                PaymentId = paymentId,
                InvoiceId = invoiceId,
                Amount = amount
            },

            tran);



            // Sums every allocation for the invoice rather than adding amount, so earlier payments
            // count. With GrandTotal 100, a prior 40 plus this 60 gives PaidAmount 100,
            // BalanceAmount 0 and PAID.
            await con.ExecuteAsync(

            @"

UPDATE ih
SET

PaidAmount = p.PaidAmount,

BalanceAmount =
ih.GrandTotal - p.PaidAmount,

PaymentStatus =
CASE
WHEN p.PaidAmount >= ih.GrandTotal THEN 'PAID'
WHEN p.PaidAmount > 0 THEN 'PARTIAL'
ELSE 'UNPAID'
END

FROM InvoiceHeaders ih

INNER JOIN
(
SELECT
InvoiceId,
SUM(AllocatedAmount) PaidAmount
FROM CustomerPaymentAllocations
GROUP BY InvoiceId
) p

ON ih.InvoiceId=p.InvoiceId

WHERE ih.InvoiceId=@InvoiceId

",

new
{
    InvoiceId = invoiceId
},

tran);


            // Runs after the recomputation because it reads the PaymentStatus just written.
            await con.ExecuteAsync(

            @"

UPDATE InvoiceHeaders

SET Status='PAID'

WHERE InvoiceId=@InvoiceId
AND PaymentStatus='PAID'

",

            new
            {
                InvoiceId = invoiceId
            },

            tran);

            // Only a PAID invoice changes the fee rows' amounts, setting them to Amount and 0. The
            // status text is mapped to this table's own wording.
            await con.ExecuteAsync(

            @"

UPDATE sfi
SET

PaidAmount =
CASE
    WHEN ih.PaymentStatus = 'PAID'
        THEN sfi.Amount
    ELSE sfi.PaidAmount
END,

BalanceAmount =
CASE
    WHEN ih.PaymentStatus = 'PAID'
        THEN 0
    ELSE sfi.BalanceAmount
END,

PaymentStatus =
CASE
    WHEN ih.PaymentStatus = 'PAID'
        THEN 'Paid'
    WHEN ih.PaymentStatus = 'PARTIAL'
        THEN 'Partially Paid'
    ELSE 'Unpaid'
END

FROM StudentFeeInvoices sfi

INNER JOIN InvoiceHeaders ih
    ON ih.InvoiceId = sfi.InvoiceId

WHERE sfi.InvoiceId = @InvoiceId;

",

new
{
    InvoiceId = invoiceId
},

tran);

            // Sums allocations across all invoices of the order. If the invoice's OrderId is NULL,
            // the equality matches no order and nothing is updated.
            await con.ExecuteAsync(

@"

UPDATE oh

SET PaymentStatus =
CASE
WHEN SUMALLOC.PaidAmount >= oh.GrandTotal THEN 'PAID'
WHEN SUMALLOC.PaidAmount > 0 THEN 'PARTIAL'
ELSE 'UNPAID'
END

FROM OrderHeaders oh

INNER JOIN
(
SELECT
ih.OrderId,
SUM(a.AllocatedAmount) PaidAmount

FROM CustomerPaymentAllocations a

INNER JOIN InvoiceHeaders ih
ON a.InvoiceId=ih.InvoiceId

GROUP BY ih.OrderId
) SUMALLOC

ON oh.OrderId=SUMALLOC.OrderId

WHERE oh.OrderId=
(
SELECT OrderId
FROM InvoiceHeaders
WHERE InvoiceId=@InvoiceId
)

",

new
{
    InvoiceId = invoiceId
},

tran);

            return paymentId;

        }

    }
}
