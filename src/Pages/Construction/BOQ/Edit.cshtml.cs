/*
 * Shows one bill-of-quantities header with its lines for the signed-in user's company, and on post
 * checks and rewrites them. The GET handler checks BOQ_VIEW, reads the header scoped to the
 * CompanyId claim, fills the project and item lists, then loads the lines. The POST handler checks
 * BOQ_EDIT and validates the bound header. In one transaction it re-reads the stored header,
 * refuses approved BOQs, checks the project and items against the database, recomputes rates, tax
 * and totals from item data, updates the header and replaces every line. Every path that
 * redisplays the page reloads the project and item lists first, because they are not posted back.
 */
using System.Security.Claims;
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Construction.BOQ
{
    public class EditModel : PageModel
    {
        private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
        private readonly PermissionService _permissionService;

        /// <summary>
        /// Bound from the form on post. On get it is replaced by the row read from dbo.BOQHeaders.
        /// </summary>
        [BindProperty]
        public BOQHeaderVM BOQ { get; set; } = new BOQHeaderVM();

        /// <summary>
        /// Posted line rows. The post handler keeps only rows with a positive ItemId and overwrites
        /// several of their fields from item data before saving.
        /// </summary>
        [BindProperty]
        public List<BOQLineVM> Lines { get; set; } = new List<BOQLineVM>();

        /// <summary>
        /// Filled only by LoadProjects and not bound, so it is empty on post until LoadProjects
        /// runs again.
        /// </summary>
        public List<SelectListItem> ProjectOptions { get; set; } = new();

        /// <summary>
        /// Maps the project id, as text, to its currency code. Projects with a blank currency are
        /// left out.
        /// </summary>
        public Dictionary<string, string> ProjectCurrencies { get; set; } = new();

        /// <summary>
        /// Active, non-deleted items of the company, filled by LoadItems for the page's item
        /// choices.
        /// </summary>
        public List<ItemVM> Items { get; set; } = new List<ItemVM>();

        public EditModel(Microsoft.Extensions.Configuration.IConfiguration config,
    PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Read on each use. It throws InvalidOperationException when the "B2BDB" connection string
        /// is absent, so a missing setting fails at the first query rather than at startup.
        /// </summary>
        private string Connection =>
            _config.GetConnectionString("B2BDB")
            ?? throw new InvalidOperationException("B2BDB connection string is not configured.");

        /// <summary>
        /// Every query here is scoped by this value. A missing or blank claim throws
        /// InvalidOperationException, and a non-numeric value makes long.Parse throw
        /// FormatException.
        /// </summary>
        private long GetCompanyId()
        {
            var val = User.FindFirst("CompanyId");

            if (val == null || string.IsNullOrWhiteSpace(val.Value))
                throw new InvalidOperationException("CompanyId claim was not found.");

            return long.Parse(val.Value);
        }

        /// <summary>
        /// Set only in OnGetAsync from the loaded header's status. The post handler checks approval
        /// again against the database.
        /// </summary>
        public bool IsApproved { get; set; }
        /// <summary>
        /// Checks view permission before any database access. It returns NotFound when the id does
        /// not belong to the user's company or the header is soft-deleted.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(long BOQId)
        {
            bool hasAccess =
     await _permissionService.HasPermission(
         HttpContext,
         "BOQ_VIEW");

            if (!hasAccess)
                return RedirectToPage("/AccessDenied");

            long companyId = GetCompanyId();

            using var con = new SqlConnection(Connection);
            await con.OpenAsync();

            const string headerSql = @"
                SELECT
                    BOQId,
                    CompanyId,
                    ProjectId,
                    BOQNumber,
                    BOQDate,
                    VersionNo,
                    Status,
                    Description,
                    CurrencyCode,
                    Subtotal,
                    TaxAmount,
                    GrandTotal,
                    Notes,
                    IsActive,
                    IsDeleted,
                    CreatedBy,
                    CreatedAt,
                    UpdatedBy,
                    UpdatedAt
                FROM dbo.BOQHeaders
                WHERE
                    BOQId = @BOQId
                    AND CompanyId = @CompanyId
                    AND IsDeleted = 0;
            ";

            var boq = await con.QueryFirstOrDefaultAsync<BOQHeaderVM>(
                headerSql,
                new { BOQId, CompanyId = companyId });

            if (boq == null)
            {
                return NotFound();
            }

            BOQ = boq;
            // The comparison ignores case, so a stored status of "Approved" or "approved" also
            // counts as approved.
            IsApproved = string.Equals(
     BOQ.Status,
     "APPROVED",
     StringComparison.OrdinalIgnoreCase);
            await LoadProjects(con, companyId);
            await LoadItems(con, companyId);

            // The join on the header's CompanyId keeps lines of another company's BOQ out, even
            // though the header check above already passed. Rows come back ordered by LineNumber.
            const string linesSql = @"
                SELECT
                    l.BOQLineId,
                    l.BOQId,
                    l.ItemId,
                    l.LineNumber,
                    l.SectionName,
                    l.ItemCode,
                    l.Description,
                    l.UnitOfMeasure,
                    l.Quantity,
                    l.UnitRate,
                    l.Amount,
                    l.TaxPercent,
                    l.TaxAmount,
                    l.LineTotal,
                    l.Notes,
                    l.CreatedBy,
                    l.CreatedAt,
                    l.UpdatedBy,
                    l.UpdatedAt
                FROM dbo.BOQLines l
                INNER JOIN dbo.BOQHeaders h
                    ON h.BOQId = l.BOQId
                    AND h.CompanyId = @CompanyId
                WHERE
                    l.BOQId = @BOQId
                ORDER BY
                    l.LineNumber;
            ";

            var lineRows = await con.QueryAsync<BOQLineVM>(
                linesSql,
                new { BOQId, CompanyId = companyId });

            Lines = lineRows.AsList();

            // A BOQ with no saved lines gets one blank row numbered 1 with quantity 1, so the form
            // always has a row to fill. This row is not saved unless the user picks an item.
            if (Lines.Count == 0)
            {
                Lines.Add(new BOQLineVM
                {
                    LineNumber = 1,
                    Quantity = 1,
                    TaxPercent = 0
                });
            }

            return Page();
        }

        /// <summary>
        /// Permission check, then header field checks, then all database checks and writes inside
        /// one transaction. Any validation failure rolls back and redisplays the page with the
        /// posted values.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()
        {
            bool hasAccess =
     await _permissionService.HasPermission(
         HttpContext,
         "BOQ_EDIT");

            if (!hasAccess)
                return RedirectToPage("/AccessDenied");

            long companyId = GetCompanyId();

            if (BOQ == null || BOQ.BOQId <= 0)
            {
                ModelState.AddModelError("", "Invalid BOQ.");
            }

            if (BOQ.ProjectId <= 0)
            {
                ModelState.AddModelError("BOQ.ProjectId", "Please select a project.");
            }

            if (BOQ.VersionNo <= 0)
            {
                ModelState.AddModelError("BOQ.VersionNo", "Version must be greater than 0.");
            }

            // VersionNo must be between 1 and 99999. The two checks can both add an error under
            // the same key only if both fail, which cannot happen for one value.
            if (BOQ.VersionNo > 99999)
            {
                ModelState.AddModelError(
                    "BOQ.VersionNo",
                    "Version cannot exceed 5 digits.");
            }

            // Null or blank descriptions pass. Only non-blank text longer than 500 characters is
            // rejected.
            if (
                !string.IsNullOrWhiteSpace(BOQ.Description)
                && BOQ.Description.Length > 500
            )
            {
                ModelState.AddModelError(
                    "BOQ.Description",
                    "Description cannot exceed 500 characters.");
            }

            if (!ModelState.IsValid)
            {
                // This connection is never opened explicitly. Dapper opens a closed connection for
                // each query and closes it again.
                using (var validationCon = new SqlConnection(Connection))
                {
                    await LoadProjects(validationCon, companyId);
                    await LoadItems(validationCon, companyId);

                    return Page();
                }
            }

            using var con = new SqlConnection(Connection);
            await con.OpenAsync();
            // The cast gives the SqlTransaction that Dapper's transaction parameter expects. Every
            // command below must pass it, or SQL Server rejects the command on this connection.
            using var transaction = (SqlTransaction)await con.BeginTransactionAsync();

            try
            {
                // Status and currency are re-read from the database inside the transaction. The
                // approval check and currency fallbacks therefore rely on stored values, not on
                // hidden form fields.
                const string existingSql = @"
    SELECT
        BOQId,
        BOQNumber,
        CurrencyCode,
        Status
    FROM dbo.BOQHeaders
    WHERE
        BOQId = @BOQId
        AND CompanyId = @CompanyId
        AND IsDeleted = 0;
";

                var existing = await con.QueryFirstOrDefaultAsync<ExistingBOQVM>(
    existingSql,
    new
    {
        BOQId = BOQ.BOQId,
        CompanyId = companyId
    },
    transaction);

                if (existing == null)
                {
                    await transaction.RollbackAsync();
                    return NotFound();
                }

                // An approved BOQ is never overwritten. The transaction is rolled back before the
                // lists are reloaded, so those reloads run on the same open connection without a
                // transaction.
                if (
    string.Equals(
        existing.Status,
        "APPROVED",
        StringComparison.OrdinalIgnoreCase))
                {
                    await transaction.RollbackAsync();

                    ModelState.AddModelError(
                        "",
                        "This BOQ is already approved and cannot be modified.");

                    await LoadProjects(con, companyId);
                    await LoadItems(con, companyId);

                    // Shows the stored status on the redisplayed page in place of whatever was
                    // posted.
                    BOQ.Status = existing.Status ?? "APPROVED";

                    return Page();
                }

                BOQ.ProjectId = BOQ.ProjectId;

                // The stored currency is the starting value. A posted currency is ignored unless
                // the steps below leave this blank.
                BOQ.CurrencyCode = existing.CurrencyCode;

                // Null when no usable user id claim exists. UpdatedBy is then written as NULL.
                long? userId = GetUserId();

                // Confirms the posted project belongs to this company and is not deleted, so a
                // tampered ProjectId cannot attach the BOQ to a foreign project.
                const string projectSql = @"
                    SELECT COUNT(1)
                    FROM dbo.Projects
                    WHERE
                        ProjectId = @ProjectId
                        AND CompanyId = @CompanyId
                        AND IsDeleted = 0;
                ";

                int projectExists = await con.ExecuteScalarAsync<int>(
                    projectSql,
                    new { ProjectId = BOQ.ProjectId, CompanyId = companyId },
                    transaction);

                if (projectExists == 0)
                {
                    ModelState.AddModelError("BOQ.ProjectId", "Selected project was not found.");

                    await transaction.RollbackAsync();
                    await LoadProjects(con, companyId);
                    await LoadItems(con, companyId);

                    return Page();
                }

                const string projectCurrencySql = @"
                    SELECT CurrencyCode
                    FROM dbo.Projects
                    WHERE ProjectId = @ProjectId
                      AND CompanyId = @CompanyId
                      AND IsDeleted = 0;
                ";

                string? projectCurrencyCode = await con.ExecuteScalarAsync<string>(
                    projectCurrencySql,
                    new
                    {
                        ProjectId = BOQ.ProjectId,
                        CompanyId = companyId
                    },
                    transaction);

                // The project's currency takes precedence. The BOQ's stored currency is used only
                // when the project has none.
                if (!string.IsNullOrWhiteSpace(projectCurrencyCode))
                {
                    BOQ.CurrencyCode = projectCurrencyCode;
                }
                else if (string.IsNullOrWhiteSpace(BOQ.CurrencyCode))
                {
                    BOQ.CurrencyCode = existing.CurrencyCode;
                }

                if (Lines == null)
                    Lines = new List<BOQLineVM>();

                // Rows without an item, such as the blank placeholder row, are dropped without an
                // error. At least one row with an item is required.
                var validLines = Lines
                    .Where(x => x.ItemId.HasValue && x.ItemId.Value > 0)
                    .ToList();

                if (validLines.Count == 0)
                {
                    ModelState.AddModelError("", "Please add at least one BOQ item.");

                    await transaction.RollbackAsync();
                    await LoadProjects(con, companyId);
                    await LoadItems(con, companyId);

                    return Page();
                }

                // Distinct ids keep the IN list short when items repeat. Dapper expands IN
                // @ItemIds into one parameter per array element.
                long[] itemIds = validLines
                    .Where(x => x.ItemId.HasValue)
                    .Select(x => x.ItemId!.Value)
                    .Distinct()
                    .ToArray();

                const string itemsSql = @"
                    SELECT
                        i.ItemId,
                        i.CompanyId,
                        i.SKU,
                        i.ItemName,
                        i.Description,
                        i.UnitOfMeasure,
                        i.DefaultPrice,
                        i.TaxPercent,
                        i.IsActive,
                        i.IsDeleted
                    FROM dbo.Items i
                    WHERE
                        i.CompanyId = @CompanyId
                        AND i.IsDeleted = 0
                        AND i.IsActive = 1
                        AND i.ItemId IN @ItemIds;
                ";

                var itemRows = await con.QueryAsync<ItemVM>(
                    itemsSql,
                    new
                    {
                        CompanyId = companyId,
                        ItemIds = itemIds
                    },
                    transaction);

                var itemLookup = itemRows.ToDictionary(x => x.ItemId);

                // An id that is missing from the lookup belongs to another company, is inactive or
                // is deleted. Each such line adds the same message again.
                foreach (var line in validLines)
                {
                    if (line.ItemId.HasValue && !itemLookup.ContainsKey(line.ItemId.Value))
                    {
                        ModelState.AddModelError("", "One or more selected items are invalid.");
                    }
                }

                // For example, two rows both with ItemId 7 form a group of two and block the save.
                // Quantities are not merged.
                var duplicateItem = validLines
                    .Where(x => x.ItemId.HasValue)
                    .GroupBy(x => x.ItemId!.Value)
                    .FirstOrDefault(g => g.Count() > 1);

                if (duplicateItem != null)
                {
                    ModelState.AddModelError(
                        "",
                        "The same item cannot be added more than once in a BOQ. Please use one line and adjust the quantity.");
                }

                if (!ModelState.IsValid)
                {
                    await transaction.RollbackAsync();
                    await LoadProjects(con, companyId);
                    await LoadItems(con, companyId);

                    return Page();
                }

                // Per line, code, unit and rate come from the item record and posted values for
                // them are ignored. Description, section and tax percent fall back to the item
                // when blank or zero.
                decimal subtotal = 0m;
                decimal taxTotal = 0m;
                int lineNo = 1;

                foreach (var line in validLines)
                {
                    // The lookup cannot fail here, because every id was checked above and the
                    // method returned when any was missing.
                    var item = itemLookup[line.ItemId!.Value];

                    line.ItemCode = item.SKU ?? "";

                    line.Description =
    !string.IsNullOrWhiteSpace(line.Description)
        ? line.Description
        : (item.Description ?? "");

                    // This check runs after the item fallback, so a long item description can also
                    // fail it. The message uses the posted LineNumber, because renumbering happens
                    // later in the loop.
                    if (
                        !string.IsNullOrWhiteSpace(line.Description)
                        && line.Description.Length > 200
                    )
                    {
                        ModelState.AddModelError(
                            "",
                            $"BOQ line description cannot exceed 200 characters for line {line.LineNumber}.");
                    }

                    line.UnitOfMeasure = item.UnitOfMeasure ?? "";
                    // The rate always comes from the item's DefaultPrice, so a rate edited in the
                    // form has no effect on the saved line.
                    line.UnitRate = item.DefaultPrice;

                    if (line.TaxPercent < 0)
                    {
                        line.TaxPercent = 0;
                    }

                    // Negative tax is first clamped to 0. A line at 0% then takes the item's
                    // positive rate, so a 0% line cannot be saved for an item whose tax rate is
                    // above zero.
                    if (line.TaxPercent == 0 && item.TaxPercent > 0)
                    {
                        line.TaxPercent = item.TaxPercent;
                    }

                    if (line.Quantity <= 0)
                    {
                        ModelState.AddModelError("", $"Quantity must be greater than 0 for line {line.LineNumber}.");
                    }

                    if (line.Quantity > 999999.99m)
                    {
                        ModelState.AddModelError(
                            "",
                            $"Quantity cannot exceed 999999.99 for line {line.LineNumber}.");
                    }

                    // decimal.Round uses banker's rounding. For example, 1.005 rounds to 1.00,
                    // which differs from 1.005, so that quantity is rejected. 1.25 stays 1.25 and
                    // passes.
                    if (decimal.Round(line.Quantity, 2) != line.Quantity)
                    {
                        ModelState.AddModelError(
                            "",
                            $"Quantity can have a maximum of 2 decimal places for line {line.LineNumber}.");
                    }

                    // Example: quantity 2.5 at rate 10.333 gives 25.8325, which rounds to 25.83.
                    // At 18% tax, 4.6494 rounds to 4.65, giving a line total of 30.48. Halves
                    // round away from zero.
                    decimal lineAmount = Math.Round(line.Quantity * line.UnitRate, 2, MidpointRounding.AwayFromZero);
                    decimal lineTax = Math.Round((lineAmount * line.TaxPercent) / 100m, 2, MidpointRounding.AwayFromZero);
                    decimal lineTotal = lineAmount + lineTax;

                    subtotal += lineAmount;
                    taxTotal += lineTax;

                    // A blank section takes the item's KitchenCategory value as it stands on the
                    // looked-up item.
                    if (string.IsNullOrWhiteSpace(line.SectionName))
                    {
                        line.SectionName = item.KitchenCategory;
                    }

                    // Saved lines are renumbered 1, 2, 3 in posted order, which closes gaps left
                    // by dropped blank rows.
                    line.LineNumber = lineNo++;
                }

                if (!ModelState.IsValid)
                {
                    await transaction.RollbackAsync();
                    await LoadProjects(con, companyId);
                    await LoadItems(con, companyId);

                    return Page();
                }

                subtotal = Math.Round(subtotal, 2, MidpointRounding.AwayFromZero);
                taxTotal = Math.Round(taxTotal, 2, MidpointRounding.AwayFromZero);
                // Header totals are the sums of the per-line rounded amounts, not a rounding of
                // unrounded sums.
                decimal grandTotal = subtotal + taxTotal;

                // Posting APPROVED cannot approve a BOQ here: that status is replaced by the
                // stored status, or DRAFT when the stored one is blank.
                string status = string.IsNullOrWhiteSpace(BOQ.Status) ? "DRAFT" : BOQ.Status;

                if (string.Equals(status, "APPROVED", StringComparison.OrdinalIgnoreCase))
                {
                    status = string.IsNullOrWhiteSpace(existing.Status) ? "DRAFT" : existing.Status;
                }

                const string headerUpdateSql = @"
                    UPDATE dbo.BOQHeaders
                  SET
    ProjectId = @ProjectId,
    BOQDate = @BOQDate,
    VersionNo = @VersionNo,
    Status = @Status,
    Description = @Description,
                        CurrencyCode = @CurrencyCode,
                        Subtotal = @Subtotal,
                        TaxAmount = @TaxAmount,
                        GrandTotal = @GrandTotal,
                        Notes = @Notes,
                        UpdatedBy = @UpdatedBy,
                        UpdatedAt = SYSUTCDATETIME()
                    WHERE
                        BOQId = @BOQId
                        AND CompanyId = @CompanyId
                        AND IsDeleted = 0;
                ";

                // A missing BOQDate becomes today's server date, and the update is scoped to
                // company and non-deleted rows like the earlier read.
                await con.ExecuteAsync(
                    headerUpdateSql,
                    new
                    {
                        BOQId = BOQ.BOQId,
                        CompanyId = companyId,
                        ProjectId = BOQ.ProjectId,
                        BOQDate = BOQ.BOQDate ?? DateTime.Today,
                        VersionNo = BOQ.VersionNo <= 0 ? 1 : BOQ.VersionNo,
                        Status = status,
                        Description = BOQ.Description,
                        CurrencyCode = string.IsNullOrWhiteSpace(BOQ.CurrencyCode) ? existing.CurrencyCode : BOQ.CurrencyCode,
                        Subtotal = subtotal,
                        TaxAmount = taxTotal,
                        GrandTotal = grandTotal,
                        Notes = BOQ.Notes,
                        UpdatedBy = userId
                    },
                    transaction);

                // Lines are replaced wholesale. Existing rows are deleted and the valid lines
                // inserted again, all within the transaction, so a failure leaves the old lines in
                // place.
                const string deleteLinesSql = @"
                    DELETE FROM dbo.BOQLines
                    WHERE BOQId = @BOQId;
                ";

                await con.ExecuteAsync(
                    deleteLinesSql,
                    new { BOQId = BOQ.BOQId },
                    transaction);

                const string insertLineSql = @"
                    INSERT INTO dbo.BOQLines
                    (
                        BOQId,
                        ItemId,
                        LineNumber,
                        SectionName,
                        ItemCode,
                        Description,
                        UnitOfMeasure,
                        Quantity,
                        UnitRate,
                        TaxPercent,
                        Notes,
                        CreatedBy,
                        CreatedAt,
                        UpdatedBy,
                        UpdatedAt
                    )
                    VALUES
                    (
                        @BOQId,
                        @ItemId,
                        @LineNumber,
                        @SectionName,
                        @ItemCode,
                        @Description,
                        @UnitOfMeasure,
                        @Quantity,
                        @UnitRate,
                        @TaxPercent,
                        @Notes,
                        @CreatedBy,
                        SYSUTCDATETIME(),
                        @UpdatedBy,
                        SYSUTCDATETIME()
                    );
                ";

                // One insert per line. CreatedBy falls back to the header's posted CreatedBy when
                // no user id claim was found.
                foreach (var line in validLines)
                {
                    await con.ExecuteAsync(
                        insertLineSql,
                        new
                        {
                            BOQId = BOQ.BOQId,
                            ItemId = line.ItemId,
                            LineNumber = line.LineNumber,
                            SectionName = line.SectionName,
                            ItemCode = line.ItemCode,
                            Description = line.Description,
                            UnitOfMeasure = line.UnitOfMeasure,
                            Quantity = line.Quantity,
                            UnitRate = line.UnitRate,
                            TaxPercent = line.TaxPercent,
                            Notes = line.Notes,
                            CreatedBy = userId ?? BOQ.CreatedBy,
                            UpdatedBy = userId
                        },
                        transaction);
                }

                // Commit happens only after the header update and every line insert succeed. The
                // user then goes to the list page.
                await transaction.CommitAsync();
                return RedirectToPage("./Index");
            }
            catch
            {
                // Rollback errors are swallowed so that the exception which caused the failure is
                // the one rethrown.
                try { await transaction.RollbackAsync(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Fills both the dropdown options and the currency map from one query, ordered by project
        /// name.
        /// </summary>
        private async Task LoadProjects(SqlConnection con, long companyId)
        {
            const string sql = @"
                SELECT
                    ProjectId,
                    ProjectCode,
                    ProjectName,
                    CurrencyCode
                FROM dbo.Projects
                WHERE
                    CompanyId = @CompanyId
                    AND IsDeleted = 0
                ORDER BY
                    ProjectName;
            ";

            var rows = await con.QueryAsync<ProjectVM>(sql, new { CompanyId = companyId });

            // The text is "code - name" when a code exists, otherwise the name alone. The value is
            // the ProjectId as text.
            ProjectOptions = rows
                .Select(x => new SelectListItem
                {
                    Value = x.ProjectId.ToString(),
                    Text = string.IsNullOrWhiteSpace(x.ProjectCode)
                        ? x.ProjectName
                        : $"{x.ProjectCode} - {x.ProjectName}"
                })
                .ToList();

            // ToDictionary throws on a duplicate key, so this relies on each ProjectId appearing
            // once in the query result.
            ProjectCurrencies = rows
                .Where(x => !string.IsNullOrWhiteSpace(x.CurrencyCode))
                .ToDictionary(
                    x => x.ProjectId.ToString(),
                    x => x.CurrencyCode!
                );
        }

        /// <summary>
        /// Unlike the item check in the post handler, this query also selects KitchenCategory, so
        /// these items carry the category for the page.
        /// </summary>
        private async Task LoadItems(SqlConnection con, long companyId)
        {
            const string sql = @"
                SELECT
                    i.ItemId,
                    i.CompanyId,
                    i.SKU,
                    i.ItemName,
                    i.Description,
                    i.UnitOfMeasure,
                    i.DefaultPrice,
                    i.TaxPercent,
                    i.KitchenCategory,
                    i.IsActive,
                    i.IsDeleted
                FROM dbo.Items i
                WHERE
                    i.CompanyId = @CompanyId
                    AND i.IsDeleted = 0
                    AND i.IsActive = 1
                ORDER BY
                    i.ItemName;
            ";

            var rows = await con.QueryAsync<ItemVM>(sql, new { CompanyId = companyId });
            Items = rows.AsList();
        }

        /// <summary>
        /// The "UserId" claim is preferred over the standard name identifier. A missing, blank or
        /// non-numeric value gives null rather than an exception.
        /// </summary>
        private long? GetUserId()
        {
            var claim =
                User.FindFirst("UserId") ??
                User.FindFirst(ClaimTypes.NameIdentifier);

            if (claim == null || string.IsNullOrWhiteSpace(claim.Value))
                return null;

            if (long.TryParse(claim.Value, out long userId))
                return userId;

            return null;
        }

        /// <summary>
        /// Defaults of version 1 and status "DRAFT" apply when a posted form omits those fields.
        /// </summary>
        public class BOQHeaderVM
        {
            public long BOQId { get; set; }
            public long CompanyId { get; set; }
            public long ProjectId { get; set; }
            public string BOQNumber { get; set; } = "";
            public DateTime? BOQDate { get; set; }
            public int VersionNo { get; set; } = 1;
            public string Status { get; set; } = "DRAFT";
            public string? Description { get; set; }
            public string? CurrencyCode { get; set; }
            public decimal Subtotal { get; set; }
            public decimal TaxAmount { get; set; }
            public decimal GrandTotal { get; set; }
            public string? Notes { get; set; }
            public bool IsActive { get; set; }
            public bool IsDeleted { get; set; }
            public long? CreatedBy { get; set; }
            public DateTime? CreatedAt { get; set; }
            public long? UpdatedBy { get; set; }
            public DateTime? UpdatedAt { get; set; }
        }

        /// <summary>
        /// Amount, TaxAmount and LineTotal are filled when lines are read but are not written by
        /// the post handler's insert.
        /// </summary>
        public class BOQLineVM
        {
            public long BOQLineId { get; set; }
            public long BOQId { get; set; }
            public long? ItemId { get; set; }
            public int LineNumber { get; set; }
            public string? SectionName { get; set; }
            public string? ItemCode { get; set; }
            public string Description { get; set; } = "";
            public string UnitOfMeasure { get; set; } = "";
            public decimal Quantity { get; set; }
            public decimal UnitRate { get; set; }
            public decimal Amount { get; set; }
            public decimal TaxPercent { get; set; }
            public decimal TaxAmount { get; set; }
            public decimal LineTotal { get; set; }
            public string? Notes { get; set; }
            public long? CreatedBy { get; set; }
            public DateTime? CreatedAt { get; set; }
            public long? UpdatedBy { get; set; }
            public DateTime? UpdatedAt { get; set; }
        }

        /// <summary>
        /// Used for both the page's item list and the post-time item lookup keyed by ItemId.
        /// </summary>
        public class ItemVM
        {
            public long ItemId { get; set; }
            public long? CompanyId { get; set; }
            public string? SKU { get; set; }
            public string? ItemName { get; set; }
            public string? Description { get; set; }
            public string? UnitOfMeasure { get; set; }
            public decimal DefaultPrice { get; set; }
            public decimal TaxPercent { get; set; }
            public string? KitchenCategory { get; set; }
            public bool IsActive { get; set; }
            public bool IsDeleted { get; set; }
        }

        public class ProjectVM
        {
            public long ProjectId { get; set; }
            public string? ProjectCode { get; set; }
            public string? ProjectName { get; set; }
            public string? CurrencyCode { get; set; }
        }

        /// <summary>
        /// Holds the stored fields the post handler needs for its status check and currency
        /// fallback.
        /// </summary>
        public class ExistingBOQVM
        {
            public long BOQId { get; set; }
            public string? BOQNumber { get; set; }
            public string? CurrencyCode { get; set; }
            public string? Status { get; set; }
        }
    }
}
