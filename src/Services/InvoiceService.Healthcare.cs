/*
 * Adds one billable healthcare item to a patient's open invoice inside a single SQL transaction,
 * creating the invoice when the patient's customer has none open. The patient row gives the
 * customer id, and the item row gives the price, discount and tax rate. A locked lookup then picks
 * the newest unpaid or partly paid invoice without an order; if there is none, a draft header is
 * inserted with a sequence-based number and a due date taken from the customer's payment terms.
 * The method appends the line, recomputes the header totals, balance and payment status, and
 * commits, or rolls everything back on any exception.
 */
using System;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;

namespace TalriVan.Services
{
public partial class InvoiceService
{
/// <summary>
/// Returns the id of the invoice that received the line, whether it was found or newly created; a
/// non-null unitPrice replaces the item's default price.
/// </summary>
public async Task<long> GenerateHealthcareInvoiceAsync(
    long companyId,
    long patientId,
    long? patientAdmissionId,
    long itemId,
    decimal quantity,
    decimal? unitPrice = null,
    long? userId = null)
{
    // Connection and transaction are using declarations, so both are disposed when the method
    // returns or throws.
    using var con = new SqlConnection(_cs);
    await con.OpenAsync();

    // Every command below passes this transaction, because SqlClient rejects commands on a
    // connection that has a pending local transaction unless they are enlisted in it.
    using var transaction = con.BeginTransaction();

    try
    {
        // ==========================================
        // LOAD PATIENT / CUSTOMER
        // ==========================================

        var patient = await con.QueryFirstOrDefaultAsync<dynamic>(
            @"
            SELECT
                p.PatientId,
                p.PatientCode,
                p.FirstName,
                p.LastName,
                p.CustomerId
            FROM Patients p
            WHERE p.PatientId = @PatientId
              AND p.CompanyId = @CompanyId
            ",
            new
            {
                PatientId = patientId,
                CompanyId = companyId
            },
            transaction);

        // The patient must belong to companyId; these plain exceptions reach the catch below and
        // roll the transaction back.
        if (patient == null)
            throw new Exception("Patient not found.");

        // Invoices are keyed by customer, so a patient without a CustomerId cannot be billed.
        if (patient.CustomerId == null)
            throw new Exception("This patient is not linked to a Customer.");

        long customerId = (long)patient.CustomerId;

        // ==========================================
        // LOAD HEALTHCARE ITEM
        // ==========================================

        var item = await con.QueryFirstOrDefaultAsync<dynamic>(
            @"
            SELECT
                ItemId,
                SKU,
                ItemName,
                DefaultPrice,
                TaxPercent,
                DiscountPercent,
                ItemType
            FROM Items
            WHERE ItemId = @ItemId
              AND CompanyId = @CompanyId
              AND IsActive = 1
              AND IsDeleted = 0
            ",
            new
            {
                ItemId = itemId,
                CompanyId = companyId
            },
            transaction);

        // Only active, non-deleted items of the same company qualify.
        if (item == null)
            throw new Exception("Healthcare service item not found.");

        // An explicit unitPrice wins even when it is 0; otherwise DefaultPrice is used, and a null
        // default gives 0.
        decimal price =
            unitPrice ??
            (item.DefaultPrice == null
                ? 0
                : (decimal)item.DefaultPrice);

        // A price of zero is allowed; only negatives are rejected.
        if (price < 0)
            throw new Exception("Invalid healthcare service price.");

        // A zero or negative quantity becomes 1, so -3 bills one unit; positive fractions such as
        // 0.5 are kept.
        if (quantity <= 0)
            quantity = 1;

        // ==========================================
        // FIND EXISTING INVOICE
        // ==========================================

        long? invoiceId = await con.ExecuteScalarAsync<long?>(
            @"
        SELECT TOP 1 InvoiceId
        FROM InvoiceHeaders WITH (UPDLOCK, HOLDLOCK)
        WHERE CompanyId = @CompanyId
          AND CustomerId = @CustomerId
          AND OrderId IS NULL
          AND PaymentStatus IN ('UNPAID', 'PARTIAL')
        ORDER BY InvoiceId DESC
        ",
            new
            {
                CompanyId = companyId,
                CustomerId = customerId
            },
            transaction);

        // ==========================================
        // CREATE INVOICE
        // ==========================================

        if (invoiceId == null)
        {
            // Reached only when the lookup found no open invoice; its UPDLOCK and HOLDLOCK hints
            // hold the locks until commit, so another call running the same lookup for this
            // customer waits instead of also creating one.
            var customer =
                await con.QueryFirstOrDefaultAsync<dynamic>(
                    @"
    SELECT
        PaymentTerms
    FROM Customers
    WHERE CustomerId = @CustomerId
      AND CompanyId = @CompanyId
    ",
                    new
                    {
                        CustomerId = customerId,
                        CompanyId = companyId
                    },
                    transaction);

            // A missing customer row or null terms both fall back to "Immediate".
            string paymentTerms =
                (string)(customer?.PaymentTerms ?? "Immediate");

            string currency =
                await GetCompanyCurrencyAsync(
                    con,
                    companyId,
                    transaction);

            int dueDays;

            // Matching is exact and case-sensitive, so "30 days" or any unlisted text falls to the
            // default of 0 days.
            switch (paymentTerms)
            {
                case "Immediate":
                    dueDays = 0;
                    break;

                case "7 Days":
                    dueDays = 7;
                    break;

                case "15 Days":
                    dueDays = 15;
                    break;

                case "30 Days":
                    dueDays = 30;
                    break;

                case "60 Days":
                    dueDays = 60;
                    break;

                default:
                    dueDays = 0;
                    break;
            }

            // Both dates are UTC; with "15 Days" the due date is exactly 15 days after the invoice
            // timestamp.
            DateTime invoiceDate = DateTime.UtcNow;
            DateTime dueDate = invoiceDate.AddDays(dueDays);

            // A rollback does not return a sequence value already drawn.
            int next =
                await con.ExecuteScalarAsync<int>(
                    "SELECT NEXT VALUE FOR Seq_INVOICE",
                    transaction: transaction);

            // Pads to nine digits, so 42 becomes "INV-000000042".
            string id = "INV-" + next.ToString("000000000");

            // The header starts as DRAFT and UNPAID with all amounts zero; the update at the end
            // of this transaction fills in the real totals.
            invoiceId =
                await con.ExecuteScalarAsync<long>(
                    @"
        INSERT INTO InvoiceHeaders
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
            0,
            0,
            0,
            0,
            0,
            0,
            0,
            'UNPAID',
            @CompanyId,
            @CustomerId,
            SYSUTCDATETIME(),
            SYSUTCDATETIME()
        );
        ",
                    new
                    {
                        InvoiceNumber = id,
                        InvoiceDate = invoiceDate,
                        DueDate = dueDate,
                        Currency = currency,
                        CompanyId = companyId,
                        CustomerId = customerId
                    },
                    transaction);
        }

        // ==========================================
        // INSERT INVOICE LINE
        // ==========================================

        int line =
            await con.ExecuteScalarAsync<int>(
                @"
                SELECT ISNULL(MAX(LineNumber), 0) + 1
                FROM InvoiceLines
                WHERE InvoiceId = @InvoiceId
                ",
                new
                {
                    InvoiceId = invoiceId!.Value
                },
                transaction);

        decimal discountPercent =
            item.DiscountPercent == null
            ? 0
            : (decimal)item.DiscountPercent;

        // Example: quantity 2, price 49.99 and 10% discount give 89.982, stored as 89.98;
        // Math.Round on decimals rounds midpoints to even, so 0.125 becomes 0.12.
        decimal lineTotal =
            Math.Round(
                quantity * price *
                (1 - discountPercent / 100m),
                2);

        // ItemCode stores the item's ItemId rather than its SKU, and ReturnedQty starts at 0.
        await con.ExecuteAsync(
            @"
            INSERT INTO InvoiceLines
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
                @DiscountPercent,
                @LineTotal,
                0
            );
            ",
            new
            {
                InvoiceId = invoiceId!.Value,
                LineNumber = line,
                ItemCode = item.ItemId,
                Description = item.ItemName,
                Qty = quantity,
                UnitPrice = price,
                DiscountPercent = discountPercent,
                LineTotal = lineTotal
            },
            transaction);

