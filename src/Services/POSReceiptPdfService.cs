/*
 * Builds a receipt PDF for one invoice. It loads the invoice header and customer name, then the
 * item lines, from the B2BDB database with Dapper. It lays them out with QuestPDF as a fixed
 * letterhead, an item table and a totals block. Both queries are scoped by invoice id and company
 * id, and a missing header stops the work before any layout is described. The PDF is rendered into
 * memory and returned as bytes.
 */
using System;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace TalriVan.Services
{
    public class POSReceiptPdfService
    {
        private readonly IConfiguration _config;

        public POSReceiptPdfService(
            IConfiguration config)
        {
            _config = config;
            // QuestPDF needs a license type set before any document is generated. This is a
            // static, process-wide setting, so each construction sets it again to the same value.
            QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
        }

        public async Task<byte[]> GeneratePdf(
            long invoiceId,
            long companyId,
            string currency,
            string timeZoneId)
        {

            // One connection serves both queries and is disposed when the method returns; Dapper
            // opens and closes it around each call.
            using var con =
                new SqlConnection(
                    _config.GetConnectionString(
                        "B2BDB"));

            // Header
            var header =
                await con.QueryFirstOrDefaultAsync<ReceiptHeader>(
                @"
SELECT
    ih.InvoiceId,
    ih.InvoiceNumber,
    ih.InvoiceDate,
    ih.Subtotal,
    ih.TaxAmount,
    ih.DiscountAmount,
    ih.GrandTotal,
    c.CustomerName
FROM InvoiceHeaders ih
LEFT JOIN Customers c
ON ih.CustomerId = c.CustomerId
WHERE ih.InvoiceId=@InvoiceId
AND ih.CompanyId=@CompanyId",
                new
                {
                    InvoiceId = invoiceId,
                    CompanyId = companyId
                });

            // The header comes through a LEFT JOIN, so an invoice with no matching customer still
            // yields a row with a null CustomerName. Only an unknown invoice id, or an invoice of
            // another company, gives null here and ends in ArgumentException.
            if (header == null)
                throw new ArgumentException(
                    $"Invoice {invoiceId} was not found for company {companyId}.",
                    nameof(invoiceId));

            // Lines
            var lines =
                await con.QueryAsync<ReceiptLine>(
                @"
SELECT
    il.ItemCode,
    i.ItemName AS Description,
    il.Qty,
    il.UnitPrice,
    il.LineTotal
FROM InvoiceLines il
INNER JOIN Items i
    ON il.Itemcode = i.ItemId
WHERE il.InvoiceId = @InvoiceId
  AND i.CompanyId = @CompanyId
ORDER BY il.LineNumber",
                new
                {
                    InvoiceId = invoiceId,
                    CompanyId = companyId
                });

            // The lambdas only describe the document. QuestPDF runs them when GeneratePdf is
            // called further down, reading header, lines and currency at that point.
            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    // The margin is in points and applies on every side of each page.
                    page.Margin(25);

                    // HEADER
                    page.Header()
                        .Text(
@"------------------------------------------------
           SYLEVO SOLUTIONS PTE. LTD.
         

Tel   : +00 0000 0000
Email : support@sylevo.example
Web   : www.sylevo.example
------------------------------------------------

             TAX INVOICE / RECEIPT")
                        .FontSize(20)
                        .Bold()
                        .AlignCenter();

                    // CONTENT
                    page.Content().Column(col =>
                    {
                        col.Spacing(8);

                        col.Item().Text(
                            $"Invoice : {header.InvoiceNumber}");

                        // hh and tt give a 12-hour clock with AM/PM, so a time of 14:05 prints as
                        // 02:05 PM. The stored value is printed as is, with no time zone
                        // conversion.
                        col.Item().Text(
                            $"Date : {header.InvoiceDate:dd/MM/yyyy hh:mm tt}");

                        col.Item().Text(
                            $"Customer : {header.CustomerName}");

                        // An empty item with top padding acts as a spacer, and the column's
                        // 8-point spacing is added around it as well.
                        col.Item()
                            .PaddingTop(10);

                        col.Item()
                            .Table(table =>
                            {
                                table.ColumnsDefinition(columns =>
                                {
                                    // The item column takes whatever width remains after the three
                                    // fixed columns use 230 points (60 + 80 + 90).
                                    columns.RelativeColumn();
                                    columns.ConstantColumn(60);
                                    columns.ConstantColumn(80);
                                    columns.ConstantColumn(90);
                                });

                                // Header Row
                                table.Header(headerRow =>
                                {
                                    // Cells declared in the table header repeat at the top of each
                                    // page the table spans.
                                    headerRow.Cell()
                                        .Text("Item")
                                        .Bold();

                                    headerRow.Cell()
                                        .AlignRight()
                                        .Text("Qty")
                                        .Bold();

                                    headerRow.Cell()
                                        .AlignRight()
                                        .Text("Price")
                                        .Bold();

                                    headerRow.Cell()
                                        .AlignRight()
                                        .Text("Total")
                                        .Bold();
                                });

                                // Rows come in LineNumber order. A line whose item has no Items
                                // row for this company is dropped by the inner join and never
                                // reaches the table. The four cells of each line fill one row in
                                // column order.
                                foreach (var line in lines)
                                {
                                    table.Cell()
                                        .Text(line.Description);

                                    // N2 follows the current culture, so 1234.5 prints as 1,234.50
                                    // under en-US.
                                    table.Cell()
                                        .AlignRight()
                                        .Text(line.Qty.ToString("N2"));

                                    // The currency text is placed in front exactly as passed,
                                    // separated by a space.
                                    table.Cell()
                                        .AlignRight()
                                        .Text($"{currency} {line.UnitPrice:N2}");

                                    table.Cell()
                                        .AlignRight()
                                        .Text($"{currency} {line.LineTotal:N2}");
                                }
                            });

                        col.Item()
                            .PaddingTop(15);

                        // The totals come from the stored header figures, not from the lines
                        // shown. They therefore show what the invoice holds even when the join has
                        // left lines out of the table.
                        col.Item().AlignRight()
                            .Text($"Subtotal : {currency} {header.Subtotal:N2}");

                        col.Item().AlignRight()
                            .Text($"Discount : {currency} {header.DiscountAmount:N2}");

                        col.Item().AlignRight()
                            .Text($"Tax : {currency} {header.TaxAmount:N2}");

                        col.Item().AlignRight()
                            .Text($"Grand Total : {currency} {header.GrandTotal:N2}")
                            .Bold()
                            .FontSize(14);

                        col.Item()
                            .PaddingTop(20);

                        col.Item()
                            .AlignCenter()
                            .Text("Thank you for shopping with us!");

                        col.Item()
                            .AlignCenter()
                            .Text("System Generated Receipt");
                    });
                });
            });

            using var stream = new MemoryStream();

            // Layout runs here, so an error in any of the layout lambdas surfaces from this call.
            document.GeneratePdf(stream);

            // ToArray copies the buffer out, so the bytes stay valid after the stream is disposed.
            return stream.ToArray();
        }
    }
}
