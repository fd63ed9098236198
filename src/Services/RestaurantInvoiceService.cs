/*
 * Turns a saved point-of-sale ticket into a posted, unpaid invoice and returns its id. It reads
 * the ticket header and stops if there is none. If an invoice already exists for the ticket, it
 * returns that invoice. Otherwise it draws a number from a database sequence, resolves the
 * currency and the customer, and inserts the header with the balance set to the grand total. It
 * then copies the ticket's lines in ticket-line order. Every query runs on one connection and the
 * optional transaction, so it sees, and becomes part of, the caller's uncommitted work.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Services;

public class RestaurantInvoiceService
{
    /// <summary>
    /// Connection string named "B2BDB", used only when the caller supplies no connection.
    /// </summary>
    private readonly string _cs;

    public RestaurantInvoiceService(IConfiguration config)
    {
        _cs = config.GetConnectionString("B2BDB");
    }

    /// <summary>
    /// Returns 0 when no ticket matches; otherwise it returns the id of the existing or newly
    /// created invoice. The transaction belongs to the caller: this method never commits or rolls
    /// it back. Lines are inserted with a zero discount percent and the item id cast to text as the
    /// item code.
    /// </summary>
    public async Task<long> GenerateInvoiceFromPOS(
        long companyId,
        long posId,
        SqlConnection? callerCon = null,
        SqlTransaction? tran = null)
    {
        // Writes through the caller's connection and transaction when given (the payment holds the
        // ticket row in its own transaction); otherwise opens its own connection, which disposal
        // closes on every return path, including the early ones.
        using var own = callerCon == null ? new SqlConnection(_cs) : null;
        // The null-forgiving operator is sound here because own is created exactly when callerCon
        // is null.
        var con = callerCon ?? own!;

        // Only the connection created here is opened; a caller's connection is used in whatever
        // state it arrives.
        if (own != null) await own.OpenAsync();

        // ---------------------------------------------------------
        // GET POS HEADER
        // ---------------------------------------------------------


        var pos = await con.QueryFirstOrDefaultAsync<dynamic>(

            @"

SELECT
    POSId,
    CompanyId,
    CustomerId,
    SubTotal,
    TaxAmount,
    DiscountAmount,
    DeliveryFee,
    GrandTotal

FROM POSHeaders

WHERE
    POSId = @POSId
AND CompanyId = @CompanyId

",

            new
            {
                POSId = posId,
                CompanyId = companyId
            },
            tran
        );





        // The lookup filters on both ticket id and company, so a ticket belonging to another
        // company returns 0, the same as a missing one.
        if (pos == null)
            return 0;

        // ---------------------------------------------------------
        // PREVENT DUPLICATE INVOICE
        // ---------------------------------------------------------

        var existing =
            await con.ExecuteScalarAsync<long?>(

            @"

SELECT InvoiceId

FROM InvoiceHeaders

WHERE
    POSId = @POSId
AND CompanyId = @CompanyId

",

            new
            {
                POSId = posId,
                CompanyId = companyId
            },
            tran
        );




        // Returning before the sequence is read means a repeat call for the same ticket neither
        // creates a second invoice nor consumes an invoice number.
        if (existing.HasValue)
            return existing.Value;

        // ---------------------------------------------------------
        // GET INVOICE NUMBER
        // ---------------------------------------------------------

        int nextNum =

            await con.ExecuteScalarAsync<int>(

                "SELECT NEXT VALUE FOR Seq_INVOICE", transaction: tran
            );


        // Pads to nine digits, so 42 becomes "INV-000000042"; a value with more than nine digits
        // prints in full.
        string invoiceNumber =
            $"INV-{nextNum:000000000}";

        // ---------------------------------------------------------
        // GET COMPANY CURRENCY
        // ---------------------------------------------------------

        string? currency =

            await con.ExecuteScalarAsync<string>(

            @"

SELECT TOP 1
    C.CurrencyCode

FROM Companies CO

INNER JOIN Countries CN
    ON CO.Country = CN.CountryCode

INNER JOIN Currencies C
    ON CN.CountryCode = C.CountryCode

WHERE
    CO.CompanyId = @CompanyId

",

            new
            {
                CompanyId = companyId
            },
            tran
        );



        // Falls back when the company's country has no currency row or the joins find nothing;
        // with several currencies for one country, TOP 1 without ORDER BY picks any of them.
        currency ??= "SGD";

        // ---------------------------------------------------------
        // GET WALKIN CUSTOMER
        // ---------------------------------------------------------

        long? customerId = pos.CustomerId;

        // A ticket with a customer keeps it; only ticket without a customer triggers the walk-in
        // lookup.
        if (customerId == null)
        {
            // The match is on the exact name within the company; if no such customer exists,
            // customerId stays null and the header is inserted with a null customer.
            customerId =

                await con.ExecuteScalarAsync<long?>(

                @"

SELECT TOP 1
    CustomerId

FROM Customers

WHERE
    CompanyId = @CompanyId
AND CustomerName = 'Walk-in Customer'

",

                new
                {
                    CompanyId = companyId
                },
                tran
            );




        }

        // ---------------------------------------------------------
        // CREATE INVOICE HEADER
        // ---------------------------------------------------------

        var invoiceId =

            await con.ExecuteScalarAsync<long>(

            @"

INSERT INTO InvoiceHeaders
(
    POSId,
    CustomerId,
    InvoiceNumber,
    InvoiceDate,
    DueDate,
    Status,
    Currency,
    CompanyId,
    CreatedAt,
    UpdatedAt,
    SubTotal,
    TaxAmount,
    DiscountAmount,
    GrandTotal,
    BalanceAmount,
    PaymentStatus
)

OUTPUT INSERTED.InvoiceId

VALUES
(
    @POSId,
    @CustomerId,
    @InvoiceNumber,
    GETUTCDATE(),
    GETUTCDATE(),
    'POSTED',
    @Currency,
    @CompanyId,
    GETUTCDATE(),
    GETUTCDATE(),
    @SubTotal,
    @TaxAmount,
    @DiscountAmount,
    @GrandTotal,
    @BalanceAmount,
    @PaymentStatus
)

",

            new
            {
                POSId = posId,

                CustomerId = customerId,

                InvoiceNumber = invoiceNumber,

                Currency = currency,

                CompanyId = companyId,

                SubTotal = (decimal)pos.SubTotal,

                TaxAmount = (decimal)pos.TaxAmount,

                DiscountAmount = (decimal)pos.DiscountAmount,

                GrandTotal = (decimal)pos.GrandTotal,

                BalanceAmount =
                    (decimal)pos.GrandTotal,

                PaymentStatus = "UNPAID"
            },
            tran
        );

        // ---------------------------------------------------------
        // INSERT INVOICE LINES
        // ---------------------------------------------------------

        await con.ExecuteAsync(

            @"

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

    ROW_NUMBER() OVER (
        ORDER BY POSLineId
    ),

    CAST(ItemId AS varchar(50)),

    Qty,

    UnitPrice,

    0,

    LineTotal

FROM POSLines

WHERE
    POSId = @POSId

",

            new
            {
                InvoiceId = invoiceId,
                POSId = posId
            },
            tran
        );

        // ---------------------------------------------------------
        // SUCCESS
        // ---------------------------------------------------------

        return invoiceId;
    }

}
