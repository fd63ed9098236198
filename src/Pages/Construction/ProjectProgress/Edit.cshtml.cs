/*
 * Loads one project progress report of the signed-in company for editing, saves the edits, and
 * moves a draft report to submitted. A GET reads the header and its item rows through
 * LoadProgressAsync, then fills the project and site drop-downs. A normal POST re-reads the stored
 * status, rebuilds every item's figures from the project's BOQ line and from other reports'
 * completed quantities, and recomputes the amount-weighted overall percent. Inside one transaction
 * it then updates the header, writes a history row, soft-deletes the old items and inserts the
 * posted ones. The Submit handler changes the status with one guarded UPDATE and logs a history
 * row.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Construction.ProjectProgress
{
    /// <summary>
    /// Page model whose properties carry the report header and its item rows between the form and
    /// the database. The GET path fills them from the store and the POST paths read them back from
    /// the form.
    /// </summary>
    public class EditModel : PageModel
    {
        /// <summary>
        /// Used only to resolve the connection string on each database call.
        /// </summary>
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Not bound. It is filled from the header row on GET, and on a save it is re-read from the
        /// database so the history row gets the stored number.
        /// </summary>
        public string ProgressNo { get; set; } = "";

        /// <summary>
        /// Bound, but a save replaces it with the status read from the database before anything is
        /// written. A posted value therefore never reaches the header. It keeps this default only
        /// until LoadProgressAsync runs.
        /// </summary>
        [BindProperty]
        public string Status { get; set; } = "IN_PROGRESS";

        /// <summary>
        /// Not bound, so it is empty after every post. It is rebuilt by LoadProjectsAsync each time
        /// the page is re-rendered.
        /// </summary>
        public List<SelectListItem> ProjectOptions { get; set; } = [];

        /// <summary>
        /// Rebuilt by LoadProjectSitesAsync only when a project is selected, so it stays empty
        /// while ProjectId is null.
        /// </summary>
        public List<SelectListItem> ProjectSiteOptions { get; set; } = [];

        /// <summary>
        /// Bound from the form. On a save, every derived field is overwritten from the BOQ and from
        /// other reports. Only BOQLineId, CompletedQuantity, Status and Remarks come from the form
        /// into the inserted rows.
        /// </summary>
        [BindProperty]
        public List<ProgressItemModel> Items { get; set; } = [];

        public EditModel(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Resolved on every access and throws InvalidOperationException when the B2BDB entry is
        /// missing. Both POST handlers build their connection before their try block, so that
        /// exception is not turned into a page message.
        /// </summary>
        private string ConnectionString =>
            _configuration.GetConnectionString("B2BDB")
            ?? throw new InvalidOperationException(
                "Connection string 'B2BDB' was not found in appsettings.json.");

        /// <summary>
        /// SupportsGet lets it bind on GET as well as from the posted form. OnGetAsync also sets it
        /// from its id argument, and both POST handlers depend on the form posting it back.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long ProjectProgressId { get; set; }

        /// <summary>
        /// Nullable so that an unselected drop-down binds as null. A save requires a value greater
        /// than zero.
        /// </summary>
        [BindProperty]
        public long? ProjectId { get; set; }

        [BindProperty]
        public long? ProjectSiteId { get; set; }

        /// <summary>
        /// A value equal to default(DateTime) means nothing usable was posted. Only the date part
        /// is stored.
        /// </summary>
        [BindProperty]
        public DateTime ProgressDate { get; set; }

        /// <summary>
        /// Bound, but never trusted. GET computes it from the loaded items, and a save recomputes
        /// it before writing. The posted value only shows on a re-render that fails before that
        /// point.
        /// </summary>
        [BindProperty]
        public decimal OverallProgressPercent { get; set; }

        /// <summary>
        /// Limited to 200 characters to match the NVarChar(200) parameters. It is trimmed on save,
        /// and an empty or whitespace value is stored as NULL.
        /// </summary>
        [BindProperty]
        public string? Remarks { get; set; }

        /// <summary>
        /// Runs in this order: id check, company check, header and item load, status gate, then the
        /// drop-downs. Each failing step returns early so that later queries are skipped.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(long id)
        {
            ProjectProgressId = id;

            // A missing or non-positive id has nothing to load, so the user goes back to the list
            // instead of getting an error page.
            if (ProjectProgressId <= 0)
            {
                return RedirectToPage("./Index");
            }

            // Returns 0 when neither claims nor session hold a numeric company id. The page is
            // then shown with only the error and no options.
            var companyId = GetCompanyId();

            if (companyId <= 0)
            {
                ModelState.AddModelError(
                    string.Empty,
                    "Company could not be identified.");

                return Page();
            }

            // Fills the header properties and Items as a side effect. It returns false only when
            // no non-deleted header row matches both the id and the company, which gives a 404.
            var found = await LoadProgressAsync(
                companyId,
                ProjectProgressId);

            if (!found)
            {
                return NotFound();
            }

            // Only DRAFT or APPROVED reports open the form, compared case-insensitively. Any other
            // stored value, SUBMITTED included, sends the user back to the list.
            if (!string.Equals(
                    Status,
                    "DRAFT",
                    StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(
                    Status,
                    "APPROVED",
                    StringComparison.OrdinalIgnoreCase))
            {
                return RedirectToPage("./Index");
            }

            // Loaded after the status check, so redirected requests skip these queries. Sites
            // depend on the project read from the header.
            await LoadProjectsAsync(companyId);

            if (ProjectId.HasValue)
            {
                await LoadProjectSitesAsync(
                    companyId,
                    ProjectId.Value);
            }

            return Page();
        }

        /// <summary>
        /// Validates the posted header, then does everything else in one transaction. That covers
        /// the stored-status check, per-item BOQ and quantity checks, the overall percent, the
        /// header update, the history insert, and the soft-delete and re-insert of items. Nothing
        /// is committed unless every check passes and every write succeeds.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()
        {
            // Both ids come from the current user. A user id of 0 is written as NULL in the audit
            // columns below.
            var companyId = GetCompanyId();
            var userId = GetUserId();

            if (companyId <= 0)
            {
                ModelState.AddModelError(
                    string.Empty,
                    "Company could not be identified.");

                // With a company id of 0, LoadProjectsAsync returns an empty list, so this only
                // resets the options.
                await LoadProjectsAsync(companyId);

                return Page();
            }

            // Comes from the form through BindProperty, so a form that does not post it back fails
            // here.
            if (ProjectProgressId <= 0)
            {
                ModelState.AddModelError(
                    string.Empty,
                    "Invalid Project Progress.");

                return Page();
            }

            // Errors are collected rather than returned one by one, so a single re-render shows
            // every header problem together with any model-binding errors already in ModelState.
            if (!ProjectId.HasValue || ProjectId.Value <= 0)
            {
                ModelState.AddModelError(
                    nameof(ProjectId),
                    "Please select a project.");
            }

            if (ProgressDate == default)
            {
                ModelState.AddModelError(
                    nameof(ProgressDate),
                    "Progress date is required.");
            }

            // Uses the same 200-character limit as the @Remarks parameter size below.
            if (!string.IsNullOrWhiteSpace(Remarks) &&
                Remarks.Length > 200)
            {
                ModelState.AddModelError(
                    nameof(Remarks),
                    "Remarks cannot exceed 200 characters.");
            }

            // Only shows up if validation fails before the database step. On the save path, the
            // stored status replaces it.
            if (string.IsNullOrWhiteSpace(Status))
            {
                Status = "DRAFT";
            }

            // Binding can leave the list null when no rows are posted. This guard lets the count
            // check and the item loop run safely.
            if (Items == null)
            {
                Items = new List<ProgressItemModel>();
            }

            if (Items.Count == 0)
            {
                ModelState.AddModelError(
                    string.Empty,
                    "Please add at least one progress activity.");
            }

            // Returns before any connection is opened. Passing this check guarantees ProjectId has
            // a value, which the ProjectId! uses below rely on.
            if (!ModelState.IsValid)
            {
                await LoadProjectsAsync(companyId);

                if (ProjectId.HasValue)
                {
                    await LoadProjectSitesAsync(
                        companyId,
                        ProjectId.Value);
                }

                return Page();
            }

            // One connection and one transaction serve every read and write. The BOQ checks, the
            // other-report sums and the writes therefore run inside the same transaction, and a
            // failure at any step can roll all of them back. Each SqlCommand must be given the
            // transaction, because SqlClient rejects commands on a connection with a pending local
            // transaction otherwise.
            await using var connection = new SqlConnection(
                ConnectionString);

            await connection.OpenAsync();

            await using var transaction =
                await connection.BeginTransactionAsync();

            try
            {
                // Reads the stored status inside the transaction before any write. A missing,
                // soft-deleted or other-company report is stopped here, and so is a SUBMITTED one.
                await using var statusCommand =
                    new SqlCommand(
                    @"SELECT Status
FROM dbo.ProjectProgress
WHERE ProjectProgressId = @ProjectProgressId
  AND CompanyId = @CompanyId
  AND ISNULL(IsDeleted, 0) = 0;",
                    connection,
                    (SqlTransaction)transaction);

                statusCommand.Parameters
                    .Add("@ProjectProgressId",
                         System.Data.SqlDbType.BigInt)
                    .Value = ProjectProgressId;

                statusCommand.Parameters
                    .Add("@CompanyId",
                         System.Data.SqlDbType.BigInt)
                    .Value = companyId;

                // ExecuteScalarAsync returns null when no row matches, and a NULL column becomes
                // an empty string through ToString. Both cases fall into the not-found branch.
                var currentStatus =
                    (await statusCommand.ExecuteScalarAsync())
                    ?.ToString();

                if (string.IsNullOrWhiteSpace(currentStatus))
                {
                    await transaction.RollbackAsync();

                    return NotFound();
                }

                // Case-insensitive, so "submitted" in any casing also blocks the edit. The
                // transaction is rolled back although nothing has been written yet, which ends it
                // before the redirect.
                if (string.Equals(
                        currentStatus,
                        "SUBMITTED",
                        StringComparison.OrdinalIgnoreCase))
                {
                    await transaction.RollbackAsync();

                    TempData["ErrorMessage"] =
                        "Submitted Project Progress cannot be edited.";

                    return RedirectToPage("./Index");
                }

                // Keeps the stored status, so an edit never changes a report's status. The header
                // update and the history row both write this value.
                Status = currentStatus;

                // Serves two jobs. It rejects a BOQ line posted twice in this report, and after
                // the loop it excludes the posted lines from the unposted-lines pass so no line is
                // counted twice.
                var usedBoqLines = new HashSet<long>();

                // Overall percent = sum(item percent × BOQ amount) / sum(BOQ amount). For example,
                // lines worth 1000 at 50% and 3000 at 10% give (50000 + 30000) / 4000 = 20%.
                decimal overallBoqAmount = 0m;
                decimal overallWeightedProgress = 0m;

                // Each failing check adds an error and moves to the next row, so one re-render
                // reports every bad row. Activity numbers in the messages are 1-based row
                // positions in the posted list.
                for (var index = 0; index < Items.Count; index++)
                {
                    var item = Items[index];

                    // Rows with no BOQ line or a non-positive id cannot be looked up, so they are
                    // reported and skipped.
                    if (item.BOQLineId == null ||
                        item.BOQLineId.Value <= 0)
                    {
                        ModelState.AddModelError(
                            string.Empty,
                            $"Activity {index + 1}: BOQ activity could not be identified.");

                        continue;
                    }

                    // HashSet.Add returns false for a repeat, so the first occurrence is kept and
                    // later ones are reported. For example, rows 1 and 3 with the same line id
                    // give "Activity 3: Duplicate BOQ activity."
                    if (!usedBoqLines.Add(item.BOQLineId.Value))
                    {
                        ModelState.AddModelError(
                            string.Empty,
                            $"Activity {index + 1}: Duplicate BOQ activity.");

                        continue;
                    }

                    // A negative quantity is rejected before any lookup, so it never reduces the
                    // cumulative total.
                    if (item.CompletedQuantity < 0)
                    {
                        ModelState.AddModelError(
                            string.Empty,
                            $"Activity {index + 1}: Completed quantity cannot be negative.");

                        continue;
                    }

                    // Too-long remarks add an error but do not skip the row. Its quantities are
                    // still checked and still counted toward the overall percent.
                    if (!string.IsNullOrWhiteSpace(item.Remarks) &&
                        item.Remarks.Length > 200)
                    {
                        ModelState.AddModelError(
                            string.Empty,
                            $"Activity {index + 1}: Remarks cannot exceed 200 characters.");
                    }

                    // Stays null when the posted line id is not on an active, non-deleted BOQ of
                    // this company and project. The TOP (1) query takes the newest VersionNo, then
                    // the highest BOQId.
                    BOQProgressLine? boq = null;

                    await using (var boqCommand = new SqlCommand(
                        @"SELECT TOP (1)
    l.BOQLineId,
    l.Description,
    l.UnitOfMeasure,
    l.Quantity,
    l.UnitRate,
    l.Amount
FROM dbo.BOQLines l
INNER JOIN dbo.BOQHeaders h
    ON h.BOQId = l.BOQId
WHERE l.BOQLineId = @BOQLineId
  AND h.CompanyId = @CompanyId
  AND h.ProjectId = @ProjectId
  AND ISNULL(h.IsDeleted, 0) = 0
  AND ISNULL(h.IsActive, 1) = 1
ORDER BY
    h.VersionNo DESC,
    h.BOQId DESC;",
                        connection,
                        (SqlTransaction)transaction))
                    {
                        // The line id is matched together with the company and project, so a line
                        // from another project's BOQ is treated as not found.
                        boqCommand.Parameters
                            .Add("@BOQLineId",
                                 System.Data.SqlDbType.BigInt)
                            .Value = item.BOQLineId.Value;

                        boqCommand.Parameters
                            .Add("@CompanyId",
                                 System.Data.SqlDbType.BigInt)
                            .Value = companyId;

                        boqCommand.Parameters
                            .Add("@ProjectId",
                                 System.Data.SqlDbType.BigInt)
                            .Value = ProjectId!.Value;

                        // The reader is scoped to this block and closed before the next command
                        // runs. A connection can only have one open reader unless multiple active
                        // result sets are enabled.
                        await using var reader =
                            await boqCommand.ExecuteReaderAsync();

                        if (await reader.ReadAsync())
                        {
                            // Convert.ToDecimal throws InvalidCastException on a NULL Quantity,
                            // UnitRate or Amount. That exception reaches the catch below and rolls
                            // everything back. A NULL Description becomes an empty string.
                            boq = new BOQProgressLine
                            {
                                BOQLineId = Convert.ToInt64(
                                    reader["BOQLineId"]),

                                Description =
                                    reader["Description"]
                                    ?.ToString(),

                                UnitOfMeasure =
                                    reader["UnitOfMeasure"] ==
                                    DBNull.Value
                                        ? null
                                        : reader["UnitOfMeasure"]
                                          ?.ToString(),

                                Quantity = Convert.ToDecimal(
                                    reader["Quantity"]),

                                UnitRate = Convert.ToDecimal(
                                    reader["UnitRate"]),

                                Amount = Convert.ToDecimal(
                                    reader["Amount"])
                            };
                        }
                    }

                    // No matching line means the id is unknown, deleted, inactive or belongs to a
                    // different project.
                    if (boq == null)
                    {
                        ModelState.AddModelError(
                            string.Empty,
                            $"Activity {index + 1}: BOQ activity is invalid for the selected project.");

                        continue;
                    }

                    // Both name fields come from the BOQ description, so any text posted for them
                    // is ignored.
                    item.ActivityName =
                        boq.Description?.Trim();

                    item.Description =
                        boq.Description?.Trim();

                    item.UnitOfMeasure =
                        boq.UnitOfMeasure?.Trim();

                    item.PlannedQuantity = boq.Quantity;

                    // A negative BOQ amount is clamped to 0, so it can never lower the overall
                    // weighted percent.
                    item.BOQAmount = Math.Max(
                        0m,
                        boq.Amount);

                    // Sum of quantities completed for this BOQ line on other reports of the same
                    // company and project.
                    decimal previousCumulativeQuantity = 0m;

                    await using (var previousCommand = new SqlCommand(
                        @"SELECT
    ISNULL(SUM(ISNULL(ppi.CompletedQuantity, 0)), 0)
FROM dbo.ProjectProgressItems ppi
INNER JOIN dbo.ProjectProgress pp
    ON pp.ProjectProgressId = ppi.ProjectProgressId
WHERE pp.CompanyId = @CompanyId
  AND pp.ProjectId = @ProjectId
  AND ppi.BOQLineId = @BOQLineId
  AND ppi.ProjectProgressId <> @CurrentProgressId
  AND ISNULL(pp.IsDeleted, 0) = 0
  AND ISNULL(ppi.IsDeleted, 0) = 0;",
                        connection,
                        (SqlTransaction)transaction))
                    {
                        // The query excludes this report's own rows through @CurrentProgressId, so
                        // re-saving does not count its earlier items twice. It counts every
                        // non-deleted report whatever its status.
                        previousCommand.Parameters
                            .Add("@CompanyId",
                                 System.Data.SqlDbType.BigInt)
                            .Value = companyId;

                        previousCommand.Parameters
                            .Add("@ProjectId",
                                 System.Data.SqlDbType.BigInt)
                            .Value = ProjectId!.Value;

                        previousCommand.Parameters
                            .Add("@BOQLineId",
                                 System.Data.SqlDbType.BigInt)
                            .Value = item.BOQLineId.Value;

                        previousCommand.Parameters
                            .Add("@CurrentProgressId",
                                 System.Data.SqlDbType.BigInt)
                            .Value = ProjectProgressId;

                        var previousValue =
                            await previousCommand.ExecuteScalarAsync();

                        // The query wraps SUM in ISNULL, so it normally returns 0 when there are
                        // no rows. The null and DBNull checks still cover an empty result.
                        previousCumulativeQuantity =
                            previousValue == null ||
                            previousValue == DBNull.Value
                                ? 0m
                                : Convert.ToDecimal(previousValue);
                    }

                    // The clamp keeps a negative stored history from inflating the remaining
                    // quantity.
                    item.PreviousCumulativeQuantity =
                        Math.Max(
                            0m,
                            previousCumulativeQuantity);

                    // For example, planned 100 with previous 70 leaves 30. Posting 35 then fails
                    // with "(30.00)". When previous already exceeds planned, the remaining
                    // quantity is 0 and not negative.
                    var remainingQuantity =
                        Math.Max(
                            0m,
                            item.PlannedQuantity -
                            item.PreviousCumulativeQuantity);

                    if (item.CompletedQuantity >
                        remainingQuantity)
                    {
                        ModelState.AddModelError(
                            string.Empty,
                            $"Activity {index + 1}: Completed quantity cannot exceed the remaining planned quantity ({remainingQuantity:0.00}).");
                    }

                    // Rounded to 2 places, midpoint away from zero. For example, 70 + 12.345 =
                    // 82.345 becomes 82.35, while CompletedQuantity itself is stored unrounded at
                    // scale 3.
                    item.CumulativeQuantity =
                        Math.Round(
                            item.PreviousCumulativeQuantity +
                            item.CompletedQuantity,
                            2,
                            MidpointRounding.AwayFromZero);

                    // Can fire on its own when other reports already exceed the planned quantity.
                    // For example, planned 100 with previous 120 and completed 0 passes the
                    // remaining check but gives a cumulative of 120, which fails here.
                    if (item.CumulativeQuantity >
                        item.PlannedQuantity)
                    {
                        ModelState.AddModelError(
                            string.Empty,
                            $"Activity {index + 1}: Cumulative quantity cannot exceed planned quantity ({item.PlannedQuantity:0.00}).");
                    }

                    // Planned quantity of zero or less gives 0% and avoids a division by zero.
                    // Otherwise the percent is capped at 100 and rounded to 2 places. For example,
                    // 1 of 3 gives 33.33.
                    item.ProgressPercent =
                        item.PlannedQuantity <= 0m
                            ? 0m
                            : Math.Round(
                                Math.Min(
                                    100m,
                                    item.CumulativeQuantity /
                                    item.PlannedQuantity *
                                    100m),
                                2,
                                MidpointRounding.AwayFromZero);

                    // Rows that failed a quantity check are still added here. Their figures only
                    // matter for the percent shown on the error re-render.
                    overallBoqAmount += item.BOQAmount;

                    overallWeightedProgress +=
                        item.ProgressPercent *
                        item.BOQAmount;
                }

                // Lines of the project's BOQ that were not posted keep the progress of the other
                // reports and still carry their share of the total amount.
                await using (var projectLinesCommand = new SqlCommand(
                    @"SELECT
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
              AND ppi.ProjectProgressId <> @CurrentProgressId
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
  AND ISNULL(l.Description, '') <> '';",
                    connection,
                    (SqlTransaction)transaction))
                {
                    // @CurrentProgressId keeps this report's own items out of the previous sums.
                    // The query reads lines from every active, non-deleted BOQ header of the
                    // project, and skips lines with an empty description.
                    projectLinesCommand.Parameters.Add("@CompanyId", System.Data.SqlDbType.BigInt).Value = companyId;
                    projectLinesCommand.Parameters.Add("@ProjectId", System.Data.SqlDbType.BigInt).Value = ProjectId!.Value;
                    projectLinesCommand.Parameters.Add("@CurrentProgressId", System.Data.SqlDbType.BigInt).Value = ProjectProgressId;

                    // Opened after the per-item loop has closed its readers, so only one reader is
                    // open on the connection at a time.
                    await using var reader = await projectLinesCommand.ExecuteReaderAsync();

                    while (await reader.ReadAsync())
                    {
                        // Posted lines were already weighed in the loop with this report's
                        // quantities, so they are skipped here.
                        if (usedBoqLines.Contains(Convert.ToInt64(reader["BOQLineId"])))
                        {
                            continue;
                        }

                        // A line's amount is added even when its planned quantity is 0. Such a
                        // line weighs in at 0% and pulls the overall percent down. For example,
                        // 1000 at 50% plus 1000 at 0 planned gives 25%.
                        var lineAmount = Math.Max(0m, Convert.ToDecimal(reader["Amount"]));
                        var linePlanned = Convert.ToDecimal(reader["Quantity"]);

                        overallBoqAmount += lineAmount;

                        // A zero planned quantity would divide by zero. The previous quantity is
                        // clamped at 0 and the line percent is capped at 100, but unlike posted
                        // items it is not rounded.
                        if (linePlanned > 0m)
                        {
                            overallWeightedProgress += Math.Min(100m,
                                Math.Max(0m, Convert.ToDecimal(reader["PreviousCumulativeQuantity"])) / linePlanned * 100m) * lineAmount;
                        }
                    }
                }

                // This second check catches the per-item errors. Nothing has been written yet, so
                // the rollback only ends the transaction before the page is redisplayed with a
                // freshly computed overall percent.
                if (!ModelState.IsValid)
                {
                    await transaction.RollbackAsync();

                    // Uses the same formula as the saved value, so the re-rendered page shows what
                    // would have been stored.
                    OverallProgressPercent =
                        overallBoqAmount <= 0m
                            ? 0m
                            : Math.Round(
                                Math.Min(
                                    100m,
                                    overallWeightedProgress /
                                    overallBoqAmount),
                                2,
                                MidpointRounding.AwayFromZero);

                    await LoadProjectsAsync(companyId);

                    if (ProjectId.HasValue)
                    {
                        await LoadProjectSitesAsync(
                            companyId,
                            ProjectId.Value);
                    }

                    return Page();
                }

                // Capped at 100 and rounded to 2 places, so it fits decimal(5,2). A total BOQ
                // amount of 0 gives 0%, which in turn keeps the Submit handler from accepting this
                // report.
                OverallProgressPercent =
                    overallBoqAmount <= 0m
                        ? 0m
                        : Math.Round(
                            Math.Min(
                                100m,
                                overallWeightedProgress /
                                overallBoqAmount),
                            2,
                            MidpointRounding.AwayFromZero);

                // Rewrites the header fields from the form, except Status, which keeps the stored
                // value. UpdatedAt uses the database server's UTC clock.
                await using (var headerCommand = new SqlCommand(
                    @"UPDATE dbo.ProjectProgress
SET
    ProjectId = @ProjectId,
    ProjectSiteId = @ProjectSiteId,
    ProgressDate = @ProgressDate,
    OverallProgressPercent = @OverallProgressPercent,
    Status = @Status,
    Remarks = @Remarks,
    UpdatedAt = SYSUTCDATETIME(),
    UpdatedBy = @UpdatedBy
WHERE ProjectProgressId = @ProjectProgressId
  AND CompanyId = @CompanyId
  AND ISNULL(IsDeleted, 0) = 0;",
                    connection,
                    (SqlTransaction)transaction))
                {
                    headerCommand.Parameters
                        .Add("@ProjectProgressId",
                             System.Data.SqlDbType.BigInt)
                        .Value = ProjectProgressId;

                    headerCommand.Parameters
                        .Add("@CompanyId",
                             System.Data.SqlDbType.BigInt)
                        .Value = companyId;

                    headerCommand.Parameters
                        .Add("@ProjectId",
                             System.Data.SqlDbType.BigInt)
                        .Value = ProjectId!.Value;

                    // An empty site selection is stored as NULL instead of 0.
                    headerCommand.Parameters
                        .Add("@ProjectSiteId",
                             System.Data.SqlDbType.BigInt)
                        .Value = ProjectSiteId.HasValue
                            ? ProjectSiteId.Value
                            : DBNull.Value;

                    // SqlDbType.Date sends only the date, and .Date also drops any time the form
                    // posted.
                    headerCommand.Parameters
                        .Add("@ProgressDate",
                             System.Data.SqlDbType.Date)
                        .Value = ProgressDate.Date;

                    // Precision 5 and scale 2 hold up to 999.99, and the 100 cap keeps the value
                    // well inside that range.
                    AddDecimal(
                        headerCommand,
                        "@OverallProgressPercent",
                        OverallProgressPercent,
                        5,
                        2);

                    headerCommand.Parameters
                        .Add("@Status",
                             System.Data.SqlDbType.NVarChar,
                             30)
                        .Value = Status;

                    headerCommand.Parameters
                        .Add("@Remarks",
                             System.Data.SqlDbType.NVarChar,
                             200)
                        .Value = string.IsNullOrWhiteSpace(Remarks)
                            ? DBNull.Value
                            : Remarks.Trim();

                    // A user without a numeric id is recorded as NULL instead of 0.
                    headerCommand.Parameters
                        .Add("@UpdatedBy",
                             System.Data.SqlDbType.BigInt)
                        .Value = userId > 0
                            ? userId
                            : DBNull.Value;

                    // The row count is not checked, because the stored-status read in this same
                    // transaction already confirmed the row exists.
                    await headerCommand.ExecuteNonQueryAsync();
                }

                // ProgressNo is not posted back with the form, so it is read after the update to
                // fill the history row.
                await using (var progressNoCommand = new SqlCommand(
                    @"SELECT ProgressNo
FROM dbo.ProjectProgress
WHERE ProjectProgressId = @ProjectProgressId
  AND CompanyId = @CompanyId
  AND ISNULL(IsDeleted, 0) = 0;",
                    connection,
                    (SqlTransaction)transaction))
                {
                    progressNoCommand.Parameters
                        .Add("@ProjectProgressId",
                             System.Data.SqlDbType.BigInt)
                        .Value = ProjectProgressId;

                    progressNoCommand.Parameters
                        .Add("@CompanyId",
                             System.Data.SqlDbType.BigInt)
                        .Value = companyId;

                    var progressNoValue =
                        await progressNoCommand
                        .ExecuteScalarAsync();

                    // Both a missing row and a NULL column give an empty string.
                    ProgressNo =
                        progressNoValue == null ||
                        progressNoValue == DBNull.Value
                            ? ""
                            : progressNoValue.ToString() ?? "";
                }

                // Writes a snapshot of the new header values in the same transaction, so the
                // history row exists only if the edit commits.
                await using (var historyCommand = new SqlCommand(
                    @"INSERT INTO dbo.ProjectProgressHistory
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
VALUES
(
    @ProjectProgressId,
    @CompanyId,
    @ProjectId,
    @ProjectSiteId,
    @ProgressNo,
    @ProgressDate,
    @OverallProgress,
    @Status,
    @Remarks,
    SYSUTCDATETIME(),
    @ChangedBy
);",
                    connection,
                    (SqlTransaction)transaction))
                {
                    historyCommand.Parameters
                        .Add("@ProjectProgressId",
                             System.Data.SqlDbType.BigInt)
                        .Value = ProjectProgressId;

                    historyCommand.Parameters
                        .Add("@CompanyId",
                             System.Data.SqlDbType.BigInt)
                        .Value = companyId;

                    historyCommand.Parameters
                        .Add("@ProjectId",
                             System.Data.SqlDbType.BigInt)
                        .Value = ProjectId!.Value;

                    historyCommand.Parameters
                        .Add("@ProjectSiteId",
                             System.Data.SqlDbType.BigInt)
                        .Value = ProjectSiteId.HasValue
                            ? ProjectSiteId.Value
                            : DBNull.Value;

                    historyCommand.Parameters
                        .Add("@ProgressNo",
                             System.Data.SqlDbType.NVarChar,
                             50)
                        .Value = ProgressNo;

                    historyCommand.Parameters
                        .Add("@ProgressDate",
                             System.Data.SqlDbType.Date)
                        .Value = ProgressDate.Date;

                    // The history column is OverallProgress, not OverallProgressPercent, but it
                    // gets the same recomputed value.
                    AddDecimal(
                        historyCommand,
                        "@OverallProgress",
                        OverallProgressPercent,
                        5,
                        2);

                    historyCommand.Parameters
                        .Add("@Status",
                             System.Data.SqlDbType.NVarChar,
                             30)
                        .Value = Status;

                    historyCommand.Parameters
                        .Add("@Remarks",
                             System.Data.SqlDbType.NVarChar,
                             200)
                        .Value = string.IsNullOrWhiteSpace(Remarks)
                            ? DBNull.Value
                            : Remarks.Trim();

                    historyCommand.Parameters
                        .Add("@ChangedBy",
                             System.Data.SqlDbType.BigInt)
                        .Value = userId > 0
                            ? userId
                            : DBNull.Value;

                    await historyCommand.ExecuteNonQueryAsync();
                }

                // Marks this report's current items as deleted instead of removing them, then
                // inserts the posted set as new rows. The previous-quantity queries filter on
                // IsDeleted, so these retired rows stop counting. The WHERE uses only the report
                // id, which was already matched to the company above.
                await using (var deleteItemsCommand = new SqlCommand(
                    @"UPDATE dbo.ProjectProgressItems
SET
    IsDeleted = 1,
    UpdatedAt = SYSUTCDATETIME(),
    UpdatedBy = @UpdatedBy
WHERE ProjectProgressId = @ProjectProgressId
  AND ISNULL(IsDeleted, 0) = 0;",
                    connection,
                    (SqlTransaction)transaction))
                {
                    deleteItemsCommand.Parameters
                        .Add("@ProjectProgressId",
                             System.Data.SqlDbType.BigInt)
                        .Value = ProjectProgressId;

                    deleteItemsCommand.Parameters
                        .Add("@UpdatedBy",
                             System.Data.SqlDbType.BigInt)
                        .Value = userId > 0
                            ? userId
                            : DBNull.Value;

                    await deleteItemsCommand.ExecuteNonQueryAsync();
                }

                // Reached only when every row passed its checks. Each row therefore has a BOQ line
                // id and an ActivityName set from the BOQ lookup, which the ! operators below rely
                // on.
                foreach (var item in Items)
                {
                    // A new command is built per row and disposed at the end of each iteration.
                    await using var itemCommand = new SqlCommand(
                        @"INSERT INTO dbo.ProjectProgressItems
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
);",
                        connection,
                        (SqlTransaction)transaction);

                    itemCommand.Parameters
                        .Add("@ProjectProgressId",
                             System.Data.SqlDbType.BigInt)
                        .Value = ProjectProgressId;

                    itemCommand.Parameters
                        .Add("@BOQLineId",
                             System.Data.SqlDbType.BigInt)
                        .Value = item.BOQLineId!.Value;

                    itemCommand.Parameters
                        .Add("@ActivityName",
                             System.Data.SqlDbType.NVarChar,
                             200)
                        .Value = item.ActivityName!.Trim();

                    itemCommand.Parameters
                        .Add("@Description",
                             System.Data.SqlDbType.NVarChar,
                             1000)
                        .Value = string.IsNullOrWhiteSpace(item.Description)
                            ? DBNull.Value
                            : item.Description.Trim();

                    itemCommand.Parameters
                        .Add("@UnitOfMeasure",
                             System.Data.SqlDbType.NVarChar,
                             30)
                        .Value = string.IsNullOrWhiteSpace(item.UnitOfMeasure)
                            ? DBNull.Value
                            : item.UnitOfMeasure.Trim();

                    // Quantities are sent as decimal(18,3) and the percent as decimal(5,2),
                    // matching the scales used in the calculations above.
                    AddDecimal(
                        itemCommand,
                        "@PlannedQuantity",
                        item.PlannedQuantity,
                        18,
                        3);

                    AddDecimal(
                        itemCommand,
                        "@CompletedQuantity",
                        item.CompletedQuantity,
                        18,
                        3);

                    AddDecimal(
                        itemCommand,
                        "@CumulativeQuantity",
                        item.CumulativeQuantity,
                        18,
                        3);

                    AddDecimal(
                        itemCommand,
                        "@ProgressPercent",
                        item.ProgressPercent,
                        5,
                        2);

                    // The row status comes from the form, and IN_PROGRESS is used when it is
                    // blank.
                    itemCommand.Parameters
                        .Add("@Status",
                             System.Data.SqlDbType.NVarChar,
                             30)
                        .Value = string.IsNullOrWhiteSpace(item.Status)
                            ? "IN_PROGRESS"
                            : item.Status;

                    itemCommand.Parameters
                        .Add("@Remarks",
                             System.Data.SqlDbType.NVarChar,
                             200)
                        .Value = string.IsNullOrWhiteSpace(item.Remarks)
                            ? DBNull.Value
                            : item.Remarks.Trim();

                    itemCommand.Parameters
                        .Add("@CreatedBy",
                             System.Data.SqlDbType.BigInt)
                        .Value = userId > 0
                            ? userId
                            : DBNull.Value;

                    await itemCommand.ExecuteNonQueryAsync();
                }

                // Committed only after every insert succeeds. Any exception before this point goes
                // to the catch, which rolls back the header, history and item changes together.
                await transaction.CommitAsync();

                // TempData carries the message across the redirect to the list page.
                TempData["SuccessMessage"] =
                    "Project progress updated successfully.";

                return RedirectToPage("./Index");
            }
            catch (Exception exception)
            {
                // Rolls back every write in the transaction. The exception message is then shown
                // as a page error, and the drop-downs are reloaded so the form can be redisplayed.
                await transaction.RollbackAsync();

                ModelState.AddModelError(
                    string.Empty,
                    $"Unable to update project progress: {exception.Message}");

                await LoadProjectsAsync(companyId);

                if (ProjectId.HasValue)
                {
                    await LoadProjectSitesAsync(
                        companyId,
                        ProjectId.Value);
                }

                return Page();
            }
        }

        /// <summary>
        /// Runs when the form posts to the Submit handler. It uses only the bound
        /// ProjectProgressId, so any edited fields in the same post are not saved. Every outcome
        /// redirects to the list, with the result carried in TempData.
        /// </summary>
        public async Task<IActionResult> OnPostSubmitAsync()
        {
            var companyId = GetCompanyId();
            var userId = GetUserId();

            // Both failures redirect silently, with no TempData message.
            if (companyId <= 0)
            {
                return RedirectToPage("./Index");
            }

            if (ProjectProgressId <= 0)
            {
                return RedirectToPage("./Index");
            }

            await using var connection =
                new SqlConnection(ConnectionString);

            await connection.OpenAsync();

            await using var transaction =
                await connection.BeginTransactionAsync();

            try
            {
                // The status and the percent condition sit in the WHERE clause, so the check and
                // the change happen in one statement. The 'DRAFT' comparison follows the database
                // collation, unlike the case-insensitive C# checks.
                await using var command =
                    new SqlCommand(
                    @"
UPDATE dbo.ProjectProgress
SET
    Status = 'SUBMITTED',
    UpdatedAt = SYSUTCDATETIME(),
    UpdatedBy = @UpdatedBy
WHERE
    ProjectProgressId = @ProjectProgressId
    AND CompanyId = @CompanyId
    AND ISNULL(IsDeleted, 0) = 0
    AND Status = 'DRAFT'
    AND OverallProgressPercent > 0;
",
                    connection,
                    (SqlTransaction)transaction);

                command.Parameters.Add(
                    "@ProjectProgressId",
                    System.Data.SqlDbType.BigInt)
                    .Value = ProjectProgressId;

                command.Parameters.Add(
                    "@CompanyId",
                    System.Data.SqlDbType.BigInt)
                    .Value = companyId;

                command.Parameters.Add(
                    "@UpdatedBy",
                    System.Data.SqlDbType.BigInt)
                    .Value = userId > 0
                        ? userId
                        : DBNull.Value;

                // Zero rows covers several cases: the report is missing, deleted, belongs to
                // another company, is not DRAFT, or has an overall percent of 0. They all get the
                // same message.
                var affected = await command.ExecuteNonQueryAsync();

                if (affected == 0)
                {
                    await transaction.RollbackAsync();

                    TempData["ErrorMessage"] =
                        "Project Progress cannot be submitted. Overall progress must be greater than 0%.";

                    return RedirectToPage("./Index");
                }

                // Copies the header after the update inside the transaction, so the history row
                // records SUBMITTED. ISNULL stores 0 for a NULL percent.
                await using var historyCommand =
                    new SqlCommand(
                    @"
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
    AND ISNULL(IsDeleted, 0) = 0;
",
                    connection,
                    (SqlTransaction)transaction);

                historyCommand.Parameters.Add(
                    "@ProjectProgressId",
                    System.Data.SqlDbType.BigInt)
                    .Value = ProjectProgressId;

                historyCommand.Parameters.Add(
                    "@CompanyId",
                    System.Data.SqlDbType.BigInt)
                    .Value = companyId;

                historyCommand.Parameters.Add(
                    "@ChangedBy",
                    System.Data.SqlDbType.BigInt)
                    .Value = userId > 0
                        ? userId
                        : DBNull.Value;

                await historyCommand.ExecuteNonQueryAsync();

                await transaction.CommitAsync();

                TempData["SuccessMessage"] =
                    "Project Progress submitted successfully.";

                return RedirectToPage("./Index");
            }
            catch (Exception exception)
            {
                // The error is reported through TempData on the list page, because this handler
                // never re-renders the form.
                await transaction.RollbackAsync();

                TempData["ErrorMessage"] =
                    "Unable to submit Project Progress: "
                    + exception.Message;

                return RedirectToPage("./Index");
            }
        }

        /// <summary>
        /// Uses its own connection with no transaction. It fills the header properties, then Items,
        /// then OverallProgressPercent. It returns false only when the header row is missing,
        /// deleted or belongs to another company.
        /// </summary>
        private async Task<bool> LoadProgressAsync(
            long companyId,
            long progressId)
        {
            await using var connection =
                new SqlConnection(ConnectionString);

            await connection.OpenAsync();

            await using (var headerCommand = new SqlCommand(
                @"SELECT
    ProgressNo,
    ProjectId,
    ProjectSiteId,
    ProgressDate,
    OverallProgressPercent,
    Status,
    Remarks
FROM dbo.ProjectProgress
WHERE ProjectProgressId = @ProjectProgressId
  AND CompanyId = @CompanyId
  AND ISNULL(IsDeleted, 0) = 0;",
                connection))
            {
                headerCommand.Parameters
                    .Add("@ProjectProgressId",
                         System.Data.SqlDbType.BigInt)
                    .Value = progressId;

                headerCommand.Parameters
                    .Add("@CompanyId",
                         System.Data.SqlDbType.BigInt)
                    .Value = companyId;

                await using var reader =
                    await headerCommand.ExecuteReaderAsync();

                // The items query is never run for a missing header.
                if (!await reader.ReadAsync())
                {
                    return false;
                }

                // A NULL number becomes an empty string.
                ProgressNo = reader["ProgressNo"]?.ToString() ?? "";

                ProjectId = reader["ProjectId"] == DBNull.Value
                    ? (long?)null
                    : Convert.ToInt64(reader["ProjectId"]);

                ProjectSiteId = reader["ProjectSiteId"] == DBNull.Value
                    ? (long?)null
                    : Convert.ToInt64(reader["ProjectSiteId"]);

                // A NULL date falls back to the server's current local date.
                ProgressDate =
                    reader["ProgressDate"] == DBNull.Value
                        ? DateTime.Today
                        : Convert.ToDateTime(
                            reader["ProgressDate"]);

                OverallProgressPercent =
                    reader["OverallProgressPercent"] == DBNull.Value
                        ? 0m
                        : Convert.ToDecimal(
                            reader["OverallProgressPercent"]);

                // A NULL column gives an empty string through ToString, not the "DRAFT" fallback.
                Status =
                    reader["Status"]?.ToString() ?? "DRAFT";

                Remarks =
                    reader["Remarks"] == DBNull.Value
                        ? null
                        : reader["Remarks"]?.ToString();
            }

            // Without a project, the BOQ match cannot be scoped. The method returns before loading
            // items, so Items keeps its empty default, no blank row is added, and the stored
            // overall percent is kept.
            if (!ProjectId.HasValue)
            {
                return true;
            }

            await using (var itemCommand = new SqlCommand(
                @"SELECT
    ppi.ProjectProgressItemId,
    COALESCE(boq.BOQLineId, ppi.BOQLineId) AS BOQLineId,
    COALESCE(boq.Description, ppi.ActivityName) AS ActivityName,
    COALESCE(boq.Description, ppi.Description) AS Description,
    COALESCE(boq.UnitOfMeasure, ppi.UnitOfMeasure) AS UnitOfMeasure,
    COALESCE(boq.Quantity, ppi.PlannedQuantity, 0) AS PlannedQuantity,
    ISNULL(ppi.CompletedQuantity, 0) AS CompletedQuantity,
    CASE
        WHEN boq.BOQLineId IS NOT NULL
        THEN ISNULL(
            (
                SELECT SUM(ISNULL(prev.CompletedQuantity, 0))
                FROM dbo.ProjectProgressItems prev
                INNER JOIN dbo.ProjectProgress prevHeader
                    ON prevHeader.ProjectProgressId =
                       prev.ProjectProgressId
                WHERE prev.BOQLineId = boq.BOQLineId
                  AND prev.ProjectProgressId <> @ProjectProgressId
                  AND prevHeader.CompanyId = @CompanyId
                  AND prevHeader.ProjectId = @ProjectId
                  AND ISNULL(prevHeader.IsDeleted, 0) = 0
                  AND ISNULL(prev.IsDeleted, 0) = 0
            ),
            0
        )
        ELSE
            CASE
                WHEN ISNULL(ppi.CumulativeQuantity, 0)
                     - ISNULL(ppi.CompletedQuantity, 0) > 0
                THEN
                    ISNULL(ppi.CumulativeQuantity, 0)
                    - ISNULL(ppi.CompletedQuantity, 0)
                ELSE 0
            END
    END AS PreviousCumulativeQuantity,
    COALESCE(boq.Amount, 0) AS BOQAmount,
    ppi.Status,
    ppi.Remarks
FROM dbo.ProjectProgressItems ppi
OUTER APPLY
(
    SELECT TOP (1)
        l.BOQLineId,
        l.Description,
        l.UnitOfMeasure,
        l.Quantity,
        l.Amount
    FROM dbo.BOQLines l
    INNER JOIN dbo.BOQHeaders h
        ON h.BOQId = l.BOQId
    WHERE h.CompanyId = @CompanyId
      AND h.ProjectId = @ProjectId
      AND ISNULL(h.IsDeleted, 0) = 0
      AND ISNULL(h.IsActive, 1) = 1
      AND
      (
          l.BOQLineId = ppi.BOQLineId
          OR
          (
              ppi.BOQLineId IS NULL
              AND
              (
                  LTRIM(RTRIM(ISNULL(l.Description, ''))) =
                  LTRIM(RTRIM(ISNULL(ppi.ActivityName, '')))
                  OR
                  LTRIM(RTRIM(ISNULL(l.Description, ''))) =
                  LTRIM(RTRIM(ISNULL(ppi.Description, '')))
              )
          )
      )
    ORDER BY
        CASE
            WHEN l.BOQLineId = ppi.BOQLineId
            THEN 0
            ELSE 1
        END,
        h.VersionNo DESC,
        h.BOQId DESC,
        l.LineNumber
) boq
WHERE ppi.ProjectProgressId = @ProjectProgressId
  AND ISNULL(ppi.IsDeleted, 0) = 0
ORDER BY ppi.ProjectProgressItemId;",
                connection))
            {
                // Each non-deleted item is matched to a project BOQ line by id, or by trimmed
                // description when it has no line id. An exact id match ranks first, then the
                // newest BOQ version. A matched row takes its values from the BOQ, and its
                // previous quantity is the sum from other reports. An unmatched row keeps its
                // stored values, and its previous quantity is max(0, cumulative − completed), with
                // an amount of 0.
                itemCommand.Parameters
                    .Add("@ProjectProgressId",
                         System.Data.SqlDbType.BigInt)
                    .Value = progressId;

                itemCommand.Parameters
                    .Add("@CompanyId",
                         System.Data.SqlDbType.BigInt)
                    .Value = companyId;

                itemCommand.Parameters
                    .Add("@ProjectId",
                         System.Data.SqlDbType.BigInt)
                    .Value = ProjectId.Value;

                await using var reader =
                    await itemCommand.ExecuteReaderAsync();

                // Replaces whatever list was bound before this call.
                Items = new List<ProgressItemModel>();

                while (await reader.ReadAsync())
                {
                    var plannedQuantity =
                        reader["PlannedQuantity"] == DBNull.Value
                            ? 0m
                            : Convert.ToDecimal(
                                reader["PlannedQuantity"]);

                    var completedQuantity =
                        reader["CompletedQuantity"] == DBNull.Value
                            ? 0m
                            : Convert.ToDecimal(
                                reader["CompletedQuantity"]);

                    var previousQuantity =
                        reader["PreviousCumulativeQuantity"] == DBNull.Value
                            ? 0m
                            : Convert.ToDecimal(
                                reader["PreviousCumulativeQuantity"]);

                    // Negative stored values count as 0, and the result is rounded to 2 places and
                    // capped at the planned quantity. For example, planned 50, previous 45 and
                    // completed 10 give 55, which is capped to 50, or 100%.
                    var cumulativeQuantity = Math.Round(
                        Math.Max(0m, previousQuantity) +
                        Math.Max(0m, completedQuantity),
                        2,
                        MidpointRounding.AwayFromZero);

                    if (plannedQuantity > 0m)
                    {
                        cumulativeQuantity = Math.Min(
                            plannedQuantity,
                            cumulativeQuantity);
                    }

                    var progressPercent =
                        plannedQuantity <= 0m
                            ? 0m
                            : Math.Round(
                                Math.Min(
                                    100m,
                                    cumulativeQuantity /
                                    plannedQuantity *
                                    100m),
                                2,
                                MidpointRounding.AwayFromZero);

                    // A row's BOQLineId can be filled from the description match even when the
                    // stored row had none, so a later save posts that id.
                    Items.Add(new ProgressItemModel
                    {
                        ProjectProgressItemId =
                            Convert.ToInt64(
                                reader["ProjectProgressItemId"]),

                        BOQLineId =
                            reader["BOQLineId"] == DBNull.Value
                                ? (long?)null
                                : Convert.ToInt64(
                                    reader["BOQLineId"]),

                        ActivityName =
                            reader["ActivityName"]?.ToString(),

                        Description =
                            reader["Description"] == DBNull.Value
                                ? null
                                : reader["Description"]?.ToString(),

                        UnitOfMeasure =
                            reader["UnitOfMeasure"] == DBNull.Value
                                ? null
                                : reader["UnitOfMeasure"]?.ToString(),

                        BOQAmount =
                            reader["BOQAmount"] == DBNull.Value
                                ? 0m
                                : Convert.ToDecimal(
                                    reader["BOQAmount"]),

                        PreviousCumulativeQuantity =
                            Math.Max(0m, previousQuantity),

                        PlannedQuantity = plannedQuantity,

                        CompletedQuantity =
                            Math.Max(0m, completedQuantity),

                        CumulativeQuantity =
                            cumulativeQuantity,

                        ProgressPercent =
                            progressPercent,

                        Status =
                            reader["Status"]?.ToString() ??
                            "IN_PROGRESS",

                        Remarks =
                            reader["Remarks"] == DBNull.Value
                                ? null
                                : reader["Remarks"]?.ToString()
                    });
                }
            }

            // A report with no items still shows one empty activity row for the user to fill in.
            if (Items.Count == 0)
            {
                Items.Add(new ProgressItemModel
                {
                    Status = "IN_PROGRESS"
                });
            }

            // Only rows with a positive BOQ amount are weighed here, so unmatched rows do not
            // count. Project lines missing from this report are not included either, unlike the
            // save, so the figure shown can differ from the one saved.
            decimal boqAmountTotal = 0m;
            decimal weightedProgressTotal = 0m;

            foreach (var item in Items)
            {
                if (item.BOQAmount <= 0m)
                {
                    continue;
                }

                boqAmountTotal += item.BOQAmount;

                weightedProgressTotal +=
                    item.ProgressPercent *
                    item.BOQAmount;
            }

            // Same capping and rounding as the save. With no weighted rows, it shows 0%.
            OverallProgressPercent =
                boqAmountTotal <= 0m
                    ? 0m
                    : Math.Round(
                        Math.Min(
                            100m,
                            weightedProgressTotal /
                            boqAmountTotal),
                        2,
                        MidpointRounding.AwayFromZero);

            return true;
        }

        /// <summary>
        /// The list is cleared first, so a failed or skipped load never leaves stale options. A
        /// company id of 0 or less returns the empty list.
        /// </summary>
        private async Task LoadProjectsAsync(long companyId)
        {
            ProjectOptions = new List<SelectListItem>();

            if (companyId <= 0)
            {
                return;
            }

            await using var connection =
                new SqlConnection(ConnectionString);

            await connection.OpenAsync();

            await using var command = new SqlCommand(
                @"
SELECT
    ProjectId,
    ProjectCode,
    ProjectName
FROM dbo.Projects
WHERE
    CompanyId = @CompanyId
    AND ISNULL(IsDeleted, 0) = 0
ORDER BY ProjectName;",
                connection);

            command.Parameters.Add(
                "@CompanyId",
                System.Data.SqlDbType.BigInt)
                .Value = companyId;

            await using var reader =
                await command.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                var id = Convert.ToInt64(reader["ProjectId"]);
                var code = reader["ProjectCode"]?.ToString() ?? "";
                var name = reader["ProjectName"]?.ToString() ?? "";

                // Shows "code - name" when a code exists, otherwise just the name. The option
                // matching the current ProjectId is pre-selected.
                ProjectOptions.Add(new SelectListItem
                {
                    Value = id.ToString(),
                    Text = string.IsNullOrWhiteSpace(code)
                        ? name
                        : $"{code} - {name}",
                    Selected = ProjectId == id
                });
            }
        }

        /// <summary>
        /// Lists only sites of the given project within the company. It clears the list first and
        /// leaves it empty for non-positive ids.
        /// </summary>
        private async Task LoadProjectSitesAsync(
            long companyId,
            long projectId)
        {
            ProjectSiteOptions = new List<SelectListItem>();

            if (companyId <= 0 || projectId <= 0)
            {
                return;
            }

            await using var connection =
                new SqlConnection(ConnectionString);

            await connection.OpenAsync();

            await using var command = new SqlCommand(
                @"
SELECT
    ProjectSiteId,
    SiteCode,
    SiteName
FROM dbo.ProjectSites
WHERE
    CompanyId = @CompanyId
    AND ProjectId = @ProjectId
    AND ISNULL(IsDeleted, 0) = 0
ORDER BY SiteName;",
                connection);

            command.Parameters.Add(
                "@CompanyId",
                System.Data.SqlDbType.BigInt)
                .Value = companyId;

            command.Parameters.Add(
                "@ProjectId",
                System.Data.SqlDbType.BigInt)
                .Value = projectId;

            await using var reader =
                await command.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                var id = Convert.ToInt64(reader["ProjectSiteId"]);
                var code = reader["SiteCode"]?.ToString() ?? "";
                var name = reader["SiteName"]?.ToString() ?? "";

                // Uses the same "code - name" text rule as the projects, pre-selecting the current
                // ProjectSiteId.
                ProjectSiteOptions.Add(new SelectListItem
                {
                    Value = id.ToString(),
                    Text = string.IsNullOrWhiteSpace(code)
                        ? name
                        : $"{code} - {name}",
                    Selected = ProjectSiteId == id
                });
            }
        }

        /// <summary>
        /// Sets precision and scale explicitly so the parameter is sent as the stated decimal type,
        /// rather than one inferred from each value.
        /// </summary>
        private static void AddDecimal(
            SqlCommand command,
            string name,
            decimal value,
            byte precision,
            byte scale)
        {
            var parameter = command.Parameters.Add(
                name,
                System.Data.SqlDbType.Decimal);

            parameter.Precision = precision;
            parameter.Scale = scale;
            parameter.Value = value;
        }

        /// <summary>
        /// Tries three claim spellings in order and takes the first that is present. If that value
        /// does not parse, the later claims are not tried and the session is checked instead. It
        /// returns 0 when nothing parses.
        /// </summary>
        private long GetCompanyId()
        {
            var value =
                User.FindFirst("CompanyId")?.Value
                ?? User.FindFirst("CompanyID")?.Value
                ?? User.FindFirst("companyId")?.Value;

            if (long.TryParse(value, out var companyId))
            {
                return companyId;
            }

            // Reached only without a parseable claim. HttpContext.Session throws
            // InvalidOperationException when session middleware is not configured.
            var sessionValue =
                HttpContext.Session.GetString("CompanyId");

            if (long.TryParse(sessionValue, out companyId))
            {
                return companyId;
            }

            return 0;
        }

        /// <summary>
        /// Tries the standard NameIdentifier claim first, then two custom spellings. A non-numeric
        /// identifier gives 0, which the writes store as NULL.
        /// </summary>
        private long GetUserId()
        {
            var value =
                User.FindFirst(
                    System.Security.Claims.ClaimTypes.NameIdentifier)?.Value
                ?? User.FindFirst("UserId")?.Value
                ?? User.FindFirst("UserID")?.Value;

            if (long.TryParse(value, out var userId))
            {
                return userId;
            }

            return 0;
        }

        /// <summary>
        /// Holds one BOQ line read during a save. Its Description, UnitOfMeasure, Quantity and
        /// Amount are copied into the posted item.
        /// </summary>
        public class BOQProgressLine
        {
            public long BOQLineId { get; set; }

            public string? Description { get; set; }

            public string? UnitOfMeasure { get; set; }

            public decimal Quantity { get; set; }

            public decimal UnitRate { get; set; }

            public decimal Amount { get; set; }
        }

        /// <summary>
        /// Holds one activity row of the report, used both to render the form and to bind it back.
        /// On a save, only BOQLineId, CompletedQuantity, Status and Remarks keep their posted
        /// values.
        /// </summary>
        public class ProgressItemModel
        {
            public long ProjectProgressItemId { get; set; }

            public string? ActivityName { get; set; }

            public string? Description { get; set; }

            public string? UnitOfMeasure { get; set; }

            public long? BOQLineId { get; set; }

            /// <summary>
            /// The weight of this row in the overall percent, never negative once derived from the
            /// BOQ.
            /// </summary>
            public decimal BOQAmount { get; set; }

            /// <summary>
            /// Sum of completed quantities for the same BOQ line on other reports of the project.
            /// </summary>
            public decimal PreviousCumulativeQuantity { get; set; }

            public decimal PlannedQuantity { get; set; }

            public decimal CompletedQuantity { get; set; }

            /// <summary>
            /// Previous plus completed, rounded to 2 places. A save rejects a total above the
            /// planned quantity, while the load caps it at the planned quantity.
            /// </summary>
            public decimal CumulativeQuantity { get; set; }

            /// <summary>
            /// Cumulative ÷ planned × 100, capped at 100 and rounded to 2 places, or 0 when the
            /// planned quantity is not positive.
            /// </summary>
            public decimal ProgressPercent { get; set; }

            /// <summary>
            /// Used when a row has no status. A save also replaces a blank posted status with this
            /// value.
            /// </summary>
            public string Status { get; set; } = "IN_PROGRESS";

            public string? Remarks { get; set; }
        }
    }
}