        // ==========================================
        // RECALCULATE TOTALS
        // ==========================================

        var totals =
            await con.QueryFirstAsync<dynamic>(
                @"
                SELECT
                    ISNULL(SUM(LineTotal), 0) AS Subtotal
                FROM InvoiceLines
                WHERE InvoiceId = @InvoiceId
                ",
                new
                {
                    InvoiceId = invoiceId.Value
                },
                transaction);

        // Subtotal is summed over every line of the invoice, earlier ones included, whereas tax is
        // accumulated rather than recomputed from the lines.
        decimal subtotal = (decimal)totals.Subtotal;

        // The tax rate of the item just added is applied to the new line only and added to the tax
        // already on the invoice, and overwrites the header TaxPercent. Example: a line of 89.98 at
        // 5% gives 4.499, stored as 4.50.
        decimal taxPercent =
            item.TaxPercent == null
            ? 0
            : (decimal)item.TaxPercent;

        // For a header created in this call, the value read back is the 0 it was inserted with.
        decimal existingTax =
            await con.ExecuteScalarAsync<decimal>(
                @"
                SELECT ISNULL(TaxAmount, 0)
                FROM InvoiceHeaders
                WHERE InvoiceId = @InvoiceId
                  AND CompanyId = @CompanyId
                ",
                new
                {
                    InvoiceId = invoiceId.Value,
                    CompanyId = companyId
                },
                transaction);

