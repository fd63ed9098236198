/*
 * Builds a one-page A4 PDF for a stored billing invoice and returns it as bytes. GeneratePdf reads
 * the invoice, company name and plan name with a single Dapper query over the "B2BDB" connection.
 * It then uses QuestPDF's fluent API to lay out a header with a logo and fixed seller details, a
 * body with invoice fields and the amount, and a footer. The layout is rendered into a memory
 * stream only after the query has returned a row.
 */
using Microsoft.Data.SqlClient;
using Dapper;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace TalriVan.Services
{
    public class BillingPdfService
    {
        private readonly IConfiguration _config;

        public BillingPdfService(IConfiguration config)
        {
            _config = config;

            // QuestPDF needs a license setting before it generates documents; this assigns a
            // process-wide static value on every construction.
            QuestPDF.Settings.License = LicenseType.Community;
        }

        public async Task<byte[]> GeneratePdf(long billingInvoiceId)
        {
            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            // The inner joins mean an invoice without a matching company, subscription or plan row
            // returns no row and reaches the not-found exception just like a missing ID. The row
            // is dynamic, so a misspelled column name surfaces only when the text is built.
            var data = await con.QueryFirstOrDefaultAsync(@"
SELECT 
    bi.InvoiceNumber,
    bi.Amount,
    bi.Currency,
    bi.InvoiceDate,
    c.CompanyName,
    sp.PlanName
FROM BillingInvoices bi
JOIN Companies c ON bi.CompanyId = c.CompanyId
JOIN CompanySubscriptions cs ON bi.SubscriptionId = cs.SubscriptionId
JOIN SubscriptionPlans sp ON cs.PlanId = sp.PlanId
WHERE bi.BillingInvoiceId = @Id
", new { Id = billingInvoiceId });

            // Thrown as a plain Exception, so callers cannot tell this case from other failures by
            // its type.
            if (data == null)
                throw new Exception("Billing invoice not found");

            // The path is resolved against the process working directory, so the logo lookup
            // depends on where the process was started.
            var logoPath = Path.Combine(
                Directory.GetCurrentDirectory(),
                "wwwroot/images/sylevo-logo.png"
            );

            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(30);

                    page.Header().Column(header =>
                    {
                        header.Item().Row(row =>
                        {
                            // A fixed 80-point column holds the logo, and FitArea scales the image
                            // to fit while keeping its aspect ratio.
                            row.ConstantItem(80)
                                .Image(logoPath)
                                .FitArea();

                            row.RelativeItem().Column(col =>
                            {
                                col.Item()
                                    .Text("SYLEVO SOLUTIONS PTE. LTD.")
                                    .FontSize(16)
                                    .Bold();

                                col.Item().Text("Singapore 123456");
                                col.Item().Text("Phone: +65 6000 0000");
                                col.Item().Text("Email: support@sylevo.example");
                            });
                        });

                        header.Item()
                            .PaddingTop(10)
                            .LineHorizontal(1);
                    });

                    page.Content().Column(col =>
                    {
                        col.Spacing(8);

                        col.Item()
                            .Text("BILLING INVOICE")
                            .FontSize(16)
                            .Bold()
                            .AlignCenter();

                        col.Item().LineHorizontal(1);

                        col.Item().Row(row =>
                        {
                            row.RelativeItem().Column(c =>
                            {
                                c.Spacing(2);

                                c.Item()
                                    .Text($"Invoice Number: {data.InvoiceNumber}");

                                c.Item()
                                    .Text($"Company: {data.CompanyName}");

                                c.Item()
                                    .Text($"Plan: {data.PlanName}");
                            });

                            // The right column is fixed at 200 points, and the left RelativeItem
                            // takes the remaining width.
                            row.ConstantItem(200).AlignRight().Column(c =>
                            {
                                c.Spacing(2);

                                // In a .NET custom format the slash is the current culture's date
                                // separator, so the printed separator can vary by culture.
                                c.Item()
                                    .Text($"Invoice Date: {data.InvoiceDate:dd/MM/yyyy}");

                                // Every invoice is printed as PAID; the status is not read from
                                // the query.
                                c.Item()
                                    .Text("Status: PAID");
                            });
                        });

                        col.Item().PaddingTop(20);

                        col.Item().AlignRight().Column(total =>
                        {
                            total.Spacing(4);

                            // N2 gives two decimals with group separators, so 1234.5 prints as
                            // "1,234.50" under an en-US-style culture.
                            total.Item()
                                .Text($"Amount: {data.Currency} {data.Amount:N2}")
                                .FontSize(14)
                                .Bold();
                        });

                        col.Item().PaddingTop(30);

                        col.Item()
                            .AlignCenter()
                            .Text("Thank you for your business!")
                            .Italic();
                    });

                    page.Footer()
                        .AlignCenter()
                        .Text("Powered by Sylevo")
                        .FontSize(10);
                });
            });

            // GeneratePdf writes the whole document into the stream synchronously, and ToArray
            // copies the bytes out before the stream is disposed.
            using var stream = new MemoryStream();

            document.GeneratePdf(stream);

            return stream.ToArray();
        }
    }
}
