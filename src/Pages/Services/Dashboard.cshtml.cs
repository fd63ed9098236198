/*
 * Builds the figures for a company dashboard page on GET. OnGetAsync reads a company id from
 * session, opens one SQL Server connection and runs a fixed sequence of Dapper queries, each
 * filtered by that id. The queries fill scalar totals, parallel label/value lists for four charts,
 * and two ten-row job tables, all exposed as properties for the Razor view. The nested row classes
 * only receive Dapper results: each query aliases its columns to their property names, and those
 * rows are then projected into the page's lists. Every list starts empty and Currency starts as
 * "USD", so the page still renders when no company id is present.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using System.Data;
using Microsoft.AspNetCore.Authorization;

namespace TalriVan.Pages.Services;

/// <summary>
/// Requests must be authenticated, but the company whose data is shown comes from session state,
/// not from the user's claims.
/// </summary>
[Authorize]
public class DashboardModel : PageModel
{
    /// <summary>
    /// Used only to read the "B2BDB" connection string in OnGetAsync.
    /// </summary>
    private readonly IConfiguration _configuration;
    public DashboardModel(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// Stays "USD" when the session has no company, or when the company's country has no currency
    /// row.
    /// </summary>
    public string Currency { get; set; } = "USD";
    // ============================================================
    // DASHBOARD TOTALS
    // ============================================================

    public int TotalCustomers { get; set; }
    public int TotalRequests { get; set; }
    public int TotalWorkOrders { get; set; }
    public int TotalTechnicians { get; set; }
    public int CompletedJobs { get; set; }

    /// <summary>
    /// The three revenue figures are summed from separate InvoiceHeaders columns, each with the
    /// same status filter, so TotalOutstanding is read from stored balances rather than computed as
    /// invoiced minus collected.
    /// </summary>
    public decimal TotalInvoicedRevenue { get; set; }
    public decimal TotalCollectedRevenue { get; set; }
    public decimal TotalOutstanding { get; set; }

    // ============================================================
    // CHART DATA
    // ============================================================

    public List<string> JobStatusLabels { get; set; } = new();
    /// <summary>
    /// Each chart uses a pair of lists that must stay index-aligned: the value at position i
    /// belongs to the label at position i.
    /// </summary>
    public List<int> JobStatusValues { get; set; } = new();

    public List<string> TechnicianLabels { get; set; } = new();
    public List<int> TechnicianValues { get; set; } = new();

    /// <summary>
    /// After a successful load this holds exactly six months, oldest first, and RevenueValues has a
    /// matching entry for each one.
    /// </summary>
    public List<string> RevenueLabels { get; set; } = new();
    public List<decimal> RevenueValues { get; set; } = new();

    public List<string> PaymentStatusLabels { get; set; } = new();
    public List<decimal> PaymentStatusValues { get; set; } = new();

    // ============================================================
    // RECENT JOBS
    // ============================================================

    public List<RecentJobRow> RecentJobs { get; set; } = new();

    // ============================================================
    // PENDING INVOICES
    // ============================================================

    public List<PendingInvoiceJobRow> PendingInvoiceJobs { get; set; } = new();

    /// <summary>
    /// Returns early with no queries when the session holds no CompanyId, leaving zeros and empty
    /// lists. A database error is not caught here and propagates out of the handler.
    /// </summary>
    public async Task OnGetAsync()
    {
        // GetInt32 returns null when the key was never set in this session.
        int? companyId = HttpContext.Session.GetInt32("CompanyId");

        if (companyId == null)
        {
            return;
        }

        int company = companyId.Value;

        // One connection serves every query below and is disposed when the method exits, whether
        // normally or by exception.
        using var con = new SqlConnection(
            _configuration.GetConnectionString("B2BDB")
        );

        await con.OpenAsync();

        // ============================================================
        // CURRENCY
        // ============================================================

        var currencyCode = await con.ExecuteScalarAsync<string?>(@"
                    SELECT TOP 1
                        C.CurrencyCode
                    FROM Companies CO
                    INNER JOIN Countries CN
                        ON CO.Country = CN.CountryCode
                    INNER JOIN Currencies C
                        ON CN.CountryCode = C.CountryCode
                    WHERE CO.CompanyId = @CompanyId
                    ", new
        {
            CompanyId = company
        });

        // ExecuteScalarAsync yields null when the joins match no row, so the fallback applies;
        // with several currencies for one country code, TOP 1 takes whichever row the server
        // returns first.
        Currency = currencyCode ?? "USD";
        // ============================================================
        // TOTAL CUSTOMERS
        // ============================================================

        int totalCustomers = await con.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(*)
                    FROM Customers
                    WHERE CompanyId = @CompanyId
                    ", new { CompanyId = company });

        // Counts every customer row of the company; unlike the queries that follow, no deleted
        // flag is checked.
        TotalCustomers = totalCustomers;

        // ============================================================
        // TOTAL SERVICE REQUESTS
        // ============================================================

        int totalRequests = await con.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(*)
                    FROM ServiceRequests
                    WHERE CompanyId = @CompanyId
                      AND ISNULL(IsDeleted, 0) = 0
                    ", new { CompanyId = company });

        // Rows whose IsDeleted is NULL count as not deleted, because ISNULL maps them to 0 before
        // the comparison.
        TotalRequests = totalRequests;

        // ============================================================
        // TOTAL WORK ORDERS
        // ============================================================

        int totalWorkOrders = await con.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(*)
                    FROM WorkOrders
                    WHERE CompanyId = @CompanyId
                      AND ISNULL(IsDeleted, 0) = 0
                    ", new { CompanyId = company });

        TotalWorkOrders = totalWorkOrders;

        // ============================================================
        // TOTAL TECHNICIANS
        // ============================================================

        int totalTechnicians = await con.ExecuteScalarAsync<int>(@"
            SELECT COUNT(*)
            FROM Users
            WHERE CompanyId = @CompanyId
              AND UPPER(ISNULL(Role, '')) = 'TECHNICIAN'
              AND UPPER(ISNULL(Status, '')) <> 'INACTIVE'
        ", new { CompanyId = company });

        // Role and Status are uppercased with NULL treated as an empty string, so matching ignores
        // case. A technician with a NULL or any non-INACTIVE status is counted.
        TotalTechnicians = totalTechnicians;

        // ============================================================
        // COMPLETED JOBS
        // ============================================================

        int completedJobs = await con.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(*)
                    FROM JobSchedules
                    WHERE CompanyId = @CompanyId
                      AND ISNULL(IsDeleted, 0) = 0
                      AND UPPER(ISNULL(Status, '')) = 'COMPLETED'
                    ", new { CompanyId = company });

        // Counts schedules whose status is "completed" in any letter case and which are not
        // soft-deleted.
        CompletedJobs = completedJobs;

        // ============================================================
        // TOTAL INVOICED REVENUE
        // ============================================================

        decimal totalInvoicedRevenue =
            await con.ExecuteScalarAsync<decimal>(@"
                    SELECT ISNULL(SUM(GrandTotal), 0)
                    FROM InvoiceHeaders
                    WHERE CompanyId = @CompanyId
                      AND UPPER(ISNULL(Status, '')) NOT IN
                          (
                              'VOID',
                              'VOIDED',
                              'CANCELLED',
                              'CANCELED'
                          )
                    ", new { CompanyId = company });

        // Four spellings of void or cancelled are excluded after uppercasing; rows with a NULL
        // status are kept. ISNULL turns an empty sum into 0, so the decimal conversion never
        // receives NULL when a company has no invoices.
        TotalInvoicedRevenue = totalInvoicedRevenue;

        // ============================================================
        // TOTAL COLLECTED
        // ============================================================

        decimal totalCollectedRevenue =
            await con.ExecuteScalarAsync<decimal>(@"
                    SELECT ISNULL(SUM(PaidAmount), 0)
                    FROM InvoiceHeaders
                    WHERE CompanyId = @CompanyId
                      AND UPPER(ISNULL(Status, '')) NOT IN
                          (
                              'VOID',
                              'VOIDED',
                              'CANCELLED',
                              'CANCELED'
                          )
                    ", new { CompanyId = company });

        // Uses the same exclusion list as the invoiced total, so collected and invoiced cover the
        // same invoices.
        TotalCollectedRevenue = totalCollectedRevenue;

        // ============================================================
        // TOTAL OUTSTANDING
        // ============================================================

        decimal totalOutstanding =
            await con.ExecuteScalarAsync<decimal>(@"
                    SELECT ISNULL(SUM(BalanceAmount), 0)
                    FROM InvoiceHeaders
                    WHERE CompanyId = @CompanyId
                      AND UPPER(ISNULL(Status, '')) NOT IN
                          (
                              'VOID',
                              'VOIDED',
                              'CANCELLED',
                              'CANCELED'
                          )
                    ", new { CompanyId = company });

        // Sums the stored BalanceAmount column under the same exclusion list.
        TotalOutstanding = totalOutstanding;

        // ============================================================
        // JOB STATUS CHART
        // ============================================================

        var jobStatusRows =
            await con.QueryAsync<JobStatusRow>(@"
                    SELECT
                        ISNULL(NULLIF(Status, ''), 'UNKNOWN') AS Status,
                        COUNT(*) AS JobCount
                    FROM JobSchedules
                    WHERE CompanyId = @CompanyId
                      AND ISNULL(IsDeleted, 0) = 0
                    GROUP BY
                        ISNULL(NULLIF(Status, ''), 'UNKNOWN')
                    ORDER BY JobCount DESC
                    ", new { CompanyId = company });

        // The query groups NULL and empty statuses together as "UNKNOWN" and orders groups by
        // count, largest first, so the first slice is the most common status.
        JobStatusLabels =
            jobStatusRows
                .Select(x => x.Status)
                .ToList();

        // QueryAsync buffers its rows by default in Dapper, so enumerating jobStatusRows a second
        // time reads the same list and does not rerun the query.
        JobStatusValues =
            jobStatusRows
                .Select(x => x.JobCount)
                .ToList();

        // ============================================================
        // TECHNICIAN PERFORMANCE
        // ============================================================

        var technicianRows =
            await con.QueryAsync<TechnicianPerformanceRow>(@"
                 SELECT
    ISNULL(t.FullName, 'Unassigned') AS TechnicianName,
    COUNT(*) AS JobCount
FROM JobSchedules js
LEFT JOIN Users t
    ON js.TechnicianId = t.UserId
    AND t.CompanyId = js.CompanyId
    AND UPPER(ISNULL(t.Role, '')) = 'TECHNICIAN'
                    WHERE js.CompanyId = @CompanyId
                      AND ISNULL(js.IsDeleted, 0) = 0
                  GROUP BY
    ISNULL(t.FullName, 'Unassigned')
                    ORDER BY JobCount DESC
                    ", new { CompanyId = company });

        // Role and company are tested inside the LEFT JOIN's ON clause, so a job with no matching
        // technician still counts, under "Unassigned". Technicians sharing a FullName merge into
        // one bar, and technicians with no jobs do not appear.
        TechnicianLabels =
            technicianRows
                .Select(x => x.TechnicianName)
                .ToList();

        TechnicianValues =
            technicianRows
                .Select(x => x.JobCount)
                .ToList();

        // ============================================================
        // REVENUE TREND
        // ============================================================



        var revenueRows =
            await con.QueryAsync<RevenueTrendRow>(@"
                    SELECT
                        YEAR(InvoiceDate) AS RevenueYear,
                        MONTH(InvoiceDate) AS RevenueMonth,
                        ISNULL(SUM(GrandTotal), 0) AS Revenue
                    FROM InvoiceHeaders
                    WHERE CompanyId = @CompanyId
                      AND InvoiceDate >= DATEADD(
                            MONTH,
                            -5,
                            DATEFROMPARTS(
                                YEAR(GETDATE()),
                                MONTH(GETDATE()),
                                1
                            )
                          )
                      AND UPPER(ISNULL(Status, '')) NOT IN
                          (
                              'VOID',
                              'VOIDED',
                              'CANCELLED',
                              'CANCELED'
                          )
                    GROUP BY
                        YEAR(InvoiceDate),
                        MONTH(InvoiceDate)
                    ORDER BY
                        RevenueYear,
                        RevenueMonth
                    ", new { CompanyId = company });

        // Keys use "year-month" without zero padding, such as "2024-3", and must match the key
        // built in the loop below. GROUP BY returns one row per year and month, so ToDictionary
        // meets no duplicate key.
        var revenueDictionary =
            revenueRows.ToDictionary(
                x => $"{x.RevenueYear}-{x.RevenueMonth}",
                x => x.Revenue
            );

        // The lists are cleared before refilling, so the loop below leaves exactly six entries in
        // each.
        RevenueLabels.Clear();
        RevenueValues.Clear();

        // Counting i from 5 down to 0 walks the same six months the SQL window covers, oldest
        // first. In March 2024 the months run from October 2023 (i = 5) to March 2024 (i = 0).
        for (int i = 5; i >= 0; i--)
        {
            // Starting from the first of the current month keeps AddMonths on day 1 and handles
            // year rollover: January 2024 minus five months gives August 2023.
            var monthDate =
                new DateTime(
                    DateTime.Today.Year,
                    DateTime.Today.Month,
                    1
                ).AddMonths(-i);

            string key =
                $"{monthDate.Year}-{monthDate.Month}";

            // "MMM yyyy" uses the current culture's abbreviated month name, such as "Oct 2023" in
            // English.
            RevenueLabels.Add(
                monthDate.ToString("MMM yyyy")
            );

            // A month with no invoices gets 0 instead of being skipped, keeping both lists six
            // long and aligned.
            RevenueValues.Add(
                revenueDictionary.TryGetValue(
                    key,
                    out decimal value
                )
                    ? value
                    : 0
            );
        }
        // ============================================================
        // PAYMENT STATUS
        // ============================================================

        var paymentRows =
            await con.QueryAsync<PaymentStatusRow>(@"
                    SELECT
                        ISNULL(
                            NULLIF(PaymentStatus, ''),
                            'UNKNOWN'
                        ) AS PaymentStatus,

                        ISNULL(SUM(GrandTotal), 0) AS Amount
                    FROM InvoiceHeaders
                    WHERE CompanyId = @CompanyId
                      AND UPPER(ISNULL(Status, '')) NOT IN
                          (
                              'VOID',
                              'VOIDED',
                              'CANCELLED',
                              'CANCELED'
                          )
                    GROUP BY
                        ISNULL(
                            NULLIF(PaymentStatus, ''),
                            'UNKNOWN'
                        )
                    ORDER BY Amount DESC
                    ", new { CompanyId = company });

        // Each slice is the GrandTotal sum per PaymentStatus, not the paid amount, with blank
        // statuses shown as "UNKNOWN" and the largest amount first. It uses the same void and
        // cancelled exclusions as the totals.
        PaymentStatusLabels =
            paymentRows
                .Select(x => x.PaymentStatus)
                .ToList();

        PaymentStatusValues =
            paymentRows
                .Select(x => x.Amount)
                .ToList();

        // ============================================================
        // RECENT JOBS
        // ============================================================

        var recentJobs =
            await con.QueryAsync<RecentJobRow>(@"
                    SELECT TOP 10

                        js.JobScheduleId,

                        js.JobScheduleCode,

                        wo.WorkOrderCode,

                        ISNULL(c.CustomerName, '-') AS CustomerName,

                        ISNULL(i.ItemName, '-') AS ItemName,

       ISNULL(t.FullName, 'Unassigned')
    AS TechnicianName,

                        js.ScheduledStart,

                        js.ScheduledEnd,

                        js.Status,

                        js.Priority,

                        js.InvoiceId

                    FROM JobSchedules js

                    LEFT JOIN WorkOrders wo
                        ON js.WorkOrderId = wo.WorkOrderId
                        AND wo.CompanyId = js.CompanyId

                    LEFT JOIN Customers c
                        ON js.CustomerId = c.CustomerId
                        AND c.CompanyId = js.CompanyId

                    LEFT JOIN Items i
                        ON js.ItemId = i.ItemId
                        AND i.CompanyId = js.CompanyId

                  LEFT JOIN Users t
    ON js.TechnicianId = t.UserId
    AND t.CompanyId = js.CompanyId
    AND UPPER(ISNULL(t.Role, '')) = 'TECHNICIAN'

                    WHERE js.CompanyId = @CompanyId
                      AND ISNULL(js.IsDeleted, 0) = 0

                    ORDER BY
                        js.ScheduledStart DESC
                    ", new { CompanyId = company });

        // Takes the ten schedules with the latest ScheduledStart; in SQL Server a NULL start sorts
        // last under DESC. Each LEFT JOIN also requires the same company, and a missing customer
        // or item shows as "-" while an absent technician shows as "Unassigned". WorkOrderCode can
        // be null when no work order matches.
        RecentJobs =
            recentJobs.ToList();

        // ============================================================
        // COMPLETED WITHOUT INVOICE
        // ============================================================

        var pendingInvoiceJobs =
            await con.QueryAsync<PendingInvoiceJobRow>(@"
                    SELECT TOP 10

                        js.JobScheduleId,

                        js.JobScheduleCode,

                        wo.WorkOrderCode,

                        ISNULL(c.CustomerName, '-') AS CustomerName,

                        ISNULL(i.ItemName, '-') AS ItemName,

                   ISNULL(t.FullName, 'Unassigned')
    AS TechnicianName,

                        js.CompletedAt,

                        js.Status

                    FROM JobSchedules js

                    LEFT JOIN WorkOrders wo
                        ON js.WorkOrderId = wo.WorkOrderId
                        AND wo.CompanyId = js.CompanyId

                    LEFT JOIN Customers c
                        ON js.CustomerId = c.CustomerId
                        AND c.CompanyId = js.CompanyId

                    LEFT JOIN Items i
                        ON js.ItemId = i.ItemId
                        AND i.CompanyId = js.CompanyId

                  LEFT JOIN Users t
    ON js.TechnicianId = t.UserId
    AND t.CompanyId = js.CompanyId
    AND UPPER(ISNULL(t.Role, '')) = 'TECHNICIAN'

                    WHERE js.CompanyId = @CompanyId
                      AND ISNULL(js.IsDeleted, 0) = 0
                      AND UPPER(ISNULL(js.Status, '')) = 'COMPLETED'
                      AND js.InvoiceId IS NULL

                    ORDER BY
                        js.CompletedAt DESC
                    ", new { CompanyId = company });

        // Lists the ten most recently completed, non-deleted schedules that have no InvoiceId yet,
        // newest CompletedAt first, using the same joins and placeholders as the recent jobs
        // table.
        PendingInvoiceJobs =
            pendingInvoiceJobs.ToList();
    }

    // ============================================================
    // DTOs
    // ============================================================
    public class JobStatusRow
    {
        /// <summary>
        /// Dapper fills these row classes by matching column names or aliases to property names, so
        /// renaming a property requires the same rename in its query.
        /// </summary>
        public string Status { get; set; } = "";

        public int JobCount { get; set; }
    }

    /// <summary>
    /// TechnicianName is either a user's FullName or the literal "Unassigned" produced by the
    /// query.
    /// </summary>
    public class TechnicianPerformanceRow
    {
        public string TechnicianName { get; set; } = "";

        public int JobCount { get; set; }
    }

    /// <summary>
    /// Year and month come from YEAR and MONTH in SQL and together form the dictionary key used to
    /// fill the revenue trend.
    /// </summary>
    public class RevenueTrendRow
    {
        public int RevenueYear { get; set; }

        public int RevenueMonth { get; set; }

        public decimal Revenue { get; set; }
    }
    /// <summary>
    /// Amount is a GrandTotal sum, not a payment total.
    /// </summary>
    public class PaymentStatusRow
    {
        public string PaymentStatus { get; set; } = "";

        public decimal Amount { get; set; }
    }

    /// <summary>
    /// Receives one row of the recent jobs query; JobScheduleId and InvoiceId are long to hold
    /// those columns.
    /// </summary>
    public class RecentJobRow
    {
        public long JobScheduleId { get; set; }

        public string JobScheduleCode { get; set; } = "";

        public string? WorkOrderCode { get; set; }

        public string CustomerName { get; set; } = "";

        public string ItemName { get; set; } = "";

        public string TechnicianName { get; set; } = "";

        /// <summary>
        /// Nullable, so a NULL in the schedule columns maps without error.
        /// </summary>
        public DateTime? ScheduledStart { get; set; }

        public DateTime? ScheduledEnd { get; set; }

        public string Status { get; set; } = "";

        public string Priority { get; set; } = "";

        /// <summary>
        /// A value here means the job already has an invoice; the pending-invoice query keeps only
        /// rows where this column is NULL.
        /// </summary>
        public long? InvoiceId { get; set; }
    }

    /// <summary>
    /// Receives one row of the completed-without-invoice query; it has no InvoiceId because every
    /// row returned has none.
    /// </summary>
    public class PendingInvoiceJobRow
    {
        public long JobScheduleId { get; set; }

        public string JobScheduleCode { get; set; } = "";

        public string? WorkOrderCode { get; set; }

        public string CustomerName { get; set; } = "";

        public string ItemName { get; set; } = "";

        public string TechnicianName { get; set; } = "";

        /// <summary>
        /// Nullable so a NULL completion time maps without error.
        /// </summary>
        public DateTime? CompletedAt { get; set; }

        public string Status { get; set; } = "";
    }
}
