/*
 * Builds a service-job report for the signed-in user's company. The GET handler checks the
 * ORDERS_VIEW permission first, then resolves the company from the CompanyId claim, then
 * normalizes the date range. It loads the active technicians and the job schedules within the
 * range, enriched through LEFT JOINs to work orders, customers, items and technicians. Status and
 * invoice counts and four chart lists are then derived in memory from Rows, using IsStatus for
 * every status comparison. Unlike the revenue report, the charts are exposed as typed lists rather
 * than JSON strings.
 */
using TalriVan.Services;
using Dapper;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TalriVan.Pages.Services.Reports
{
    public class ServiceReportModel : PageModel
    {
        private readonly IConfiguration _config;
        /// <summary>
        /// Consulted before anything else in OnGetAsync.
        /// </summary>
        private readonly PermissionService _permissionService;

        public ServiceReportModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        [BindProperty(SupportsGet = true)]
        public DateTime? FromDate { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime? ToDate { get; set; }

        /// <summary>
        /// Null or empty disables this filter; otherwise the query compares it case-insensitively
        /// through UPPER on both sides.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string Status { get; set; }

        /// <summary>
        /// Kept as a string and converted in SQL with TRY_CONVERT. A non-numeric value such as
        /// "abc" converts to NULL, the equality is never true, and the report comes back empty
        /// instead of failing.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string TechnicianId { get; set; }

        public List<ServiceReportRow> Rows { get; set; } = new();

        /// <summary>
        /// Every counter is recomputed from Rows on each GET.
        /// </summary>
        public int TotalJobs { get; set; } = 0;
        public int ScheduledJobs { get; set; } = 0;
        public int InProgressJobs { get; set; } = 0;
        public int CompletedJobs { get; set; } = 0;
        public int CancelledJobs { get; set; } = 0;
        public int InvoicedJobs { get; set; } = 0;
        /// <summary>
        /// Together with InvoicedJobs this always adds up to TotalJobs, because each row either has
        /// an InvoiceId or does not.
        /// </summary>
        public int PendingInvoiceJobs { get; set; } = 0;

        /// <summary>
        /// Holds exactly four fixed entries. Rows whose status matches none of them are counted in
        /// TotalJobs but appear in no slice.
        /// </summary>
        public List<ChartItem> StatusChart { get; set; } = new();
        public List<ChartItem> TechnicianChart { get; set; } = new();
        /// <summary>
        /// One entry per calendar day that has jobs, in date order.
        /// </summary>
        public List<DailyChartItem> DailyChart { get; set; } = new();
        public List<ChartItem> InvoiceChart { get; set; } = new();

        /// <summary>
        /// Holds only users of this company whose role is TECHNICIAN and whose status is ACTIVE.
        /// </summary>
        public List<TechnicianOption> Technicians { get; set; } = new();

        /// <summary>
        /// Handles GET; each failed check returns a redirect before any query runs.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {
            // Runs before the claim check, so a user without the permission goes to AccessDenied
            // even if the claim is missing.
            if (!await _permissionService
                .HasPermission(
                    HttpContext,
                    "ORDERS_VIEW"))
            {
                return RedirectToPage("/AccessDenied");
            }

            var companyClaim =
                User.FindFirst("CompanyId");

            if (companyClaim == null)
            {
                return RedirectToPage("/Login");
            }

            // Parsed as int here, so a claim value outside the int range fails and redirects to
            // login.
            if (!int.TryParse(
                    companyClaim.Value,
                    out int companyId))
            {
                return RedirectToPage("/Login");
            }

            // With no dates given, the range covers the last 30 days through today.
            if (!FromDate.HasValue)
            {
                FromDate = DateTime.Today.AddDays(-30);
            }

            if (!ToDate.HasValue)
            {
                ToDate = DateTime.Today;
            }

            // Both values are set by this point, so the check reduces to the comparison. A range
            // of the 10th to the 1st is swapped into the 1st to the 10th.
            if (FromDate.HasValue &&
                ToDate.HasValue &&
                FromDate.Value > ToDate.Value)
            {
                var temp = FromDate;
                FromDate = ToDate;
                ToDate = temp;
            }

            // Disposed when the handler returns; both queries share it.
            using var con =
                new SqlConnection(
                    _config
                        .GetConnectionString("B2BDB"));

            // UserId and FullName are aliased so Dapper can map them onto TechnicianOption.
            Technicians =
                (await con.QueryAsync<TechnicianOption>(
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
                    })).ToList();

            // Excludes soft-deleted schedules, and ToDate is inclusive through DATEADD. The
            // technician join also requires role TECHNICIAN and status ACTIVE, so a job held by an
            // inactive user gets a null TechnicianName. InvoiceStatus is derived in SQL from
            // whether InvoiceId is null.
            Rows =
                (await con.QueryAsync<ServiceReportRow>(
                    @"
SELECT
    js.JobScheduleId,
    js.JobScheduleCode,

    js.WorkOrderId,
    wo.WorkOrderCode,

    js.CustomerId,
    c.CustomerName,

    js.ItemId,
    i.SKU,
    i.ItemName,

   js.TechnicianId,
t.FullName AS TechnicianName,

    js.ScheduledStart,
    js.ScheduledEnd,

    js.Priority,
    js.Status,

    js.ActualStart,
    js.CompletedAt,

    js.Description,
    js.CompletionNotes,

    js.InvoiceId,

    CASE
        WHEN js.InvoiceId IS NOT NULL
            THEN 'Invoiced'
        ELSE 'Pending Invoice'
    END AS InvoiceStatus

FROM dbo.JobSchedules js

LEFT JOIN dbo.WorkOrders wo
    ON wo.WorkOrderId = js.WorkOrderId
    AND wo.CompanyId = js.CompanyId
    AND wo.IsDeleted = 0

LEFT JOIN dbo.Customers c
    ON c.CustomerId = js.CustomerId
    AND c.CompanyId = js.CompanyId

LEFT JOIN dbo.Items i
    ON i.ItemId = js.ItemId
    AND i.CompanyId = js.CompanyId
    AND i.IsDeleted = 0

LEFT JOIN dbo.Users t
    ON t.UserId = js.TechnicianId
    AND t.CompanyId = js.CompanyId
    AND t.Role = 'TECHNICIAN'
    AND t.Status = 'ACTIVE'

WHERE js.CompanyId = @CompanyId
  AND js.IsDeleted = 0

  AND js.ScheduledStart >= @FromDate

  AND js.ScheduledStart < DATEADD(DAY, 1, @ToDate)

  AND
  (
      @Status IS NULL
      OR @Status = ''
      OR UPPER(js.Status) = UPPER(@Status)
  )

  AND
  (
      @TechnicianId IS NULL
      OR @TechnicianId = ''
      OR js.TechnicianId = TRY_CONVERT(INT, @TechnicianId)
  )

ORDER BY
    js.ScheduledStart DESC,
    js.JobScheduleId DESC;
",
                    new
                    {
                        CompanyId = companyId,
                        FromDate = FromDate.Value.Date,
                        ToDate = ToDate.Value.Date,
                        Status,
                        TechnicianId
                    })).ToList();

            // Counts every loaded row, whatever its status.
            TotalJobs = Rows.Count;

            // Each count below uses IsStatus, so " scheduled " still counts here.
            ScheduledJobs =
                Rows.Count(x =>
                    IsStatus(
                        x.Status,
                        "SCHEDULED"));

            // Compared against "IN PROGRESS" with a space; a status spelled any other way is not
            // counted here.
            InProgressJobs =
                Rows.Count(x =>
                    IsStatus(
                        x.Status,
                        "IN PROGRESS"));

            CompletedJobs =
                Rows.Count(x =>
                    IsStatus(
                        x.Status,
                        "COMPLETED"));

            CancelledJobs =
                Rows.Count(x =>
                    IsStatus(
                        x.Status,
                        "CANCELLED"));

            // Uses InvoiceId directly rather than the InvoiceStatus text returned by the query.
            InvoicedJobs =
                Rows.Count(x =>
                    x.InvoiceId.HasValue);

            PendingInvoiceJobs =
                Rows.Count(x =>
                    !x.InvoiceId.HasValue);


            // Built from the counters above, so it must come after them.
            StatusChart =
                new List<ChartItem>
                {
                    new ChartItem
                    {
                        Label = "Scheduled",
                        Value = ScheduledJobs
                    },

                    new ChartItem
                    {
                        Label = "In Progress",
                        Value = InProgressJobs
                    },

                    new ChartItem
                    {
                        Label = "Completed",
                        Value = CompletedJobs
                    },

                    new ChartItem
                    {
                        Label = "Cancelled",
                        Value = CancelledJobs
                    }
                };

            // Groups by name, with a null or blank name shown as "Unassigned". Groups are ordered
            // by job count from highest, and ties are broken by label.
            TechnicianChart =
                Rows
                    .GroupBy(x =>
                        string.IsNullOrWhiteSpace(
                            x.TechnicianName)
                            ? "Unassigned"
                            : x.TechnicianName)
                    .Select(g =>
                        new ChartItem
                        {
                            Label = g.Key,

                            Value = g.Count()
                        })
                    .OrderByDescending(x => x.Value)
                    .ThenBy(x => x.Label)
                    .ToList();

            // Groups by calendar day and orders by the DateTime key before formatting. The "dd/MM"
            // labels therefore stay chronological across months, but they carry no year, so a
            // range longer than a year can repeat a label.
            DailyChart =
                Rows
                    .Where(x =>
                        x.ScheduledStart.HasValue)
                    .GroupBy(x =>
                        x.ScheduledStart.Value.Date)
                    .OrderBy(g =>
                        g.Key)
                    .Select(g =>
                        new DailyChartItem
                        {
                            Date =
                                g.Key.ToString(
                                    "dd/MM"),

                            Total =
                                g.Count(),

                            Completed =
                                g.Count(x =>
                                    IsStatus(
                                        x.Status,
                                        "COMPLETED"))
                        })
                    .ToList();

            // Two fixed slices built from the invoice counters.
            InvoiceChart =
                new List<ChartItem>
                {
                    new ChartItem
                    {
                        Label = "Invoiced",
                        Value = InvoicedJobs
                    },

                    new ChartItem
                    {
                        Label = "Pending Invoice",
                        Value = PendingInvoiceJobs
                    }
                };
            // Renders the page with the lists and counters filled in.
            return Page();
        }


        /// <summary>
        /// Trims only the stored value before an ordinal case-insensitive comparison. A null status
        /// yields false, and the expected text is used exactly as given.
        /// </summary>
        private static bool IsStatus(
            string actual,
            string expected)
        {
            return string.Equals(
                actual?.Trim(),
                expected,
                StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// One job schedule row, mapped by column name from the report query; the joined names and
    /// codes are null when their LEFT JOIN finds no match.
    /// </summary>
    public class ServiceReportRow
    {
        public long JobScheduleId { get; set; }

        public string JobScheduleCode
        {
            get;
            set;
        }

        public int? WorkOrderId { get; set; }

        public string WorkOrderCode
        {
            get;
            set;
        }

        public long? CustomerId { get; set; }

        public string CustomerName
        {
            get;
            set;
        }

        public long? ItemId { get; set; }

        public string SKU
        {
            get;
            set;
        }

        public string ItemName
        {
            get;
            set;
        }

        /// <summary>
        /// Nullable here, while TechnicianOption uses a plain int; unassigned jobs map to null.
        /// </summary>
        public int? TechnicianId
        {
            get;
            set;
        }

        public string TechnicianName
        {
            get;
            set;
        }

        public DateTime? ScheduledStart
        {
            get;
            set;
        }

        public DateTime? ScheduledEnd
        {
            get;
            set;
        }

        public string Priority
        {
            get;
            set;
        }

        public string Status
        {
            get;
            set;
        }

        public DateTime? ActualStart
        {
            get;
            set;
        }

        public DateTime? CompletedAt
        {
            get;
            set;
        }

        public string Description
        {
            get;
            set;
        }

        public string CompletionNotes
        {
            get;
            set;
        }

        /// <summary>
        /// Whether this has a value decides the invoiced and pending counts.
        /// </summary>
        public long? InvoiceId
        {
            get;
            set;
        }

        public string InvoiceStatus
        {
            get;
            set;
        }
    }

    /// <summary>
    /// One chart slice; Value holds a job count.
    /// </summary>
    public class ChartItem
    {
        public string Label { get; set; } = string.Empty;

        public int Value { get; set; }
    }

    /// <summary>
    /// One day's bar data: Date is the "dd/MM" label, and Completed counts the rows that IsStatus
    /// matches as COMPLETED.
    /// </summary>
    public class DailyChartItem
    {
        public string Date { get; set; } = string.Empty;

        public int Total { get; set; }

        public int Completed { get; set; }
    }
    /// <summary>
    /// Filled from the aliased Users columns in the technician query.
    /// </summary>
    public class TechnicianOption
    {
        public int TechnicianId { get; set; }

        public string TechnicianName { get; set; }
    }
}
