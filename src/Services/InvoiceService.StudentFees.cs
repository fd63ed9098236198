/*
 * Turns a student's unbilled fee rows for one company and business period into a single draft
 * invoice inside one SQL Server transaction. It first returns any invoice already linked to that
 * student and period. Otherwise it loads the student and mapped customer, requires a PAYER
 * customer, and totals the open fee rows. It then numbers the invoice from a database sequence,
 * inserts the header and one line per fee, and stamps the new invoice id onto those fee rows
 * before committing. Early returns skip the commit, so disposing the transaction rolls it back.
 */
using Dapper;
using Microsoft.Data.SqlClient;

namespace TalriVan.Services;

public partial class InvoiceService
{
    public async Task<long> GenerateInvoiceFromStudentFees(
        long companyId,
        long studentId,
        long businessPeriodId)
    {
        using var con = new SqlConnection(_cs);
        await con.OpenAsync();
        using var tx = con.BeginTransaction();

        // UPDLOCK with HOLDLOCK keeps a range lock on the matching rows until the transaction
        // ends. A concurrent call for the same student and period waits here instead of also
        // finding no invoice.
        var existingInvoiceId = await con.ExecuteScalarAsync<long?>(
            @"SELECT TOP 1 InvoiceId
          FROM StudentFeeInvoices WITH (UPDLOCK, HOLDLOCK)
          WHERE CompanyId = @CompanyId
            AND StudentId = @StudentId
            AND BusinessPeriodId = @BusinessPeriodId
            AND InvoiceId IS NOT NULL",
            new
            {
                CompanyId = companyId,
                StudentId = studentId,
                BusinessPeriodId = businessPeriodId
            }, tx);

        // One linked row is enough: the first id found is returned as is, and no new invoice is
        // built.
        if (existingInvoiceId.HasValue)
            return existingInvoiceId.Value;

        var student = await con.QueryFirstOrDefaultAsync(@"SELECT
                s.StudentId,
                s.CustomerId,
                s.StudentNo,
                a.FirstName,
                a.MiddleName,
                a.LastName
          FROM Students s
          INNER JOIN Admissions a
                ON a.AdmissionId = s.AdmissionId
          WHERE s.StudentId = @StudentId
            AND s.CompanyId = @CompanyId",
            new
            {
                StudentId = studentId,
                CompanyId = companyId
            }, tx);

        // A student that is not found under this company yields 0 rather than an error.
        if (student == null)
            return 0;
        if (student.CustomerId == null)
            throw new Exception("Customer is not mapped to this student.");

        // QueryFirstAsync throws if no customer row matches the id within this company.
        var customer = await con.QueryFirstAsync(
            @"SELECT
        PaymentTerms,
        Currency,
        CustomerCategory
      FROM Customers
      WHERE CustomerId=@CustomerId
      AND CompanyId=@CompanyId",
            new
            {
                CustomerId = student.CustomerId,
                CompanyId = companyId
            }, tx);

        // The comparison ignores case, so "payer" passes. A null category compares unequal and
        // throws.
        if (!string.Equals(
                (string)customer.CustomerCategory,
                "PAYER",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new Exception(
                "The student is not mapped to a PAYER customer.");
        }

        string paymentTerms = customer.PaymentTerms;

        // The invoice currency is read from the company, not from the customer row.
        string currency =
            await GetCompanyCurrencyAsync(con, companyId, tx);

        // Only these exact texts map to days. Any other value, including null or "45 Days", gives
        // 0, so the due date equals the invoice date.
        int paymentDays =
            paymentTerms switch
            {
                "Immediate" => 0,
                "7 Days" => 7,
                "15 Days" => 15,
                "30 Days" => 30,
                "60 Days" => 60,
                _ => 0
            };

        // CROSS APPLY pairs each fee with the lowest-ItemId active, undeleted item in its
        // category. A fee whose category has no such item drops out of the result, stays unlinked
        // and is not billed. The same locks hold these rows until commit.
        var fees = (await con.QueryAsync(
            @"SELECT
        sfi.StudentFeeInvoiceId,
        sfi.Amount,
        sfi.DueDate,
        c.CategoryName,
        i.ItemId,
        i.SKU
    FROM StudentFeeInvoices sfi WITH (UPDLOCK, HOLDLOCK)
    INNER JOIN Categories c
        ON c.CategoryId = sfi.FeeCategoryId
    CROSS APPLY (
        SELECT TOP 1 it.ItemId, it.SKU
        FROM Items it
        WHERE it.CategoryId = c.CategoryId
          AND it.CompanyId = sfi.CompanyId
          AND it.IsActive = 1
          AND it.IsDeleted = 0
        ORDER BY it.ItemId) i
    WHERE sfi.CompanyId=@CompanyId
      AND sfi.StudentId=@StudentId
      AND sfi.BusinessPeriodId=@BusinessPeriodId
      AND sfi.InvoiceId IS NULL",
            new
            {
                CompanyId = companyId,
                StudentId = studentId,
                BusinessPeriodId = businessPeriodId
            }, tx)).ToList();

        if (!fees.Any())
            return 0;

        // For example, fees of 1200.00 and 300.50 give a subtotal of 1500.50.
        decimal subtotal =
            fees.Sum(x => (decimal)x.Amount);

        // Tax is fixed at zero, so the grand total equals the subtotal.
        decimal taxPercent = 0;
        decimal taxAmount = 0;
        decimal grandTotal = subtotal;

        var invoiceDate = DateTime.UtcNow;
        // With "15 Days" terms, the due date is the invoice time plus 15 days.
        var dueDate = invoiceDate.AddDays(paymentDays);

        var nextId = await con.ExecuteScalarAsync<int>(
            "SELECT NEXT VALUE FOR Seq_INVOICE", transaction: tx);

        // The sequence value is zero-padded to nine digits, so 42 becomes "INV-000000042".
        var invoiceNumber =
            "INV-" + nextId.ToString("000000000");

        // OUTPUT INSERTED.InvoiceId returns the generated key. The header starts as DRAFT and
        // UNPAID, with PaidAmount 0 and BalanceAmount equal to GrandTotal.
        var invoiceId = await con.ExecuteScalarAsync<long>(
            @"INSERT INTO InvoiceHeaders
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
        )",
            new
            {
                InvoiceNumber = invoiceNumber,
                InvoiceDate = invoiceDate,
                DueDate = dueDate,
                CompanyId = companyId,
                CustomerId = student.CustomerId,
                Currency = currency,
                Subtotal = subtotal,
                TaxAmount = taxAmount,
                TaxPercent = taxPercent,
                GrandTotal = grandTotal
            }, tx);

        // Line numbers start at 1 and follow the order the fee query returned, which has no ORDER
        // BY.
        int lineNumber = 1;

        foreach (var fee in fees)
        {
            // Each fee becomes a quantity-1 line priced at its amount, with the item id stored as
            // ItemCode.
            await con.ExecuteAsync(
                @"INSERT INTO InvoiceLines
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
                1,
                @UnitPrice,
                0,
                @LineTotal,
                0
            )",
                            new
                            {
                                InvoiceId = invoiceId,
                                LineNumber = lineNumber++,
                                ItemCode = fee.ItemId,
                                Description = fee.CategoryName,
                                UnitPrice = fee.Amount,
                                LineTotal = fee.Amount
                            }, tx);
        }
        // Dapper expands the list into an IN parameter list. Limiting the update to these ids and
        // to rows still without an invoice links only the fees billed here.
        await con.ExecuteAsync(
    @"UPDATE StudentFeeInvoices
          SET InvoiceId=@InvoiceId
          WHERE CompanyId=@CompanyId
            AND StudentId=@StudentId
            AND BusinessPeriodId=@BusinessPeriodId
            AND InvoiceId IS NULL
            AND StudentFeeInvoiceId IN @FeeIds",

    new
    {
        InvoiceId = invoiceId,
        CompanyId = companyId,
        StudentId = studentId,
        BusinessPeriodId = businessPeriodId,
        FeeIds = fees.Select(x => Convert.ToInt64((object)x.StudentFeeInvoiceId)).ToList()
    }, tx);
        // Nothing written above becomes visible to other transactions until this commit.
        tx.Commit();
        return invoiceId;
    }

}
