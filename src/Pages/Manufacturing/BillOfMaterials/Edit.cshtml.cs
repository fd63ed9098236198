/*
 * Edits an existing bill of materials. OnGet loads the header and its component lines for the
 * session's company into the bound properties. OnPost validates the posted form and then opens one
 * transaction. Inside it, it rechecks the BOM, the product, the components and version uniqueness,
 * updates the header and replaces every component line. Both handlers need a CompanyId in session
 * and the BOM_MANAGE permission, and OnPost also needs a UserId for logging. LoadItems fills the
 * Items picker list before any path that can redisplay the page. Every query is scoped by
 * CompanyId and skips soft-deleted rows.
 */
using System.ComponentModel.DataAnnotations;
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Manufacturing.BillOfMaterials
{
    public class EditModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly LoggingService _logger;
        private readonly PermissionService _permissionService;

        /// <summary>
        /// Seconds allowed for each Dapper command on this page, passed to every CommandDefinition
        /// including the one in LoadItems.
        /// </summary>
        private const int DbCommandTimeout = 30;
        /// <summary>
        /// OnPost only trims this code and echoes it in the success message. The UPDATE never
        /// writes it, so the stored code stays as it was.
        /// </summary>
        [BindProperty]
        public string BOMCode { get; set; } = "";

        /// <summary>
        /// Defaults to 1.0 on a fresh model, and OnGet also falls back to 1.0 when the stored
        /// version is null.
        /// </summary>
        [BindProperty]
        [MaxLength(
            5,
            ErrorMessage =
                "BOM version cannot exceed 5 characters.")]
        public string BOMVersion { get; set; } = "1.0";
        /// <summary>
        /// Posted component lines. OnPost saves them with line numbers in the order they arrive,
        /// and OnGet reads them back in that order.
        /// </summary>
        [BindProperty]
        public List<BOMComponentInput> Components { get; set; } = new();

        /// <summary>
        /// Not bound, so it is empty on every request until LoadItems fills it. It must be loaded
        /// before any Page() result is returned.
        /// </summary>
        public List<ItemOption> Items { get; set; } =
            new();

        public EditModel(
            IConfiguration config,
            LoggingService logger,
            PermissionService permissionService)
        {
            _config = config;
            _logger = logger;
            _permissionService =
                permissionService;
        }

        /// <summary>
        /// The null-forgiving operator means a missing B2BDB connection string is not checked at
        /// this point.
        /// </summary>
        private string Connection =>_config.GetConnectionString("B2BDB")!;

        // ========================
        // BINDABLE PROPERTIES
        // ========================
        [BindProperty]
        public int BOMId { get; set; }

        /// <summary>
        /// Required only for model binding. OnPost replaces the posted value with the product
        /// stored on the BOM before it uses it.
        /// </summary>
        [BindProperty]
        [Required(
            ErrorMessage =
                "Product is required.")]
        public int?
            ProductItemId
        { get; set; }

        /// <summary>
        /// Nullable and written to the header exactly as bound, so an empty date field stores null.
        /// </summary>
        [BindProperty]
        public DateTime?
            EffectiveFrom
        { get; set; }

        [BindProperty]
        [MaxLength(
            100,
            ErrorMessage =
                "Description cannot exceed 100 characters.")]
        public string?
            Description
        { get; set; }

        [BindProperty]
        public bool IsActive
        { get; set; }

        /// <summary>
        /// Checks run in a fixed order: session company, then permission, then id. A caller without
        /// a session is sent to login before any permission lookup is made.
        /// </summary>
        public async Task<IActionResult> OnGet(int id)
        {
            var companyId = HttpContext.Session.GetInt32(
                "CompanyId");

            if (!companyId.HasValue)
            {
                return RedirectToPage("/Login");
            }

            var hasPermission =
                await _permissionService.HasPermission(
                    HttpContext,
                    "BOM_MANAGE");

            if (!hasPermission)
            {
                return RedirectToPage(
                    "/AccessDenied");
            }

            // Zero and negative ids are rejected before any database access.
            if (id <= 0)
            {
                TempData["Error"] =
                    "Invalid BOM.";

                return RedirectToPage(
                    "/Manufacturing/BillOfMaterials/Index");
            }

            // Runs before and outside the try block. Items is therefore filled before the BOM is
            // looked up.
            await LoadItems(
                companyId.Value);

            try
            {
                using var con =
                    new SqlConnection(
                        Connection);

                await con.OpenAsync();

                // ========================
                // HEADER
                // ========================
                var header =
                    await con.QuerySingleOrDefaultAsync<
                        BOMHeader>(
                    new CommandDefinition(@"
                            SELECT
                                BOMId,
                                BOMCode,
                                ProductItemId,
                                BOMVersion,
                                EffectiveFrom,
                                Description,
                                IsActive
                            FROM BOMs
                            WHERE BOMId = @BOMId
                              AND CompanyId = @CompanyId
                              AND IsDeleted = 0
                            ",
                    new
                    {
                        BOMId = id,
                        CompanyId = companyId.Value
                    },
                    commandTimeout: DbCommandTimeout));

                // Null covers three cases: an id that does not exist, one owned by another
                // company, or a soft-deleted row. All three get the same message and redirect.
                if (header == null)
                {
                    TempData["Error"] =
                        "BOM not found.";

                    return RedirectToPage(
                        "/Manufacturing/BillOfMaterials/Index");
                }

                // ========================
                // MAP HEADER
                // ========================

                BOMId =
                    header.BOMId;
                // Null strings from the database become empty or default values, so the form
                // always binds non-null text.
                BOMCode =
    header.BOMCode ?? "";

                ProductItemId =
                    header.ProductItemId;

                BOMVersion =
                    header.BOMVersion ?? "1.0";

                EffectiveFrom =
                    header.EffectiveFrom;

                Description =
                    header.Description;

                IsActive =
                    header.IsActive;

                // ========================
                // COMPONENTS
                // ========================
                var componentRows =
                    await con.QueryAsync<
                        BOMComponentInput>(
                    new CommandDefinition(@"
                            SELECT
                                ComponentItemId,
                                Quantity,
                                UOM,
                                ScrapPercent
                            FROM BOMItems
                            WHERE BOMId = @BOMId
                            ORDER BY LineNumber
                            ",
                    new
                    {
                        BOMId
                    },
                    commandTimeout: DbCommandTimeout));

                // The query above takes the BOMId property assigned from the header just before
                // it. That mapping must therefore run first. Rows come back ordered by LineNumber.
                Components =
                    componentRows.ToList();

                return Page();
            }
            catch (Exception ex)
            {
                // OnGet never reads UserId from session, so the user id is logged as 0. An
                // exception from either query ends here with a redirect to the index.
                await _logger.LogError(
                    $"Error loading BOM {id} " +
                    $"for CompanyId {companyId.Value}",
                    ex,
                    companyId.Value,
                    0);

                TempData["Error"] =
                    "Unable to load BOM. Please try again.";

                return RedirectToPage(
                    "/Manufacturing/BillOfMaterials/Index");
            }
        }

        /// <summary>
        /// Unlike OnGet, the permission check runs before the session is read here. The handler
        /// validates everything in memory first and opens a connection only if ModelState is valid.
        /// </summary>
        public async Task<IActionResult> OnPost()
        {
            var hasPermission =
                await _permissionService.HasPermission(
                    HttpContext,
                    "BOM_MANAGE");

            if (!hasPermission)
            {
                return RedirectToPage(
                    "/AccessDenied");
            }

            var companyId =
                HttpContext.Session.GetInt32(
                    "CompanyId");

            var userId =
                HttpContext.Session.GetInt32(
                    "UserId");

            if (!companyId.HasValue ||
                !userId.HasValue)
            {
                return RedirectToPage(
                    "/Login");
            }
            // Trimming happens before validation. A whitespace-only version becomes empty and hits
            // the required rule, and the null fallback lets the length check below read Length.
            BOMCode =
     BOMCode?.Trim()
     ?? "";

            BOMVersion =
                BOMVersion?.Trim()
                ?? "";

            Description =
                Description?.Trim();

            // When no components are posted, the null list becomes empty. That produces the "at
            // least one component" error instead of an exception in the loop.
            Components ??= new();

            // Loaded before any rule is checked, so the pickers are filled on every later Page()
            // result, including those from the catch blocks.
            await LoadItems(
                companyId.Value);

            // BOMId comes only from the posted form. It is checked against the database, with
            // company and deletion filters, inside the transaction below.
            if (BOMId <= 0)
            {
                ModelState.AddModelError(
                    "",
                    "Invalid BOM.");
            }

            if (string.IsNullOrWhiteSpace(
                BOMVersion))
            {
                ModelState.AddModelError(
                    nameof(BOMVersion),
                    "BOM version is required.");
            }

            // Checked on the trimmed value. For example, "1.0.10" has 6 characters and is
            // rejected.
            if (BOMVersion.Length > 5)
            {
                ModelState.AddModelError(
                    nameof(BOMVersion),
                    "BOM version cannot exceed 5 characters.");
            }

            if (Description != null &&
                Description.Length > 100)
            {
                ModelState.AddModelError(
                    nameof(Description),
                    "Description cannot exceed 100 characters.");
            }

            if (Components.Count == 0)
            {
                ModelState.AddModelError(
                    "",
                    "At least one BOM component is required.");
            }

            // Each line's UOM is trimmed in place, so the trimmed text is what gets inserted.
            // Rules do not stop at the first failure: every broken rule on every line adds its own
            // message, so one message can appear several times.
            foreach (var component in Components)
            {
                component.UOM =
                    component.UOM?.Trim()
                    ?? "";

                if (!component.ComponentItemId.HasValue)
                {
                    ModelState.AddModelError(
                        "",
                        "Please select a component item.");
                }

                // Together with the next two checks, a quantity must lie in (0, 99999.99] with at
                // most two decimals.
                if (component.Quantity <= 0)
                {
                    ModelState.AddModelError(
                        "",
                        "Component quantity must be greater than zero.");
                }

				if (component.Quantity > 99999.99m)
				{
					ModelState.AddModelError(
						"",
						"Component quantity cannot exceed 99999.99.");
				}

				// Round to two places and compare. For 1.005, decimal.Round gives 1.00, which
				// differs, so it is rejected. 2.50 equals 2.5 as a decimal, so trailing zeros
				// pass.
				if (decimal.Round(
	component.Quantity,
	2) != component.Quantity)
				{
					ModelState.AddModelError(
						"",
						"Component quantity can have a maximum of 2 decimal places.");
				}

				if (string.IsNullOrWhiteSpace(
                    component.UOM))
                {
                    ModelState.AddModelError(
                        "",
                        "Component UOM is required.");
                }

                if (component.UOM.Length >
                    30)
                {
                    ModelState.AddModelError(
                        "",
                        "Component UOM cannot exceed 30 characters.");
                }

                // Allowed scrap range is 0 inclusive to 100 exclusive. For example, 99.99 passes
                // and 100 fails.
                if (component.ScrapPercent < 0 ||
                    component.ScrapPercent >= 100)
                {
                    ModelState.AddModelError(
                        "",
                        "Scrap percentage must be below 100.");
                }

				if (decimal.Round(
	component.ScrapPercent,
	2) != component.ScrapPercent)
				{
					ModelState.AddModelError(
						"",
						"Scrap percentage can have a maximum of 2 decimal places.");
				}
			}

            // Lines without an item id are left out, since they already failed above. For example,
            // two lines both using item 7 form a group of 2 and trigger the error.
            var duplicateComponent =
    Components
        .Where(x =>
            x.ComponentItemId.HasValue)
        .GroupBy(x =>
            x.ComponentItemId!.Value)
        .Any(g =>
            g.Count() > 1);

            if (duplicateComponent)
            {
                ModelState.AddModelError(
                    "",
                    "The same component item cannot be added more than once.");
            }

            // Every in-memory rule has been checked by this point. That guarantees each component
            // has an item id, which the later null-forgiving reads rely on.
            if (!ModelState.IsValid)
            {
                return Page();
            }

            using (var con =
                   new SqlConnection(
                       Connection))
            {
                try
                {
                    await con.OpenAsync();

                    // Every command below receives this transaction, so the checks and writes
                    // commit or roll back as one unit.
                    using var transaction =
                        await con.BeginTransactionAsync();

                    try
                    {
                        // The header is read again inside the transaction to confirm the posted
                        // BOMId still belongs to this company and is not soft-deleted at save
                        // time.
                        var header =
                            await con.QuerySingleOrDefaultAsync<
                                BOMHeader>(
                        new CommandDefinition(@"
                                SELECT
                                    BOMId,
                                    BOMCode,
                                    ProductItemId,
                                    BOMVersion,
                                    EffectiveFrom,
                                    Description,
                                    IsActive
                                FROM BOMs
                                WHERE BOMId = @BOMId
                                  AND CompanyId = @CompanyId
                                  AND IsDeleted = 0
                                ",
                        new
                        {
                            BOMId,
                            CompanyId =
                                companyId.Value
                        },
                        transaction,
                        commandTimeout:
                        DbCommandTimeout));

                        if (header == null)
                        {
                            await transaction.RollbackAsync();

                            TempData["Error"] =
                                "BOM not found.";

                            return RedirectToPage(
                                "/Manufacturing/BillOfMaterials/Index");
                        }

                        // The stored product replaces the posted one. The product validation and
                        // the duplicate-version check therefore use the BOM's existing product,
                        // and the UPDATE does not set ProductItemId.
                        ProductItemId =
                            header.ProductItemId;

                        // ========================
                        // VALIDATE PRODUCT
                        // ========================
                        var productValid =
     await con.ExecuteScalarAsync<int>(
         new CommandDefinition(@"
                                SELECT COUNT(1)
FROM Items i
INNER JOIN Categories c
    ON c.CategoryId = i.CategoryId
   AND c.CompanyId = i.CompanyId
WHERE i.ItemId = @ProductItemId
  AND i.CompanyId = @CompanyId
  AND i.IsDeleted = 0
  AND i.IsActive = 1
  AND c.IsActive = 1
  AND LOWER(LTRIM(RTRIM(c.CategoryName))) = 'product'
                                ",
         new
         {
             ProductItemId =
                 ProductItemId!.Value,
             CompanyId =
                 companyId.Value
         },
         transaction,
         commandTimeout:
         DbCommandTimeout));

                        // The product must be an active, non-deleted item of this company. Its
                        // category must also be active, and the category name, trimmed and
                        // lower-cased, must equal "product". A count of 0 rolls back and
                        // redisplays the form.
                        if (productValid == 0)
                        {
                            ModelState.AddModelError(
                                nameof(ProductItemId),
                                "Selected product was not found.");

                            await transaction.RollbackAsync();

                            return Page();
                        }

                        // ========================
                        // VALIDATE COMPONENTS
                        // ========================
                        foreach (var component in Components)
                        {
                            // Each line is checked separately against the category "component
                            // item" with the same rules. The first invalid line rolls back and
                            // returns, so no later lines are checked.
                            var componentValid =
                                await con.ExecuteScalarAsync<int>(
                                    new CommandDefinition(@"
                                SELECT COUNT(1)
FROM Items i
INNER JOIN Categories c
    ON c.CategoryId = i.CategoryId
   AND c.CompanyId = i.CompanyId
WHERE i.ItemId = @ItemId
  AND i.CompanyId = @CompanyId
  AND i.IsDeleted = 0
  AND i.IsActive = 1
  AND c.IsActive = 1
  AND LOWER(LTRIM(RTRIM(c.CategoryName))) = 'component item'
                                    ",
                                    new
                                    {
                                        ItemId =
                                        component.ComponentItemId!.Value,
                                        CompanyId =
                                        companyId.Value
                                    },
                                    transaction,
                                    commandTimeout:
                                    DbCommandTimeout));

                            if (componentValid == 0)
                            {
                                ModelState.AddModelError(
                                    "",
                                    "One or more selected component items are invalid.");

                                await transaction.RollbackAsync();

                                return Page();
                            }
                        }
                        // Versions must be unique per product within the company, ignoring case
                        // and surrounding spaces and excluding this BOM. For example, posting "v1"
                        // when another BOM of the same product stores " V1" counts as a duplicate.
                        var duplicateVersion =
    await con.ExecuteScalarAsync<int>(
        new CommandDefinition(@"
                                SELECT COUNT(1)
                                FROM BOMs
                                WHERE CompanyId = @CompanyId
                                  AND ProductItemId = @ProductItemId
                                  AND LOWER(LTRIM(RTRIM(BOMVersion))) =
                                      LOWER(LTRIM(RTRIM(@BOMVersion)))
                                  AND BOMId <> @BOMId
                                  AND IsDeleted = 0
                                ",
        new
        {
            CompanyId =
                companyId.Value,

            ProductItemId =
                ProductItemId!.Value,

			BOMVersion,

            BOMId
        },
        transaction,
        commandTimeout:
        DbCommandTimeout));

                        if (duplicateVersion > 0)
                        {
                            ModelState.AddModelError(
                                nameof(BOMVersion),
                                "A BOM with the same product and version already exists.");

                            await transaction.RollbackAsync();

                            return Page();
                        }
                        // ========================
                        // UPDATE HEADER
                        // ========================
                        var headerRows =
                            await con.ExecuteAsync(
                        new CommandDefinition(@"
                                UPDATE BOMs
                                SET
                                   BOMVersion = @BOMVersion,
                                    EffectiveFrom = @EffectiveFrom,
                                    Description = @Description,
                                    IsActive = @IsActive,
                                    UpdatedAt = SYSUTCDATETIME()
                                WHERE BOMId = @BOMId
                                  AND CompanyId = @CompanyId
                                  AND IsDeleted = 0
                                ",
                        new
                        {
                            BOMId,
                            CompanyId =
                                companyId.Value,
                            ProductItemId =
     ProductItemId!.Value,
                            BOMVersion =
                                BOMVersion,
                            EffectiveFrom,
                            Description,
                            IsActive
                        },
                        transaction,
                        commandTimeout:
                        DbCommandTimeout));

                        // Exactly one header row must change. Any other count throws, and the
                        // inner catch rolls the transaction back before the generic error handler
                        // reports it.
                        if (headerRows != 1)
                        {
                            throw new Exception(
                                "BOM header was not updated.");
                        }

                        // ========================
                        // DELETE OLD COMPONENTS
                        // ========================
                        await con.ExecuteAsync(
                    new CommandDefinition(@"
                            DELETE FROM BOMItems
                            WHERE BOMId = @BOMId
                            ",
                    new
                    {
                        BOMId
                    },
                    transaction,
                    commandTimeout:
                    DbCommandTimeout));

                        // ========================
                        // INSERT NEW COMPONENTS
                        // ========================
                        var lineNumber = 1;

                        // All existing lines for this BOM were deleted just above. The posted
                        // lines are then inserted with LineNumber counting from 1 in posted order;
                        // three posted lines get 1, 2 and 3.
                        foreach (var component in Components)
                        {
                            await con.ExecuteAsync(
                                new CommandDefinition(@"
                        INSERT INTO BOMItems
                        (
                            BOMId,
                            ComponentItemId,
                            Quantity,
                            UOM,
                            ScrapPercent,
                            LineNumber,
                            CreatedAt
                        )
                        VALUES
                        (
                            @BOMId,
                            @ComponentItemId,
                            @Quantity,
                            @UOM,
                            @ScrapPercent,
                            @LineNumber,
                            SYSUTCDATETIME()
                        );
                    ",
                                new
                                {
                                    BOMId,
                                    ComponentItemId =
                                    component.ComponentItemId!.Value,
                                    component.Quantity,
                                    component.UOM,
                                    component.ScrapPercent,
                                    LineNumber = lineNumber
                                },
                                transaction,
                                commandTimeout:
                                DbCommandTimeout));

                            // Incremented after every insert, so line numbers stay consecutive
                            // with no gaps.
                            lineNumber++;
                        }

                        // The commit is reached only after the header update and every insert
                        // succeed. TempData carries the success message across the redirect.
                        await transaction.CommitAsync();

                        TempData["Success"] =
                            $"BOM {BOMCode} updated successfully.";

                        return RedirectToPage(
                            "/Manufacturing/BillOfMaterials/Index");
                    }
                    catch
                    {
                        // A failure during rollback is swallowed so that the original exception,
                        // not the rollback error, reaches the outer handlers.
                        try
                        {
                            await transaction.RollbackAsync();
                        }
                        catch
                        {
                        }

                        // A bare throw keeps the original stack trace. SqlException goes to the
                        // first outer catch, and anything else goes to the second.
                        throw;
                    }
                }
                catch (SqlException ex)
                {
                    await _logger.LogError(
                        $"SQL error updating BOM {BOMId} " +
                        $"for CompanyId {companyId.Value}",
                        ex,
                        companyId.Value,
                        userId.Value);

                    // SQL error -2 is a client-side timeout, and 1205 means this session was
                    // chosen as a deadlock victim. Each gets its own retry message.
                    if (ex.Number == -2)
                    {
                        ModelState.AddModelError(
                            "",
                            "The database operation timed out. Please try again.");
                    }
                    else if (ex.Number == 1205)
                    {
                        ModelState.AddModelError(
                            "",
                            "The database was busy with another operation. Please try again.");
                    }
                    else
                    {
                        ModelState.AddModelError(
                            "",
                            "Database error while updating the BOM. Please try again.");
                    }

                    return Page();
                }
                catch (Exception ex)
                {
                    // Catches every non-SQL failure, including the exception thrown when the
                    // header row count is not 1.
                    await _logger.LogError(
                        $"Error updating BOM {BOMId} " +
                        $"for CompanyId {companyId.Value}",
                        ex,
                        companyId.Value,
                        userId.Value);

                    ModelState.AddModelError(
                        "",
                        "Unable to update BOM. Please try again.");

                    return Page();
                }
            }
        }
        /// <summary>
        /// Opens its own connection, outside any transaction, and replaces Items. Category names
        /// must match 'Product' or 'Component Item' exactly as written. Rows are ordered by
        /// category and then by item name.
        /// </summary>
        private async Task LoadItems(
    int companyId)
        {
            using var con =
                new SqlConnection(
                    Connection);

            await con.OpenAsync();

            Items =
                (await con.QueryAsync<
                    ItemOption>(
                new CommandDefinition(@"
        SELECT
            i.ItemId,
            i.SKU,
            i.ItemName,
            i.UnitOfMeasure,
            c.CategoryName
        FROM Items i

        INNER JOIN Categories c
            ON c.CategoryId = i.CategoryId
            AND c.CompanyId = i.CompanyId

        WHERE i.CompanyId = @CompanyId
          AND i.IsDeleted = 0
          AND i.IsActive = 1
          AND c.IsActive = 1
          AND c.CategoryName IN
              ('Product', 'Component Item')

        ORDER BY
            c.CategoryName,
            i.ItemName;
    ",
                new
                {
                    CompanyId = companyId
                },
                commandTimeout: DbCommandTimeout)))
                .ToList();
        }
    }
}
