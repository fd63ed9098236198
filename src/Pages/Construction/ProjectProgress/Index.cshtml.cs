/*
 * Lists a company's project progress records with search and paging, shows the change history for
 * one record as JSON, and approves, rejects or soft-deletes records. Every query filters on the
 * company id read from the signed-in user's claims, so a user only reaches rows of their own
 * company. GET requests fill the list through LoadProgressesAsync, which counts the matches first
 * and then reads one page. Approve and reject each run in one transaction: the status change, a
 * history snapshot and, on approval, any completion of the site and project either all commit or
 * all roll back. The POST handlers report their outcome through TempData and redirect back to this
 * page.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using System.Data;
using TalriVan.Services;

namespace TalriVan.Pages.Construction.ProjectProgress
{
    public class IndexModel : PageModel
    {
        /// <summary>
        /// Supplies the "B2BDB" connection string, which every handler reads again on each request.
        /// </summary>
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Checks the "PROJECT_PROGRESS_APPROVE" permission, which sets CanApprove for the view and
        /// gates approve, reject and delete.
        /// </summary>
        private readonly PermissionService _permissionService;
        /// <summary>
        /// Holds the current page of rows only. LoadProgressesAsync clears it and fills it again,
        /// so a second load does not add duplicate rows.
        /// </summary>
        public List<ProjectProgressRow> Progresses { get; set; } = new();
        public List<ProgressHistoryRow> History { get; set; } = new();

        /// <summary>
        /// Bound from the query string on GET as well as POST. OnGetAsync raises values below 1 to
        /// 1 and lowers values past the last page to the last page.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// Bound from the query string. OnGetAsync passes it through NormalizePageSize, so only 10,
        /// 25, 50 or 100 ever reach the query.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int PageSize { get; set; } = 10;

        public IndexModel(
            IConfiguration configuration,
            PermissionService permissionService)
        {
            _configuration = configuration;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Free-text filter matched as a substring of progress number, project code or name, and
        /// site code or name. It is trimmed before use, and a blank value matches every row.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? SearchTerm { get; set; }
        /// <summary>
        /// Set from the COUNT query in LoadProgressesAsync. It counts every match across all pages,
        /// not just the rows in Progresses.
        /// </summary>
        public int TotalRecords { get; set; }

        /// <summary>
        /// Rounds up so a partial last page still counts. With 23 records and a PageSize of 10: 23
        /// / 10 = 2.3, which rounds up to 3 pages. The guard returns 0 for a PageSize of zero or
        /// less rather than dividing by zero.
        /// </summary>
        public int TotalPages
        {
            get
            {
                if (PageSize <= 0)
                    return 0;
                return (int)Math.Ceiling(
                    (double)TotalRecords / PageSize);
            }
        }

        /// <summary>
        /// One-based index of the first row shown. For PageNumber 3 and PageSize 10 it is (3 - 1) *
        /// 10 + 1 = 21. It is 0 when there are no records, so the view can show "0 of 0".
        /// </summary>
        public int StartRecord => TotalRecords == 0
            ? 0
            : ((PageNumber - 1) * PageSize) + 1;

        /// <summary>
        /// Capped by TotalRecords so the last page does not overshoot. With 23 records on page 3 of
        /// size 10 it is Min(30, 23) = 23.
        /// </summary>
        public int EndRecord => Math.Min(
            PageNumber * PageSize,
            TotalRecords);

        /// <summary>
        /// Set when loading fails or the company claim is missing. The page still renders, with
        /// whatever rows had loaded.
        /// </summary>
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// Computed on every GET so the view can show or hide the approve and reject actions. The
        /// POST handlers check the permission again on their own.
        /// </summary>
        public bool CanApprove { get; set; }

        /// <summary>
        /// The page size is normalized before any load, because both the offset and TotalPages
        /// depend on it. Any exception, including a missing connection string, ends up in
        /// ErrorMessage instead of an error response.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {
            try
            {
                CanApprove = await _permissionService.HasPermission(HttpContext, "PROJECT_PROGRESS_APPROVE");
                PageSize = NormalizePageSize(PageSize);
                if (PageNumber < 1)
                    PageNumber = 1;
                // A company id of 0 or less means no usable claim was found. Loading stops there
                // rather than querying with an id that matches nothing.
                long companyId = GetCompanyId();
                if (companyId <= 0)
                {
                    ErrorMessage = "Company could not be identified.";
                    return Page();
                }
                await LoadProgressesAsync(companyId);
                // If the requested page is past the end, for example page 5 when only 3 pages
                // exist, the page number is clamped to the last page and the data is read a second
                // time. The check skips an empty result (TotalPages 0), so PageNumber stays at 1
                // there.
                if (TotalPages > 0 && PageNumber > TotalPages)
                {
                    PageNumber = TotalPages;
                    await LoadProgressesAsync(companyId);
                }
                return Page();
            }
            catch (Exception ex)
            {
                ErrorMessage = "Unable to load project progress: " + ex.Message;
                return Page();
            }
        }

        /// <summary>
        /// Runs the count query and then the page query on one open connection. Both queries use
        /// the same joins and WHERE clause, so TotalRecords and the rows agree. The clear at the
        /// start lets OnGetAsync call this again after clamping PageNumber.
        /// </summary>
        private async Task LoadProgressesAsync(long companyId)
        {
            Progresses.Clear();
            var connStr = _configuration.GetConnectionString("B2BDB");
            if (string.IsNullOrWhiteSpace(connStr))
                throw new InvalidOperationException("Connection string 'B2BDB' was not found in appsettings.json.");
            await using (var connection = new SqlConnection(connStr))
            {
                await connection.OpenAsync();
                // Trimmed once and passed to both queries. An empty string makes the "@SearchTerm
                // = ''" branch true in SQL, which turns the search filter off.
                var searchTerm = (SearchTerm ?? string.Empty).Trim();

                // ==========================================================
                // GET TOTAL COUNT
                // ==========================================================
                await using (var countCommand = new SqlCommand(@"
SELECT COUNT(1)
FROM dbo.ProjectProgress pp
LEFT JOIN dbo.Projects p
    ON p.ProjectId = pp.ProjectId
    AND p.CompanyId = pp.CompanyId
LEFT JOIN dbo.ProjectSites ps
    ON ps.ProjectSiteId = pp.ProjectSiteId
    AND ps.CompanyId = pp.CompanyId
WHERE
    pp.CompanyId = @CompanyId
    AND pp.IsDeleted = 0
    AND
    (
        @SearchTerm = ''
        OR pp.ProgressNo LIKE '%' + @SearchTerm + '%'
        OR p.ProjectCode LIKE '%' + @SearchTerm + '%'
        OR p.ProjectName LIKE '%' + @SearchTerm + '%'
        OR ps.SiteCode LIKE '%' + @SearchTerm + '%'
        OR ps.SiteName LIKE '%' + @SearchTerm + '%'
    );",
                    connection))
                {
                    // Both values go in as typed parameters and are never concatenated into the
                    // SQL. The LIKE wildcards are added inside the query itself.
                    countCommand.Parameters.Add(
                        "@CompanyId",
                        SqlDbType.BigInt).Value = companyId;

                    countCommand.Parameters.Add(
                        "@SearchTerm",
                        SqlDbType.NVarChar,
                        200).Value = searchTerm;

                    // COUNT(1) always returns one row, so the scalar is never null here.
                    TotalRecords = Convert.ToInt32(
                        await countCommand
                            .ExecuteScalarAsync());
                }

                // ==========================================================
                // GET PAGED DATA
                // ==========================================================
                var offset = (PageNumber - 1) * PageSize;

                // The LEFT JOINs keep progress rows whose project or site is missing. For those
                // rows the project and site columns are NULL, so such a row only matches a search
                // through ProgressNo. Sorting by ProgressDate and then ProjectProgressId gives a
                // fixed order even when dates are equal, which keeps OFFSET/FETCH pages from
                // repeating or skipping rows.
                await using (var command = new SqlCommand(@"
SELECT
    pp.ProjectProgressId,
    pp.ProgressNo,
    pp.ProjectId,
    pp.ProjectSiteId,
    pp.ProgressDate,
    pp.OverallProgressPercent,
    pp.Status,
    pp.Remarks,
    p.ProjectName,
    p.ProjectCode,
    ps.SiteName AS ProjectSiteName
FROM dbo.ProjectProgress pp
LEFT JOIN dbo.Projects p
    ON p.ProjectId = pp.ProjectId
    AND p.CompanyId = pp.CompanyId
LEFT JOIN dbo.ProjectSites ps
    ON ps.ProjectSiteId = pp.ProjectSiteId
    AND ps.CompanyId = pp.CompanyId
WHERE
    pp.CompanyId = @CompanyId
    AND pp.IsDeleted = 0
    AND
    (
        @SearchTerm = ''
        OR pp.ProgressNo LIKE '%' + @SearchTerm + '%'
        OR p.ProjectCode LIKE '%' + @SearchTerm + '%'
        OR p.ProjectName LIKE '%' + @SearchTerm + '%'
        OR ps.SiteCode LIKE '%' + @SearchTerm + '%'
        OR ps.SiteName LIKE '%' + @SearchTerm + '%'
    )
ORDER BY
    pp.ProgressDate DESC,
    pp.ProjectProgressId DESC
OFFSET @Offset ROWS
FETCH NEXT @PageSize ROWS ONLY;",
                    connection))
                {
                    command.Parameters.Add(
                        "@CompanyId",
                        SqlDbType.BigInt).Value = companyId;
                    command.Parameters.Add(
                        "@SearchTerm",
                        SqlDbType.NVarChar,
                        200).Value = searchTerm;
                    // Computed as (PageNumber - 1) * PageSize. Page 3 with a size of 25 skips 50
                    // rows.
                    command.Parameters.Add(
                        "@Offset",
                        SqlDbType.Int).Value = offset;
                    command.Parameters.Add(
                        "@PageSize",
                        SqlDbType.Int).Value = PageSize;
                    // The reader is disposed at the end of the enclosing block, before the
                    // connection is.
                    await using var reader =
                        await command.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        // ProjectProgressId and ProgressDate are read with typed getters, which
                        // throw on NULL or on an unexpected type. OnGetAsync catches that.
                        // Nullable columns are checked against DBNull and stored as null.
                        Progresses.Add(new ProjectProgressRow
                        {
                            ProjectProgressId = reader.GetInt64(reader.GetOrdinal("ProjectProgressId")),
                            ProgressNo = reader["ProgressNo"]?.ToString() ?? "",
                            ProjectId = reader["ProjectId"] == DBNull.Value ? null : Convert.ToInt64(reader["ProjectId"]),
                            ProjectSiteId = reader["ProjectSiteId"] == DBNull.Value ? null : Convert.ToInt64(reader["ProjectSiteId"]),
                            ProgressDate = reader.GetDateTime(reader.GetOrdinal("ProgressDate")),
                            OverallProgressPercent = reader["OverallProgressPercent"] == DBNull.Value ? null : Convert.ToDecimal(reader["OverallProgressPercent"]),
                            Status = reader["Status"]?.ToString() ?? "DRAFT",
                            Remarks = reader["Remarks"] == DBNull.Value ? null : reader["Remarks"]?.ToString(),
                            ProjectName = reader["ProjectName"] == DBNull.Value ? null : reader["ProjectName"]?.ToString(),
                            ProjectCode = reader["ProjectCode"] == DBNull.Value ? null : reader["ProjectCode"]?.ToString(),
                            ProjectSiteName = reader["ProjectSiteName"] == DBNull.Value ? null : reader["ProjectSiteName"]?.ToString()
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Called as the "History" GET handler and answers with JSON instead of the page. Every
        /// failure, including a bad id or a missing company claim, comes back as success = false
        /// with a message rather than as an HTTP error status.
        /// </summary>
        public async Task<IActionResult> OnGetHistoryAsync(long id)
        {
            try
            {
                long companyId = GetCompanyId();
                if (companyId <= 0)
                {
                    return new JsonResult(new
                    {
                        success = false,
                        message = "Company could not be identified."
                    });
                }

                // Ids of zero or below are refused before a connection is opened.
                if (id <= 0)
                {
                    return new JsonResult(new
                    {
                        success = false,
                        message = "Invalid Project Progress ID."
                    });
                }

                var connStr = _configuration.GetConnectionString("B2BDB");

                if (string.IsNullOrWhiteSpace(connStr))
                {
                    return new JsonResult(new
                    {
                        success = false,
                        message = "Connection string 'B2BDB' was not found."
                    });
                }

                // A local list is built here. The page's History property is not filled by this
                // handler.
                var history = new List<ProgressHistoryRow>();

                await using (var connection = new SqlConnection(connStr))
                {
                    await connection.OpenAsync();

                    // Returns every snapshot for one progress record, newest change first, with
                    // the history id as a tiebreak for equal timestamps. Project and site names
                    // come from LEFT JOINs, so snapshots whose project or site no longer exists
                    // still appear, with null names.
                    await using (var command = new SqlCommand(@"
SELECT
    h.ProjectProgressHistoryId,
    h.ProjectProgressId,
    h.CompanyId,
    h.ProjectId,
    h.ProjectSiteId,

    h.ProgressNo,
    h.ProgressDate,
    h.OverallProgress,
    h.Status,
    h.Remarks,

    h.ChangedAt,
    h.ChangedBy,

    p.ProjectName,
    p.ProjectCode,

    ps.SiteName,
    ps.SiteCode

FROM dbo.ProjectProgressHistory h

LEFT JOIN dbo.Projects p
    ON p.ProjectId = h.ProjectId
    AND p.CompanyId = h.CompanyId

LEFT JOIN dbo.ProjectSites ps
    ON ps.ProjectSiteId = h.ProjectSiteId
    AND ps.CompanyId = h.CompanyId

WHERE
    h.ProjectProgressId = @ProjectProgressId
    AND h.CompanyId = @CompanyId

ORDER BY
    h.ChangedAt DESC,
    h.ProjectProgressHistoryId DESC;
", connection))
                    {
                        command.Parameters.Add("@ProjectProgressId", System.Data.SqlDbType.BigInt).Value = id;
                        command.Parameters.Add("@CompanyId", System.Data.SqlDbType.BigInt).Value = companyId;

                        await using var reader = await command.ExecuteReaderAsync();

                        while (await reader.ReadAsync())
                        {
                            // OverallProgress becomes 0 when the column is NULL. The ProgressDate
                            // and ChangedAt conversions throw on NULL, and the outer catch turns
                            // that into a failure message.
                            history.Add(new ProgressHistoryRow
                            {
                                ProjectProgressHistoryId = Convert.ToInt64(reader["ProjectProgressHistoryId"]),
                                ProjectProgressId = Convert.ToInt64(reader["ProjectProgressId"]),
                                ProgressNo = reader["ProgressNo"]?.ToString() ?? "",
                                ProgressDate = Convert.ToDateTime(reader["ProgressDate"]),
                                OverallProgress = reader["OverallProgress"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["OverallProgress"]),
                                Status = reader["Status"]?.ToString() ?? "DRAFT",
                                Remarks = reader["Remarks"] == DBNull.Value ? null : reader["Remarks"]?.ToString(),
                                ChangedAt = Convert.ToDateTime(reader["ChangedAt"]),
                                ChangedBy = reader["ChangedBy"] == DBNull.Value ? null : Convert.ToInt64(reader["ChangedBy"]),
                                ProjectName = reader["ProjectName"] == DBNull.Value ? null : reader["ProjectName"]?.ToString(),
                                ProjectCode = reader["ProjectCode"] == DBNull.Value ? null : reader["ProjectCode"]?.ToString(),
                                SiteName = reader["SiteName"] == DBNull.Value ? null : reader["SiteName"]?.ToString(),
                                SiteCode = reader["SiteCode"] == DBNull.Value ? null : reader["SiteCode"]?.ToString()
                            });
                        }
                    }
                }

                // Projects each row into an anonymous object with camelCase names, so the JSON
                // property names are fixed here and do not depend on the row class.
                return new JsonResult(new
                {
                    success = true,
                    history = history.Select(h => new
                    {
                        projectProgressHistoryId = h.ProjectProgressHistoryId,
                        projectProgressId = h.ProjectProgressId,
                        progressNo = h.ProgressNo,
                        progressDate = h.ProgressDate,
                        overallProgress = h.OverallProgress,
                        status = h.Status,
                        remarks = h.Remarks,
                        changedAt = h.ChangedAt,
                        changedBy = h.ChangedBy,
                        projectName = h.ProjectName,
                        projectCode = h.ProjectCode,
                        siteName = h.SiteName,
                        siteCode = h.SiteCode
                    }).ToList()
                });
            }
            catch (Exception ex)
            {
                return new JsonResult(new
                {
                    success = false,
                    message = "Unable to load project progress history: " + ex.Message
                });
            }
        }

        /// <summary>
        /// Approval is a single transaction. It sets the status, writes a history snapshot, then
        /// may mark the record's site COMPLETED and, if all its sites are then completed, mark the
        /// project COMPLETED. Any failure rolls the whole transaction back.
        /// </summary>
        public async Task<IActionResult> OnPostApproveAsync(long id)
        {
            try
            {
                // The permission is checked again on POST, because the button being hidden on the
                // page does not stop a direct request.
                var canApprove = await _permissionService
                    .HasPermission(
                        HttpContext,
                        "PROJECT_PROGRESS_APPROVE");

                if (!canApprove)
                {
                    return RedirectToPage("/AccessDenied");
                }

                // The user id is used only for audit columns. A missing or unparseable claim gives
                // 0, which is written below as NULL.
                long companyId = GetCompanyId();
                long userId = GetUserId();

                if (companyId <= 0)
                {
                    TempData["ErrorMessage"] =
                        "Company could not be identified.";

                    return RedirectToPage();
                }
                var connStr = _configuration.GetConnectionString("B2BDB");
                if (string.IsNullOrWhiteSpace(connStr))
                {
                    TempData["ErrorMessage"] =
                        "B2BDB connection string was not found.";

                    return RedirectToPage();
                }

                await using (var connection = new SqlConnection(connStr))
                {
                    await connection.OpenAsync();
                    // The cast gives a SqlTransaction, which SqlCommand needs for its transaction
                    // argument. Every command below must use it, or it would run outside the
                    // transaction.
                    await using (var transaction =
                        (SqlTransaction)await connection
                            .BeginTransactionAsync())
                    {
                        // The status guard in the UPDATE makes approval happen at most once. A
                        // second request finds the status no longer SUBMITTED and updates 0 rows.
                        try
                        {
                            // ==================================================
                            // Update Progress Status
                            // - Updated → APPROVED
                            // - 100% → COMPLETED
                            // ==================================================
                            await using (var command = new SqlCommand(@"
UPDATE dbo.ProjectProgress
SET
    Status =
        CASE
            WHEN OverallProgressPercent = 100
                THEN 'COMPLETED'
            ELSE 'APPROVED'
        END,
    UpdatedAt = SYSUTCDATETIME(),
    UpdatedBy = @UpdatedBy
WHERE
    ProjectProgressId = @ProjectProgressId
    AND CompanyId = @CompanyId
    AND IsDeleted = 0
    AND Status = 'SUBMITTED'
    AND OverallProgressPercent > 0;
",
                                connection,
                                transaction))
                            {
                                // Records with a NULL or zero percent do not match
                                // "OverallProgressPercent > 0", so they are reported with the same
                                // "not in SUBMITTED status" message as wrong-status or missing
                                // records.
                                command.Parameters.Add(
                                    "@ProjectProgressId",
                                    SqlDbType.BigInt).Value = id;

                                command.Parameters.Add(
                                    "@CompanyId",
                                    SqlDbType.BigInt).Value = companyId;

                                // A user id of 0 is written as NULL instead of as the number 0.
                                command.Parameters.Add(
                                    "@UpdatedBy",
                                    SqlDbType.BigInt).Value =
                                    userId > 0
                                        ? userId
                                        : DBNull.Value;

                                var affected =
                                    await command.ExecuteNonQueryAsync();

                                // Zero affected rows means nothing changed. The transaction is
                                // rolled back before returning, so no history row is written.
                                if (affected == 0)
                                {
                                    await transaction.RollbackAsync();

                                    TempData["ErrorMessage"] =
                                        "Project Progress is not in SUBMITTED status or was not found.";

                                    return RedirectToPage();
                                }
                            }
                            // Runs after the UPDATE, so the snapshot records the new APPROVED or
                            // COMPLETED status. It copies the live row with INSERT ... SELECT,
                            // which avoids sending its values through the client.
                            await using (var command = new SqlCommand(@"
INSERT INTO dbo.ProjectProgressHistory
(
    ProjectProgressId,
    CompanyId,
    ProjectId,
    ProjectSiteId,
    ProgressNo,
    ProgressDate,
    OverallProgress,
    Status,
    Remarks,
    ChangedAt,
    ChangedBy
)
SELECT
    ProjectProgressId,
    CompanyId,
    ProjectId,
    ProjectSiteId,
    ProgressNo,
    ProgressDate,
    OverallProgressPercent,
    Status,
    Remarks,
    SYSUTCDATETIME(),
    @ChangedBy
FROM dbo.ProjectProgress
WHERE
    ProjectProgressId = @ProjectProgressId
    AND CompanyId = @CompanyId
    AND IsDeleted = 0;
",
                                connection,
                                transaction))
                            {
                                command.Parameters.Add(
                                    "@ProjectProgressId",
                                    SqlDbType.BigInt).Value = id;

                                command.Parameters.Add(
                                    "@CompanyId",
                                    SqlDbType.BigInt).Value = companyId;

                                command.Parameters.Add(
                                    "@ChangedBy",
                                    SqlDbType.BigInt).Value =
                                    userId > 0
                                        ? userId
                                        : DBNull.Value;

                                await command.ExecuteNonQueryAsync();
                            }

                            // Get progress details
                            long projectId = 0;
                            long projectSiteId = 0;

                            decimal overallProgress = 0;

                            // Reads the record again inside the same transaction to get its
                            // project, site and percent for the completion steps. A NULL ProjectId
                            // or ProjectSiteId becomes 0, which skips the matching step below.
                            await using (var command = new SqlCommand(@"
SELECT
    ProjectId,
    ProjectSiteId,
    ISNULL(OverallProgressPercent, 0) AS OverallProgressPercent
FROM dbo.ProjectProgress
WHERE
    ProjectProgressId = @ProjectProgressId
    AND CompanyId = @CompanyId
    AND IsDeleted = 0;
",
                                connection,
                                transaction))
                            {
                                command.Parameters.Add(
                                    "@ProjectProgressId",
                                    SqlDbType.BigInt).Value = id;

                                command.Parameters.Add(
                                    "@CompanyId",
                                    SqlDbType.BigInt).Value = companyId;

                                await using var reader =
                                    await command.ExecuteReaderAsync();

                                // With the UPDATE above already applied in this transaction, a
                                // missing row here is unexpected. Rolling back undoes the status
                                // change and the history snapshot.
                                if (!await reader.ReadAsync())
                                {
                                    await transaction.RollbackAsync();

                                    TempData["ErrorMessage"] =
                                        "Approved Project Progress could not be found.";

                                    return RedirectToPage();
                                }

                                projectId =
                                    reader["ProjectId"] == DBNull.Value
                                        ? 0
                                        : Convert.ToInt64(
                                            reader["ProjectId"]);

                                projectSiteId =
                                    reader["ProjectSiteId"] == DBNull.Value
                                        ? 0
                                        : Convert.ToInt64(
                                            reader["ProjectSiteId"]);

                                overallProgress =
                                    reader["OverallProgressPercent"] == DBNull.Value
                                        ? 0
                                        : Convert.ToDecimal(
                                            reader["OverallProgressPercent"]);
                            }

                            // Complete Project Site if progress = 100%
                            if (overallProgress >= 100
                                && projectSiteId > 0)
                            {
                                // The site is deactivated and marked COMPLETED only if it belongs
                                // to the same project and company and is not deleted.
                                await using var command =
                                    new SqlCommand(@"
UPDATE dbo.ProjectSites
SET
    Status = 'COMPLETED',
    IsActive = 0,
    UpdatedAt = SYSUTCDATETIME()
WHERE
    ProjectSiteId = @ProjectSiteId
    AND ProjectId = @ProjectId
    AND CompanyId = @CompanyId
    AND ISNULL(IsDeleted, 0) = 0;
",
                                    connection,
                                    transaction);

                                command.Parameters.Add(
                                    "@ProjectSiteId",
                                    SqlDbType.BigInt).Value =
                                    projectSiteId;

                                command.Parameters.Add(
                                    "@ProjectId",
                                    SqlDbType.BigInt).Value =
                                    projectId;

                                command.Parameters.Add(
                                    "@CompanyId",
                                    SqlDbType.BigInt).Value =
                                    companyId;

                                await command.ExecuteNonQueryAsync();
                            }

                            // ==========================================
                            // Complete Project only when no incomplete
                            // ==========================================
                            if (projectId > 0)
                            {
                                await using var countCommand =
                                    new SqlCommand(@"
SELECT
    COUNT(1)
FROM dbo.ProjectSites
WHERE
    ProjectId = @ProjectId
    AND CompanyId = @CompanyId
    AND ISNULL(IsDeleted, 0) = 0;
",
                                    connection,
                                    transaction);

                                countCommand.Parameters.Add(
                                    "@ProjectId",
                                    SqlDbType.BigInt).Value =
                                    projectId;

                                countCommand.Parameters.Add(
                                    "@CompanyId",
                                    SqlDbType.BigInt).Value =
                                    companyId;

                                var totalSites =
                                    Convert.ToInt32(
                                        await countCommand
                                            .ExecuteScalarAsync());

                                // The total is checked first because a project with no live sites
                                // would otherwise show 0 incomplete sites and be marked COMPLETED.
                                if (totalSites > 0)
                                {
                                    // A site whose Status is NULL counts as incomplete, and the
                                    // comparison ignores letter case. Example: a project has 3
                                    // sites, 2 were completed earlier, and this approval completes
                                    // the third. The count is 0, so the project is completed.
                                    await using var incompleteCommand =
                                        new SqlCommand(@"
SELECT
    COUNT(1)
FROM dbo.ProjectSites
WHERE
    ProjectId = @ProjectId
    AND CompanyId = @CompanyId
    AND ISNULL(IsDeleted, 0) = 0
    AND UPPER(ISNULL(Status, '')) <> 'COMPLETED';
",
                                            connection,
                                            transaction);

                                    incompleteCommand.Parameters.Add(
                                        "@ProjectId",
                                        SqlDbType.BigInt).Value =
                                        projectId;

                                    incompleteCommand.Parameters.Add(
                                        "@CompanyId",
                                        SqlDbType.BigInt).Value =
                                        companyId;

                                    var incompleteSites =
                                        Convert.ToInt32(
                                            await incompleteCommand
                                                .ExecuteScalarAsync());

                                    if (incompleteSites == 0)
                                    {
                                        await using var projectCommand =
                                            new SqlCommand(@"
UPDATE dbo.Projects
SET
    Status = 'COMPLETED',
    IsActive = 0,
    UpdatedAt = SYSUTCDATETIME()
WHERE
    ProjectId = @ProjectId
    AND CompanyId = @CompanyId
    AND ISNULL(IsDeleted, 0) = 0;
",
                                                connection,
                                                transaction);

                                        projectCommand.Parameters.Add(
                                            "@ProjectId",
                                            SqlDbType.BigInt).Value =
                                            projectId;

                                        projectCommand.Parameters.Add(
                                            "@CompanyId",
                                            SqlDbType.BigInt).Value =
                                            companyId;

                                        await projectCommand
                                            .ExecuteNonQueryAsync();
                                    }
                                }
                            }

                            // Everything above commits together only here. An early return before
                            // this point has either rolled back explicitly or leaves the
                            // transaction uncommitted.
                            await transaction.CommitAsync();

                            TempData["SuccessMessage"] =
                                "Project Progress approved successfully.";

                            return RedirectToPage();
                        }
                        catch
                        {
                            await transaction
                                .RollbackAsync();

                            throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TempData["ErrorMessage"] =
                    "Unable to approve project progress: " +
                    ex.Message;

                return RedirectToPage();
            }
        }

        /// <summary>
        /// Rejection moves a SUBMITTED record to REJECTED and writes a history snapshot in one
        /// transaction. Unlike approval, it has no percent condition and changes no site or
        /// project.
        /// </summary>
        public async Task<IActionResult> OnPostRejectAsync(long id)
        {
            try
            {
                // Rejecting uses the same approve permission as approval.
                var canApprove = await _permissionService.HasPermission(HttpContext, "PROJECT_PROGRESS_APPROVE");
                if (!canApprove)
                {
                    return RedirectToPage("/AccessDenied");
                }
                long companyId = GetCompanyId();
                if (companyId <= 0)
                {
                    TempData["ErrorMessage"] = "Company could not be identified.";
                    return RedirectToPage();
                }
                var connStr = _configuration.GetConnectionString("B2BDB");
                if (string.IsNullOrWhiteSpace(connStr))
                {
                    TempData["ErrorMessage"] = "B2B connection string was not found.";
                    return RedirectToPage();
                }

                await using (var connection = new SqlConnection(connStr))
                {
                    await connection.OpenAsync();
                    await using (var transaction = (SqlTransaction)
                        await connection.BeginTransactionAsync())
                    {
                        try
                        {
                            await using (var command = new SqlCommand(@"
UPDATE dbo.ProjectProgress
SET
    Status = 'REJECTED',
    UpdatedAt = SYSUTCDATETIME(),
    UpdatedBy = @UpdatedBy
WHERE
    ProjectProgressId = @ProjectProgressId
    AND CompanyId = @CompanyId
    AND IsDeleted = 0
    AND Status = 'SUBMITTED';
",
                                connection,
                                transaction))
                            {
                                command.Parameters.Add(
                                    "@ProjectProgressId",
                                    SqlDbType.BigInt).Value = id;
                                command.Parameters.Add(
                                    "@CompanyId",
                                    SqlDbType.BigInt).Value = companyId;
                                command.Parameters.Add(
                                    "@UpdatedBy",
                                    SqlDbType.BigInt).Value =
                                    GetUserId();
                                var affected =
                                    await command.ExecuteNonQueryAsync();
                                // Zero rows means the record is missing, deleted, belongs to
                                // another company or is no longer SUBMITTED. The rollback leaves
                                // no history row behind.
                                if (affected == 0)
                                {
                                    await transaction.RollbackAsync();
                                    TempData["ErrorMessage"] =
                                        "Project Progress is not in SUBMITTED status or was not found.";
                                    return RedirectToPage();
                                }
                            }
                            // This snapshot stores a NULL percent as 0 through ISNULL, and it runs
                            // after the UPDATE, so it records the REJECTED status.
                            await using (var command = new SqlCommand(@"
INSERT INTO dbo.ProjectProgressHistory
(
    ProjectProgressId,
    CompanyId,
    ProjectId,
    ProjectSiteId,
    ProgressNo,
    ProgressDate,
    OverallProgress,
    Status,
    Remarks,
    ChangedAt,
    ChangedBy
)
SELECT
    ProjectProgressId,
    CompanyId,
    ProjectId,
    ProjectSiteId,
    ProgressNo,
    ProgressDate,
    ISNULL(OverallProgressPercent, 0),
    Status,
    Remarks,
    SYSUTCDATETIME(),
    @ChangedBy
FROM dbo.ProjectProgress
WHERE
    ProjectProgressId = @ProjectProgressId
    AND CompanyId = @CompanyId
    AND IsDeleted = 0;
",
                                connection,
                                transaction))
                            {
                                command.Parameters.Add(
                                    "@ProjectProgressId",
                                    SqlDbType.BigInt).Value = id;
                                command.Parameters.Add(
                                    "@CompanyId",
                                    SqlDbType.BigInt).Value = companyId;
                                command.Parameters.Add(
                                    "@ChangedBy",
                                    SqlDbType.BigInt).Value =
                                    GetUserId();
                                await command.ExecuteNonQueryAsync();
                            }
                            await transaction.CommitAsync();
                            TempData["SuccessMessage"] =
                                "Project Progress rejected successfully.";
                            return RedirectToPage();
                        }
                        catch
                        {
                            // Covers failures in either command. The rethrow reaches the outer
                            // catch, which reports the error and redirects.
                            await transaction.RollbackAsync();
                            throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TempData["ErrorMessage"] = "Unable to reject project progress: " + ex.Message;
                return RedirectToPage();
            }
        }

        /// <summary>
        /// Soft-deletes by setting IsDeleted to 1, so the record drops out of the list, history
        /// writes and approvals, which all filter on IsDeleted = 0. This path has no status check,
        /// no transaction and no history snapshot, and it is gated by the approve permission.
        /// </summary>
        public async Task<IActionResult> OnPostDeleteAsync(long id)
        {
            try
            {
                var canApprove = await _permissionService.HasPermission(HttpContext, "PROJECT_PROGRESS_APPROVE");
                if (!canApprove)
                {
                    return RedirectToPage("/AccessDenied");
                }

                long companyId = GetCompanyId();

                if (companyId <= 0)
                {
                    TempData["ErrorMessage"] =
                        "Company could not be identified.";
                    return RedirectToPage();
                }

                var connStr =
                    _configuration.GetConnectionString("B2BDB");

                if (string.IsNullOrWhiteSpace(connStr))
                {
                    TempData["ErrorMessage"] =
                        "Connection string 'B2BDB' was not found.";
                    return RedirectToPage();
                }

                await using (var connection = new SqlConnection(connStr))
                {
                    await connection.OpenAsync();

                    await using (var command = new SqlCommand(@"
UPDATE dbo.ProjectProgress
SET
    IsDeleted = 1,
    UpdatedAt = SYSUTCDATETIME(),
    UpdatedBy = @UpdatedBy
WHERE
    ProjectProgressId = @ProjectProgressId
    AND CompanyId = @CompanyId
    AND IsDeleted = 0;
",
                        connection))
                    {
                        command.Parameters.Add(
                            "@ProjectProgressId",
                            SqlDbType.BigInt).Value = id;
                        command.Parameters.Add(
                            "@CompanyId",
                            SqlDbType.BigInt).Value = companyId;
                        command.Parameters.Add(
                            "@UpdatedBy",
                            SqlDbType.BigInt).Value = GetUserId();
                        var affected =
                            await command.ExecuteNonQueryAsync();
                        // Zero rows covers a record that does not exist, one from another company,
                        // and one already deleted. All three show the same "not found" message.
                        if (affected == 0)
                        {
                            TempData["ErrorMessage"] =
                                "Project progress was not found.";
                        }
                        else
                        {
                            TempData["SuccessMessage"] =
                                "Project progress deleted successfully.";
                        }
                        return RedirectToPage();
                    }
                }
            }
            catch (Exception ex)
            {
                TempData["ErrorMessage"] =
                    "Unable to delete project progress: " + ex.Message;
                return RedirectToPage();
            }
        }

        /// <summary>
        /// Any size outside the allowed set falls back to 10. A request for 37 rows gets 10, and so
        /// does 0.
        /// </summary>
        private static int NormalizePageSize(int pageSize)
        {
            return pageSize switch
            {
                10 or 25 or 50 or 100 => pageSize,
                _ => 10
            };
        }

        /// <summary>
        /// Tries three spellings of the company claim in order, and the first one present wins. A
        /// missing or non-numeric value returns 0, which every handler treats as "company could not
        /// be identified".
        /// </summary>
        private long GetCompanyId()
        {
            var value =
                User.FindFirst("CompanyId")?.Value
                ?? User.FindFirst("CompanyID")?.Value
                ?? User.FindFirst("companyId")?.Value;

            return long.TryParse(value, out var companyId)
                ? companyId
                : 0;
        }
        /// <summary>
        /// Prefers the standard NameIdentifier claim, then two custom spellings. It returns 0 when
        /// none of them parses as a number.
        /// </summary>
        private long GetUserId()
        {
            var value =
                User.FindFirst(
                    System.Security.Claims.ClaimTypes.NameIdentifier)?.Value
                ?? User.FindFirst("UserId")?.Value
                ?? User.FindFirst("UserID")?.Value;

            return long.TryParse(value, out var userId)
                ? userId
                : 0;
        }
        /// <summary>
        /// One list row. The three project and site names stay null when their join found no match,
        /// so the view has to handle them missing.
        /// </summary>
        public class ProjectProgressRow
        {
            public long ProjectProgressId { get; set; }
            public string ProgressNo { get; set; } = "";
            public long? ProjectId { get; set; }
            public long? ProjectSiteId { get; set; }
            public DateTime ProgressDate { get; set; }
            /// <summary>
            /// Nullable, so a record with no percent stays null here rather than showing as 0.
            /// </summary>
            public decimal? OverallProgressPercent { get; set; }
            public string Status { get; set; } = "DRAFT";
            public string? Remarks { get; set; }
            public string? ProjectName { get; set; }
            public string? ProjectCode { get; set; }
            public string? ProjectSiteName { get; set; }
        }
        /// <summary>
        /// One history snapshot as read by OnGetHistoryAsync. It carries both site name and site
        /// code, while the list row carries only the site name.
        /// </summary>
        public class ProgressHistoryRow
        {
            public long ProjectProgressHistoryId { get; set; }
            public long ProjectProgressId { get; set; }
            public DateTime ProgressDate { get; set; }
            /// <summary>
            /// Not nullable: the history reader maps a NULL percent to 0, so "no value" and "zero"
            /// look the same here.
            /// </summary>
            public decimal OverallProgress { get; set; }
            public string? Remarks { get; set; }
            public DateTime ChangedAt { get; set; }
            /// <summary>
            /// Null when the snapshot was written without a user id, which the approve path does
            /// when the user claim gives 0.
            /// </summary>
            public long? ChangedBy { get; set; }
            public string? ProjectName { get; set; }
            public string? ProjectCode { get; set; }
            public string? SiteName { get; set; }
            public string? SiteCode { get; set; }
            public string ProgressNo { get; set; } = "";
            public string Status { get; set; } = "";
        }
    }
}
