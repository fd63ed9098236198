/*
 * Builds an order confirmation PDF for one order and returns it as a file download. OnGet checks
 * the ORDERS_VIEW permission and loads the order header and its lines with Dapper, both filtered
 * by the signed-in user's company. It then converts the order and quote timestamps into the
 * session's time zone. QuestPDF lays out a letterhead, order details, bill-to and ship-to blocks,
 * a line table and the stored totals, and the document is rendered into memory and sent as
 * application/pdf. OrderPdfHeaderVM and OrderPdfLineVM receive the query rows, so their property
 * names must match the SQL column names and aliases.
 */
using System.Data;
using System.Threading.Tasks;
using TalriVan.Services;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Hosting;
using System.IO;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using QuestPDF.Helpers;

namespace TalriVan.Pages.Orders
{
    /// <summary>
    /// Page model that serves GET only; each request opens its own SQL connection and builds a new
    /// document, so no state is kept between requests.
    /// </summary>
    public class DownloadPdfModel : PageModel
    {
        private readonly IConfiguration _config;
        /// <summary>
        /// Decides whether the current request may view orders; it is consulted before any database
        /// work.
        /// </summary>
        private readonly PermissionService _permissionService;

        public DownloadPdfModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;

            // QuestPDF needs a license type set before it generates anything. This is a
            // process-wide static setting, so each new page instance assigns the same value again.
            QuestPDF.Settings.License = LicenseType.Community;
        }

        /// <summary>
        /// Reads the connection string named B2BDB; the null-forgiving operator only silences the
        /// compiler warning and adds no runtime check.
        /// </summary>
        private string Connection =>
            _config.GetConnectionString("B2BDB")!;

        /// <summary>
        /// Reads the signed-in user's company from the CompanyId claim on every access. A missing
        /// claim throws NullReferenceException and a non-numeric value throws FormatException.
        /// Every query below is scoped by this value.
        /// </summary>
        private long CompanyId =>
            long.Parse(User.FindFirst("CompanyId")!.Value);

