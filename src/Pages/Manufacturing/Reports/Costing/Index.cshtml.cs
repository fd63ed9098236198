/*
 * Builds a budget-versus-actual costing report for the company stored in the session, shown as a
 * page or downloaded as CSV. Both handlers first check the REPORTS_VIEW permission, then open one
 * SQL connection. The page handler loads the project and site dropdown lists into ViewData and
 * then the report rows. The export handler loads only the rows and writes them as CSV. The
 * optional ProjectId and SiteId filters come from the query string and shape both the site list
 * and the report query.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TalriVan.Pages.Manufacturing.Reports.Costing
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        /// <summary>
        /// Filled only by LoadCostReport. It starts empty, so the count and the totals read as zero
        /// until a load has run.
        /// </summary>
        public List<CostingRow> Rows { get; set; } = new();

        public IndexModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Bound on GET as well as POST, so filters in the query string reach both OnGetAsync and
        /// the export handler.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long? ProjectId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? SiteId { get; set; }

        public int RecordCount => Rows.Count;

        /// <summary>
        /// Each total sums the loaded Rows and is 0 when the list is empty. ActualCost is always 0
        /// in the query, so TotalVariance equals TotalBudget.
        /// </summary>
        public decimal TotalBudget => Rows.Sum(x => x.BudgetAmount);

        public decimal TotalActualCost => Rows.Sum(x => x.ActualCost);

        public decimal TotalVariance => Rows.Sum(x => x.Variance);

        /// <summary>
        /// The permission check runs before the connection string is read, so a user without access
        /// is redirected and no database work is done. The dropdown lists load before the report,
        /// and the site list is narrowed by the same ProjectId.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {
            bool hasPermission =
                await _permissionService.HasPermission(
                    HttpContext,
                    "REPORTS_VIEW");

            if (!hasPermission)
            {
                return RedirectToPage("/AccessDenied");
            }

            var connectionString =
                _config.GetConnectionString("B2BDB");

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new InvalidOperationException(
                    "Connection string 'B2BDB' was not found.");
            }

            // A single connection is shared by the three loads, which run one after another.
            await using var con =
                new SqlConnection(connectionString);

            await LoadProjects(con);

            await LoadSites(con);

            await LoadCostReport(con);

            return Page();
        }

        private async Task LoadProjects(SqlConnection con)
        {
            // If the session holds no CompanyId, the parameter is null and "CompanyId = NULL"
            // matches no rows, so the list comes back empty.
            var projects = await con.QueryAsync<dynamic>(@"

SELECT
    ProjectId,
    ProjectName

FROM dbo.Projects

WHERE CompanyId = @CompanyId

ORDER BY
    ProjectName;

", new { CompanyId = HttpContext.Session.GetInt32("CompanyId") });

            ViewData["Projects"] = projects;
        }

        private async Task LoadSites(SqlConnection con)
        {
            string sql = @"

SELECT
    ProjectSiteId AS SiteId,
    SiteName

FROM dbo.ProjectSites

WHERE
    IsDeleted = 0
    AND IsActive = 1
    AND CompanyId = @CompanyId

";

            // ProjectId is passed as a parameter in every case, but it is only referenced once
            // this clause has been appended.
            if (ProjectId.HasValue)
            {
                sql += @"

AND ProjectId = @ProjectId

";
            }

            sql += @"

ORDER BY
    SiteName;

";

            var sites = await con.QueryAsync<dynamic>(
                sql,
                new
                {
                    ProjectId,
                    CompanyId = HttpContext.Session.GetInt32("CompanyId")
                });

            ViewData["Sites"] = sites;
        }

        /// <summary>
        /// Each row is one BOQ line from the session company's projects. Budget comes from the line
        /// amount, with null quantity, rate and amount read as 0.
        /// </summary>
        private async Task LoadCostReport(SqlConnection con)
        {
            // The company clause lets each optional filter below be appended as a plain AND clause.
            string sql = @"

SELECT

    p.ProjectName,

    ps.SiteName,

    h.BOQNumber,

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


    /*
     * Actual cost is currently not connected
     * to a separate actual-cost table.
     *
     * Keep this as zero until the actual-cost
     * source is defined.
     */

    CAST(
        0 AS decimal(18,2)
    ) AS ActualCost,


    /*
     * Budget - Actual
     */

    ISNULL(
        l.Amount,
        0
    )
    -
    CAST(
        0 AS decimal(18,2)
    ) AS Variance


FROM dbo.BOQLines l


INNER JOIN dbo.BOQHeaders h
    ON h.BOQId = l.BOQId


INNER JOIN dbo.Projects p
    ON p.ProjectId = h.ProjectId


