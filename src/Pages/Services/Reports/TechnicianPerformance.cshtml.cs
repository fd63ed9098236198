/*
 * Builds a job-schedule performance report for the signed-in user's company. On GET it checks a
 * view permission and fills in a default 30-day date window, then loads the company's active
 * technicians. Next it runs a single SQL query over job schedules, joined to work orders,
 * customers, items, technicians and invoices. The returned rows are reduced in memory to status
 * counts, invoice totals, average job hours and a completion rate. They are also grouped into
 * three label/value series, each serialized to JSON for charts.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using System.Linq;
using System.Text.Json;

namespace TalriVan.Pages.Services.Reports
{
    public class TechnicianPerformanceModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        public List<TechnicianOption> Technicians { get; set; } = new();
        public List<TechnicianPerformanceRow> Rows { get; set; } = new();

        /// <summary>
        /// Each chart property starts as "[]" so it holds a valid empty JSON array; OnGetAsync
        /// overwrites all three only after the main query succeeds.
        /// </summary>
        public string StatusChartJson { get; set; } = "[]";
        public string TechnicianChartJson { get; set; } = "[]";
        public string RevenueChartJson { get; set; } = "[]";

        public TechnicianPerformanceModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Bound from the query string on GET; a missing date is replaced with a default in
        /// OnGetAsync before the query runs.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public DateTime? FromDate { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime? ToDate { get; set; }

        /// <summary>
        /// A null or empty Status means no status filter, because the SQL accepts both as "any"; a
        /// null TechnicianId likewise means every technician.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Status { get; set; }

        [BindProperty(SupportsGet = true)]
        public int? TechnicianId { get; set; }

        public int TotalJobs { get; set; }
        public int CompletedJobs { get; set; }
        public int InProgressJobs { get; set; }
        public int ScheduledJobs { get; set; }
        public int CancelledJobs { get; set; }
        public int InvoicedJobs { get; set; }
        public int PendingInvoiceJobs { get; set; }

        public decimal TotalRevenue { get; set; }
        public decimal AverageJobHours { get; set; }
        /// <summary>
        /// A percentage from 0 to 100, rounded to one decimal; it stays 0 when no rows match.
        /// </summary>
        public decimal CompletionRate { get; set; }

        public async Task<IActionResult> OnGetAsync()
        {
            bool hasPermission =
                await _permissionService.HasPermission(HttpContext, "ORDERS_VIEW");

            if (!hasPermission)
            {
                return RedirectToPage("/AccessDenied");
            }

            // The defaults give a window from 30 days before today through today; the time part is
            // stripped with .Date when the parameters are built.
            if (!FromDate.HasValue)
            {
                FromDate = DateTime.Today.AddDays(-30);
            }

            if (!ToDate.HasValue)
            {
                ToDate = DateTime.Today;
            }

            // CompanyId scopes every query below. The name-identifier claim is only checked for
            // presence and is not read afterwards.
            var companyIdClaim = User.FindFirst("CompanyId");
            var userIdClaim = User.FindFirst(
                "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier");

            if (companyIdClaim == null || userIdClaim == null)
            {
                return RedirectToPage("/Login");
            }

            // long.Parse throws if the claim value is not numeric.
            long companyId =
                long.Parse(companyIdClaim.Value);

            // One connection serves both queries; Dapper opens it when needed, and the using
            // declaration disposes it when the method returns.
            using var con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

            // =========================
            // TECHNICIANS
            // =========================

            var technicians =
                await con.QueryAsync<TechnicianOption>(
                    @"
            SELECT
                UserId AS TechnicianId,
                FullName AS TechnicianName
            FROM dbo.Users
            WHERE CompanyId = @CompanyId
              AND Role = 'TECHNICIAN'
              AND Status = 'ACTIVE'
            ORDER BY FullName
        ",
                    new
                    {
                        CompanyId = companyId
                    });

            // Only users in this company with Role 'TECHNICIAN' and Status 'ACTIVE' are returned,
            // ordered by FullName.
            Technicians = technicians.ToList();

            // =========================
            // MAIN QUERY
            // =========================

            string sql = @"
SELECT

    js.JobScheduleId,

    js.JobScheduleCode,

    js.WorkOrderId,

    wo.WorkOrderCode,

    js.CustomerId,

    c.CustomerName,

    js.ItemId,

    i.ItemName,

    i.SKU,

js.TechnicianId,

t.FullName AS TechnicianName,

    js.ScheduledStart,

    js.ScheduledEnd,

    js.ActualStart,

    js.CompletedAt,

    js.Priority,

    js.Status,

    js.CompletionNotes,

    js.InvoiceId,

    ih.GrandTotal AS InvoiceAmount,

    CASE
        WHEN js.ActualStart IS NOT NULL
         AND js.CompletedAt IS NOT NULL
        THEN
            DATEDIFF(
                MINUTE,
                js.ActualStart,
                js.CompletedAt
            ) / 60.0

        ELSE NULL
    END AS JobHours,

    CASE
        WHEN js.InvoiceId IS NOT NULL
        THEN 1
        ELSE 0
    END AS IsInvoiced,

    CASE
        WHEN js.Status = 'COMPLETED'
         AND js.InvoiceId IS NULL
        THEN 1
        ELSE 0
    END AS IsPendingInvoice,

    CASE
        WHEN js.Status = 'COMPLETED'
         AND js.ActualStart IS NOT NULL
         AND js.CompletedAt IS NOT NULL
        THEN 1
        ELSE 0
    END AS IsCompletedWithTime

FROM dbo.JobSchedules js

LEFT JOIN dbo.WorkOrders wo
    ON wo.WorkOrderId = js.WorkOrderId
   AND wo.CompanyId = js.CompanyId

LEFT JOIN dbo.Customers c
    ON c.CustomerId = js.CustomerId
   AND c.CompanyId = js.CompanyId

LEFT JOIN dbo.Items i
    ON i.ItemId = js.ItemId
   AND i.CompanyId = js.CompanyId

LEFT JOIN dbo.Users t
    ON t.UserId = js.TechnicianId
    AND t.CompanyId = js.CompanyId
    AND t.Role = 'TECHNICIAN'
    AND t.Status = 'ACTIVE'

LEFT JOIN dbo.InvoiceHeaders ih
    ON ih.InvoiceId = js.InvoiceId
   AND ih.CompanyId = js.CompanyId

WHERE js.CompanyId = @CompanyId

  AND js.IsDeleted = 0

  AND js.ScheduledStart >= @FromDate

  AND js.ScheduledStart < DATEADD(
        DAY,
        1,
        @ToDate
      )

  AND (
        @Status IS NULL
        OR @Status = ''
        OR js.Status = @Status
      )

  AND (
        @TechnicianId IS NULL
        OR js.TechnicianId = @TechnicianId
      )

ORDER BY
    t.FullName,
    js.ScheduledStart DESC;
";

            // The upper bound adds one day to ToDate, so the end date is inclusive: From 1 May and
            // To 31 May cover starts before 1 June 00:00. Every join also matches CompanyId. The
            // technician join requires an active technician, so jobs of inactive users get a null
            // TechnicianName and fall under "Unassigned" in the charts. JobHours is the minute
            // difference divided by 60.0, so 90 minutes gives 1.5.
            var rows =
                await con.QueryAsync<TechnicianPerformanceRow>(
                    sql,
                    new
                    {
                        CompanyId = companyId,
                        FromDate = FromDate.Value.Date,
                        ToDate = ToDate.Value.Date,
                        Status = Status,
                        TechnicianId = TechnicianId
                    });

            // Rows is materialized once here; every statistic and chart below iterates this list.
            Rows = rows.ToList();

            // =========================
            // STATS
            // =========================

            TotalJobs = Rows.Count;

            // These four counts match exact status strings, ignoring case; for in-progress jobs
            // that is "IN PROGRESS" with a space. A row with any other status adds only to
            // TotalJobs.
            CompletedJobs = Rows.Count(x =>
                string.Equals(x.Status, "COMPLETED",
                StringComparison.OrdinalIgnoreCase));

            InProgressJobs = Rows.Count(x =>
                string.Equals(x.Status, "IN PROGRESS",
                StringComparison.OrdinalIgnoreCase));

            ScheduledJobs = Rows.Count(x =>
                string.Equals(x.Status, "SCHEDULED",
                StringComparison.OrdinalIgnoreCase));

            CancelledJobs = Rows.Count(x =>
                string.Equals(x.Status, "CANCELLED",
                StringComparison.OrdinalIgnoreCase));

            // IsInvoiced and IsPendingInvoice are 0/1 flags computed in SQL: invoiced means
            // InvoiceId is set, and pending means COMPLETED with no InvoiceId.
            InvoicedJobs = Rows.Count(x => x.IsInvoiced == 1);

            PendingInvoiceJobs = Rows.Count(x => x.IsPendingInvoice == 1);

            // InvoiceAmount is null when the invoice join finds no matching header, and such rows
            // add 0 to the total.
            TotalRevenue = Rows
                .Where(x => x.IsInvoiced == 1)
                .Sum(x => x.InvoiceAmount ?? 0);

            // Any row with non-negative hours counts here, whatever its Status; a negative value,
            // where CompletedAt precedes ActualStart, is left out.
            var completedWithTime =
                Rows.Where(x => x.JobHours.HasValue && x.JobHours.Value >= 0).ToList();

            // Average throws on an empty sequence, so this guard leaves AverageJobHours at 0 when
            // no row has hours. For example, rows of 1.5 and 2.0 hours give 1.75.
            if (completedWithTime.Any())
            {
                AverageJobHours =
                    Math.Round(
                        completedWithTime.Average(x =>
                            x.JobHours!.Value), 2);
            }

            if (TotalJobs > 0)
            {
                // The decimal cast comes before multiplying so integer division cannot truncate: 7
                // completed of 9 gives 700/9 = 77.77…, rounded to 77.8.
                CompletionRate =
                    Math.Round(
                        (decimal)CompletedJobs * 100 / TotalJobs,
                        1);
            }

            // =========================
            // STATUS CHART
            // =========================

            var statusChart =
                Rows.GroupBy(x =>
                    string.IsNullOrWhiteSpace(x.Status)
                    ? "Unknown"
                    : x.Status)

                .Select(g => new
                {
                    Label = g.Key,
                    Value = g.Count()
                })

                .OrderByDescending(x => x.Value)

                .ToList();

            // Grouping uses the raw Status string, so unlike the counts above it is
            // case-sensitive. Blank statuses become "Unknown", and groups are ordered by count,
            // largest first. The JSON is an array of objects with Label and Value keys, kept in
            // PascalCase by the default serializer options.
            StatusChartJson =
                JsonSerializer.Serialize(statusChart);

            // =========================
            // TECHNICIAN CHART
            // =========================

            var technicianChart =
                Rows.GroupBy(x =>
                    string.IsNullOrWhiteSpace(x.TechnicianName)
                    ? "Unassigned"
                    : x.TechnicianName)

                .Select(g => new
                {
                    Label = g.Key,
                    Value = g.Count()
                })

                .OrderByDescending(x => x.Value)

                .ToList();

            // Rows are grouped by technician name, not by ID, so two technicians with the same
            // FullName share one entry; blank names become "Unassigned".
            TechnicianChartJson =
                JsonSerializer.Serialize(technicianChart);

            // =========================
            // REVENUE CHART
            // =========================

            var revenueChart =
                Rows.Where(x => x.IsInvoiced == 1)

                .GroupBy(x =>
                    string.IsNullOrWhiteSpace(x.TechnicianName)
                    ? "Unassigned"
                    : x.TechnicianName)

                .Select(g => new
                {
                    Label = g.Key,
                    Value =
                        Math.Round(
                            g.Sum(x =>
                                x.InvoiceAmount ?? 0),
                            2)
                })

                .OrderByDescending(x => x.Value)

                .ToList();

            // Only invoiced rows are included; each technician's revenue is the sum of their
            // invoice amounts, with null as 0, rounded to 2 decimals.
            RevenueChartJson =
                JsonSerializer.Serialize(revenueChart);

            return Page();
        }

        /// <summary>
        /// Its property names match the technician query's column aliases, which Dapper uses to map
        /// each row.
        /// </summary>
        public class TechnicianOption
        {
            public int TechnicianId { get; set; }

            public string TechnicianName { get; set; } = "";
        }

        /// <summary>
        /// One row per job schedule from the main query; the property names match the SQL column
        /// names and aliases for Dapper mapping.
        /// </summary>
        public class TechnicianPerformanceRow
        {
            public int JobScheduleId { get; set; }

            public string JobScheduleCode { get; set; }

            public int? WorkOrderId { get; set; }

            public string WorkOrderCode { get; set; }

            public long CustomerId { get; set; }

            public string CustomerName { get; set; }

            public long ItemId { get; set; }

            public string ItemName { get; set; }

            public string SKU { get; set; }

            public int? TechnicianId { get; set; }

            public string TechnicianName { get; set; }

            public DateTime ScheduledStart { get; set; }

            public DateTime? ScheduledEnd { get; set; }

            public DateTime? ActualStart { get; set; }

            public DateTime? CompletedAt { get; set; }

            public string Priority { get; set; }

            public string Status { get; set; }

            public string? CompletionNotes { get; set; }

            public long? InvoiceId { get; set; }

            /// <summary>
            /// Null unless both ActualStart and CompletedAt are set; the SQL division by 60.0
            /// yields the fractional value.
            /// </summary>
            public decimal? JobHours { get; set; }

            /// <summary>
            /// These flags come from the query's CASE expressions and are always 0 or 1.
            /// </summary>
            public int IsInvoiced { get; set; }

            public int IsPendingInvoice { get; set; }

            public int IsCompletedWithTime { get; set; }

            public decimal? InvoiceAmount { get; set; }
        }
    }
}