        /// <summary>
        /// Receives the order id through model binding. When access is denied or the order is not
        /// visible to this company, it returns a redirect rather than an error.
        /// </summary>
        public async Task<IActionResult> OnGet(long id)
        {
            bool allowed =
                await _permissionService.HasPermission(
                    HttpContext,
                    "ORDERS_VIEW");

            // The check runs before the connection is opened, so a denied user causes no database
            // work.
            if (!allowed)
                return RedirectToPage("/AccessDenied");

            using SqlConnection con =
                new(Connection);

            // Filtering by both OrderId and CompanyId makes another company's order read as not
            // found. The salesperson is the user who created the customer record, not the order.
            // Salesperson and quote fields come from LEFT JOINs, so they are null when there is no
            // match. Aliases map ExpectedDeliveryDate to DeliveryDate and FullName to SalesPerson.
            // Dapper opens the closed connection for each call and closes it afterwards.
            var header =
                await con.QueryFirstOrDefaultAsync<OrderPdfHeaderVM>(
                    @"

SELECT
o.OrderNumber,
o.OrderDate,
q.QuoteNumber,
q.QuoteDate,
o.Status,
o.PaymentStatus,
o.Currency,
o.Subtotal,
o.TaxPercent,
o.TaxAmount,
o.GrandTotal,

o.CustomerPO,
o.ExpectedDeliveryDate AS DeliveryDate,
o.DeliveryTerms,
o.PaymentTerms,

c.CustomerName,
c.BillingAddress,
c.ShippingAddress,
c.City,
c.Country,
c.PostalCode,
c.Phone,
c.Email,

u.FullName AS SalesPerson

FROM OrderHeaders o
JOIN Customers c ON o.CustomerId = c.CustomerId
LEFT JOIN Users u ON c.CreatedBy = u.UserId
LEFT JOIN QuoteHeaders q ON o.QuoteId = q.QuoteId
WHERE o.OrderId = @id
AND o.CompanyId = @CompanyId
",
                    new
                    {
                        id,
                        CompanyId
                    });

            // Null covers both a missing order and one owned by another company; either way the
            // user lands on the order list with no message.
            if (header == null)
                return RedirectToPage("/Orders/Index");

            // The EXISTS clause repeats the company check, so lines come back only for an order
            // this company owns. LineTotal is computed in the query rather than read from the
            // table: 3 units at 50.00 with a 10% discount give 3 × 50.00 × 0.90 = 135.00, and a
            // null discount counts as 0. An order with no lines yields an empty list and a table
            // with only its heading row.
            var lines =
                await con.QueryAsync<OrderPdfLineVM>(
                    @"

SELECT
i.ItemName,
i.Description,
l.Quantity,
l.UnitPrice,
ISNULL(l.DiscountPercent,0) DiscountPercent,
(l.Quantity * l.UnitPrice * (1 - ISNULL(l.DiscountPercent,0)/100)) LineTotal
FROM OrderLines l
JOIN Items i ON l.ItemId = i.ItemId
WHERE l.OrderId = @id
AND EXISTS
(
    SELECT 1
    FROM OrderHeaders o
    WHERE o.OrderId = l.OrderId
    AND o.CompanyId = @CompanyId
)
",
                    new
                    {
                        id,
                        CompanyId
                    });

            // The path is built from the process's working directory, so the image is found only
            // if wwwroot/images sits under the directory the process runs in.
            string logoPath =
                Path.Combine(
                    Directory.GetCurrentDirectory(),
                    "wwwroot/images/sylevo-logo.png");

            // The viewer's time zone id comes from session state and falls back to UTC when none
            // was stored. FindSystemTimeZoneById throws if the server does not know the id.
            string timeZoneId =
                HttpContext.Session.GetString(
                    "TimeZoneId")
                ?? "UTC";

            var tz =
                TimeZoneInfo.FindSystemTimeZoneById(
                    timeZoneId);

            // Stored order times are treated as UTC. SpecifyKind labels the value so the
            // conversion applies the zone's offset. For example, 14:30 stored and shown in a zone
            // two hours ahead prints as 04:30 PM.
            var orderLocal =
                TimeZoneInfo.ConvertTimeFromUtc(
                    DateTime.SpecifyKind(
                        header.OrderDate,
                        DateTimeKind.Utc),
                    tz);

            // Stays null when the order has no quote, and then the Quote Date line is left out.
            DateTime? quoteLocal = null;

            if (header.QuoteDate != null)
            {
                quoteLocal =
                    TimeZoneInfo.ConvertTimeFromUtc(
                        DateTime.SpecifyKind(
                            header.QuoteDate.Value,
                            DateTimeKind.Utc),
                        tz);
            }

            DateTime? deliveryLocal = null;

            if (header.DeliveryDate != null)
            {
                // Only the date part of this value is printed. It is a calendar date, so it is
                // shown as stored, without a time zone shift.
                deliveryLocal =
                    header.DeliveryDate.Value;
            }

            // Document.Create only describes the layout; nothing is rendered until GeneratePdf
            // below. The lambdas capture header, lines and the converted dates.
            var document =
                QuestPDF.Fluent.Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        // Margin of 30 points on every side of each page.
                        page.Margin(30);

                        // The header slot is repeated on every page when the content overflows
                        // onto more pages.
                        page.Header().Column(headerCol =>
                        {
                            headerCol.Item().Row(row =>
                            {
                                // The logo gets a fixed box 100 wide and 50 high, and the
                                // letterhead text takes the rest of the row.
                                row.ConstantItem(100)
                                   .Height(50)
                                   .Image(logoPath);

                                row.RelativeItem().Column(col =>
                                {
                                    // The letterhead text is fixed in code and not read from the
                                    // company's records.
                                    col.Item().Text("EXAMPLE COMPANY")
                                        .FontSize(18)
                                        .Bold();

                                    col.Item().Text("1 Example Street – 000000");
                                    col.Item().Text("Phone: +00 0000 0000");
                                    col.Item().Text("Email: support@example-company.example");
                                    col.Item().Text("Website: www.example-company.example");
                                });
                            });

                            headerCol.Item()
                                .PaddingTop(10)
                                .LineHorizontal(1);
                        });

                        // Content flows across pages as needed, with 6 points of space between the
                        // items of this column.
                        page.Content().Column(col =>
                        {
                            col.Spacing(6);

                            col.Item().Text("ORDER CONFIRMATION")
                                .FontSize(16)
                                .Bold();

                            // Two equal-width columns: order references on the left, dates and
                            // statuses right-aligned on the right.
                            col.Item().Row(row =>
                            {
                                row.RelativeItem().Column(c =>
                                {
                                    c.Item().Text(
                                        "Order No: " +
                                        header.OrderNumber);

                                    // The quote line appears only for orders created from a quote.
                                    // Customer PO and Sales Person below always print their label,
                                    // because concatenating null yields an empty string.
                                    if (!string.IsNullOrEmpty(
                                            header.QuoteNumber))
                                    {
                                        c.Item().Text(
                                            "Quote No: " +
                                            header.QuoteNumber);
                                    }

                                    c.Item().Text(
                                        "Customer PO: " +
                                        header.CustomerPO);

                                    c.Item().Text(
                                        "Sales Person: " +
                                        header.SalesPerson);

                                    if (deliveryLocal != null)
                                    {
                                        // Shows the date only, day first, with no time part.
                                        c.Item().Text(
                                            $"Delivery Date: {deliveryLocal:dd/MM/yyyy}");
                                    }

                                    c.Item().Text(
                                        "Delivery Terms: " +
                                        header.DeliveryTerms);

                                    c.Item().Text(
                                        "Payment Terms: " +
                                        header.PaymentTerms);
                                });

                                row.RelativeItem().AlignRight().Column(c =>
                                {
                                    // Order and quote timestamps print in the converted local time
                                    // on a 12-hour clock with AM/PM.
                                    c.Item().Text(
                                        $"Order Date: {orderLocal:dd MMM yyyy hh:mm tt}");

                                    if (quoteLocal != null)
                                    {
                                        c.Item().Text(
                                            $"Quote Date: {quoteLocal:dd MMM yyyy hh:mm tt}");
                                    }

                                    c.Item().Text(
                                        "Status: " +
                                        header.Status);

                                    c.Item().Text(
                                        "Payment Status: " +
                                        header.PaymentStatus);
                                });
                            });

                            // An empty padded item used only as a gap between sections.
                            col.Item().PaddingVertical(10);

                            col.Item().Row(row =>
                            {
                                row.RelativeItem().Column(c =>
                                {
                                    c.Item().Text("Bill To").Bold();

                                    // The customer name always prints; the other address parts are
                                    // skipped when null.
                                    c.Item().Text(header.CustomerName);

                                    if (header.BillingAddress != null)
                                        c.Item().Text(header.BillingAddress);

                                    // City and postal code share one line; when both are null the
                                    // line holds just a single space.
                                    c.Item().Text(
                                        header.City + " " +
                                        header.PostalCode);

                                    if (header.Country != null)
                                        c.Item().Text(header.Country);

                                    if (header.Phone != null)
                                        c.Item().Text(
                                            "Phone: " + header.Phone);

                                    if (header.Email != null)
                                        c.Item().Text(
                                            "Email: " + header.Email);
                                });

                                row.RelativeItem().Column(c =>
                                {
                                    c.Item().Text("Ship To").Bold();

                                    // With no stored shipping address, the block shows only its
                                    // heading.
                                    if (header.ShippingAddress != null)
                                        c.Item().Text(header.ShippingAddress);
                                });
                            });

                            col.Item().PaddingVertical(10);

                            col.Item().Table(table =>
                            {
                                // Relative widths 3, 4, 1, 2, 1, 2 add up to 12, so Description
                                // gets 4/12 (a third of the table) and Qty and Disc % get 1/12
                                // each.
                                table.ColumnsDefinition(columns =>
                                {
                                    columns.RelativeColumn(3);
                                    columns.RelativeColumn(4);
                                    columns.RelativeColumn(1);
                                    columns.RelativeColumn(2);
                                    columns.RelativeColumn(1);
                                    columns.RelativeColumn(2);
                                });

                                // These heading cells repeat at the top of each page the table
                                // spans.
                                table.Header(l =>
                                {
                                    l.Cell()
                                     .Background("#eeeeee")
                                     .Padding(5)
                                     .Text("Item")
                                     .Bold();

                                    l.Cell()
                                     .Background("#eeeeee")
                                     .Padding(5)
                                     .Text("Description")
                                     .Bold();

                                    l.Cell()
                                     .Background("#eeeeee")
                                     .Padding(5)
                                     .AlignRight()
                                     .Text("Qty")
                                     .Bold();

                                    l.Cell()
                                     .Background("#eeeeee")
                                     .Padding(5)
                                     .AlignRight()
                                     .Text("Unit Price")
                                     .Bold();

                                    l.Cell()
                                     .Background("#eeeeee")
                                     .Padding(5)
                                     .AlignRight()
                                     .Text("Disc %")
                                     .Bold();

                                    l.Cell()
                                     .Background("#eeeeee")
                                     .Padding(5)
                                     .AlignRight()
                                     .Text("Total")
                                     .Bold();
                                });

                                // Each row adds exactly six cells, one per column. Cells are
                                // placed left to right and wrap after the sixth, so adding or
                                // dropping a cell here would shift every later row.
                                foreach (var i in lines)
                                {
                                    table.Cell()
                                        .Padding(5)
                                        .Text(i.ItemName);

                                    table.Cell()
                                        .Padding(5)
                                        .Text(i.Description);

                                    // Quantity is held as a decimal but printed with no decimal
                                    // places.
                                    table.Cell()
                                        .Padding(5)
                                        .AlignRight()
                                        .Text(i.Quantity.ToString("0"));

                                    table.Cell()
                                        .Padding(5)
                                        .AlignRight()
                                        .Text($"{header.Currency} {i.UnitPrice:0.00}");

                                    // The discount is printed with default decimal formatting and
                                    // no percent sign.
                                    table.Cell()
                                        .Padding(5)
                                        .AlignRight()
                                        .Text($"{i.DiscountPercent}");

                                    table.Cell()
                                        .Padding(5)
                                        .AlignRight()
                                        .Text($"{header.Currency} {i.LineTotal:0.00}");
                                }
                            });

                            col.Item().PaddingTop(10);

                            // These totals are printed as stored on the order header, not summed
                            // from the lines above, so they agree with the table only when the
                            // header was kept in step with its lines.
                            col.Item()
                                .AlignRight()
                                .Column(total =>
                                {
                                    total.Item()
                                        .Text(
                                            $"Subtotal: {header.Currency} {header.Subtotal:0.00}");

                                    total.Item()
                                        .Text(
                                            $"Tax ({header.TaxPercent}%): {header.Currency} {header.TaxAmount:0.00}");

                                    total.Item()
                                        .Text(
                                            $"Grand Total: {header.Currency} {header.GrandTotal:0.00}")
                                        .FontSize(14)
                                        .Bold();
                                });

                            col.Item().PaddingTop(20);

                            // The terms text is fixed and does not come from the order's payment
                            // or delivery terms.
                            col.Item()
                                .Text("Terms & Conditions")
                                .Bold();

                            col.Item()
                                .Text("• Payment within 30 days");

                            col.Item()
                                .Text("• Delivery charges extra");

                            col.Item()
                                .Text("• Goods once sold cannot be returned");

                            col.Item().PaddingTop(20);

                            col.Item()
                                .AlignCenter()
                                .Text("Thank you for your business!");
                        });
                    });
                });

            // Renders the PDF into memory; ToArray copies the bytes out so the stream can be
            // disposed when the method returns.
            using var ms = new MemoryStream();

            document.GeneratePdf(ms);

            // The download file name is Order_ plus the order number, for example Order_1001.pdf
            // for order number 1001.
            return File(
                ms.ToArray(),
                "application/pdf",
                "Order_" +
                header.OrderNumber +
                ".pdf");
        }
    }

    /// <summary>
    /// Receives one row of the lines query; its property names match the query's columns, including
    /// the computed LineTotal.
    /// </summary>
    public class OrderPdfLineVM
    {
        public string ItemName { get; set; } = "";
        public string Description { get; set; } = "";
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountPercent { get; set; }
        public decimal LineTotal { get; set; }
    }

    /// <summary>
    /// Receives the header query row. Nullable properties cover the LEFT JOIN columns and the
    /// optional order and customer fields.
    /// </summary>
    public class OrderPdfHeaderVM
    {
        public string OrderNumber { get; set; } = "";
        /// <summary>
        /// Read as stored; OnGet treats it as UTC before converting.
        /// </summary>
        public DateTime OrderDate { get; set; }
        public string Status { get; set; } = "";
        public string? PaymentStatus { get; set; }
        public string? QuoteNumber { get; set; }
        public DateTime? QuoteDate { get; set; }
        public string Currency { get; set; } = "";
        public decimal Subtotal { get; set; }
        public decimal TaxPercent { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal GrandTotal { get; set; }

        public string? CustomerPO { get; set; }
        public DateTime? DeliveryDate { get; set; }
        public string? DeliveryTerms { get; set; }
        public string? PaymentTerms { get; set; }

        public string CustomerName { get; set; } = "";
        public string? BillingAddress { get; set; }
        public string? ShippingAddress { get; set; }
        public string? City { get; set; }
        public string? Country { get; set; }
        public string? PostalCode { get; set; }
        public string? Phone { get; set; }
        public string? Email { get; set; }
        public string? SalesPerson { get; set; }
    }
}
