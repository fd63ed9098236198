/*
 * Serves the invoice list page and its Excel download for the company named in the signed-in
 * user's CompanyId claim. Both handlers first check a permission chosen by the session's business
 * type. They then load every invoice for the company through InvoiceService and narrow the list in
 * memory with the same query-bound filters: search text, date range, status, payment status and
 * customer. OnGet also loads a customer dropdown from the database with Dapper and returns one
 * page of results. OnGetExportExcel writes every filtered row into a single-sheet workbook with a
 * totals row and returns it as a file.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using ClosedXML;
using ClosedXML.Excel;
using TalriVan.Models;
using TalriVan.Services;
using Hangfire.Annotations;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Dapper;
using System.Data;


namespace TalriVan.Pages.Invoices
{
    /// <summary>
    /// The bound filter properties are filled from the query string before either handler runs, so
    /// an export request carrying the same query values exports the same rows the list shows.
    /// </summary>
    public class IndexModel : PageModel
    {
        private readonly TalriVan.Services.InvoiceService _service;
        private readonly EmailService _emailService;
        private readonly InvoicePdfService _pdfService;
        private readonly IConfiguration _config;
        /// <summary>
        /// Used by both handlers to gate access before any data is read.
        /// </summary>
        private readonly PermissionService _permissionService;

        public IndexModel(
            TalriVan.Services.InvoiceService service,
            TalriVan.Services.EmailService emailService,
            TalriVan.Services.InvoicePdfService pdfService,
            IConfiguration config,
            PermissionService permissionService)
        {
            _service = service;
            _emailService = emailService;
            _pdfService = pdfService;
            _config = config;
            _permissionService = permissionService;
        }
        /// <summary>
        /// Count of invoices left after filtering, set by OnGet before paging.
        /// </summary>
        public int TotalRecords { get; set; }

        /// <summary>
        /// Same page count OnGet computes for clamping; for example, 23 records at 10 per page give
        /// 3.
        /// </summary>
        public int TotalPages =>
    (int)Math.Ceiling((double)TotalRecords / PageSize);

        /// <summary>
        /// Trimmed and matched case-insensitively as a substring of invoice number, customer name,
        /// status or order number.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? SearchTerm { get; set; }


        /// <summary>
        /// Only the date part is used, as an inclusive lower bound.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public DateTime? FromDate { get; set; }

        /// <summary>
        /// Only the date part is used, and the whole of that day is included.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public DateTime? ToDate { get; set; }

        /// <summary>
        /// Compared for exact, case-sensitive equality with the invoice Status; blank or "All"
        /// turns the filter off.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? StatusFilter { get; set; }

        /// <summary>
        /// Compared exactly with PaymentStatus; blank or "All" turns the filter off.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? PaymentFilter { get; set; }




        /// <summary>
        /// Zero, negative or missing values leave every customer in.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long? CustomerId { get; set; }

        public string? BillingNo { get; set; }

        /// <summary>
        /// Runs the permission and claim checks, fills Customers for the dropdown, applies each
        /// filter that has a value, then sets TotalRecords and Invoices for the requested page.
        /// </summary>
        public async Task<IActionResult> OnGet()
        {
            // A missing BusinessType in session falls through to ORDERS_VIEW.
            var permissionCode = HttpContext.Session.GetString("BusinessType") == "RESTAURANT"
    ? "RESTAURANT_INVOICES_VIEW"
    : "ORDERS_VIEW";

            var hasAccess = await _permissionService.HasPermission(
    HttpContext,
    permissionCode);

            if (!hasAccess)
                return RedirectToPage("/AccessDenied");
            // The claim check comes after the permission check, so a user without permission is
            // sent to AccessDenied even with no company claim.
            var companyClaim = User.FindFirst("CompanyId");

            if (companyClaim == null)
                return RedirectToPage("/Login");

            // long.Parse throws a FormatException if the claim value is not a whole number.
            long companyId = long.Parse(companyClaim.Value);
           
            // Every invoice for the company is loaded here, and the filters below run in memory on
            // that list.
            var allInvoices = await _service.GetInvoices(companyId);
            using var con = new SqlConnection(
    _config.GetConnectionString("B2BDB"));

            // Lists only customers that have at least one invoice in this company, each once,
            // sorted by name; the company id goes in as a query parameter.
            var customers = await con.QueryAsync<CustomerDropdownVM>(@"
SELECT DISTINCT
       ih.CustomerId,
       c.CustomerName
FROM InvoiceHeaders ih
INNER JOIN Customers c
    ON ih.CustomerId = c.CustomerId
WHERE ih.CompanyId = @CompanyId
ORDER BY c.CustomerName", new
            {
                CompanyId = companyId
            });

            Customers = customers.ToList();

            if (!string.IsNullOrWhiteSpace(SearchTerm))
            {
                var search = SearchTerm.Trim();

                // Null or empty fields are skipped before Contains is called, so they never throw.
                allInvoices = allInvoices.Where(x =>
                    (!string.IsNullOrEmpty(x.InvoiceNumber) && x.InvoiceNumber.Contains(search, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(x.CustomerName) && x.CustomerName.Contains(search, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(x.Status) && x.Status.Contains(search, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(x.OrderNumber) && x.OrderNumber.Contains(search, StringComparison.OrdinalIgnoreCase))
                ).ToList();
            }

            if (FromDate.HasValue)
            {
                // Dropping the time makes the bound start at midnight, so invoices from any hour
                // of that day pass.
                var fromDate = FromDate.Value.Date;

                allInvoices = allInvoices
                    .Where(x => x.InvoiceDate >= fromDate)
                    .ToList();
            }

            if (ToDate.HasValue)
            {
                // Moving to the next midnight and comparing with < keeps every time on the chosen
                // day; a ToDate with a time of 14:30 still includes an invoice at 23:59 that day.
                var toDate = ToDate.Value.Date.AddDays(1);

                allInvoices = allInvoices
                    .Where(x => x.InvoiceDate < toDate)
                    .ToList();
            }

            if (!string.IsNullOrWhiteSpace(StatusFilter) && StatusFilter != "All")
            {
                allInvoices = allInvoices
                    .Where(x => x.Status == StatusFilter)
                    .ToList();
            }

            if (!string.IsNullOrWhiteSpace(PaymentFilter) && PaymentFilter != "All")
            {
                allInvoices = allInvoices
                    .Where(x => x.PaymentStatus == PaymentFilter)
                    .ToList();
            }

            if (CustomerId.HasValue && CustomerId.Value > 0)
            {
                allInvoices = allInvoices
                    .Where(x => x.CustomerId == CustomerId.Value)
                    .ToList();
            }

            // Counted after every filter and before paging, so it drives the pager rather than the
            // number of rows shown.
            TotalRecords = allInvoices.Count;

            // Values below 1 from the query string would give a negative Skip, so they are raised
            // to 1.
            if (PageNumber < 1)
                PageNumber = 1;

            int totalPages = (int)Math.Ceiling((double)TotalRecords / PageSize);

            // A page past the end is pulled back to the last page: 23 records make 3 pages, so
            // PageNumber 5 becomes 3, skips 20 and shows 3 rows. With no records totalPages is 0,
            // PageNumber stays 1 and the page is empty.
            if (totalPages > 0 && PageNumber > totalPages)
                PageNumber = totalPages;

            // Sorting before Skip and Take keeps pages stable, with the highest InvoiceId first.
            Invoices = allInvoices
                .OrderByDescending(x => x.InvoiceId)
                .Skip((PageNumber - 1) * PageSize)
                .Take(PageSize)
                .ToList();

            return Page();
        }

        /// <summary>
        /// Repeats OnGet's access checks and filters but skips paging, so every matching invoice
        /// goes into the workbook.
        /// </summary>
        public async Task<IActionResult> OnGetExportExcel()
        {
            var permissionCode = HttpContext.Session.GetString("BusinessType") == "RESTAURANT"
    ? "RESTAURANT_INVOICES_VIEW"
    : "ORDERS_VIEW";

            var hasAccess = await _permissionService.HasPermission(
    HttpContext,
    permissionCode);

            if (!hasAccess)
                return RedirectToPage("/AccessDenied");
            var companyClaim = User.FindFirst("CompanyId");

            if (companyClaim == null)
                return RedirectToPage();

            long companyId = long.Parse(companyClaim.Value);

            // ---------------------------------
            // GET DATA + FILTERS
            // ---------------------------------

          var allInvoices = await _service.GetInvoices(companyId);

            var result = allInvoices;

            if (!string.IsNullOrWhiteSpace(SearchTerm))
            {
                var search = SearchTerm.Trim();

                result = result.Where(x =>
                    (!string.IsNullOrEmpty(x.InvoiceNumber) && x.InvoiceNumber.Contains(search, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(x.CustomerName) && x.CustomerName.Contains(search, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(x.Status) && x.Status.Contains(search, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(x.OrderNumber) && x.OrderNumber.Contains(search, StringComparison.OrdinalIgnoreCase))
                ).ToList();
            }

            if (FromDate.HasValue)
            {
                var fromDate = FromDate.Value.Date;

                result = result
                    .Where(x => x.InvoiceDate >= fromDate)
                    .ToList();
            }

            if (ToDate.HasValue)
            {
                var toDate = ToDate.Value.Date.AddDays(1);

                result = result
                    .Where(x => x.InvoiceDate < toDate)
                    .ToList();
            }

            if (!string.IsNullOrWhiteSpace(StatusFilter) &&
                StatusFilter != "All")
            {
                result = result
                    .Where(x => x.Status == StatusFilter)
                    .ToList();
            }

            if (!string.IsNullOrWhiteSpace(PaymentFilter) &&
                PaymentFilter != "All")
            {
                result = result
                    .Where(x => x.PaymentStatus == PaymentFilter)
                    .ToList();
            }

            if (CustomerId.HasValue &&
                CustomerId.Value > 0)
            {
                result = result
                    .Where(x => x.CustomerId == CustomerId.Value)
                    .ToList();
            }

            // The redirect leaves a message in TempData for the list page. This check also
            // guarantees that the totals formulas below cover at least one data row.
            if (!result.Any())
            {
                TempData["Error"] = "No invoices found.";
                return RedirectToPage();
            }

            using var workbook = new XLWorkbook();

            // ---------------------------------
            // INVOICE SHEET ONLY
            // ---------------------------------

            var sheet = workbook.Worksheets.Add("Invoices");

            // ---------------------------------
            // HEADERS
            // ---------------------------------

            sheet.Cell(1, 1).Value = "Invoice No";
            sheet.Cell(1, 2).Value = "Invoice Date";
            sheet.Cell(1, 3).Value = "Due Date";
            sheet.Cell(1, 4).Value = "Customer";
            sheet.Cell(1, 5).Value = "Order No";
            sheet.Cell(1, 6).Value = "Currency";
            sheet.Cell(1, 7).Value = "Total Amount";
            sheet.Cell(1, 8).Value = "Paid Amount";
            sheet.Cell(1, 9).Value = "Balance Amount";
            sheet.Cell(1, 10).Value = "Payment Status";
            sheet.Cell(1, 11).Value = "Shipping Status";
            sheet.Cell(1, 12).Value = "Invoice Status";

            // ---------------------------------
            // HEADER STYLE
            // ---------------------------------

            var headerRange = sheet.Range("A1:L1");

            // Header styling covers columns A to L, matching the twelve header cells.
            headerRange.Style.Font.Bold = true;

            headerRange.Style.Fill.BackgroundColor =
                XLColor.DarkBlue;

            headerRange.Style.Font.FontColor =
                XLColor.White;

            // ---------------------------------
            // DATA
            // ---------------------------------

            int row = 2;
            // The session's TimeZoneId names a system time zone and defaults to UTC;
            // FindSystemTimeZoneById throws if the server does not know the id.
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(HttpContext.Session.GetString("TimeZoneId") ?? "UTC");

            foreach (var inv in result)
            {
                // InvoiceDate is taken as UTC and shifted into the user's zone, while DueDate is
                // written unchanged.
                var invoiceDateLocal = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(inv.InvoiceDate, DateTimeKind.Utc), timeZone);

                sheet.Cell(row, 1).Value = inv.InvoiceNumber;
                sheet.Cell(row, 2).Value = invoiceDateLocal;
                sheet.Cell(row, 3).Value = inv.DueDate;
                sheet.Cell(row, 4).Value = inv.CustomerName;
                sheet.Cell(row, 5).Value = inv.OrderNumber;
                sheet.Cell(row, 6).Value = inv.Currency;
                sheet.Cell(row, 7).Value = inv.GrandTotal;
                // Null amounts are written as 0, so every cell the totals sum holds a number.
                sheet.Cell(row, 8).Value = inv.PaidAmount ?? 0;
                sheet.Cell(row, 9).Value = inv.BalanceAmount ?? 0;
                sheet.Cell(row, 10).Value = inv.PaymentStatus;
                sheet.Cell(row, 11).Value = inv.OrderStatus;
                sheet.Cell(row, 12).Value = inv.Status;

                row++;
            }

            // ---------------------------------
            // TOTAL ROW
            // ---------------------------------

            sheet.Cell(row, 6).Value = "Grand Total";
            sheet.Cell(row, 6).Style.Font.Bold = true;

            // After the loop, row is one past the last invoice; with three invoices in rows 2 to
            // 4, row is 5 and the formula is SUM(G2:G4).
            var amountColumn =
                sheet.Cell(row, 7);

            // A formula rather than a computed value keeps the total in step if amounts are edited
            // in the sheet.
            amountColumn.FormulaA1 =
                $"SUM(G2:G{row - 1})";

            amountColumn.Style.Font.Bold = true;

            var paidColumn =
                sheet.Cell(row, 8);

            paidColumn.FormulaA1 =
                $"SUM(H2:H{row - 1})";

            paidColumn.Style.Font.Bold = true;

            var balanceColumn =
                sheet.Cell(row, 9);

            balanceColumn.FormulaA1 =
                $"SUM(I2:I{row - 1})";

            balanceColumn.Style.Font.Bold = true;
            // ---------------------------------
            // FORMATTING
            // ---------------------------------

            // Date columns
            sheet.Column(2).Style.DateFormat.Format =
                "dd/MM/yyyy HH:mm:ss";

            // Column 2 shows the converted time, while column 3 shows only the date.
            sheet.Column(3).Style.DateFormat.Format =
                "dd/MM/yyyy";

            // Amount columns
            sheet.Column(7).Style.NumberFormat.Format =
    "#,##0.00";

            // Paid and balance amounts get two decimal places with thousands separators, like the
            // total column.
            sheet.Column(8).Style.NumberFormat.Format =
    "#,##0.00";

            sheet.Column(9).Style.NumberFormat.Format =
    "#,##0.00";

            // Auto width
            sheet.Columns().AdjustToContents();

            // Freeze header row
            sheet.SheetView.FreezeRows(1);

            // Auto filter
            sheet.RangeUsed().SetAutoFilter();

            

            using var stream = new MemoryStream();

            // The workbook is saved into memory and copied out as a byte array, so nothing is
            // written to disk on the server.
            workbook.SaveAs(stream);

            var bytes = stream.ToArray();

            // The file name stamp uses the same time zone as the invoice dates, in yyyyMMddHHmmss
            // form.
            var localNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, timeZone);
            var fileName = $"Invoices_{localNow:yyyyMMddHHmmss}.xlsx";

            // The content type marks the bytes as an .xlsx workbook, and fileName makes the
            // browser download it under that name.
            return File(bytes,"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",fileName);
        }

       


       /// <summary>
       /// Holds only the current page of filtered invoices, filled by OnGet.
       /// </summary>
       public List<TalriVan.Models.InvoiceHeader> Invoices {
    get ;
    set;
   } = new();

        /// <summary>
        /// Bound from the query string and corrected by OnGet when it is below 1 or past the last
        /// page.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// Not bound, so every request uses 10 rows per page.
        /// </summary>
        public int PageSize { get; set; } = 10;

        /// <summary>
        /// Filled by OnGet only; it stays empty during the export handler.
        /// </summary>
        public List<CustomerDropdownVM> Customers { get; set; } = new();


        /// <summary>
        /// Dapper maps the query's CustomerId and CustomerName columns onto these properties by
        /// name.
        /// </summary>
        public class CustomerDropdownVM
        {
            public long CustomerId { get; set; }
            public string CustomerName { get; set; } = "";
        }
    }
}
