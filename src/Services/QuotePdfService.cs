/*
 * Produces a quotation PDF. It loads the quote header with customer, salesperson and RFQ details,
 * then the company's time zone, then the quote lines. Subtotal, tax and grand total are derived in
 * code, and everything is laid out with QuestPDF. The header query is scoped by quote and company
 * and must find a row before anything else runs. The quote date is treated as UTC and shown in the
 * company's zone, and the rendered PDF is returned as a byte array.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace TalriVan.Services
{
    public class QuotePdfService
    {
        private readonly IConfiguration _config;

        public QuotePdfService(IConfiguration config)
        {
            _config = config;
        }

        /// <summary>
        /// This is evaluated on each access, so every call reads the B2BDB connection string from
        /// configuration again.
        /// </summary>
        private string Connection =>
            _config.GetConnectionString("B2BDB");

        public async Task<byte[]> GeneratePdf(long id, long companyId)
        {
            // The path is resolved against the process working directory, so the logo is looked up
            // under whatever directory the process runs from.
            string logoPath = Path.Combine(
    Directory.GetCurrentDirectory(),
    "wwwroot/images/sylevo-logo.png"
);
            // One connection is shared by the three queries that follow. QueryFirstAsync throws
            // when no quote matches both id and company, so a quote of another company never gets
            // past this point. The inner join to Customers also means a quote without a customer
            // row counts as not found.
            using var con = new SqlConnection(Connection);

            var header =

                await con.QueryFirstAsync<QuotePdfHeaderVM>(

                    @"
SELECT
q.QuoteNumber,
q.Status,
q.QuoteDate,
q.ExpiryDate,
q.PaymentTerms,
q.TaxPercent,
q.Currency,
r.RFQNumber,

c.CustomerName,
c.ContactPerson,
c.Email,
c.Phone,
c.BillingAddress,
c.City,
c.Country,
c.PostalCode,

u.FullName AS SalesPerson

FROM QuoteHeaders q
JOIN Customers c ON q.CustomerId = c.CustomerId
LEFT JOIN Users u ON q.CreatedBy = u.UserId
LEFT JOIN RFQ r ON q.RFQId = r.RFQId
WHERE q.QuoteId = @id
AND q.CompanyId = @companyId
",

                    new
                    {
                        id,
                        companyId
                    });
            // A company with no row, or with a null TimeZoneId, falls back to UTC. Otherwise the
            // value must be an id known to the host's time zone database, or
            // FindSystemTimeZoneById below throws.
            var timeZoneId =
    await con.ExecuteScalarAsync<string>(
        @"
SELECT TimeZoneId
FROM Companies
WHERE CompanyId = @companyId",
        new { companyId }
    )
    ?? "UTC";

            var tz =
                TimeZoneInfo.FindSystemTimeZoneById(
                    timeZoneId);

            // Marking QuoteDate as UTC lets ConvertTimeFromUtc shift it. For example, 06:00 UTC
            // becomes 14:00 for a UTC+8 zone.
            var localQuoteDate =
                TimeZoneInfo.ConvertTimeFromUtc(

                    DateTime.SpecifyKind(
                        header.QuoteDate,
                        DateTimeKind.Utc),

                    tz);
            // The quote's stored currency text is used as the prefix for every amount.
            var currencySymbol = header.Currency;

            // Lines are filtered by quote id only; the company check already passed in the header
            // query. LineTotal is computed in SQL with a null discount counted as 0. Quantity 3 at
            // 10.00 with a 10% discount gives 3 × 10 × 0.9 = 27.00.
            var lines =

                await con.QueryAsync<QuotePdfLineVM>(

                    @"
SELECT
i.ItemName,
i.Description,
i.UnitOfMeasure,
l.Quantity,
l.UnitPrice,
ISNULL(l.DiscountPercent,0) DiscountPercent,
(l.Quantity * l.UnitPrice * (1 - ISNULL(l.DiscountPercent,0) / 100)) LineTotal
FROM QuoteLines l
JOIN Items i ON l.ItemId = i.ItemId
WHERE l.QuoteId = @id
",
        new { id });

            // The subtotal sums the SQL-computed line totals, so line discounts are already
            // included. A quote with no lines gives 0.
            decimal subTotal = lines.Sum(x => x.LineTotal);

            // Tax applies to the discounted subtotal: 27.00 at TaxPercent 7 gives 1.89, and a
            // grand total of 28.89. Nothing is rounded here; only the 0.00 format rounds, and only
            // for display.
            decimal tax =
                subTotal *
                header.TaxPercent / 100;

            decimal grand =
                subTotal + tax;
            var pdf =
    Document.Create(container =>
    {
        container.Page(page =>
        {
            page.Margin(30);

            page.Content()
            .Column(col =>
            {
                // HEADER

                col.Item().Row(row =>
                {
                    // The logo gets a fixed 60-point column, and the two text columns split the
                    // remaining width equally.
                    row.ConstantItem(60).Image(logoPath);

                    row.RelativeItem().Column(c =>
                    {
                        c.Item().Text("SYLEVO SOLUTIONS PTE. LTD.")
                            .Bold()
                            .FontSize(16);

                        c.Item().Text("Sample Town, Example Country – 000000");
                        c.Item().Text("Phone: +00 0000 0000");
                        c.Item().Text("Email: support@sylevo.example");
                        c.Item().Text("Website: sylevo.solutions.example");
                    });

                    row.RelativeItem().AlignRight().Column(c =>
                    {
                        c.Item().Text("Bill To").Bold();

                        c.Item().Text(header.CustomerName);

                        // Optional customer fields are skipped when null, so absent details leave
                        // no bare labels. An empty string still prints its label.
                        if (header.ContactPerson != null)
                            c.Item().Text("Contact: " + header.ContactPerson);

                        if (header.Phone != null)
                            c.Item().Text("Phone: " + header.Phone);

                        if (header.Email != null)
                            c.Item().Text("Email: " + header.Email);

                        if (header.BillingAddress != null)
                            c.Item().Text(header.BillingAddress);

                        // Either part prints alone when the other is null; the null side becomes
                        // empty text next to the space.
                        if (header.City != null || header.PostalCode != null)
                            c.Item().Text(header.City + " " + header.PostalCode);

                        if (header.Country != null)
                            c.Item().Text(header.Country);
                    });
                });

                col.Item().PaddingVertical(10);
                col.Item().LineHorizontal(1);

                // QUOTE INFO

                col.Item()
                .PaddingTop(10);
                col.Item()
                .Text("QUOTATION")
                .Bold()
                .FontSize(16);

                col.Item().Row(row =>
                {
                    row.RelativeItem().Column(c =>
                    {
                        c.Item().Text("Quote Number: " + header.QuoteNumber);
                        c.Item().Text("Status: " + header.Status);
                        // Only the quote date is converted to the company zone. The expiry date
                        // prints as stored and without a time.
                        c.Item().Text($"Quote Date: {localQuoteDate:dd MMM yyyy hh:mm tt}");
                        c.Item().Text($"Valid Until: {header.ExpiryDate:dd MMM yyyy}");
                    });

                    row.RelativeItem().AlignRight().Column(c =>
                    {
                        if (header.RFQNumber != null)
                            c.Item().Text("RFQ Number: " + header.RFQNumber);

                        if (header.SalesPerson != null)
                            c.Item().Text("Sales Person: " + header.SalesPerson);

                        if (header.PaymentTerms != null)
                            c.Item().Text("Payment Terms: " + header.PaymentTerms);
                    });
                });

                // ITEMS TABLE

                col.Item().PaddingVertical(10);
                col.Item().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // The relative widths 3:4:1:2:1:2 make 13 parts, so Description gets 4/13
                        // of the table width.
                        columns.RelativeColumn(3);
                        columns.RelativeColumn(4);
                        columns.RelativeColumn(1);
                        columns.RelativeColumn(2);
                        columns.RelativeColumn(1);
                        columns.RelativeColumn(2);
                    });

                    // HEADER ROW

                    table.Header(l =>
                    {
                        l.Cell().Background("#eeeeee").Padding(5).Text("Item").Bold();
                        l.Cell().Background("#eeeeee").Padding(5).Text("Description").Bold();
                        l.Cell().Background("#eeeeee").AlignRight().Padding(5).Text("Qty").Bold();
                        l.Cell().Background("#eeeeee").AlignRight().Padding(5).Text("Unit Price").Bold();
                        l.Cell().Background("#eeeeee").AlignRight().Padding(5).Text("Disc %").Bold();
                        l.Cell().Background("#eeeeee").AlignRight().Padding(5).Text("Total").Bold();
                    });

                    // ITEM ROWS

                    foreach (var i in lines)
                    {
                        table.Cell().Padding(5).Text(i.ItemName);
                        table.Cell().Padding(5).Text(i.Description);

                        // Quantity prints with no decimals, so a fractional quantity is rounded in
                        // the display while LineTotal still uses the full value.
                        table.Cell().AlignRight().Padding(5)
                            .Text(i.Quantity.ToString("0"));

                        table.Cell().AlignRight().Padding(5)
                            .Text($"{currencySymbol} {i.UnitPrice:0.00}");

                        // The discount percent prints with default formatting, without a % sign.
                        table.Cell().AlignRight().Padding(5)
                            .Text($"{i.DiscountPercent}");

                        table.Cell().AlignRight().Padding(5)
                            .Text($"{currencySymbol} {i.LineTotal:0.00}");
                    }
                });

                // TOTAL SECTION

                col.Item().PaddingTop(10);

                col.Item()

                .AlignRight()

                .Column(total =>
                {
                    total.Item()
                        .Text($"Subtotal: {currencySymbol} {subTotal:0.00}");

                    // The label repeats the stored tax percentage unformatted.
                    total.Item()
                        .Text($"Tax ({header.TaxPercent}%): {currencySymbol} {tax:0.00}");

                    total.Item()
                        .Text($"Grand Total: {currencySymbol} {grand:0.00}")
                        .Bold()
                        .FontSize(14);
                });

                // TERMS

                col.Item()
                .PaddingTop(20);
                col.Item()
                .Text("Terms & Conditions")
                .Bold();

                // The verbatim string keeps its leading and trailing line breaks, which show as
                // blank lines around the terms.
                col.Item().Text(@"
1. Goods once sold will not be taken back.
2. Payment must be made within the agreed payment terms.
3. Prices are subject to change without prior notice.
4. Delivery will be arranged after payment confirmation.
");
            });
        });
    });

            using var stream = new MemoryStream();

            // The layout lambdas run here. Any error raised while building an element, including
            // one from loading the logo path, surfaces from this call.
            pdf.GeneratePdf(stream);

            // ToArray copies the bytes out before the stream is disposed.
            return stream.ToArray();
        }
    }
}
