/*
 * Reads one company's invoices from SQL Server through Dapper, with every query filtered by
 * CompanyId. GetInvoices loads headers with a customer name and reference number chosen by the
 * company's business type. A second query then sums student fee amounts per invoice and overwrites
 * GrandTotal, BalanceAmount and PaymentStatus on the invoices that have them. GetInvoice and
 * GetInvoiceLines fetch one header and its lines. Each public method opens its own connection,
 * while GetCompanyCurrencyAsync runs on a connection and optional transaction passed in by the
 * caller.
 */
using Dapper;
using TalriVan.Models;
using Microsoft.Data.SqlClient;

namespace TalriVan.Services;

public partial class InvoiceService
{
    /// <summary>
    /// Connection string read once in the constructor; each query method builds a fresh
    /// SqlConnection from it and disposes it at the end of the method.
    /// </summary>
    private readonly string _cs;

    public InvoiceService(IConfiguration config)
    {
        // No check happens here, so a missing "B2BDB" entry only surfaces when a connection is
        // first used.
        _cs = config.GetConnectionString("B2BDB");
    }

    // GET COMPANY CURRENCY
    private async Task<string> GetCompanyCurrencyAsync(
        SqlConnection con,
        long companyId,
        SqlTransaction transaction = null)
    {
        // The currency is matched through the company's country code. If several active currencies
        // share that country, TOP 1 without ORDER BY returns one of them in no defined order.
        // Passing the transaction lets this read run inside the caller's transaction.
        var currencyCode = await con.ExecuteScalarAsync<string>(
            @"
            SELECT TOP 1
                cur.CurrencyCode
            FROM Companies c
            INNER JOIN Currencies cur
                ON cur.CountryCode = c.Country
            WHERE c.CompanyId = @CompanyId
              AND cur.IsActive = 1
            ",
            new { CompanyId = companyId },
            transaction
        );

        // Both no matching row (null) and a blank code end in this exception.
        if (string.IsNullOrWhiteSpace(currencyCode))
        {
            throw new Exception(
                "Currency is not configured for the logged-in company.");
        }

        // Normalises the stored code, so " usd " comes back as "USD".
        return currencyCode.Trim().ToUpperInvariant();
    }