LEFT JOIN dbo.Items i
    ON i.ItemId = l.ItemId


LEFT JOIN dbo.ProjectSites ps
    ON ps.ProjectId = h.ProjectId
    AND ps.IsDeleted = 0
    AND ps.IsActive = 1
    AND ps.ProjectSiteId = @SiteId


WHERE h.CompanyId = @CompanyId

";

            // SiteId is always added, as the site join uses it; each other parameter only together
            // with the clause that uses it. Values are bound rather than spliced into the SQL.
            var parameters = new DynamicParameters();

            parameters.Add(
                "SiteId",
                SiteId);

            parameters.Add(
                "CompanyId",
                HttpContext.Session.GetInt32("CompanyId"));

            // ProjectId is added to the parameters only here, together with the clause that uses
            // it.
            if (ProjectId.HasValue)
            {
                sql += @"

AND h.ProjectId = @ProjectId

";

                parameters.Add(
                    "ProjectId",
                    ProjectId.Value);
            }

            // With no site chosen, the site join condition compares with NULL, so ps never matches
            // and SiteName is null on every row. With a site chosen, this clause keeps only lines
            // whose project has that active site.
            if (SiteId.HasValue)
            {
                sql += @"

AND ps.ProjectSiteId = @SiteId

";
            }

            sql += @"

ORDER BY

    p.ProjectName,

    h.BOQNumber,

    l.LineNumber;

";

            var data =
                await con.QueryAsync<CostingRow>(
                    sql,
                    parameters);

            // The result is materialized once, so the totals and the CSV export iterate the same
            // list.
            Rows = data.ToList();
        }

        /// <summary>
        /// Uses the same bound filters as the page but skips the dropdown loads. A missing
        /// permission returns Forbid instead of a redirect.
        /// </summary>
        public async Task<IActionResult> OnGetExportExcelAsync()
        {
            bool hasPermission = await _permissionService.HasPermission(HttpContext,"REPORTS_VIEW");

            if (!hasPermission)
            {
                return Forbid();
            }

            var connectionString = _config.GetConnectionString("B2BDB");
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new InvalidOperationException("Connection string 'B2BDB' was not found.");
            }

            await using var con = new SqlConnection(connectionString);

            await LoadCostReport(con);

            var csv = new System.Text.StringBuilder();

            csv.AppendLine(
                "Project,Site,BOQ,Item,Item Code,UOM,Quantity,Rate,Budget,Actual Cost,Variance");

            // Text fields are always quoted by Csv. Numbers are written with two decimals, so 12.5
            // becomes 12.50.
            foreach (var r in Rows)
            {
                csv.AppendLine(
                    string.Join(",",
                        Csv(r.ProjectName),
                        Csv(r.SiteName),
                        Csv(r.BOQNumber),
                        Csv(r.ItemName),
                        Csv(r.ItemCode),
                        Csv(r.UnitOfMeasure),
                        r.Quantity.ToString("0.00"),
                        r.UnitRate.ToString("0.00"),
                        r.BudgetAmount.ToString("0.00"),
                        r.ActualCost.ToString("0.00"),
                        r.Variance.ToString("0.00")
                    ));
            }

            // The UTF-8 byte-order mark is put in front of the text so that spreadsheet programs
            // read the file as UTF-8.
            var bytes =
                System.Text.Encoding.UTF8
                .GetPreamble()
                .Concat(
                    System.Text.Encoding.UTF8
                        .GetBytes(csv.ToString()))
                        .ToArray();


            // The timestamp uses server local time, for example
            // Costing_Report_20240131_142530.csv.
            return File(bytes,
                        "text/csv",
                        $"Costing_Report_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
        }

        /// <summary>
        /// Always returns a quoted field, with each inner quote doubled: a"b becomes "a""b". Null
        /// and empty both become "".
        /// </summary>
        private static string Csv(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "\"\"";
            }

            return "\"" +
                   value.Replace("\"", "\"\"") +
                   "\"";
        }

        /// <summary>
        /// Dapper fills these properties by matching the column aliases in the report query.
        /// SiteName is null whenever the site join finds no match.
        /// </summary>
        public class CostingRow
        {
            public string SiteName { get; set; }

            public string ItemCode { get; set; }

            public string UnitOfMeasure { get; set; }

            public decimal Quantity { get; set; }

            public decimal UnitRate { get; set; }

            public decimal BudgetAmount { get; set; }

            public decimal ActualCost { get; set; }

            public decimal Variance { get; set; }

            public string ProjectName { get; set; } = string.Empty;

            public string BOQNumber { get; set; } = string.Empty;

            public string ItemName { get; set; } = string.Empty;
        }
    }
}
