/*
 * Builds a sales report from invoice headers, optionally filtered by customer and an inclusive
 * invoice-date range taken from the query string. Every handler first checks the REPORTS_VIEW
 * permission and redirects to the access-denied page if it is missing. The page handler puts a
 * customer list into ViewData and the filtered invoice rows into Rows, whose sums feed the three
 * totals. The Excel export handler runs the same query and writes the rows as CSV, and the PDF
 * handler only redirects back to the page with the current filters.
 */
using Dapper;

using TalriVan.Services;

using Microsoft.AspNetCore.Mvc;

using Microsoft.AspNetCore.Mvc.RazorPages;

using Microsoft.Data.SqlClient;

using System.Linq;

using System.Text;

namespace TalriVan.Pages.Manufacturing.Reports.Sales
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        public List<SalesRow> Rows { get; set; } = new();

        public IndexModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        [BindProperty(SupportsGet = true)]
        public long? CustomerId { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime? FromDate { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime? ToDate { get; set; }

        /// <summary>
        /// The totals are recomputed from Rows on each read, so they stay zero until
        /// LoadSalesReport has filled Rows.
        /// </summary>
        public decimal TotalSales =>
            Rows.Sum(x => x.InvoiceAmount);

        public decimal TotalPaid =>
            Rows.Sum(x => x.PaidAmount);

        public decimal TotalBalance =>
            Rows.Sum(x => x.Balance);

        public async Task<IActionResult> OnGetAsync()
        {
            var allowed = await _permissionService.HasPermission(
                HttpContext,
                "REPORTS_VIEW"
            );

            if (!allowed)
                return RedirectToPage("/AccessDenied");

            var connectionString = _config.GetConnectionString("B2BDB");

            if (string.IsNullOrWhiteSpace(connectionString))
                throw new InvalidOperationException(
                    "Connection string 'B2BDB' was not found."
                );

            await using var con =
                new SqlConnection(connectionString);

            // Both queries share this one connection, which is disposed when the handler returns.
            await LoadCustomers(con);

            await LoadSalesReport(con);

            return Page();
        }

        private async Task LoadCustomers(SqlConnection con)
        {
            var customers = await con.QueryAsync(@"

SELECT
    CustomerId,
    CustomerName

FROM dbo.Customers

ORDER BY
    CustomerName;

");

            ViewData["Customers"] = customers;
        }

        private async Task LoadSalesReport(SqlConnection con)
        {
            // Balance uses GrandTotal minus PaidAmount only when BalanceAmount is null. For
            // example, a total of 100 and a paid amount of 40 with no stored balance gives 60. The
            // LEFT JOINs keep invoices that have no matching customer or order, leaving
            // CustomerName or OrderNo null. WHERE 1 = 1 lets each optional filter below be
            // appended as an AND clause.
            var sql = @"

SELECT

    ih.InvoiceNumber AS InvoiceNo,

    ih.InvoiceDate,

    ih.DueDate,

    c.CustomerName,

    oh.OrderNumber AS OrderNo,

    ISNULL(
        ih.GrandTotal,
        0
    ) AS InvoiceAmount,

    ISNULL(
        ih.PaidAmount,
        0
    ) AS PaidAmount,

    ISNULL(
        ih.BalanceAmount,
        ISNULL(ih.GrandTotal, 0)
        -
        ISNULL(ih.PaidAmount, 0)
    ) AS Balance,

    ih.Status

FROM InvoiceHeaders ih

LEFT JOIN Customers c
    ON c.CustomerId = ih.CustomerId

LEFT JOIN OrderHeaders oh
    ON oh.OrderId = ih.OrderId

WHERE 1 = 1

";

            // Filter values are passed as parameters and are never concatenated into the SQL text.
            var param = new DynamicParameters();

            if (CustomerId.HasValue)
            {
                sql += @"

AND ih.CustomerId = @CustomerId

";
                param.Add(
                    "CustomerId",
                    CustomerId.Value
                );
            }

            if (FromDate.HasValue)
            {
                sql += @"

AND ih.InvoiceDate >= @FromDate

";
                // FromDate is cut to midnight so the whole start day is included.
                param.Add(
                    "FromDate",
                    FromDate.Value.Date
                );
            }

            if (ToDate.HasValue)
            {
                // Together with the date cut below, this makes ToDate inclusive. A ToDate of the
                // 10th matches any time on the 10th but nothing from midnight of the 11th onward.
                sql += @"

AND ih.InvoiceDate < DATEADD(day, 1, @ToDate)

";
                param.Add(
                    "ToDate",
                    ToDate.Value.Date
                );
            }

            // InvoiceId breaks ties between invoices on the same date, so their order is stable.
            sql += @"

ORDER BY
    ih.InvoiceDate DESC,
    ih.InvoiceId DESC;

";

            Rows = (
                await con.QueryAsync<SalesRow>(
                    sql,
                    param
                )
            ).ToList();
        }

        public async Task<IActionResult>
            OnGetExportExcelAsync()
        {
            var allowed = await _permissionService.HasPermission(
                HttpContext,
                "REPORTS_VIEW"
            );

            if (!allowed)
                return RedirectToPage("/AccessDenied");

            var connectionString = _config.GetConnectionString("B2BDB");

            if (string.IsNullOrWhiteSpace(connectionString))
                throw new InvalidOperationException(
                    "Connection string 'B2BDB' was not found."
                );

            await using var con =
                new SqlConnection(connectionString);

            // Customers are not loaded here because the export has no customer list to show.
            await LoadSalesReport(con);

            var csv = new StringBuilder();

            csv.AppendLine(
                "Invoice No,Invoice Date,Customer,Order No,Invoice Amount,Paid Amount,Balance,Status,Due Date"
            );

            foreach (var r in Rows)
            {
                // Text fields go through Csv so commas and quotes inside them cannot break
                // columns. Amounts are written unquoted with two decimals, and missing dates
                // become empty quoted fields.
                csv.AppendLine(
                    $"{Csv(r.InvoiceNo)}," +
                    $"{Csv(r.InvoiceDate?.ToString("dd/MM/yyyy"))}," +
                    $"{Csv(r.CustomerName)}," +
                    $"{Csv(r.OrderNo)}," +
                    $"{r.InvoiceAmount:0.00}," +
                    $"{r.PaidAmount:0.00}," +
                    $"{r.Balance:0.00}," +
                    $"{Csv(r.Status)}," +
                    $"{Csv(r.DueDate?.ToString("dd/MM/yyyy"))}");
            }

            // The UTF-8 preamble is placed before the text so readers can tell the file's
            // encoding.
            var bytes = Encoding.UTF8.GetPreamble()
                .Concat(
                    Encoding.UTF8.GetBytes(csv.ToString())
                ).ToArray();

            // The file name carries the server's local time down to the second.
            return File(
                bytes,
                "text/csv",
                $"Sales_Report_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
            );
        }

        public async Task<IActionResult>
            OnGetExportPdfAsync()
        {
            var allowed = await _permissionService.HasPermission(
                HttpContext,
                "REPORTS_VIEW"
            );

            if (!allowed)
                return RedirectToPage("/AccessDenied");

            // Redirects to this page's normal GET with the filters as route values, so the
            // filtered report is shown again.
            return RedirectToPage(
                new
                {
                    CustomerId,
                    FromDate,
                    ToDate
                }
            );
        }

        /// <summary>
        /// Every value is wrapped in quotes, and embedded quotes are doubled. For example, 5" bolt
        /// becomes "5"" bolt". Null or empty input gives a pair of quotes.
        /// </summary>
        private static string Csv(string? value)
        {
            if (string.IsNullOrEmpty(value))
                return "\"\"";

            return "\"" +
                value.Replace("\"", "\"\"")
                + "\"";
        }

        /// <summary>
        /// Property names match the column aliases in the report query so Dapper can map each row
        /// by name.
        /// </summary>
        public class SalesRow
        {
            public string InvoiceNo { get; set; }
            public DateTime? InvoiceDate { get; set; }
            public DateTime? DueDate { get; set; }
            public string CustomerName { get; set; }
            public string OrderNo { get; set; }

            public decimal InvoiceAmount { get; set; }
            public decimal PaidAmount { get; set; }
            public decimal Balance { get; set; }

            public string Status { get; set; }
        }
    }
}
