/*
 * Serves a company-scoped construction reports page. A GET request passes a REPORTS_VIEW
 * permission check and resolves the company id from claims or session. It then opens one SQL
 * Server connection, fills the project, site and customer dropdowns, and runs exactly one report
 * query picked by ReportType. Each report loader builds its SQL by appending AND clauses for the
 * filters it honours to a fixed WHERE block, adds matching Dapper parameters, and appends the
 * GROUP BY/ORDER BY tail last, so that order of appends must hold. Results reach the view through
 * ViewData as ReportRows and RecordCount, while the two export handlers only store a TempData
 * message and redirect back with the same filters.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System.Dynamic;

namespace TalriVan.Pages.Construction.Reports.Projects
{
    /// <summary>
    /// The filter properties are bound from the query string on GET and shared by OnGetAsync and
    /// the export handlers. Every loader reads them directly instead of taking them as arguments.
    /// </summary>
    public class IndexModel : PageModel
    {
        /// <summary>
        /// Used only to read the B2BDB connection string.
        /// </summary>
        private readonly IConfiguration _config;
        /// <summary>
        /// Gates every handler on the REPORTS_VIEW permission before any other work.
        /// </summary>
        private readonly PermissionService _permissionService;
        private readonly LoggingService _logger;

        // ---------------------------------------------------------
        // Filters
        // ---------------------------------------------------------

        [BindProperty(SupportsGet = true)]
        public string ReportType { get; set; } = "Project";

        /// <summary>
        /// Not every report reads every filter. The project report uses all five ids and dates, the
        /// cost report only ProjectId and SiteId, material consumption ProjectId, SiteId and the
        /// dates, the inventory report only the dates, and revenue only CustomerId and the dates.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long? ProjectId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? SiteId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? CustomerId { get; set; }

        /// <summary>
        /// Both dates are cut to their date part before use, so any time of day sent in the query
        /// string is ignored. FromDate is an inclusive lower bound and ToDate includes its whole
        /// day.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public DateTime? FromDate { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime? ToDate { get; set; }

        // ---------------------------------------------------------
        // Constructor
        // ---------------------------------------------------------

        public IndexModel(
            IConfiguration config,
            PermissionService permissionService,
            LoggingService logger)
        {
            _config = config;
            _permissionService = permissionService;
            _logger = logger;
        }

        // ---------------------------------------------------------
        // Company ID
        // ---------------------------------------------------------

        private long GetCompanyId()
        {
            // Claim names are tried in this order and the first one present wins, even if its
            // value does not parse. A present but unparsable claim falls through to the session,
            // not to the next claim name.
            var claim =
                User.FindFirst("CompanyId")?.Value
                ?? User.FindFirst("company_id")?.Value
                ?? User.FindFirst("CompanyID")?.Value;

            if (long.TryParse(claim, out var companyId))
                return companyId;

            // The session is read only when the claim route yields no number.
            var sessionValue = HttpContext.Session.GetString("CompanyId");

            if (long.TryParse(sessionValue, out companyId))
                return companyId;

            // Zero stands for no company. A negative number parsed from a claim or the session is
            // returned as is, and OnGetAsync treats any value of zero or less the same way.
            return 0;
        }

        // ---------------------------------------------------------
        // Connection String
        // ---------------------------------------------------------

        private string ConnectionString
        {
            get
            {
                // A missing connection string becomes empty here rather than null, so the failure
                // surfaces when OnGetAsync opens the connection.
                return _config.GetConnectionString("B2BDB") ?? string.Empty;
            }
        }

        // =========================================================
        // GET
        // =========================================================

        public async Task<IActionResult> OnGetAsync()
        {
            // Permission is checked before the claims, session or database are touched, and a
            // denial redirects without rendering the page.
            var hasPermission =
                await _permissionService.HasPermission(
                    HttpContext,
                    "REPORTS_VIEW");

            if (!hasPermission)
                return RedirectToPage("/AccessDenied");

            var companyId = GetCompanyId();

            // On this path the page still renders, but only ReportRows and RecordCount are set.
            // The Projects, Sites and Customers entries are never filled.
            if (companyId <= 0)
            {
                ViewData["ReportRows"] = Enumerable.Empty<dynamic>();
                ViewData["RecordCount"] = 0;

                return Page();
            }

            // Keeps ReportType non-null for the view; the switch below would already send a null
            // to the default project report.
            ReportType ??= "Project";

            // One connection is opened here and handed to every loader in turn, each awaited
            // before the next, so they never share it concurrently. await using disposes it once
            // the selected report has loaded.
            await using var con =
                new SqlConnection(ConnectionString);

            await con.OpenAsync();

            // -----------------------------------------------------
            // Dropdowns
            // -----------------------------------------------------

            await LoadProjects(con, companyId);
            // Sites load after projects and are narrowed by the chosen ProjectId, so the site list
            // follows the project filter.
            await LoadSites(con, companyId);
            await LoadCustomers(con, companyId);

            // -----------------------------------------------------
            // Report Type
            // -----------------------------------------------------

            switch (ReportType)
            {
                // Matching is ordinal and case-sensitive. Any value other than these four strings,
                // including the default "Project", gives the billing-based project report.
                case "Cost":
                    await LoadCostReport(con, companyId);
                    break;

                case "MaterialConsumption":
                    await LoadMaterialConsumptionReport(
                        con,
                        companyId);
                    break;

                case "Inventory":
                    await LoadInventoryReport(
                        con,
                        companyId);
                    break;

                case "Revenue":
                    await LoadRevenueReport(
                        con,
                        companyId);
                    break;

                default:
                    await LoadProjectReport(
                        con,
                        companyId);
                    break;
            }

            return Page();
        }

        // =========================================================
        // Dropdowns
        // =========================================================

        private async Task LoadProjects(
            SqlConnection con,
            long companyId)
        {
            // Soft-deleted projects are hidden; a null IsDeleted counts as not deleted.
            var sql = @"
SELECT
    ProjectId,
    ProjectName
FROM dbo.Projects
WHERE CompanyId = @CompanyId
  AND ISNULL(IsDeleted, 0) = 0
ORDER BY ProjectName;
";

            var rows =
                await con.QueryAsync(sql, new { CompanyId = companyId });

            ViewData["Projects"] = rows;
        }

        private async Task LoadSites(
            SqlConnection con,
            long companyId)
        {
            // A null IsActive counts as active and a null IsDeleted as not deleted, so only rows
            // explicitly flagged are left out.
            var sql = @"
SELECT
    ProjectSiteId AS SiteId,
    SiteName
FROM dbo.ProjectSites
WHERE CompanyId = @CompanyId
  AND ISNULL(IsDeleted, 0) = 0
  AND ISNULL(IsActive, 1) = 1
";

            var p = new DynamicParameters();
            p.Add("CompanyId", companyId);

            // With a project chosen, only that project's sites are offered; with none, every
            // active site of the company is listed.
            if (ProjectId.HasValue)
            {
                sql += @"
AND ProjectId = @ProjectId
";

                p.Add("ProjectId", ProjectId.Value);
            }

            // ORDER BY is appended after the optional AND so that the condition stays inside the
            // WHERE clause.
            sql += @"
ORDER BY SiteName;
";

            var rows =
                await con.QueryAsync(sql, p);

            ViewData["Sites"] = rows;
        }

        private async Task LoadCustomers(
            SqlConnection con,
            long companyId)
        {
            // Lists every customer row of the company, sorted by name.
            var sql = @"
SELECT
    CustomerId,
    CustomerName
FROM dbo.Customers
WHERE CompanyId = @CompanyId
ORDER BY CustomerName;
";

            var rows =
                await con.QueryAsync(sql, new { CompanyId = companyId });

            ViewData["Customers"] = rows;
        }

        // =========================================================
        // Project Report
        // =========================================================

        private async Task LoadProjectReport(
            SqlConnection con,
            long companyId)
        {
            // Returns one row per billing header. ContractAmount totals its billing lines, while
            // ProgressPercent takes the highest line percentage rather than an average: lines at
            // 40 and 70 give 70. A header with no lines gets 0 for both through the outer ISNULL,
            // because the subquery then yields null.
            var sql = @"
SELECT
    pb.ProgressBillingId,

    pb.BillingDate,

    p.ProjectName,

    p.ProjectCode,

    ps.SiteName,

    ps.SiteCode,

    c.CustomerName,

    ISNULL(
        (
            SELECT SUM(
                ISNULL(bl.ContractAmount, 0)
            )
            FROM dbo.ProgressBillingLines bl
            WHERE bl.ProgressBillingId =
                  pb.ProgressBillingId
        ),
        0
    ) AS ContractAmount,

    ISNULL(
        (
            SELECT MAX(
                ISNULL(bl.PercentageCompleted, 0)
            )
            FROM dbo.ProgressBillingLines bl
            WHERE bl.ProgressBillingId =
                  pb.ProgressBillingId
        ),
        0
    ) AS ProgressPercent,

    ISNULL(
        pb.PreviousBilledAmount,
        0
    ) AS PreviousBilled,

    ISNULL(
        pb.CurrentBillingAmount,
        0
    ) AS CurrentBilling,

    ISNULL(
        pb.CumulativeBilledAmount,
        0
    ) AS CumulativeBilled,

    ISNULL(
        pb.RetentionAmount,
        0
    ) AS Retention,

    ISNULL(
        pb.TaxAmount,
        0
    ) AS Tax,

    ISNULL(
        pb.GrandTotal,
        0
    ) AS GrandTotal,

    ISNULL(
        pb.BalanceContractAmount,
        0
    ) AS BalanceAmount,

    pb.Status

FROM dbo.ProgressBillingHeaders pb

INNER JOIN dbo.Projects p
    ON p.ProjectId = pb.ProjectId
    AND p.CompanyId = pb.CompanyId

LEFT JOIN dbo.ProjectSites ps
    ON ps.ProjectSiteId = pb.ProjectSiteId
    AND ps.CompanyId = pb.CompanyId

LEFT JOIN dbo.Customers c
    ON c.CustomerId = pb.CustomerId
    AND c.CompanyId = pb.CompanyId

WHERE
    pb.CompanyId = @CompanyId
    AND ISNULL(pb.IsDeleted, 0) = 0
";

            // The query above matches CompanyId in every join, so a project, site or customer of
            // another company never attaches. A header whose project is missing drops out through
            // the INNER JOIN, while a missing site or customer only leaves its name null.
            var p = new DynamicParameters();

            p.Add("CompanyId", companyId);

            // Each filter appends an AND to the WHERE block and adds its parameter under the same
            // name. The SQL fragment and its p.Add must change together, or the query names a
            // parameter that was never sent.
            if (ProjectId.HasValue)
            {
                sql += @"
AND pb.ProjectId = @ProjectId
";
                p.Add("ProjectId", ProjectId.Value);
            }

            if (SiteId.HasValue)
            {
                sql += @"
AND pb.ProjectSiteId = @SiteId
";
                p.Add("SiteId", SiteId.Value);
            }

            if (CustomerId.HasValue)
            {
                sql += @"
AND pb.CustomerId = @CustomerId
";
                p.Add("CustomerId", CustomerId.Value);
            }

            // FromDate.Date drops the time, so a FromDate sent with a time still takes in the
            // whole first day.
            if (FromDate.HasValue)
            {
                sql += @"
AND pb.BillingDate >= @FromDate
";
                p.Add("FromDate", FromDate.Value.Date);
            }

            // The bound is the start of the day after ToDate, exclusive. A ToDate of some day at
            // 15:00 becomes that day at midnight, and billings up to just before the next midnight
            // pass.
            if (ToDate.HasValue)
            {
                sql += @"
AND pb.BillingDate <
    DATEADD(day, 1, @ToDate)
";
                p.Add("ToDate", ToDate.Value.Date);
            }

            // Newest billings come first, with project name breaking ties on the same date.
            sql += @"
ORDER BY
    pb.BillingDate DESC,
    p.ProjectName;
";

            var rows =
                await con.QueryAsync(sql, p);

            ViewData["ReportRows"] = rows;

            // RecordCount counts the rows already fetched; no second query runs.
            ViewData["RecordCount"] = rows.Count();
        }

        // ---------------------------------------------------------
        // Cost Report
        // ---------------------------------------------------------

        private async Task LoadCostReport(
            SqlConnection con,
            long companyId)
        {
            // BOQ lines have no site of their own, so a site is joined only when one is chosen:
            // each line shows once, with that site's name or a null SiteName. Customer and date
            // filters are not applied here.
            var sql = @"
SELECT

    p.ProjectName,

    p.ProjectCode,

    ps.SiteName,

    h.BOQNumber,

    h.BOQDate,

    h.Status AS BOQStatus,

    ISNULL(
        i.ItemName,
        l.Description
    ) AS ItemName,

    l.ItemCode,

    l.UnitOfMeasure,

    ISNULL(
        l.Quantity,
        0
    ) AS Quantity,

    ISNULL(
        l.UnitRate,
        0
    ) AS UnitRate,

    ISNULL(
        l.Amount,
        0
    ) AS BudgetAmount,

    ISNULL(
        l.TaxPercent,
        0
    ) AS TaxPercent,

    ISNULL(
        l.TaxAmount,
        0
    ) AS TaxAmount,

    ISNULL(
        l.LineTotal,
        0
    ) AS LineTotal

FROM dbo.BOQLines l

INNER JOIN dbo.BOQHeaders h
    ON h.BOQId = l.BOQId

INNER JOIN dbo.Projects p
    ON p.ProjectId = h.ProjectId
    AND p.CompanyId = h.CompanyId

LEFT JOIN dbo.Items i
    ON i.ItemId = l.ItemId
    AND i.CompanyId = h.CompanyId

LEFT JOIN dbo.ProjectSites ps
    ON ps.ProjectId = h.ProjectId
    AND ps.CompanyId = h.CompanyId
    AND ISNULL(ps.IsDeleted, 0) = 0
    AND ISNULL(ps.IsActive, 1) = 1
    AND ps.ProjectSiteId = @SiteId

WHERE
    h.CompanyId = @CompanyId
    AND ISNULL(h.IsDeleted, 0) = 0
";

            // SiteId is always added, even when null, because the join above names @SiteId in
            // every case. A null goes to SQL Server as NULL, equality with NULL never holds, and
            // so no site joins.
            var p = new DynamicParameters();

            // Company scope comes from h.CompanyId in the WHERE block. Lines join their header on
            // BOQId alone, and projects and items are then matched on the header's company.
            p.Add("CompanyId", companyId);

            p.Add("SiteId", SiteId);

            // With a site also chosen, that site must belong to this project or no lines remain,
            // because the join requires ps.ProjectId = h.ProjectId.
            if (ProjectId.HasValue)
            {
                sql += @"
AND h.ProjectId = @ProjectId
";
                p.Add("ProjectId", ProjectId.Value);
            }

            if (SiteId.HasValue)
            {
                // A line whose project has no matching site drops out because ps.ProjectSiteId
                // is null.
                sql += @"
AND ps.ProjectSiteId = @SiteId
";
            }

            // Sorted by project, then newest BOQ first, then BOQ number, with lines of a BOQ in
            // LineNumber order.
            sql += @"
ORDER BY
    p.ProjectName,
    h.BOQDate DESC,
    h.BOQNumber,
    l.LineNumber;
";

            var rows =
                await con.QueryAsync(sql, p);

            ViewData["ReportRows"] = rows;

            ViewData["RecordCount"] = rows.Count();
        }

        // ---------------------------------------------------------
        // Material Consumption Report
        // ---------------------------------------------------------

        private async Task LoadMaterialConsumptionReport(
            SqlConnection con,
            long companyId)
        {
            // Groups posted stock-issue lines by item, and only ConsumedQuantity is measured.
            // PurchasedQuantity, TransferQuantity and AdjustmentQuantity are fixed zeros of type
            // decimal(18,3). NetMovement is the consumed total negated, so 12.5 consumed gives
            // -12.5. Only issues whose Status equals 'POSTED' count, and a null status never
            // matches.
            var sql = @"
SELECT

    i.ItemId,

    i.ItemName,

    i.SKU AS ItemCode,

    i.UnitOfMeasure,

    CAST(0 AS decimal(18,3))
        AS PurchasedQuantity,

    ISNULL(
        SUM(
            ISNULL(sil.Quantity, 0)
        ),
        0
    ) AS ConsumedQuantity,

    CAST(0 AS decimal(18,3))
        AS TransferQuantity,

    CAST(0 AS decimal(18,3))
        AS AdjustmentQuantity,

    -ISNULL(
        SUM(
            ISNULL(sil.Quantity, 0)
        ),
        0
    ) AS NetMovement

FROM dbo.StockIssueHeaders si

INNER JOIN dbo.StockIssueLines sil
    ON sil.StockIssueId = si.StockIssueId

INNER JOIN dbo.Items i
    ON i.ItemId = sil.ItemId
    AND i.CompanyId = si.CompanyId

WHERE
    si.CompanyId = @CompanyId
    AND ISNULL(si.Status, '') = 'POSTED'
";

            var p = new DynamicParameters();

            // Items join on the issue's company, so an item row of another company never
            // contributes.
            p.Add("CompanyId", companyId);

            // An issue matches only through IssuedToType plus IssuedToId. Stock issues of a
            // construction company go to a project site ('Project Site', the site's id); one counts
            // for a project when it went to one of the project's sites.
            if (ProjectId.HasValue)
            {
                sql += @"
AND
(
    si.IssuedToType = 'Project Site'
    AND si.IssuedToId IN (SELECT ProjectSiteId FROM dbo.ProjectSites WHERE ProjectId = @ProjectId)
)
";
                p.Add("ProjectId", ProjectId.Value);
            }

            // With both filters set, the conditions are ANDed: the issue must go to this exact
            // site, and the site must belong to the chosen project, otherwise the report is empty.
            if (SiteId.HasValue)
            {
                sql += @"
AND
(
    si.IssuedToType = 'Project Site'
    AND si.IssuedToId = @SiteId
)
";
                p.Add("SiteId", SiteId.Value);
            }

            // Uses the same whole-day bounds as the project report, applied to IssueDate.
            if (FromDate.HasValue)
            {
                sql += @"
AND si.IssueDate >= @FromDate
";
                p.Add("FromDate", FromDate.Value.Date);
            }

            if (ToDate.HasValue)
            {
                sql += @"
AND si.IssueDate <
    DATEADD(day, 1, @ToDate)
";
                p.Add("ToDate", ToDate.Value.Date);
            }

            // Grouping is appended after every filter so the WHERE conditions apply before
            // aggregation. Items without a matching posted issue never appear, since the query
            // starts from issues.
            sql += @"
GROUP BY
    i.ItemId,
    i.ItemName,
    i.SKU,
    i.UnitOfMeasure

ORDER BY
    i.ItemName;
";

            var rows =
                await con.QueryAsync(sql, p);

            ViewData["ReportRows"] = rows;

            ViewData["RecordCount"] = rows.Count();
        }

        // ---------------------------------------------------------
        // Inventory Report
        // ---------------------------------------------------------

        private async Task LoadInventoryReport(
            SqlConnection con,
            long companyId)
        {
            // Returns one row per non-deleted item of the company, with transaction totals split
            // by TransactionType. PURCHASE and IN feed Purchase, CONSUMPTION and OUT feed
            // Consumption, and TRANSFER and ADJUSTMENT feed their own columns; other types count
            // nowhere, and quantities are summed as stored. ClosingStock and StockValue come from
            // InventoryStocks, so the date filters do not change them. StockValue is closing stock
            // times DefaultPrice, e.g. 40 available at 2.50 gives 100.
            var sql = @"
SELECT

    i.ItemName,

    i.SKU AS ItemCode,

    i.UnitOfMeasure,


    -- ============================================================
    -- PURCHASE
    -- ============================================================

    ISNULL(
        SUM(
            CASE
                WHEN t.TransactionType IN ('PURCHASE', 'IN')
                THEN t.Quantity
                ELSE 0
            END
        ),
        0
    ) AS Purchase,


    -- ============================================================
    -- CONSUMPTION
    -- ============================================================

    ISNULL(
        SUM(
            CASE
                WHEN t.TransactionType IN ('CONSUMPTION', 'OUT')
                THEN t.Quantity
                ELSE 0
            END
        ),
        0
    ) AS Consumption,


    -- ============================================================
    -- TRANSFER
    -- ============================================================

    ISNULL(
        SUM(
            CASE
                WHEN t.TransactionType = 'TRANSFER'
                THEN t.Quantity
                ELSE 0
            END
        ),
        0
    ) AS Transfer,


    -- ============================================================
    -- ADJUSTMENT
    -- ============================================================

    ISNULL(
        SUM(
            CASE
                WHEN t.TransactionType = 'ADJUSTMENT'
                THEN t.Quantity
                ELSE 0
            END
        ),
        0
    ) AS Adjustment,


    -- ============================================================
    -- CLOSING STOCK
    -- ============================================================

    ISNULL(
        (
            SELECT SUM(
                ISNULL(s.AvailableQty, 0)
            )
            FROM dbo.InventoryStocks s
            WHERE
                s.ItemId = i.ItemId
                AND s.CompanyId = @CompanyId
                AND ISNULL(s.IsActive, 1) = 1
        ),
        0
    ) AS ClosingStock,


    -- ============================================================
    -- STOCK VALUE
    -- ============================================================

    ISNULL(
        (
            SELECT SUM(
                ISNULL(s.AvailableQty, 0)
            )
            FROM dbo.InventoryStocks s
            WHERE
                s.ItemId = i.ItemId
                AND s.CompanyId = @CompanyId
                AND ISNULL(s.IsActive, 1) = 1
        ),
        0
    )
    *
    ISNULL(i.DefaultPrice, 0)
    AS StockValue


FROM dbo.Items i


-- ============================================================
-- IMPORTANT:
-- InventoryTransactions does NOT have CompanyId.
-- ============================================================

LEFT JOIN dbo.InventoryTransactions t
    ON t.ItemId = i.ItemId


WHERE
    i.CompanyId = @CompanyId
    AND ISNULL(i.IsDeleted, 0) = 0
";

            var p = new DynamicParameters();

            // Company scope rests on i.CompanyId in the WHERE block and on the same @CompanyId
            // inside both stock subqueries.
            p.Add("CompanyId", companyId);

            // The IS NULL branch keeps items with no transactions at all, whose single joined row
            // carries a null CreatedAt. Such items show zero in every transaction column.
            if (FromDate.HasValue)
            {
                sql += @"
AND
(
    t.CreatedAt IS NULL
    OR t.CreatedAt >= @FromDate
)
";
                p.Add("FromDate", FromDate.Value.Date);
            }

            // Uses the same whole-day upper bound as the other reports, applied to CreatedAt.
            if (ToDate.HasValue)
            {
                sql += @"
AND
(
    t.CreatedAt IS NULL
    OR t.CreatedAt <
        DATEADD(day, 1, @ToDate)
)
";
                p.Add("ToDate", ToDate.Value.Date);
            }

            // DefaultPrice is grouped on because StockValue uses it outside an aggregate. ItemId
            // is grouped so the stock subqueries can refer to i.ItemId.
            sql += @"
GROUP BY
    i.ItemId,
    i.ItemName,
    i.SKU,
    i.UnitOfMeasure,
    i.DefaultPrice

ORDER BY
    i.ItemName;
";

            var rows =
                await con.QueryAsync(sql, p);

            ViewData["ReportRows"] = rows;

            ViewData["RecordCount"] = rows.Count();
        }

        // ---------------------------------------------------------
        // Revenue Report
        // ---------------------------------------------------------

        private async Task LoadRevenueReport(
            SqlConnection con,
            long companyId)
        {
            // Returns one row per invoice of the company. Customer and order are LEFT joined, so
            // an invoice without them still appears with a null CustomerName or OrderNo. Project
            // and site filters play no part here.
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
        0
    ) AS Balance,

    ih.Status


FROM dbo.InvoiceHeaders ih


LEFT JOIN dbo.Customers c
    ON c.CustomerId = ih.CustomerId
    AND c.CompanyId = ih.CompanyId


LEFT JOIN dbo.OrderHeaders oh
    ON oh.OrderId = ih.OrderId
    AND oh.CompanyId = ih.CompanyId


WHERE
    ih.CompanyId = @CompanyId
";

            var p = new DynamicParameters();

            p.Add("CompanyId", companyId);

            if (CustomerId.HasValue)
            {
                sql += @"
AND ih.CustomerId = @CustomerId
";
                p.Add("CustomerId", CustomerId.Value);
            }

            if (FromDate.HasValue)
            {
                sql += @"
AND ih.InvoiceDate >= @FromDate
";
                p.Add("FromDate", FromDate.Value.Date);
            }

            if (ToDate.HasValue)
            {
                sql += @"
AND ih.InvoiceDate <
    DATEADD(day, 1, @ToDate)
";
                p.Add("ToDate", ToDate.Value.Date);
            }

            // InvoiceId DESC breaks ties between invoices of the same date, so their order repeats
            // between requests.
            sql += @"
ORDER BY
    ih.InvoiceDate DESC,
    ih.InvoiceId DESC;
";

            var rows =
                await con.QueryAsync(sql, p);

            ViewData["ReportRows"] = rows;

            ViewData["RecordCount"] = rows.Count();
        }

        // =========================================================
        // Export Excel (UI Demo Only)
        // =========================================================

        public async Task<IActionResult> OnGetExportExcelAsync()
        {
            // Uses the same REPORTS_VIEW gate as the page itself.
            var hasPermission =
                await _permissionService.HasPermission(
                    HttpContext,
                    "REPORTS_VIEW");

            if (!hasPermission)
                return RedirectToPage("/AccessDenied");

            // TempData keeps the message across the redirect so the page reached next can show it.
            TempData["ReportMessage"] =
                "Excel export is not enabled yet. The selected report filters were preserved.";

            // With no page name, RedirectToPage targets this same page, and the filters travel as
            // route values, so OnGetAsync rebuilds the report with the same choices.
            return RedirectToPage(
                new
                {
                    ReportType,
                    ProjectId,
                    SiteId,
                    CustomerId,
                    FromDate,
                    ToDate
                });
        }

        // =========================================================
        // Export PDF (UI Demo Only)
        // =========================================================

        public async Task<IActionResult> OnGetExportPdfAsync()
        {
            // Follows the same flow as the Excel handler, differing only in the message text.
            var hasPermission =
                await _permissionService.HasPermission(
                    HttpContext,
                    "REPORTS_VIEW");

            if (!hasPermission)
                return RedirectToPage("/AccessDenied");

            TempData["ReportMessage"] =
                "PDF export is not enabled yet. The selected report filters were preserved.";

            return RedirectToPage(
                new
                {
                    ReportType,
                    ProjectId,
                    SiteId,
                    CustomerId,
                    FromDate,
                    ToDate
                });
        }
    }
}
