/*
 * Builds a per-company construction dashboard for signed-in users by running read-only SQL queries
 * through Dapper on one SQL Server connection. OnGetAsync resolves the company from the user's
 * claims or the session and opens the connection. It then fills headline counts, BOQ money totals,
 * stock levels, a top-ten project progress list, status breakdowns and the latest progress
 * entries. The private helpers share that open connection and check the database schema first, so
 * optional columns change which query runs.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace TalriVan.Pages.Construction
{
    [Authorize]
    public class DashboardModel : PageModel
    {
        /// <summary>
        /// Read only through ConnectionString, which looks up the "B2BDB" connection string on each
        /// access.
        /// </summary>
        private readonly IConfiguration _configuration;

        public DashboardModel(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public int TotalProjects { get; set; }

        public int TotalSites { get; set; }

        public int TotalBOQs { get; set; }

        public int TotalMaterialRequests { get; set; }

        public int TotalProgressBills { get; set; }

        public int TotalInventoryItems { get; set; }

        public decimal TotalBOQValue { get; set; }

        public decimal TotalBOQTax { get; set; }

        public decimal TotalBOQGrandTotal { get; set; }

        public decimal TotalAvailableQty { get; set; }

        public int LowStockItems { get; set; }

        public int OutOfStockItems { get; set; }

        public List<ProjectProgressSummary> ProjectProgress { get; set; }
            = new List<ProjectProgressSummary>();

        public List<StatusSummary> ProgressStatusSummary { get; set; }
            = new List<StatusSummary>();

        public List<StatusSummary> BOQStatusSummary { get; set; }
            = new List<StatusSummary>();

        public List<StatusSummary> MaterialRequestStatusSummary { get; set; }
            = new List<StatusSummary>();

        public List<StatusSummary> ProgressBillingStatusSummary { get; set; }
            = new List<StatusSummary>();

        public List<RecentActivity> RecentActivities { get; set; }
            = new List<RecentActivity>();

        /// <summary>
        /// A missing connection string becomes an empty string, so OnGetAsync can test it with
        /// IsNullOrWhiteSpace instead of handling null.
        /// </summary>
        private string ConnectionString =>
            _configuration.GetConnectionString("B2BDB") ?? string.Empty;

        public async Task OnGetAsync()
        {
            var companyId = GetCompanyId();

            // Both early returns leave every count at 0 and every list empty, because the list
            // properties are initialised at declaration.
            if (companyId <= 0)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(ConnectionString))
            {
                return;
            }

            await using var connection = new SqlConnection(ConnectionString);
            await connection.OpenAsync();

            TotalProjects = await connection.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM dbo.Projects
WHERE CompanyId = @CompanyId
  AND ISNULL(IsDeleted, 0) = 0;
",
            new { CompanyId = companyId });

            // A site with a null IsActive counts as active, while a null IsDeleted counts as not
            // deleted.
            TotalSites = await connection.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM dbo.ProjectSites
WHERE CompanyId = @CompanyId
  AND ISNULL(IsDeleted, 0) = 0
  AND ISNULL(IsActive, 1) = 1;
",
            new { CompanyId = companyId });

            TotalBOQs = await connection.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM dbo.BOQHeaders
WHERE CompanyId = @CompanyId
  AND ISNULL(IsDeleted, 0) = 0;
",
            new { CompanyId = companyId });

            TotalMaterialRequests = await connection.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM dbo.MaterialRequests
WHERE CompanyId = @CompanyId
  AND ISNULL(IsDeleted, 0) = 0;
",
            new { CompanyId = companyId });

            TotalProgressBills = await connection.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM dbo.ProgressBillingHeaders
WHERE CompanyId = @CompanyId
  AND ISNULL(IsDeleted, 0) = 0;
",
            new { CompanyId = companyId });

            // Items are counted by distinct ItemId across stock rows, so an item held in three
            // rows with positive quantity counts once.
            TotalInventoryItems = await connection.ExecuteScalarAsync<int>(@"
SELECT COUNT(DISTINCT ItemId)
FROM dbo.InventoryStocks
WHERE CompanyId = @CompanyId
  AND ISNULL(IsActive, 1) = 1
  AND AvailableQty > 0;
",
            new { CompanyId = companyId });

            // The inner join means a BOQ header with no lines adds nothing. Only the header's
            // IsDeleted flag is checked, not any flag on the lines.
            TotalBOQValue = await connection.ExecuteScalarAsync<decimal>(@"
SELECT ISNULL(SUM(ISNULL(l.Amount, 0)), 0)
FROM dbo.BOQHeaders h
INNER JOIN dbo.BOQLines l
    ON l.BOQId = h.BOQId
WHERE h.CompanyId = @CompanyId
  AND ISNULL(h.IsDeleted, 0) = 0;
",
            new { CompanyId = companyId });

            TotalBOQTax = await connection.ExecuteScalarAsync<decimal>(@"
SELECT ISNULL(SUM(ISNULL(l.TaxAmount, 0)), 0)
FROM dbo.BOQHeaders h
INNER JOIN dbo.BOQLines l
    ON l.BOQId = h.BOQId
WHERE h.CompanyId = @CompanyId
  AND ISNULL(h.IsDeleted, 0) = 0;
",
            new { CompanyId = companyId });

            // The grand total is added in memory from the two sums, for example 1000 + 120 = 1120,
            // and is not queried again.
            TotalBOQGrandTotal = TotalBOQValue + TotalBOQTax;

            TotalAvailableQty = await connection.ExecuteScalarAsync<decimal>(@"
SELECT ISNULL(SUM(ISNULL(AvailableQty, 0)), 0)
FROM dbo.InventoryStocks
WHERE CompanyId = @CompanyId
  AND ISNULL(IsActive, 1) = 1;
",
            new { CompanyId = companyId });

            // ReorderLevel is only queried after INFORMATION_SCHEMA shows that it exists. Without
            // the column, LowStockItems stays 0.
            var reorderLevelExists = await ColumnExistsAsync(
                connection,
                "InventoryStocks",
                "ReorderLevel"
            );

            if (reorderLevelExists)
            {
                // An item is low stock when 0 < AvailableQty <= ReorderLevel, for example a
                // quantity of 5 with a reorder level of 10. A null ReorderLevel becomes 0, so that
                // row can never count as low stock.
                LowStockItems = await connection.ExecuteScalarAsync<int>(@"
SELECT COUNT(DISTINCT ItemId)
FROM dbo.InventoryStocks
WHERE CompanyId = @CompanyId
  AND ISNULL(IsActive, 1) = 1
  AND ISNULL(AvailableQty, 0) > 0
  AND ISNULL(AvailableQty, 0) <= ISNULL(ReorderLevel, 0);
",
                new { CompanyId = companyId });
            }

            // Null quantities count as zero. The check is made per row, so one item can appear
            // here and in TotalInventoryItems if it has both empty and stocked rows.
            OutOfStockItems = await connection.ExecuteScalarAsync<int>(@"
SELECT COUNT(DISTINCT ItemId)
FROM dbo.InventoryStocks
WHERE CompanyId = @CompanyId
  AND ISNULL(IsActive, 1) = 1
  AND ISNULL(AvailableQty, 0) <= 0;
",
            new { CompanyId = companyId });

            // The deleted-progress filter sits in the LEFT JOIN condition, not in WHERE, so a
            // project with no live progress rows still appears with 0. A project with entries at
            // 40 and 65 reports 65, its highest entry. The list is capped at ten, highest first,
            // with ties ordered by name.
            var projectProgress = await connection.QueryAsync<ProjectProgressSummary>(@"
SELECT TOP 10
    p.ProjectId,
    p.ProjectName,
    p.ProjectCode,

    CAST(
        ISNULL(
            MAX(pp.OverallProgressPercent),
            0
        ) AS DECIMAL(5,2)
    ) AS ProgressPercent

FROM dbo.Projects p

LEFT JOIN dbo.ProjectProgress pp
    ON pp.ProjectId = p.ProjectId
    AND pp.CompanyId = p.CompanyId
    AND ISNULL(pp.IsDeleted, 0) = 0

WHERE
    p.CompanyId = @CompanyId
    AND ISNULL(p.IsDeleted, 0) = 0

GROUP BY
    p.ProjectId,
    p.ProjectName,
    p.ProjectCode

ORDER BY
    ProgressPercent DESC,
    p.ProjectName;
",
            new { CompanyId = companyId });

            ProjectProgress = projectProgress.ToList();

            // NULLIF turns an empty Status into null and ISNULL then labels it UNKNOWN, so blank
            // and missing statuses fall into one group.
            var progressStatusSummary = await connection.QueryAsync<StatusSummary>(@"
SELECT
    ISNULL(NULLIF(Status, ''), 'UNKNOWN') AS Status,
    COUNT(*) AS Total
FROM dbo.ProjectProgress
WHERE
    CompanyId = @CompanyId
    AND ISNULL(IsDeleted, 0) = 0
GROUP BY
    ISNULL(NULLIF(Status, ''), 'UNKNOWN')
ORDER BY
    Total DESC;
",
            new { CompanyId = companyId });

            ProgressStatusSummary = progressStatusSummary.ToList();

            // These three tables go through the helper, which can cope with a missing Status
            // column.
            BOQStatusSummary =
                await GetStatusSummaryAsync(connection, "BOQHeaders", companyId);

            MaterialRequestStatusSummary =
                await GetStatusSummaryAsync(connection, "MaterialRequests", companyId);

            ProgressBillingStatusSummary =
                await GetStatusSummaryAsync(connection, "ProgressBillingHeaders", companyId);

            // Entries are ordered by date and then by id, newest first, so entries on the same
            // date keep a stable order. Here only a null Status becomes UNKNOWN; an empty string
            // stays empty. The LEFT JOINs keep an entry even when its project or site row is
            // missing.
            var recentActivities = await connection.QueryAsync<RecentActivity>(@"
SELECT TOP 8

    pp.ProjectProgressId,

    pp.ProgressNo,

    p.ProjectName,

    ps.SiteName,

    pp.ProgressDate,

    pp.OverallProgressPercent,

    ISNULL(pp.Status, 'UNKNOWN') AS Status

FROM dbo.ProjectProgress pp

LEFT JOIN dbo.Projects p
    ON p.ProjectId = pp.ProjectId
    AND p.CompanyId = pp.CompanyId

LEFT JOIN dbo.ProjectSites ps
    ON ps.ProjectSiteId = pp.ProjectSiteId
    AND ps.CompanyId = pp.CompanyId

WHERE
    pp.CompanyId = @CompanyId
    AND ISNULL(pp.IsDeleted, 0) = 0

ORDER BY
    pp.ProgressDate DESC,
    pp.ProjectProgressId DESC;
",
            new { CompanyId = companyId });

            RecentActivities = recentActivities.ToList();
        }

        /// <summary>
        /// Returns status counts for one table. If the table has no Status column, it returns a
        /// single row labelled TOTAL that holds the table's undeleted row count. Callers in this
        /// class pass fixed table names.
        /// </summary>
        private async Task<List<StatusSummary>> GetStatusSummaryAsync(
            SqlConnection connection,
            string tableName,
            long companyId)
        {
            var result = new List<StatusSummary>();

            var statusExists = await ColumnExistsAsync(
                connection,
                tableName,
                "Status"
            );

            if (!statusExists)
            {
                result.Add(new StatusSummary
                {
                    Status = "TOTAL",
                    Total = await GetTableCountAsync(connection, tableName, companyId)
                });

                return result;
            }

            // The table name cannot be a SQL parameter, so it is placed in brackets inside the
            // text, and only the company id is bound.
            var sql = $@"
SELECT
    ISNULL(NULLIF(Status, ''), 'UNKNOWN') AS Status,
    COUNT(*) AS Total
FROM dbo.[{tableName}]
WHERE
    CompanyId = @CompanyId
    AND ISNULL(IsDeleted, 0) = 0
GROUP BY
    ISNULL(NULLIF(Status, ''), 'UNKNOWN')
ORDER BY
    Total DESC;
";

            var rows = await connection.QueryAsync<StatusSummary>(
                sql,
                new { CompanyId = companyId }
            );

            result = rows.ToList();

            return result;
        }

        private async Task<int> GetTableCountAsync(
            SqlConnection connection,
            string tableName,
            long companyId)
        {
            // Counts the undeleted rows of the given table for the company. It is used when a
            // table has no Status column.
            var sql = $@"
SELECT COUNT(*)
FROM dbo.[{tableName}]
WHERE CompanyId = @CompanyId
  AND ISNULL(IsDeleted, 0) = 0;
";

            return await connection.ExecuteScalarAsync<int>(
                sql,
                new { CompanyId = companyId }
            );
        }

        /// <summary>
        /// Looks only in the dbo schema. The CASE EXISTS form always returns exactly one row
        /// holding 1 or 0.
        /// </summary>
        private async Task<bool> ColumnExistsAsync(
            SqlConnection connection,
            string tableName,
            string columnName)
        {
            var value = await connection.ExecuteScalarAsync<int>(@"
SELECT
    CASE
        WHEN EXISTS
        (
            SELECT 1
            FROM INFORMATION_SCHEMA.COLUMNS
            WHERE TABLE_SCHEMA = 'dbo'
              AND TABLE_NAME = @TableName
              AND COLUMN_NAME = @ColumnName
        )
        THEN 1
        ELSE 0
    END;
",
            new
            {
                TableName = tableName,
                ColumnName = columnName
            });

            return value == 1;
        }

        /// <summary>
        /// Tries the claim names CompanyId, company_id and CompanyID in that order. The first claim
        /// that is present wins even if it is not a number. In that case the session value
        /// "CompanyId" is tried, and 0 is returned when neither parses.
        /// </summary>
        private long GetCompanyId()
        {
            var companyIdClaim =
                User.FindFirst("CompanyId")?.Value ??
                User.FindFirst("company_id")?.Value ??
                User.FindFirst("CompanyID")?.Value;

            if (long.TryParse(companyIdClaim, out var claimCompanyId))
            {
                return claimCompanyId;
            }

            var sessionCompanyId = HttpContext.Session.GetString("CompanyId");

            if (long.TryParse(sessionCompanyId, out var sessionId))
            {
                return sessionId;
            }

            return 0;
        }

        /// <summary>
        /// One row of a status breakdown, with Total as the number of rows in that status.
        /// </summary>
        public class StatusSummary
        {
            public string Status { get; set; } = string.Empty;

            public int Total { get; set; }
        }

        /// <summary>
        /// ProgressPercent is the project's highest overall progress, with 2 decimal places from
        /// the SQL cast.
        /// </summary>
        public class ProjectProgressSummary
        {
            public long ProjectId { get; set; }

            public string ProjectName { get; set; } = string.Empty;

            public string ProjectCode { get; set; } = string.Empty;

            public decimal ProgressPercent { get; set; }
        }

        /// <summary>
        /// One recent progress entry. ProgressDate is nullable because the column may hold no date.
        /// </summary>
        public class RecentActivity
        {
            public long ProjectProgressId { get; set; }

            public string ProgressNo { get; set; } = string.Empty;

            public string ProjectName { get; set; } = string.Empty;

            public string SiteName { get; set; } = string.Empty;

            public DateTime? ProgressDate { get; set; }

            public decimal ProgressPercent { get; set; }

            /// <summary>
            /// The query returns a column named OverallProgressPercent. This alias lets Dapper map
            /// that column into ProgressPercent.
            /// </summary>
            public decimal OverallProgressPercent
            {
                get => ProgressPercent;
                set => ProgressPercent = value;
            }

            public string Status { get; set; } = string.Empty;
        }
    }
}
