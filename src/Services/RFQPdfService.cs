/*
 * Builds a request-for-quotation PDF for one RFQ and returns it as a byte array. GeneratePdf uses
 * one SQL connection to read three things: the RFQ header with its customer and creator, the item
 * lines in line order, and the company's time zone. It then converts the RFQ date to company-local
 * time. QuestPDF lays the data out in a single flowing page definition: letterhead and customer
 * block, RFQ details, an item table, optional per-item remarks and a fixed notes paragraph. The
 * document is rendered into a memory stream, whose contents are returned.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient;
using Dapper;

using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using System.Linq;

namespace TalriVan.Services
{
    public class RFQPdfService
    {
        private readonly IConfiguration _config;

        public RFQPdfService(IConfiguration config)
        {
            _config = config;
        }

        /// <summary>
        /// The connection string is read from configuration each time this property is accessed; it
        /// is not cached in a field.
        /// </summary>
        private string Connection =>
            _config.GetConnectionString("B2BDB");

        // =====================================================
        // MAIN PDF
        // =====================================================

        public async Task<byte[]> GeneratePdf(long id, long companyId)
        {
            // Nothing opens this connection explicitly: Dapper opens and closes it around each
            // query. QueryFirstAsync below throws when no RFQ matches both id and companyId, which
            // ends generation before any layout starts.
            using var con = new SqlConnection(Connection);

            // =====================================================
            // FETCH DATA
            // =====================================================

            var header = await con.QueryFirstAsync<RfqPdfHeaderVM>(@"
SELECT
r.RFQNumber,
r.Status,
r.RFQDate,
r.ExpectedDeliveryDate,

c.CustomerName,
c.ContactPerson,
c.Email,
c.Phone,
c.BillingAddress,
c.City,
c.Country,
c.PostalCode,

u.FullName AS CreatedBy

FROM RFQ r
JOIN Customers c ON r.CustomerId = c.CustomerId
LEFT JOIN Users u ON r.CreatedBy = u.UserId
WHERE r.RFQId = @id
AND r.CompanyId = @companyId
", new { id, companyId });

            // Lines are filtered by RFQ id and returned in LineNumber order. Item name,
            // description, SKU and unit come from the item master through the join. An RFQ with no
            // lines gives an empty sequence, so the table shows only its header row.
            var lines = await con.QueryAsync<RfqPdfLineVM>(@"
SELECT
i.ItemName,
i.Description,
i.SKU,
i.UnitOfMeasure,
l.Quantity,
l.Remarks
FROM RFQItems l
JOIN Items i ON l.ItemId = i.ItemId
WHERE l.RFQId = @id
ORDER BY l.LineNumber
", new { id });

            // =====================================================
            // GET COMPANY TIMEZONE
            // =====================================================

            var timeZoneId = await con.ExecuteScalarAsync<string>(@"
SELECT TimeZoneId
FROM Companies
WHERE CompanyId = @companyId",
new { companyId });

            // ExecuteScalar returns null both when the company row is missing and when its
            // TimeZoneId is NULL. Either case falls back to UTC, and the conversion below then
            // leaves the date unchanged.
            timeZoneId ??= "UTC";

            // FindSystemTimeZoneById throws if the stored identifier is not known to the host
            // operating system, and that aborts the whole PDF.
            var timeZone =
                TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);

            // RFQDate is treated as UTC, and SpecifyKind stamps it so ConvertTimeFromUtc does not
            // reject a Local value. For example, a stored 06:30 in a zone eight hours ahead
            // becomes 14:30 local.
            var localRfqDate =
                TimeZoneInfo.ConvertTimeFromUtc(
                    DateTime.SpecifyKind(header.RFQDate, DateTimeKind.Utc),
                    timeZone
                );

            // =====================================================
            // LOGO PATH
            // =====================================================

            string logoPath = Path.Combine(
                Directory.GetCurrentDirectory(),
                "wwwroot/images/sylevo-logo.png"
            );

            // =====================================================
            // PDF DOCUMENT
            // =====================================================

            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    // The margin of 30 applies to all four sides, in QuestPDF's default unit of
                    // points.
                    page.Margin(30);

                    // The logo path is built from the current working directory, so the image is
                    // only found when the process runs from the directory that contains wwwroot.
                    page.Content().Column(col =>
                    {
                        // ================================
                        // HEADER SECTION
                        // ================================

                        col.Item().Row(row =>
                        {
                            // 👉 LEFT: LOGO ONLY
                            row.ConstantItem(60)
                               .Image(logoPath);

                            // 👉 CENTER: COMPANY NAME + TEXT
                            row.RelativeItem().Column(c =>
                            {
                                // The letterhead here is literal text and does not depend on
                                // companyId or on anything read from the database.
                                c.Item().Text("SYLEVO SOLUTIONS PTE. LTD.")
                                        .Bold()
                                        .FontSize(16);

                                c.Item().Text("1 Example Street, Example City – 000000");
                                c.Item().Text("Phone: +00 00000000");
                                c.Item().Text("Email: support@company.example");
                                c.Item().Text("Website: www.company.example");
                            });

                            // 👉 RIGHT: CUSTOMER DETAILS
                            row.RelativeItem().AlignRight().Column(c =>
                            {
                                c.Item().Text("Customer").Bold();
                                // The customer name is printed unconditionally. Each optional
                                // field below adds a line only when it is non-empty, so missing
                                // data leaves no bare labels.
                                c.Item().Text(header.CustomerName);

                                if (!string.IsNullOrEmpty(header.ContactPerson))
                                    c.Item().Text("Contact: " + header.ContactPerson);

                                if (!string.IsNullOrEmpty(header.Phone))
                                    c.Item().Text("Phone: " + header.Phone);

                                if (!string.IsNullOrEmpty(header.Email))
                                    c.Item().Text("Email: " + header.Email);

                                if (!string.IsNullOrEmpty(header.BillingAddress))
                                    c.Item().Text(header.BillingAddress);

                                // The postal code appears only next to the city, as in "City
                                // 12345". A postal code with no city is not printed.
                                if (!string.IsNullOrEmpty(header.City))
                                    c.Item().Text(header.City + " " + header.PostalCode);

                                if (!string.IsNullOrEmpty(header.Country))
                                    c.Item().Text(header.Country);
                            });
                        });

                        // These three calls separate the header from the RFQ section: an empty
                        // item with vertical padding 10 (a 20-point spacer), a 1-point rule, then
                        // 10 more points of top padding.
                        col.Item().PaddingVertical(10);
                        col.Item().LineHorizontal(1);
                        col.Item().PaddingTop(10);

                        // RFQ INFO
                        col.Item().Text("RFQ")
                            .Bold()
                            .FontSize(16);

                        col.Item().Row(row =>
                        {
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().Text("RFQ Number: " + header.RFQNumber);
                                c.Item().Text("Status: " + header.Status);
                                // The format gives a 12-hour clock with the culture's AM/PM
                                // designator, so local 14:05:09 prints as 02:05:09 PM; the slash
                                // and colon are the culture's separators.
                                c.Item().Text(
                                    $"RFQ Date: {localRfqDate:dd/MM/yyyy hh:mm:ss tt}"
                                );
                            });

                            row.RelativeItem().AlignRight().Column(c =>
                            {
                                // Expected delivery is printed as stored, without the time-zone
                                // conversion applied to RFQ Date, and shows only the day.
                                c.Item().Text(
                                    $"Expected Delivery: {header.ExpectedDeliveryDate:dd/MM/yyyy}"
                                );

                                // CreatedBy comes from a LEFT JOIN, so it is null when no user
                                // matches and this line is skipped.
                                if (!string.IsNullOrEmpty(header.CreatedBy))
                                    c.Item().Text("Created By: " + header.CreatedBy);
                            });
                        });

                        col.Item().PaddingVertical(10);

                        // ITEM TABLE
                        col.Item().Table(table =>
                        {
                            // Five relative columns weighted 3:4:3:1:1 out of 12. Description gets
                            // a third of the width, and Qty and UOM get a twelfth each.
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(3);
                                columns.RelativeColumn(4);
                                columns.RelativeColumn(3);
                                columns.RelativeColumn(1);
                                columns.RelativeColumn(1);
                            });

                            // QuestPDF repeats a table header on every page the table spans.
                            table.Header(t =>
                            {
                                t.Cell().Background("#eeeeee")
                                    .Padding(5).Text("Item").Bold();

                                t.Cell().Background("#eeeeee")
                                    .Padding(5).Text("Description").Bold();

                                t.Cell().Background("#eeeeee")
                                    .Padding(5).Text("SKU").Bold();

                                t.Cell().Background("#eeeeee")
                                    .Padding(5).AlignRight().Text("Qty").Bold();

                                t.Cell().Background("#eeeeee")
                                    .Padding(5).Text("UOM").Bold();
                            });

                            // Cells fill the table row by row. Each iteration must add exactly
                            // five cells in the column order defined above, or every later row
                            // shifts.
                            foreach (var r in lines)
                            {
                                table.Cell().Padding(5).Text(r.ItemName);
                                table.Cell().Padding(5).Text(r.Description);
                                table.Cell().Padding(5).Text(r.SKU);
                                // Format "0" removes the fraction by rounding: 12.00 prints as 12
                                // and 2.6 prints as 3.
                                table.Cell().Padding(5).AlignRight().Text(r.Quantity.ToString("0"));
                                table.Cell().Padding(5).Text(r.UnitOfMeasure);
                            }
                        });

                        // ================================
                        // REMARKS SECTION
                        // ================================

                        if (lines.Any(x =>
                            !string.IsNullOrWhiteSpace(x.Remarks)))
                        {
                            // The heading appears only if at least one line has a non-whitespace
                            // remark. Each such line is then printed as item name, colon, remark.
                            col.Item().PaddingTop(10)
                               .Text("Item Remarks")
                               .Bold();

                            foreach (var r in
                                lines.Where(x =>
                                    !string.IsNullOrWhiteSpace(x.Remarks)))
                            {
                                col.Item().Text(
                                    r.ItemName + ": " + r.Remarks);
                            }
                        }

                        // SUMMARY SECTION
                        col.Item().PaddingTop(20);

                        col.Item().Text("Notes").Bold();
                        // The verbatim string keeps its leading and trailing line breaks, which
                        // render as blank lines around the two sentences.
                        col.Item().Text(@"
Please provide your best quotation based on the above requirements.
Delivery schedule and pricing details should be clearly mentioned.
");
                    });
                });
            });

            using var stream = new MemoryStream();

            // Layout lambdas registered above run during this synchronous call, so any layout or
            // image error surfaces from here.
            document.GeneratePdf(stream);

            // ToArray copies the written bytes out, so the returned array stays valid after the
            // stream is disposed.
            return stream.ToArray();
        }
    }
}
