/*
 * Renders one customer payment receipt as PDF bytes. GeneratePdf makes two Dapper queries on one
 * connection: first the payment row with its customer and company, then the invoice allocations,
 * both limited to the given company. It then lays out a single A4 page definition with QuestPDF,
 * whose content is the receipt details and an allocation table. The currency text comes from the
 * caller and is printed before every amount.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace TalriVan.Services
{
    /// <summary>
    /// Builds the receipt PDF of one customer payment: the company, the customer, the payment and
    /// the invoices it was allocated to. Dates are shown in the given time zone.
    /// </summary>
    public class PaymentPdfService
    {
        private readonly IConfiguration _config;

        public PaymentPdfService(IConfiguration config)
        {
            _config = config;
            // Each construction sets QuestPDF's global licence setting, which QuestPDF needs
            // before generating a document; being scoped, this runs once per request.
            QuestPDF.Settings.License = LicenseType.Community;
        }

        private string Connection => _config.GetConnectionString("B2BDB")!;

        public async Task<byte[]> GeneratePdf(long paymentId, long companyId, string currency, string timeZoneId)
        {
            using var con = new SqlConnection(Connection);

            // Throws when the payment does not exist or belongs to another company.
            var p = await con.QueryFirstAsync(@"
SELECT
    p.PaymentNumber,
    p.PaymentDate,
    p.Amount,
    p.PaymentMethod,
    p.ReferenceNumber,
    c.CustomerName,
    c.Email,
    c.Phone,
    c.BillingAddress,
    comp.CompanyName,
    comp.AddressLine1,
    comp.AddressLine2,
    comp.Phone AS CompanyPhone,
    comp.Email AS CompanyEmail
FROM CustomerPayments p
JOIN Customers c ON p.CustomerId = c.CustomerId
JOIN Companies comp ON p.CompanyId = comp.CompanyId
WHERE p.CustomerPaymentId = @PaymentId
AND p.CompanyId = @CompanyId",
                new { PaymentId = paymentId, CompanyId = companyId });

            // Allocations are limited to invoices of the same company and sorted by invoice date.
            // If there are none, the table shows only its header and the total reads 0.00.
            var allocations = (await con.QueryAsync(@"
SELECT
    i.InvoiceNumber,
    i.InvoiceDate,
    i.GrandTotal,
    a.AllocatedAmount
FROM CustomerPaymentAllocations a
JOIN InvoiceHeaders i ON a.InvoiceId = i.InvoiceId
WHERE a.CustomerPaymentId = @PaymentId
AND i.CompanyId = @CompanyId
ORDER BY i.InvoiceDate",
                new { PaymentId = paymentId, CompanyId = companyId })).ToList();

            // A blank zone id falls back to UTC; an id the system does not know makes
            // FindSystemTimeZoneById throw.
            var tz = TimeZoneInfo.FindSystemTimeZoneById(string.IsNullOrWhiteSpace(timeZoneId) ? "UTC" : timeZoneId);
            // Stored dates are treated as UTC whatever their Kind. With a UTC+8 zone, a stored
            // 14:30 prints as 10:30 PM through the hh:mm tt format.
            DateTime Local(object d) =>
                TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind((DateTime)d, DateTimeKind.Utc), tz);

            // The amount is cast out of the dynamic row once so that the N2 format applies. N2
            // gives two decimals with group separators under the current culture, for example
            // 1234.5 as 1,234.50 in en-US.
            decimal amount = (decimal)p.Amount;

            return Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(30);

                    page.Header().Column(col =>
                    {
                        col.Item().Text((string?)p.CompanyName ?? "").Bold().FontSize(16);
                        // A null part interpolates as empty and Trim drops the spare space, so one
                        // missing address line leaves no leading or trailing blank.
                        col.Item().Text($"{(string?)p.AddressLine1} {(string?)p.AddressLine2}".Trim()).FontSize(9);
                        col.Item().Text($"{(string?)p.CompanyPhone} {(string?)p.CompanyEmail}".Trim()).FontSize(9);
                        col.Item().PaddingVertical(5).LineHorizontal(1).LineColor("#DDDDDD");
                        col.Item().Text("PAYMENT RECEIPT").Bold().FontSize(14);
                    });

                    page.Content().PaddingVertical(10).Column(col =>
                    {
                        col.Spacing(4);
                        col.Item().Text($"Receipt No: {(string)p.PaymentNumber}");
                        col.Item().Text($"Date: {Local(p.PaymentDate):dd-MM-yyyy hh:mm tt}");
                        col.Item().Text($"Received from: {(string?)p.CustomerName}");
                        // The billing address and the reference number print only when they hold
                        // non-blank text.
                        if (!string.IsNullOrWhiteSpace((string?)p.BillingAddress))
                            col.Item().Text((string)p.BillingAddress).FontSize(9);
                        col.Item().Text($"Payment Method: {(string?)p.PaymentMethod}");
                        if (!string.IsNullOrWhiteSpace((string?)p.ReferenceNumber))
                            col.Item().Text($"Reference: {(string)p.ReferenceNumber}");
                        col.Item().Text($"Amount Received: {currency} {amount:N2}").Bold();

                        col.Item().PaddingTop(10).Table(table =>
                        {
                            // The number column is fixed at 30 points and the rest share what is
                            // left as 3:2:2:2. On A4 with margin 30 the table is 535.28 wide,
                            // leaving 505.28, so the invoice column gets 168.43 and each other
                            // column 112.28.
                            table.ColumnsDefinition(c =>
                            {
                                c.ConstantColumn(30);
                                c.RelativeColumn(3);
                                c.RelativeColumn(2);
                                c.RelativeColumn(2);
                                c.RelativeColumn(2);
                            });

                            table.Header(h =>
                            {
                                h.Cell().Background("#EEEEEE").Padding(4).Text("#").Bold();
                                h.Cell().Background("#EEEEEE").Padding(4).Text("Invoice").Bold();
                                h.Cell().Background("#EEEEEE").Padding(4).Text("Invoice Date").Bold();
                                h.Cell().Background("#EEEEEE").Padding(4).AlignRight().Text("Invoice Total").Bold();
                                h.Cell().Background("#EEEEEE").Padding(4).AlignRight().Text("Allocated").Bold();
                            });

                            // Row numbers start at 1 and follow the invoice-date order of the
                            // query.
                            int n = 1;
                            foreach (var a in allocations)
                            {
                                table.Cell().Padding(4).Text((n++).ToString());
                                table.Cell().Padding(4).Text((string)a.InvoiceNumber);
                                table.Cell().Padding(4).Text($"{Local(a.InvoiceDate):dd-MM-yyyy}");
                                table.Cell().Padding(4).AlignRight().Text($"{currency} {(decimal)a.GrandTotal:N2}");
                                table.Cell().Padding(4).AlignRight().Text($"{currency} {(decimal)a.AllocatedAmount:N2}");
                            }
                        });

                        // The total is summed from the listed allocations, not taken from the
                        // payment amount, so the two printed figures can differ.
                        col.Item().PaddingTop(10).AlignRight()
                            .Text($"Total Allocated: {currency} {allocations.Sum(a => (decimal)a.AllocatedAmount):N2}").Bold();
                    });

                    page.Footer().AlignCenter().Text("Thank you for your payment.").FontSize(9);
                });
            }).GeneratePdf();
        }
    }
}
