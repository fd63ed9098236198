/*
 * Records construction progress against a project's bill of quantities (BOQ) and saves each entry
 * as one header row plus one item row per selected BOQ line. The GET handler fills the project and
 * site dropdowns, and two JSON handlers return a project's sites and its BOQ lines together with
 * the quantity already reported for each line. On post, the header and rows are checked, each
 * selected line is re-read from the database inside one transaction, and its completed quantity is
 * limited to what remains of its planned quantity. Per-line cumulative percentages are then
 * computed, and the overall percentage is weighted by BOQ amount across every line of the project.
 * The header, a sequence-based progress number and the item rows are written and committed
 * together, or rolled back.
 */
using System.Data;
using System.Security.Claims;
using TalriVan.Pages;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Construction.ProjectProgress
{
    /// <summary>
    /// Razor page model for a new progress entry. All database access opens its own SqlConnection
    /// from the "B2BDB" connection string, and every query filters by the company resolved from the
    /// current user.
    /// </summary>
    public class CreateModel : PageModel
    {
        /// <summary>
        /// Injected configuration, read only to resolve the connection string on each access.
        /// </summary>
        private readonly IConfiguration _configuration;

        public CreateModel(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        [BindProperty]
        public long? ProjectId { get; set; }

        [BindProperty]
        public long? ProjectSiteId { get; set; }

        /// <summary>
        /// Starts as today's date; the post handler compares it with default(DateTime) to detect a
        /// missing date.
        /// </summary>
        [BindProperty]
        public DateTime ProgressDate { get; set; } = DateTime.Today;

        /// <summary>
        /// Bound, but the post handler replaces any posted value with a figure computed on the
        /// server before it is saved.
        /// </summary>
        [BindProperty]
        public decimal OverallProgressPercent { get; set; } = 0;

        /// <summary>
        /// Header status; a blank posted value is reset to "DRAFT" before insert.
        /// </summary>
        [BindProperty]
        public string Status { get; set; } = "DRAFT";

        [BindProperty]
        public string? Remarks { get; set; }

        /// <summary>
        /// Rows posted from the form. On post, rows without a BOQLineId are dropped, and the rest
        /// are enriched with values read from the database before insert.
        /// </summary>
        [BindProperty]
        public List<ProgressItemModel> Items { get; set; } = new();

        /// <summary>
        /// Not bound, so it is empty on every request until LoadProjectsAsync rebuilds it; every
        /// path that returns Page() after the company is known reloads it first.
        /// </summary>
        public List<SelectListItem> ProjectOptions { get; set; } = new();

        public List<SelectListItem> ProjectSiteOptions { get; set; } = new();
        /// <summary>
        /// Evaluated on each use, so a missing "B2BDB" entry throws InvalidOperationException at
        /// the first query instead of at construction.
        /// </summary>
        private string ConnectionString =>
            _configuration.GetConnectionString("B2BDB")
            ?? throw new InvalidOperationException("Connection string 'B2BDB' was not found.");

        /// <summary>
        /// Initial render: resets the header defaults and loads the dropdowns. Site options are
        /// loaded only when a ProjectId arrived with the request.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {
            var companyId = GetCompanyId();

            // GetCompanyId returns 0 when neither a claim nor the session holds a numeric company
            // id. The page is then shown with an error and with no options loaded.
            if (companyId <= 0)
            {
                ModelState.AddModelError(string.Empty, "Company could not be identified.");
                return Page();
            }

            ProgressDate = DateTime.Today;
            Status = "DRAFT";
            OverallProgressPercent = 0;

            await LoadProjectsAsync(companyId);

            if (ProjectId.HasValue)
            {
                await LoadProjectSitesAsync(companyId, ProjectId.Value);
            }

            return Page();
        }

        /// <summary>
        /// JSON handler returning the project's PLANNING or ACTIVE sites as objects with value and
        /// text fields. A missing company or a non-positive project id yields an empty array, not
        /// an error.
        /// </summary>
        public async Task<IActionResult> OnGetProjectSitesAsync(long projectId)
        {
            var companyId = GetCompanyId();

            if (companyId <= 0 || projectId <= 0)
            {
                return new JsonResult(Array.Empty<object>());
            }

            var sites = new List<object>();

            await using var connection = new SqlConnection(ConnectionString);
            await connection.OpenAsync();

            // Same filter and ordering as LoadProjectSitesAsync, so the JSON list matches the
            // server-rendered dropdown.
            const string sql = @"SELECT
    ProjectSiteId,
    SiteCode,
    SiteName
FROM dbo.ProjectSites
WHERE CompanyId = @CompanyId
  AND ProjectId = @ProjectId
  AND ISNULL(IsDeleted, 0) = 0
  AND UPPER(ISNULL(Status, '')) IN ('PLANNING', 'ACTIVE')
ORDER BY ProjectSiteId DESC;";

            await using var command = new SqlCommand(sql, connection);

            command.Parameters.Add("@CompanyId", SqlDbType.BigInt).Value = companyId;
            command.Parameters.Add("@ProjectId", SqlDbType.BigInt).Value = projectId;

            await using var reader = await command.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                var projectSiteId = reader.GetInt64(reader.GetOrdinal("ProjectSiteId"));
                var siteCode = reader["SiteCode"]?.ToString() ?? "";
                var siteName = reader["SiteName"]?.ToString() ?? "";

                // The text is "code - name" when a site code exists, for example "S1 - North
                // Yard"; otherwise it is the name alone.
                sites.Add(new
                {
                    value = projectSiteId.ToString(),
                    text = string.IsNullOrWhiteSpace(siteCode)
                        ? siteName
                        : $"{siteCode} - {siteName}"
                });
            }

            return new JsonResult(sites);
        }

        /// <summary>
        /// JSON handler listing the project's active BOQ lines that have a description, with
        /// planned quantity, rate, amount and the total completed quantity already recorded against
        /// each line in all non-deleted progress entries of the project.
        /// </summary>
        public async Task<IActionResult> OnGetProjectBOQItemsAsync(long projectId)
        {
            var companyId = GetCompanyId();

            if (companyId <= 0 || projectId <= 0)
            {
                return new JsonResult(Array.Empty<object>());
            }

            await using var connection = new SqlConnection(ConnectionString);
            await connection.OpenAsync();

            // The correlated subquery sums CompletedQuantity over every non-deleted progress item
            // for the line, and ISNULL turns "no earlier progress" into 0. Rows are ordered by
            // newest header version first, then by line number.
            const string sql = @"SELECT
l.BOQLineId,
l.ItemId,
l.LineNumber,
l.ItemCode,
i.ItemName,
l.Description,
l.UnitOfMeasure,
l.Quantity,
l.UnitRate,
l.Amount,
    ISNULL(
        (
            SELECT SUM(ISNULL(ppi.CompletedQuantity, 0))
            FROM dbo.ProjectProgressItems ppi
            INNER JOIN dbo.ProjectProgress pp
                ON pp.ProjectProgressId = ppi.ProjectProgressId
            WHERE pp.CompanyId = @CompanyId
              AND pp.ProjectId = @ProjectId
              AND ppi.BOQLineId = l.BOQLineId
              AND ISNULL(pp.IsDeleted, 0) = 0
              AND ISNULL(ppi.IsDeleted, 0) = 0
        ),
        0
    ) AS PreviousCumulativeQuantity
FROM dbo.BOQLines l
INNER JOIN dbo.BOQHeaders h
    ON h.BOQId = l.BOQId
LEFT JOIN dbo.Items i
    ON i.ItemId = l.ItemId
   AND i.CompanyId = h.CompanyId
   AND ISNULL(i.IsDeleted, 0) = 0
WHERE h.CompanyId = @CompanyId
  AND h.ProjectId = @ProjectId
  AND ISNULL(h.IsDeleted, 0) = 0
  AND ISNULL(h.IsActive, 1) = 1
  AND ISNULL(l.Description, '') <> ''
ORDER BY
    h.VersionNo DESC,
    h.BOQId DESC,
    l.LineNumber;";

            await using var command = new SqlCommand(sql, connection);

            command.Parameters.Add("@CompanyId", SqlDbType.BigInt).Value = companyId;
            command.Parameters.Add("@ProjectId", SqlDbType.BigInt).Value = projectId;

            var items = new List<object>();

            await using var reader = await command.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                // Nullable columns are mapped explicitly: ItemId becomes null, while ItemCode and
                // UnitOfMeasure become empty strings when the column is DBNull.
                items.Add(new
                {
                    boqLineId = Convert.ToInt64(reader["BOQLineId"]),
                    itemId = reader["ItemId"] == DBNull.Value
        ? (long?)null
        : Convert.ToInt64(reader["ItemId"]),

                    lineNumber = Convert.ToInt32(reader["LineNumber"]),
                    itemCode = reader["ItemCode"] == DBNull.Value
        ? ""
        : reader["ItemCode"]?.ToString(),

                    activity = reader["ItemName"]?.ToString()
               ?? reader["ItemCode"]?.ToString()
               ?? "",

                    description = reader["Description"]?.ToString() ?? "",

                    unit = reader["UnitOfMeasure"] == DBNull.Value
                        ? ""
                        : reader["UnitOfMeasure"]?.ToString(),

                    plannedQuantity = Convert.ToDecimal(reader["Quantity"]),
                    unitRate = Convert.ToDecimal(reader["UnitRate"]),
                    amount = Convert.ToDecimal(reader["Amount"]),
                    previousCumulativeQuantity = Convert.ToDecimal(reader["PreviousCumulativeQuantity"])
                });
            }

            return new JsonResult(items);
        }

        /// <summary>
        /// Save handler. Validation runs in three stages: header fields, posted rows, then a
        /// database re-check of each row inside the transaction. Each stage adds ModelState errors,
        /// and the handler returns the page before writing anything if any error exists.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()
        {
            // Logged-in user validation
            // -------------------------------------------------
            var companyId = GetCompanyId();
            var userId = GetUserId();

            // Without a company no further query can be scoped, so the handler stops here.
            // LoadProjectsAsync only clears the options for a non-positive id.
            if (companyId <= 0)
            {
                ModelState.AddModelError(string.Empty, "Company could not be identified.");
                await LoadProjectsAsync(companyId);
                return Page();
            }

            // -------------------------------------------------
            // Header validation
            // -------------------------------------------------
            if (!ProjectId.HasValue || ProjectId.Value <= 0)
            {
                ModelState.AddModelError(nameof(ProjectId), "Please select a project.");
            }

            if (ProgressDate == default)
            {
                ModelState.AddModelError(nameof(ProgressDate), "Progress date is required.");
            }
            // ProjectSite duplicate validation
            // -------------------------------------------------
            else if (ProjectId.HasValue)
            {
                await using var checkConnection = new SqlConnection(ConnectionString);
                await checkConnection.OpenAsync();

                // Counts non-deleted entries for the same project, site and date. The second OR
                // branch matches "no site" entries, because in SQL a comparison of NULL with NULL
                // is not true.
                const string checkSql = @"SELECT COUNT(1)
FROM dbo.ProjectProgress
WHERE CompanyId = @CompanyId
  AND ProjectId = @ProjectId
  AND (
        (ProjectSiteId = @ProjectSiteId)
        OR
        (ProjectSiteId IS NULL AND @ProjectSiteId IS NULL)
      )
  AND ProgressDate = @ProgressDate
  AND ISNULL(IsDeleted, 0) = 0;";

                await using var checkCommand = new SqlCommand(checkSql, checkConnection);

                checkCommand.Parameters.Add("@CompanyId", SqlDbType.BigInt).Value = companyId;
                checkCommand.Parameters.Add("@ProjectId", SqlDbType.BigInt).Value = ProjectId.Value;

                // A missing site is sent as DBNull so that the IS NULL branch of the query
                // applies.
                checkCommand.Parameters.Add("@ProjectSiteId", SqlDbType.BigInt).Value =
                    (object?)ProjectSiteId ?? DBNull.Value;

                // Only the date part is sent, matching the Date parameter type.
                checkCommand.Parameters.Add("@ProgressDate", SqlDbType.Date).Value = ProgressDate.Date;

                var existingCount = Convert.ToInt32(await checkCommand.ExecuteScalarAsync());

                if (existingCount > 0)
                {
                    ModelState.AddModelError(
                        string.Empty,
                        "Project progress already exists for this Project, Project Site and Progress Date."
                    );
                }

                // Confirms that the posted site belongs to this company and project and is not
                // deleted, so a site id from another project is rejected.
                if (ProjectSiteId.HasValue)
                {
                    const string siteCheckSql = @"SELECT COUNT(1)
FROM dbo.ProjectSites
WHERE ProjectSiteId = @ProjectSiteId
  AND CompanyId = @CompanyId
  AND ProjectId = @ProjectId
  AND ISNULL(IsDeleted, 0) = 0;";

                    await using var siteCheckCommand = new SqlCommand(siteCheckSql, checkConnection);

                    siteCheckCommand.Parameters.Add("@ProjectSiteId", SqlDbType.BigInt).Value = ProjectSiteId.Value;
                    siteCheckCommand.Parameters.Add("@CompanyId", SqlDbType.BigInt).Value = companyId;
                    siteCheckCommand.Parameters.Add("@ProjectId", SqlDbType.BigInt).Value = ProjectId.Value;

                    var siteCount = Convert.ToInt32(await siteCheckCommand.ExecuteScalarAsync());

                    if (siteCount == 0)
                    {
                        ModelState.AddModelError(nameof(ProjectSiteId), "Please select a valid project site.");
                    }
                }
            }

            // Length is counted before trimming, so surrounding whitespace counts toward the
            // 200-character limit.
            if (!string.IsNullOrWhiteSpace(Remarks) && Remarks.Length > 200)
            {
                ModelState.AddModelError(nameof(Remarks), "Remarks cannot exceed 200 characters.");
            }

            if (string.IsNullOrWhiteSpace(Status))
            {
                Status = "DRAFT";
            }

            // -------------------------------------------------
            // Items validation
            // -------------------------------------------------
            Items ??= new List<ProgressItemModel>();

            // Rows without a BOQLineId, for example unticked form rows, are discarded before the
            // empty-list check, so submitting only such rows reports that no activity was
            // selected.
            Items = Items
                .Where(x => x.BOQLineId.HasValue)
                .ToList();

            if (Items.Count == 0)
            {
                ModelState.AddModelError(string.Empty, "Please select at least one BOQ activity.");
            }

            // Collects the accepted line ids. It is used here to reject repeated lines, and later
            // to exclude the posted lines from the project-wide weighting query.
            var selectedBoqLineIds = new HashSet<long>();

            for (var i = 0; i < Items.Count; i++)
            {
                var row = Items[i];

                if (!row.BOQLineId.HasValue || row.BOQLineId.Value <= 0)
                {
                    // Because rows without an id were filtered out above, this error appears here
                    // only for zero or negative ids.
                    ModelState.AddModelError(string.Empty, $"Activity {i + 1}: BOQ item is required.");
                }
                else if (!selectedBoqLineIds.Add(row.BOQLineId.Value))
                {
                    ModelState.AddModelError(string.Empty, $"Activity {i + 1}: The same BOQ item cannot be added more than once.");
                }

                // A null CompletedQuantity makes both comparisons false, so no error is raised;
                // later steps treat it as 0.
                if (row.CompletedQuantity < 0 || row.CompletedQuantity > 999999.99m)
                {
                    ModelState.AddModelError(string.Empty, $"Activity {i + 1}: Completed quantity must be between 0 and 999999.99.");
                }

                // Rejects more than two decimal places: 12.345 rounds to 12.35, which differs, so
                // it fails; 12.30 rounds to itself and passes.
                if (row.CompletedQuantity.HasValue &&
                    decimal.Round(row.CompletedQuantity.Value, 2) != row.CompletedQuantity.Value)
                {
                    ModelState.AddModelError(string.Empty, $"Activity {i + 1}: Completed quantity can have a maximum of 2 decimal places.");
                }

                if (!string.IsNullOrWhiteSpace(row.Remarks) && row.Remarks.Length > 200)
                {
                    ModelState.AddModelError(string.Empty, $"Activity {i + 1}: Remarks cannot exceed 200 characters.");
                }
            }

            // Returns the page before a transaction is opened when the posted data alone is
            // invalid.
            if (!ModelState.IsValid)
            {
                await ReloadDropdownsAsync(companyId);
                return Page();
            }

            await using var connection = new SqlConnection(ConnectionString);
            await connection.OpenAsync();

            // Every later read and write uses this transaction, so quantities and inserts are
            // evaluated and saved as one unit.
            await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync();

            try
            {
                // -------------------------------------------------
                // Validate selected BOQ lines from database + and Completed Quantity cannot exceed remaining permitted quantity
                // -------------------------------------------------
                decimal totalBoqAmount = 0;

                foreach (var row in Items)
                {
                    if (!row.BOQLineId.HasValue)
                    {
                        continue;
                    }

                    // Re-reads the line from an active, non-deleted BOQ of this company and
                    // project, so a line id from another project finds no row. TOP (1) with the
                    // version ordering keeps the first match from the newest header.
                    const string boqSql = @"SELECT TOP (1)
l.BOQLineId,
l.ItemId,
i.ItemName,
l.ItemCode,
l.Description,
l.UnitOfMeasure,
l.Quantity,
l.UnitRate,
l.Amount
FROM dbo.BOQLines l
INNER JOIN dbo.BOQHeaders h
    ON h.BOQId = l.BOQId
LEFT JOIN dbo.Items i
    ON i.ItemId = l.ItemId
   AND i.CompanyId = h.CompanyId
   AND ISNULL(i.IsDeleted, 0) = 0
WHERE l.BOQLineId = @BOQLineId
  AND h.CompanyId = @CompanyId
  AND h.ProjectId = @ProjectId
  AND ISNULL(h.IsDeleted, 0) = 0
  AND ISNULL(h.IsActive, 1) = 1
ORDER BY
    h.VersionNo DESC,
    h.BOQId DESC;";

                    BOQProgressLine? boqLine = null;

                    await using (var boqCommand = new SqlCommand(boqSql, connection, transaction))
                    {
                        boqCommand.Parameters.Add("@BOQLineId", SqlDbType.BigInt).Value = row.BOQLineId.Value;
                        boqCommand.Parameters.Add("@CompanyId", SqlDbType.BigInt).Value = companyId;
                        // ProjectId is known to have a value here because the header validation
                        // above would otherwise have stopped the request.
                        boqCommand.Parameters.Add("@ProjectId", SqlDbType.BigInt).Value = ProjectId!.Value;

                        await using var boqReader = await boqCommand.ExecuteReaderAsync();

                        if (await boqReader.ReadAsync())
                        {
                            boqLine = new BOQProgressLine
                            {
                                BOQLineId = Convert.ToInt64(boqReader["BOQLineId"]),
                                ItemName = boqReader["ItemName"]?.ToString(),
                                Description = boqReader["Description"]?.ToString(),
                                UnitOfMeasure = boqReader["UnitOfMeasure"] == DBNull.Value
                                    ? null
                                    : boqReader["UnitOfMeasure"]?.ToString(),
                                Quantity = Convert.ToDecimal(boqReader["Quantity"]),
                                UnitRate = Convert.ToDecimal(boqReader["UnitRate"]),
                                Amount = Convert.ToDecimal(boqReader["Amount"])
                            };
                        }
                    }

                    // An unknown line adds a general error and skips the row; the transaction is
                    // rolled back after the loop.
                    if (boqLine == null)
                    {
                        ModelState.AddModelError(string.Empty, "One or more selected BOQ activities are invalid.");
                        continue;
                    }

                    // Activity name, description, unit, planned quantity and amount come from the
                    // database row and replace whatever the form posted for them.
                    row.ActivityName = boqLine.ItemName?.Trim();
                    row.Description = boqLine.Description?.Trim();
                    row.UnitOfMeasure = boqLine.UnitOfMeasure?.Trim();
                    row.PlannedQuantity = boqLine.Quantity;
                    row.BOQAmount = boqLine.Amount;

                    //Completed Quantity cannot exceed 'remaining planned quantity

                    decimal previousCumulativeQuantity = 0;

                    // Sums the quantity already completed for this line across all non-deleted
                    // progress entries of the project, read inside the transaction.
                    const string previousProgressSql = @"SELECT
    ISNULL(SUM(ISNULL(ppi.CompletedQuantity, 0)), 0)
FROM dbo.ProjectProgressItems ppi
INNER JOIN dbo.ProjectProgress pp
    ON pp.ProjectProgressId = ppi.ProjectProgressId
WHERE pp.CompanyId = @CompanyId
  AND pp.ProjectId = @ProjectId
  AND ppi.BOQLineId = @BOQLineId
  AND ISNULL(pp.IsDeleted, 0) = 0
  AND ISNULL(ppi.IsDeleted, 0) = 0;";

                    await using (var previousProgressCommand =
                        new SqlCommand(previousProgressSql, connection, transaction))
                    {
                        previousProgressCommand.Parameters.Add("@CompanyId", SqlDbType.BigInt).Value = companyId;
                        previousProgressCommand.Parameters.Add("@ProjectId", SqlDbType.BigInt).Value = ProjectId!.Value;
                        previousProgressCommand.Parameters.Add("@BOQLineId", SqlDbType.BigInt).Value = row.BOQLineId.Value;

                        var previousProgressResult = await previousProgressCommand.ExecuteScalarAsync();

                        previousCumulativeQuantity =
                            previousProgressResult == null || previousProgressResult == DBNull.Value
                                ? 0
                                : Convert.ToDecimal(previousProgressResult);
                    }

                    var completedQty = row.CompletedQuantity ?? 0;
                    // Example: planned 40, previously completed 10, so 30 remains. Posting 35
                    // fails, while posting 30 passes. If earlier progress already exceeds the
                    // plan, the remainder is clamped to 0 and only a completed quantity of 0 is
                    // accepted.
                    var remainingQty = (row.PlannedQuantity ?? 0) - previousCumulativeQuantity;

                    if (remainingQty < 0)
                    {
                        remainingQty = 0;
                    }

                    if (completedQty > remainingQty)
                    {
                        ModelState.AddModelError(
                            string.Empty,
                            $"Activity '{row.ActivityName}': Completed quantity cannot exceed the remaining planned quantity of {remainingQty:0.##}."
                        );

                        // A rejected row keeps no cumulative figures. The error guarantees a
                        // rollback after the loop.
                        continue;
                    }


                    // Cumulative equals previous plus current, rounded to two places with halves
                    // away from zero. With the numbers above, posting 6 gives 16.
                    row.CumulativeQuantity = Math.Round(
                        previousCumulativeQuantity + completedQty,
                        2,
                        MidpointRounding.AwayFromZero
                    );

                    // A line with no planned quantity gets 0 percent rather than a division by
                    // zero. Otherwise, cumulative 16 of planned 40 gives 40.00, capped at 100.
                    if (row.PlannedQuantity.HasValue && row.PlannedQuantity.Value > 0)
                    {
                        row.ProgressPercent = Math.Round(
                            ((row.CumulativeQuantity ?? 0) / row.PlannedQuantity.Value) * 100,
                            2,
                            MidpointRounding.AwayFromZero
                        );

                        if (row.ProgressPercent > 100)
                        {
                            row.ProgressPercent = 100;
                        }
                    }
                    else
                    {
                        row.ProgressPercent = 0;
                    }

                    totalBoqAmount += Math.Max(0, row.BOQAmount);
                }

                // Any error from the database checks rolls back the transaction, which has written
                // nothing yet, and redisplays the form with reloaded options.
                if (!ModelState.IsValid)
                {
                    await transaction.RollbackAsync();
                    await ReloadDropdownsAsync(companyId);
                    return Page();
                }

                // -------------------------------------------------
                // Overall progress is calculated on server side
                // -------------------------------------------------
                decimal calculatedOverall = 0;

                // Lines of the project's BOQ that were not posted keep their recorded progress
                // and still carry their share of the total amount.
                const string projectLinesSql = @"SELECT
    l.BOQLineId,
    l.Quantity,
    l.Amount,
    ISNULL(
        (
            SELECT SUM(ISNULL(ppi.CompletedQuantity, 0))
            FROM dbo.ProjectProgressItems ppi
            INNER JOIN dbo.ProjectProgress pp
                ON pp.ProjectProgressId = ppi.ProjectProgressId
            WHERE pp.CompanyId = @CompanyId
              AND pp.ProjectId = @ProjectId
              AND ppi.BOQLineId = l.BOQLineId
              AND ISNULL(pp.IsDeleted, 0) = 0
              AND ISNULL(ppi.IsDeleted, 0) = 0
        ),
        0
    ) AS PreviousCumulativeQuantity
FROM dbo.BOQLines l
INNER JOIN dbo.BOQHeaders h
    ON h.BOQId = l.BOQId
WHERE h.CompanyId = @CompanyId
  AND h.ProjectId = @ProjectId
  AND ISNULL(h.IsDeleted, 0) = 0
  AND ISNULL(h.IsActive, 1) = 1
  AND ISNULL(l.Description, '') <> '';";

                // Copies the posted rows into a separate list, so adding unposted lines for
                // weighting does not add them to Items, which are the rows inserted below.
                var weightedRows = new List<ProgressItemModel>(Items);

                await using (var projectLinesCommand = new SqlCommand(projectLinesSql, connection, transaction))
                {
                    projectLinesCommand.Parameters.Add("@CompanyId", SqlDbType.BigInt).Value = companyId;
                    projectLinesCommand.Parameters.Add("@ProjectId", SqlDbType.BigInt).Value = ProjectId!.Value;

                    await using var projectLinesReader = await projectLinesCommand.ExecuteReaderAsync();

                    while (await projectLinesReader.ReadAsync())
                    {
                        var lineId = Convert.ToInt64(projectLinesReader["BOQLineId"]);

                        // Posted lines are already in the list with their new cumulative quantity;
                        // adding them again would count their weight twice.
                        if (selectedBoqLineIds.Contains(lineId))
                        {
                            continue;
                        }

                        weightedRows.Add(new ProgressItemModel
                        {
                            BOQLineId = lineId,
                            PlannedQuantity = Convert.ToDecimal(projectLinesReader["Quantity"]),
                            CumulativeQuantity = Convert.ToDecimal(projectLinesReader["PreviousCumulativeQuantity"]),
                            BOQAmount = Convert.ToDecimal(projectLinesReader["Amount"])
                        });
                    }
                }

                // Negative amounts are counted as 0 in the total. When the total is 0, the overall
                // percentage stays 0.
                totalBoqAmount = weightedRows.Sum(x => Math.Max(0, x.BOQAmount));

                if (totalBoqAmount > 0)
                {
                    foreach (var row in weightedRows)
                    {
                        // Lines with no planned quantity add nothing to the weighted sum, although
                        // their amount still forms part of the total.
                        if (!row.PlannedQuantity.HasValue || row.PlannedQuantity.Value <= 0)
                        {
                            continue;
                        }

                        // Each line adds its completion ratio, clamped to 0 through 1, times its
                        // share of the total amount. Example: amounts 1000 and 3000 with ratios
                        // 0.5 and 0.2 give 0.5 × 0.25 + 0.2 × 0.75 = 0.275, stored as 27.50.
                        var activityRatio = (row.CumulativeQuantity ?? 0) / row.PlannedQuantity.Value;

                        if (activityRatio < 0) activityRatio = 0;
                        if (activityRatio > 1) activityRatio = 1;

                        var boqWeight = row.BOQAmount / totalBoqAmount;

                        calculatedOverall += activityRatio * boqWeight;
                    }
                }

                OverallProgressPercent = Math.Round(
                    calculatedOverall * 100,
                    2,
                    MidpointRounding.AwayFromZero
                );

                // Caps the result at 100, which also fits the decimal(5,2) header parameter.
                if (OverallProgressPercent > 100)
                {
                    OverallProgressPercent = 100;
                }

                // -------------------------------------------------
                // Insert parent
                // -------------------------------------------------
                var progressNo = await GenerateProgressNoAsync(connection, transaction, companyId);

                // OUTPUT INSERTED.ProjectProgressId returns the new key as the scalar result, and
                // the item rows below use it as their foreign key. CreatedAt is set by the server
                // in UTC.
                const string insertHeaderSql = @"INSERT INTO dbo.ProjectProgress
(
    CompanyId,
    ProjectId,
    ProjectSiteId,
    ProgressNo,
    ProgressDate,
    OverallProgressPercent,
    Status,
    Remarks,
    CreatedAt,
    CreatedBy,
    IsDeleted
)
OUTPUT INSERTED.ProjectProgressId
VALUES
(
    @CompanyId,
    @ProjectId,
    @ProjectSiteId,
    @ProgressNo,
    @ProgressDate,
    @OverallProgressPercent,
    @Status,
    @Remarks,
    SYSUTCDATETIME(),
    @CreatedBy,
    0
);";

                await using var headerCommand = new SqlCommand(insertHeaderSql, connection, transaction);

                headerCommand.Parameters.Add("@CompanyId", SqlDbType.BigInt).Value = companyId;
                headerCommand.Parameters.Add("@ProjectId", SqlDbType.BigInt).Value = ProjectId!.Value;
                headerCommand.Parameters.Add("@ProjectSiteId", SqlDbType.BigInt).Value =
                    (object?)ProjectSiteId ?? DBNull.Value;
                // Remarks are trimmed and sent as NULL when blank; CreatedBy is NULL when no
                // numeric user id was found.
                headerCommand.Parameters.Add("@ProgressNo", SqlDbType.NVarChar, 50).Value = progressNo;
                headerCommand.Parameters.Add("@ProgressDate", SqlDbType.Date).Value = ProgressDate.Date;

                var pHeaderOverall = headerCommand.Parameters.Add("@OverallProgressPercent", SqlDbType.Decimal);
                pHeaderOverall.Precision = 5;
                pHeaderOverall.Scale = 2;
                pHeaderOverall.Value = OverallProgressPercent;

                headerCommand.Parameters.Add("@Status", SqlDbType.NVarChar, 30).Value = Status;
                headerCommand.Parameters.Add("@Remarks", SqlDbType.NVarChar, 1000).Value =
                    string.IsNullOrWhiteSpace(Remarks) ? DBNull.Value : Remarks.Trim();
                headerCommand.Parameters.Add("@CreatedBy", SqlDbType.BigInt).Value =
                    userId > 0 ? userId : DBNull.Value;

                // The returned identity links every child row written in the loop below to this
                // header.
                var projectProgressId = Convert.ToInt64(await headerCommand.ExecuteScalarAsync());

                // -------------------------------------------------
                // Insert child rows
                // -------------------------------------------------
                foreach (var row in Items)
                {
                    const string insertItemSql = @"INSERT INTO dbo.ProjectProgressItems
(
    ProjectProgressId,
    BOQLineId,
    ActivityName,
    Description,
    UnitOfMeasure,
    PlannedQuantity,
    CompletedQuantity,
    CumulativeQuantity,
    ProgressPercent,
    Status,
    Remarks,
    CreatedAt,
    CreatedBy,
    IsDeleted
)
VALUES
(
    @ProjectProgressId,
    @BOQLineId,
    @ActivityName,
    @Description,
    @UnitOfMeasure,
    @PlannedQuantity,
    @CompletedQuantity,
    @CumulativeQuantity,
    @ProgressPercent,
    @Status,
    @Remarks,
    SYSUTCDATETIME(),
    @CreatedBy,
    0
);";

                    await using var itemCommand = new SqlCommand(insertItemSql, connection, transaction);

                    itemCommand.Parameters.Add("@ProjectProgressId", SqlDbType.BigInt).Value = projectProgressId;
                    itemCommand.Parameters.Add("@BOQLineId", SqlDbType.BigInt).Value = row.BOQLineId!.Value;
                    itemCommand.Parameters.Add("@ActivityName", SqlDbType.NVarChar, 200).Value = row.ActivityName!.Trim();

                    itemCommand.Parameters.Add("@Description", SqlDbType.NVarChar, 1000).Value =
                        string.IsNullOrWhiteSpace(row.Description) ? DBNull.Value : row.Description.Trim();

                    itemCommand.Parameters.Add("@UnitOfMeasure", SqlDbType.NVarChar, 30).Value =
                        string.IsNullOrWhiteSpace(row.UnitOfMeasure) ? DBNull.Value : row.UnitOfMeasure.Trim();

                    // Quantities and percentages go through AddDecimal, which fixes decimal(18,2)
                    // and rounds to two places; a null value is stored as 0.
                    AddDecimal(itemCommand, "@PlannedQuantity", row.PlannedQuantity ?? 0);
                    AddDecimal(itemCommand, "@CompletedQuantity", row.CompletedQuantity ?? 0);
                    AddDecimal(itemCommand, "@CumulativeQuantity", row.CumulativeQuantity ?? 0);
                    AddDecimal(itemCommand, "@ProgressPercent", row.ProgressPercent ?? 0);

                    // A blank row status falls back to "IN_PROGRESS", the same default
                    // ProgressItemModel uses.
                    itemCommand.Parameters.Add("@Status", SqlDbType.NVarChar, 30).Value =
                        string.IsNullOrWhiteSpace(row.Status) ? "IN_PROGRESS" : row.Status;

                    itemCommand.Parameters.Add("@Remarks", SqlDbType.NVarChar, 500).Value =
                        string.IsNullOrWhiteSpace(row.Remarks) ? DBNull.Value : row.Remarks.Trim();

                    itemCommand.Parameters.Add("@CreatedBy", SqlDbType.BigInt).Value =
                        userId > 0 ? userId : DBNull.Value;

                    await itemCommand.ExecuteNonQueryAsync();
                }

                // The header and all item rows become visible together only at commit.
                await transaction.CommitAsync();

                // Redirects to the index page with saved=1 instead of rendering the form again.
                return RedirectToPage("./Index", new { saved = 1 });
            }
            catch (Exception ex)
            {
                // Any failure in the transactional block undoes every insert made so far, then the
                // form is shown again with the message and reloaded options.
                await transaction.RollbackAsync();

                ModelState.AddModelError(
                    string.Empty,
                    "Unable to save project progress: " + ex.Message
                );

                await ReloadDropdownsAsync(companyId);
                return Page();
            }
        }

        /// <summary>
        /// Rebuilds both dropdowns after a failed post, because non-bound option lists are empty on
        /// every new request.
        /// </summary>
        private async Task ReloadDropdownsAsync(long companyId)
        {
            await LoadProjectsAsync(companyId);

            if (ProjectId.HasValue)
            {
                await LoadProjectSitesAsync(companyId, ProjectId.Value);
            }
        }
        /// <summary>
        /// Clears the list first, so a non-positive company id leaves the dropdown empty instead of
        /// keeping stale entries.
        /// </summary>
        private async Task LoadProjectsAsync(long companyId)
        {
            ProjectOptions = new List<SelectListItem>();

            if (companyId <= 0)
            {
                return;
            }

            await using var connection = new SqlConnection(ConnectionString);
            await connection.OpenAsync();

            // Only non-deleted projects whose status, compared case-insensitively, is PLANNING or
            // ACTIVE are offered, newest id first.
            const string sql = @"SELECT
    ProjectId,
    ProjectCode,
    ProjectName
FROM dbo.Projects
WHERE CompanyId = @CompanyId
  AND ISNULL(IsDeleted, 0) = 0
  AND UPPER(ISNULL(Status, '')) IN ('PLANNING', 'ACTIVE')
ORDER BY ProjectId DESC;";

            await using var command = new SqlCommand(sql, connection);

            command.Parameters.Add("@CompanyId", SqlDbType.BigInt).Value = companyId;

            await using var reader = await command.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                var projectId = reader.GetInt64(reader.GetOrdinal("ProjectId"));
                var projectCode = reader["ProjectCode"]?.ToString() ?? "";
                var projectName = reader["ProjectName"]?.ToString() ?? "";

                // Shown as "code - name", or as the name alone when the code is blank.
                ProjectOptions.Add(new SelectListItem
                {
                    Value = projectId.ToString(),
                    Text = string.IsNullOrWhiteSpace(projectCode)
                        ? projectName
                        : $"{projectCode} - {projectName}"
                });
            }
        }

        /// <summary>
        /// Server-side twin of OnGetProjectSitesAsync. It fills ProjectSiteOptions instead of
        /// returning JSON, and it empties the list for invalid ids.
        /// </summary>
        private async Task LoadProjectSitesAsync(long companyId, long projectId)
        {
            ProjectSiteOptions = new List<SelectListItem>();

            if (companyId <= 0 || projectId <= 0)
            {
                return;
            }

            await using var connection = new SqlConnection(ConnectionString);
            await connection.OpenAsync();

            const string sql = @"SELECT
    ProjectSiteId,
    SiteCode,
    SiteName
FROM dbo.ProjectSites
WHERE CompanyId = @CompanyId
  AND ProjectId = @ProjectId
  AND ISNULL(IsDeleted, 0) = 0
  AND UPPER(ISNULL(Status, '')) IN ('PLANNING', 'ACTIVE')
ORDER BY ProjectSiteId DESC;";

            await using var command = new SqlCommand(sql, connection);

            command.Parameters.Add("@CompanyId", SqlDbType.BigInt).Value = companyId;
            command.Parameters.Add("@ProjectId", SqlDbType.BigInt).Value = projectId;

            await using var reader = await command.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                var projectSiteId = reader.GetInt64(reader.GetOrdinal("ProjectSiteId"));
                var siteCode = reader["SiteCode"]?.ToString() ?? "";
                var siteName = reader["SiteName"]?.ToString() ?? "";

                ProjectSiteOptions.Add(new SelectListItem
                {
                    Value = projectSiteId.ToString(),
                    Text = string.IsNullOrWhiteSpace(siteCode)
                        ? siteName
                        : $"{siteCode} - {siteName}"
                });
            }
        }
        /// <summary>
        /// Takes the next value of dbo.Seq_ProjectProgressNo and formats it to nine digits with a
        /// "PPR-" prefix, so 42 becomes "PPR-000000042".
        /// </summary>
        private async Task<string> GenerateProgressNoAsync(SqlConnection connection, SqlTransaction transaction, long companyId)
        {
            const string sql = @"SELECT NEXT VALUE FOR dbo.Seq_ProjectProgressNo;";

            await using var command = new SqlCommand(sql, connection, transaction);

            var nextValue = await command.ExecuteScalarAsync();
            var numericNo = Convert.ToInt64(nextValue);

            return $"PPR-{numericNo:000000000}";
        }
        /// <summary>
        /// Adds a decimal(18,2) parameter rounded away from zero at the midpoint, so 2.345 is sent
        /// as 2.35 and -2.345 as -2.35.
        /// </summary>
        private static void AddDecimal(SqlCommand command, string name, decimal value)
        {
            var p = command.Parameters.Add(name, SqlDbType.Decimal);
            p.Precision = 18;
            p.Scale = 2;
            p.Value = Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }
        /// <summary>
        /// Looks for the company id in the "CompanyId", "CompanyID" and group SID claims, in that
        /// order, then in the "CompanyId" session value. A claim that does not parse as a number
        /// falls through to the session, and 0 means not found.
        /// </summary>
        private long GetCompanyId()
        {
            var companyClaim =
                User.FindFirst("CompanyId") ??
                User.FindFirst("CompanyID") ??
                User.FindFirst(ClaimTypes.GroupSid);

            if (companyClaim != null && long.TryParse(companyClaim.Value, out var companyId))
            {
                return companyId;
            }

            var sessionCompanyId = HttpContext.Session.GetString("CompanyId");

            if (long.TryParse(sessionCompanyId, out companyId))
            {
                return companyId;
            }

            return 0;
        }

        /// <summary>
        /// Checks the name identifier claim first, then "UserId" and "UserID". It returns 0 when
        /// none parses as a number, and the inserts then store CreatedBy as NULL.
        /// </summary>
        private long GetUserId()
        {
            var userClaim =
                User.FindFirst(ClaimTypes.NameIdentifier) ??
                User.FindFirst("UserId") ??
                User.FindFirst("UserID");

            if (userClaim != null && long.TryParse(userClaim.Value, out var userId))
            {
                return userId;
            }

            return 0;
        }
        /// <summary>
        /// Holds one posted progress row. BOQLineId, CompletedQuantity, Status and Remarks come
        /// from the form; the other values are filled on the server from the BOQ and from earlier
        /// progress before insert.
        /// </summary>
        public class ProgressItemModel
        {
            public long? BOQLineId { get; set; }
            public string? ActivityName { get; set; }
            public string? Description { get; set; }
            public string? UnitOfMeasure { get; set; }
            public decimal? PlannedQuantity { get; set; }
            public decimal? CompletedQuantity { get; set; }
            /// <summary>
            /// Previous completed quantity plus this row's, set during the database checks and used
            /// both in the item insert and in the overall weighting.
            /// </summary>
            public decimal? CumulativeQuantity { get; set; }
            public decimal? ProgressPercent { get; set; }
            /// <summary>
            /// Non-nullable because it serves as the weight in the overall percentage; rows added
            /// only for weighting carry the line amount here.
            /// </summary>
            public decimal BOQAmount { get; set; }
            public string Status { get; set; } = "IN_PROGRESS";
            public string? Remarks { get; set; }
        }

        /// <summary>
        /// Holds the values read back for one BOQ line during the post checks. Its fields are
        /// copied into the matching ProgressItemModel, and UnitRate is read but not copied.
        /// </summary>
        public class BOQProgressLine
        {
            public long BOQLineId { get; set; }
            public string? ItemName { get; set; }
            public string? Description { get; set; }
            public string? UnitOfMeasure { get; set; }
            public decimal Quantity { get; set; }
            public decimal UnitRate { get; set; }
            public decimal Amount { get; set; }
        }
    }
}