    // GET INVOICES
    public async Task<List<InvoiceHeader>> GetInvoices(
        long companyId)
    {
        using var con = new SqlConnection(_cs);

        // For each header, StudentFeeGrandTotal is the sum of its student fee rows, or GrandTotal
        // when it has none. CustomerName is the patient's first and last name for healthcare,
        // otherwise the customer's name. OrderNumber takes the first match of admission number,
        // patient code, billing number, service request code, then order number. Patients join
        // only when OrderId is null. The admission comes from the lowest StudentFeeInvoiceId.
        var sql = @"
SELECT
    i.*,

    -- Student Fee Invoice total must be the
    -- SUM of all StudentFeeInvoices for this InvoiceId.
    CASE
        WHEN EXISTS
        (
            SELECT 1
            FROM StudentFeeInvoices sfi
            WHERE sfi.InvoiceId = i.InvoiceId
              AND sfi.CompanyId = i.CompanyId
        )
        THEN
        (
            SELECT ISNULL(SUM(sfi.Amount), 0)
            FROM StudentFeeInvoices sfi
            WHERE sfi.InvoiceId = i.InvoiceId
              AND sfi.CompanyId = i.CompanyId
        )
        ELSE i.GrandTotal
    END AS StudentFeeGrandTotal,

    -- Customer display name
    CASE
        WHEN co.BusinessType = 'HEALTHCARE'
             AND p.PatientId IS NOT NULL
        THEN LTRIM(RTRIM(
                ISNULL(p.FirstName, '') +
                CASE
                    WHEN NULLIF(p.LastName, '') IS NOT NULL
                    THEN ' ' + p.LastName
                    ELSE ''
                END
             ))
        ELSE c.CustomerName
    END AS CustomerName,

    -- Order number / Patient Code / Admission No / Billing No
CASE
    WHEN co.BusinessType = 'EDUCATION'
         AND admission.AdmissionNo IS NOT NULL
    THEN admission.AdmissionNo

    WHEN co.BusinessType = 'HEALTHCARE'
         AND p.PatientId IS NOT NULL
    THEN p.PatientCode

    WHEN co.BusinessType = 'CONSTRUCTION'
         AND pb.BillingNo IS NOT NULL
    THEN pb.BillingNo

    WHEN sr.ServiceRequestCode IS NOT NULL
    THEN sr.ServiceRequestCode

    ELSE o.OrderNumber
END AS OrderNumber,

o.Status AS OrderStatus,
co.BusinessType

FROM InvoiceHeaders i

LEFT JOIN Customers c
    ON i.CustomerId = c.CustomerId
    AND c.CompanyId = i.CompanyId

LEFT JOIN OrderHeaders o
    ON i.OrderId = o.OrderId
    AND o.CompanyId = i.CompanyId

LEFT JOIN ServiceRequests sr
    ON sr.ServiceRequestId =
       (
           SELECT TOP 1 wo.ServiceRequestId
           FROM WorkOrders wo
           INNER JOIN JobSchedules js
               ON js.WorkOrderId = wo.WorkOrderId
              AND js.CompanyId = wo.CompanyId
              AND js.IsDeleted = 0
           WHERE js.InvoiceId = i.InvoiceId
             AND wo.CompanyId = i.CompanyId
             AND wo.IsDeleted = 0
       )
    AND sr.CompanyId = i.CompanyId
    AND sr.IsDeleted = 0

LEFT JOIN ProgressBillingHeaders pb
    ON pb.InvoiceId = i.InvoiceId
    AND pb.CompanyId = i.CompanyId
    AND pb.IsDeleted = 0

-- Healthcare invoice:
-- OrderId is NULL
-- CustomerId points to the patient's CustomerId
LEFT JOIN Patients p
    ON i.OrderId IS NULL
    AND i.CustomerId = p.CustomerId
    AND p.CompanyId = i.CompanyId
OUTER APPLY
(
    SELECT TOP 1
        a.AdmissionNo
    FROM StudentFeeInvoices sfi
    INNER JOIN Students s
        ON s.StudentId = sfi.StudentId
       AND s.CompanyId = sfi.CompanyId
    INNER JOIN Admissions a
        ON a.AdmissionId = s.AdmissionId
       AND a.CompanyId = sfi.CompanyId
    WHERE sfi.InvoiceId = i.InvoiceId
      AND sfi.CompanyId = i.CompanyId
    ORDER BY sfi.StudentFeeInvoiceId
) admission
LEFT JOIN Companies co
    ON i.CompanyId = co.CompanyId

WHERE i.CompanyId = @CompanyId

ORDER BY i.InvoiceDate DESC";

        // Dapper maps result columns onto InvoiceHeader properties by name and opens the closed
        // connection for the call.
        var result = (await con.QueryAsync<InvoiceHeader>(
            sql,
            new { CompanyId = companyId }
        )).ToList();

        // ---------------------------------
        // GET STUDENT FEE GRAND TOTALS
        // ---------------------------------
        var studentFeeTotals = await con.QueryAsync<dynamic>(@"
    SELECT
        sfi.InvoiceId,

        SUM(sfi.Amount) AS GrandTotal

    FROM StudentFeeInvoices sfi

    INNER JOIN InvoiceHeaders ih
        ON ih.InvoiceId = sfi.InvoiceId
        AND ih.CompanyId = sfi.CompanyId

    WHERE sfi.CompanyId = @CompanyId
      AND sfi.InvoiceId IS NOT NULL

    GROUP BY sfi.InvoiceId
    ",
            new
            {
                CompanyId = companyId
            });

        // GROUP BY gives one row per InvoiceId, so ToDictionary sees no duplicate keys. The casts
        // turn the dynamic columns into long and decimal keys and values.
        var dictionary =
            studentFeeTotals.ToDictionary(
                x => (long)x.InvoiceId,
                x => (decimal)x.GrandTotal
            );

        foreach (var item in result)
        {
            if (dictionary.TryGetValue(
                item.InvoiceId,
                out decimal grandTotal))
            {
                // Only invoices with student fee rows are changed; all other invoices keep the
                // totals and status stored on the header.
                item.GrandTotal = grandTotal;

                var paid =
                    item.PaidAmount ?? 0;

                // Clamped at zero, so a 500 total with 650 paid gives a balance of 0, not -150.
                item.BalanceAmount =
                    Math.Max(
                        grandTotal - paid,
                        0
                    );

                // With a 500 total, paid 0 gives UNPAID, paid 200 leaves a balance of 300 and
                // gives PARTIAL, and paid 500 gives PAID.
                if (paid <= 0)
                {
                    item.PaymentStatus = "UNPAID";
                }
                else if (
                    (item.BalanceAmount ?? 0) <= 0
                )
                {
                    item.PaymentStatus = "PAID";
                }
                else
                {
                    item.PaymentStatus = "PARTIAL";
                }
            }
        }

        return result;
    }
    // GET INVOICE ID
    public async Task<InvoiceHeader?> GetInvoice(
        long companyId,
        long id)
    {
        using var con = new SqlConnection(_cs);

        // Returns null when no invoice with this id belongs to the company; BusinessType comes
        // from the company row.
        return await con.QueryFirstOrDefaultAsync<InvoiceHeader>(@"
SELECT
    i.*,
    co.BusinessType
FROM InvoiceHeaders i
LEFT JOIN Companies co
    ON i.CompanyId = co.CompanyId
WHERE i.InvoiceId = @Id
AND i.CompanyId = @CompanyId",
            new
            {
                Id = id,
                CompanyId = companyId
            });
    }

    // GET INVOICE LINES
    public async Task<List<InvoiceLine>> GetInvoiceLines(
        long companyId,
        long invoiceId)
    {
        using var con = new SqlConnection(_cs);

        // Company scoping comes through the join to InvoiceHeaders, so an invoice id owned by
        // another company yields an empty list.
        var sql = @"
                SELECT 
                    l.InvoiceLineId,
                    l.InvoiceId,
                    l.LineNumber,
                    l.ItemCode,
                    l.Qty,
                    l.UnitPrice,
                    l.DiscountPercent,
                    l.LineTotal
                FROM InvoiceLines l
                INNER JOIN InvoiceHeaders h
                    ON l.InvoiceId = h.InvoiceId
                WHERE l.InvoiceId = @InvoiceId
                AND h.CompanyId = @CompanyId
                ORDER BY l.LineNumber";

        var result = await con.QueryAsync<InvoiceLine>(
            sql,
            new
            {
                InvoiceId = invoiceId,
                CompanyId = companyId
            });

        return result.ToList();
    }
}