        decimal taxAmount =
            Math.Round(
                existingTax + lineTotal * taxPercent / 100m,
                2);

        // Example: subtotal 150.00 plus tax 7.70 gives 157.70.
        decimal grandTotal =
            Math.Round(
                subtotal + taxAmount,
                2);

        // The paid amount is read and written back unchanged; this method only changes what is
        // owed.
        decimal paid =
            await con.ExecuteScalarAsync<decimal>(
                @"
                SELECT ISNULL(PaidAmount, 0)
                FROM InvoiceHeaders
                WHERE InvoiceId = @InvoiceId
                  AND CompanyId = @CompanyId
                ",
                new
                {
                    InvoiceId = invoiceId.Value,
                    CompanyId = companyId
                },
                transaction);

        // Overpayment clamps the balance at 0: 200.00 paid against 157.70 gives 0, not -42.30.
        decimal balance =
            Math.Max(grandTotal - paid, 0);

        string paymentStatus;

        // With nothing paid the status stays UNPAID even on a zero total; once an invoice becomes
        // PAID, the lookup no longer finds it, so the next call opens a new invoice.
        if (paid <= 0)
            paymentStatus = "UNPAID";
        else if (balance <= 0)
            paymentStatus = "PAID";
        else
            paymentStatus = "PARTIAL";

        // The header's Status column is left as it was; only amounts, tax rate, payment status and
        // UpdatedAt change.
        await con.ExecuteAsync(
            @"
            UPDATE InvoiceHeaders
            SET
                Subtotal = @Subtotal,
                TaxPercent = @TaxPercent,
                TaxAmount = @TaxAmount,
                GrandTotal = @GrandTotal,
                PaidAmount = @PaidAmount,
                BalanceAmount = @BalanceAmount,
                PaymentStatus = @PaymentStatus,
                UpdatedAt = SYSUTCDATETIME()
            WHERE InvoiceId = @InvoiceId
              AND CompanyId = @CompanyId;
            ",
            new
            {
                InvoiceId = invoiceId.Value,
                CompanyId = companyId,
                Subtotal = subtotal,
                TaxPercent = taxPercent,
                TaxAmount = taxAmount,
                GrandTotal = grandTotal,
                PaidAmount = paid,
                BalanceAmount = balance,
                PaymentStatus = paymentStatus
            },
            transaction);

        // Committing also releases the locks taken by the open-invoice lookup.
        transaction.Commit();

        return invoiceId.Value;
    }
    catch
    {
        // Undoes the header, line and totals together, and the bare throw keeps the original
        // exception and stack trace.
        transaction.Rollback();
        throw;
    }
}
}
}
