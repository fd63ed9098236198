/*
 * Shows one invoice of the signed-in user's company, either as a page or as a downloadable PDF.
 * Both handlers check the ORDERS_VIEW permission, load the invoice header and its lines with
 * company-scoped queries, and convert the stored dates from UTC into the time zone whose id is
 * kept in the user's session. OnGet copies the header into the page's own properties for the view.
 * OnGetDownload keeps the header in a local, lays out a single QuestPDF document from it and
 * returns the bytes as a file. An invoice that is missing or belongs to another company sends the
 * user back to the order list.
 */
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace TalriVan.Pages.Orders
{
    public class InvoiceModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        public string InvoiceNumber { get; set; } = "";

        public List<InvoiceLineVM> Lines { get; set; } = new();
        public InvoiceModel(IConfiguration config, PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
            // QuestPDF reads this static license setting when generating documents, so it is
            // assigned on every construction, before any handler can call GeneratePdf.
            QuestPDF.Settings.License = LicenseType.Community;
        }

        public long InvoiceId { get; set; }
        public string OrderNumber { get; set; }
        public string ShipmentStatus { get; set; }
        public DateTime InvoiceDate { get; set; }
        public string? DeliveryTerms { get; set; }
        public DateTime? DueDate { get; set; }
        public decimal SubTotal { get; set; }
        public decimal TaxPercent { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal GrandTotal { get; set; }
        private string Connection =>
            _config.GetConnectionString("B2BDB");

        private long CompanyId =>
           long.Parse(User.FindFirst("CompanyId").Value);
        public async Task<IActionResult> OnGet(long id)
        {
            bool allowed = await _permissionService.HasPermission(
                              HttpContext,
                              "ORDERS_VIEW");

            if (!allowed)
            {
                return RedirectToPage("/AccessDenied");
            }
            using var con = new SqlConnection(Connection);

            try
            {
                // The LEFT JOIN keeps invoices with no matching order and leaves OrderNumber and
                // ShipmentStatus null; ShipmentStatus is the order's Status column. Because of the
                // company filter, another company's invoice id behaves the same as one that does
                // not exist.
                var header =
                    await con.QueryFirstOrDefaultAsync<InvoiceHeaderVM>(
                        @"

SELECT
i.InvoiceId,
i.InvoiceNumber,
i.InvoiceDate,
i.DeliveryTerms,
i.DueDate,
i.Subtotal,
i.TaxPercent,
i.TaxAmount,
i.GrandTotal,
o.OrderNumber,
o.Status AS ShipmentStatus
FROM InvoiceHeaders i
LEFT JOIN OrderHeaders o ON i.OrderId = o.OrderId
WHERE i.InvoiceId = @id
AND i.CompanyId = @CompanyId
", new { id, CompanyId });

                if (header == null)
                    return RedirectToPage("/Orders/Index");

                // Falls back to "UTC" when the session holds no zone id. An id the system does not
                // recognise makes FindSystemTimeZoneById throw.
                var timezone =
                    TimeZoneInfo.FindSystemTimeZoneById(
                        HttpContext.Session.GetString("TimeZoneId")
                        ?? "UTC"
                    );

                InvoiceId = header.InvoiceId;
                InvoiceNumber = header.InvoiceNumber;

                // SQL Server datetime values arrive with an unspecified kind, so the value is
                // marked as UTC before conversion. For example, 22:30 stored and shown in a zone
                // at UTC+05:30 becomes 04:00 on the following day.
                InvoiceDate =
                    TimeZoneInfo.ConvertTimeFromUtc(
                        DateTime.SpecifyKind(
                            header.InvoiceDate,
                            DateTimeKind.Utc),
                        timezone);

                DeliveryTerms =
                    header.DeliveryTerms;

                // A null due date stays null and is not converted.
                DueDate =
                    header.DueDate.HasValue
                    ? TimeZoneInfo.ConvertTimeFromUtc(
                        DateTime.SpecifyKind(
                            header.DueDate.Value,
                            DateTimeKind.Utc),
                        timezone)
                    : null;

                SubTotal = header.Subtotal;
                TaxPercent = header.TaxPercent;
                TaxAmount = header.TaxAmount;
                GrandTotal = header.GrandTotal;
                OrderNumber = header.OrderNumber;
                ShipmentStatus = header.ShipmentStatus;

                // Joins back to the header so lines come back only when the invoice belongs to the
                // user's company, ordered by their stored LineNumber.
                var lines =
                    await con.QueryAsync<InvoiceLineVM>(
                        @"
SELECT
l.Description,
l.Qty,
l.UnitPrice,
l.LineTotal
FROM InvoiceLines l
JOIN InvoiceHeaders h
    ON l.InvoiceId = h.InvoiceId
WHERE l.InvoiceId = @id
AND h.CompanyId = @CompanyId
ORDER BY l.LineNumber
",new { id, CompanyId });

                Lines = lines.ToList();

                return Page();
            }
            finally
            {
                con?.Dispose();
            }
        }

        /// <summary>
        /// Repeats OnGet's permission check and queries but fills none of the page properties. The
        /// header query omits InvoiceId, which the PDF does not use.
        /// </summary>
        public async Task<IActionResult>

            OnGetDownload(long id)
        {
            bool allowed = await _permissionService.HasPermission(
                                               HttpContext,
                                               "ORDERS_VIEW");

            if (!allowed)
            {
                return RedirectToPage("/AccessDenied");
            }
            using var con = new SqlConnection(Connection);

            try
            {
                var header =
                    await con.QueryFirstOrDefaultAsync<InvoiceHeaderVM>(
                        @"

SELECT
i.InvoiceNumber,
i.InvoiceDate,
i.DeliveryTerms,
i.DueDate,
i.Subtotal,
i.TaxPercent,
i.TaxAmount,
i.GrandTotal,
o.OrderNumber,
o.Status AS ShipmentStatus
FROM InvoiceHeaders i
LEFT JOIN OrderHeaders o ON i.OrderId = o.OrderId
WHERE i.InvoiceId = @id
AND i.CompanyId = @CompanyId
", new { id, CompanyId });

                if (header == null)
                    return RedirectToPage("/Orders/Index");

                var timezone =
                    TimeZoneInfo.FindSystemTimeZoneById(
                        HttpContext.Session.GetString("TimeZoneId")
                        ?? "UTC"
                    );

                var lines =
                    await con.QueryAsync<InvoiceLineVM>(
                        @"

SELECT
l.Description,
l.Qty,
l.UnitPrice,
l.LineTotal
FROM InvoiceLines l
JOIN InvoiceHeaders h
    ON l.InvoiceId = h.InvoiceId
WHERE l.InvoiceId = @id
AND h.CompanyId = @CompanyId
ORDER BY l.LineNumber
", new { id,CompanyId });

                var linesList = lines.ToList();

                // Builds one page with a 40-point margin whose content is a single column. Items
                // stack top to bottom in the order they are added, so the order of these calls is
                // the printed order.
                var pdf =
                    Document.Create(container =>
                    {
                        container.Page(page =>
                        {
                            page.Margin(40);

                            page.Content().Column(col =>
                            {
                                col.Item()
                                   .Text("SYLEVO INVOICE")
                                   .FontSize(20)
                                   .Bold();

                                col.Item()
                                   .Text(
                                       "Invoice No: " +
                                       header.InvoiceNumber);

                                col.Item()
                                   .Text(
                                       "Order No: " +
                                       header.OrderNumber);

                                // Converted the same way as in OnGet, then printed as a two-digit
                                // day, two-digit month and four-digit year separated by slashes.
                                col.Item()
                                   .Text(
                                       $"Invoice Date: {
                                           TimeZoneInfo.ConvertTimeFromUtc(
                                               DateTime.SpecifyKind(
                                                   header.InvoiceDate,
                                                   DateTimeKind.Utc),
                                               timezone):dd/MM/yyyy}");

                                // Delivery terms and due date each get a line only when present,
                                // so an absent value leaves no empty label.
                                if (!string.IsNullOrEmpty(
                                        header.DeliveryTerms))
                                {
                                    col.Item()
                                       .Text(
                                           "Delivery Terms: " +
                                           header.DeliveryTerms);
                                }

                                if (header.DueDate.HasValue)
                                {
                                    col.Item()
                                    .Text(
                                        $"Due Date: {
                                            TimeZoneInfo.ConvertTimeFromUtc(
                                                DateTime.SpecifyKind(
                                                    header.DueDate.Value,
                                                    DateTimeKind.Utc),
                                                timezone):dd/MM/yyyy}");
                                }

                                col.Item()
                                   .Text(
                                       "Shipment: " +
                                       header.ShipmentStatus);

                                // An empty item with top padding acts as a 15-point gap before the
                                // table; the one after the table gives 10 points.
                                col.Item()
                                   .PaddingTop(15);

                                col.Item()
                                   .Table(table =>
                                   {
                                       // The Item column takes whatever width remains after the
                                       // three fixed columns of 80, 100 and 100 points.
                                       table.ColumnsDefinition(columns =>
                                       {
                                           columns.RelativeColumn();
                                           columns.ConstantColumn(80);
                                           columns.ConstantColumn(100);
                                           columns.ConstantColumn(100);
                                       });

                                       table.Header(headerRow =>
                                       {
                                           headerRow.Cell().Text("Item").Bold();
                                           headerRow.Cell().Text("Qty").Bold();
                                           headerRow.Cell().Text("Price").Bold();
                                           headerRow.Cell().Text("Total").Bold();
                                       });

                                       // Cells fill the table left to right, so each line must add
                                       // exactly four cells to stay aligned with the four columns.
                                       // Amounts use two decimals, so a quantity of 2.5 prints as
                                       // 2.50.
                                       foreach (var l in linesList)
                                       {
                                           table.Cell().Text(l.Description);
                                           table.Cell().Text(l.Qty.ToString("0.00"));
                                           table.Cell().Text(l.UnitPrice.ToString("0.00"));
                                           table.Cell().Text(l.LineTotal.ToString("0.00"));
                                       }
                                   });

                                col.Item()
                                   .PaddingTop(10);

                                col.Item()
                                   .AlignRight()
                                   .Text($"Subtotal: {header.Subtotal:0.00}");

                                // TaxPercent has no format string, so it shows whatever scale the
                                // stored decimal carries. The totals come from the header as
                                // stored and are not recomputed from the lines.
                                col.Item()
                                   .AlignRight()
                                   .Text(
                                       $"GST ({header.TaxPercent}%): {header.TaxAmount:0.00}");

                                col.Item()
                                   .AlignRight()
                                   .Text(
                                       $"Grand Total: {header.GrandTotal:0.00}")
                                   .FontSize(14)
                                   .Bold();
                            });
                        });
                    });

                // Layout and rendering happen here, synchronously. The bytes are returned with a
                // PDF content type and a download name made of "Invoice_", the invoice number and
                // ".pdf".
                var bytes =
                    pdf.GeneratePdf();

                return File(
                    bytes,
                    "application/pdf",
                    "Invoice_" + header.InvoiceNumber + ".pdf");
            }
            finally
            {
                con?.Dispose();
            }
        }
    }
    /// <summary>
    /// Both header queries fill this type, so its property names must match the selected columns,
    /// including the Subtotal spelling and the ShipmentStatus alias.
    /// </summary>
    public class InvoiceHeaderVM
    {
        public long InvoiceId { get; set; }
        public string InvoiceNumber { get; set; } = "";
        public string OrderNumber { get; set; }
        public string ShipmentStatus { get; set; }
        public DateTime InvoiceDate { get; set; }
        public string? DeliveryTerms { get; set; }
        public DateTime? DueDate { get; set; }
        public decimal Subtotal { get; set; }
        public decimal TaxPercent { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal GrandTotal { get; set; }

    }

    /// <summary>
    /// One invoice line as selected; all four values are shown as stored, and LineTotal is not
    /// recalculated from Qty and UnitPrice.
    /// </summary>
    public class InvoiceLineVM
    {
        public string Description { get; set; } = "";
        public decimal Qty { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal LineTotal { get; set; }
    }
}
