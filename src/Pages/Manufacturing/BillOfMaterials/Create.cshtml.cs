/*
 * Handles a Razor page that creates a bill of materials: a finished product plus a list of
 * component lines. OnGet checks the session company and the BOM_MANAGE permission, then fills two
 * dropdown lists. OnPost trims the bound input and reloads those lists so any redisplayed page
 * still has them. It then runs in-memory checks and, inside one SQL transaction, re-checks the
 * items against the database, rejects a repeated product and version pair, and draws a code from a
 * sequence. Finally it inserts the header and its lines, commits and writes an audit entry.
 */
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Dapper;
using System.Data;
using System.ComponentModel.DataAnnotations;


namespace TalriVan.Pages.Manufacturing.BillOfMaterials
{
    /// <summary>
    /// Row shape for both dropdowns, filled by Dapper matching column names to property names;
    /// neither dropdown query selects CategoryName, so it stays null for lists loaded here.
    /// </summary>
    public class ItemOption
    {
        public int ItemId { get; set; }
        public string? SKU { get; set; }
        public string ItemName { get; set; } = "";
        public string? UnitOfMeasure { get; set; }
        public string? CategoryName { get; set; }
    }

    public class BOMHeader
    {
        public int BOMId { get; set; }
        public string BOMCode { get; set; } = "";
        public int ProductItemId { get; set; }
        public string BOMVersion { get; set; } = "";
        public DateTime? EffectiveFrom { get; set; }
        public string? Description { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// One posted component row; the attributes below are applied during model binding, so their
    /// errors are already in ModelState before OnPost adds its own.
    /// </summary>
    public class BOMComponentInput
    {
        /// <summary>
        /// Nullable so an unselected row binds as null; OnPost reports null as "Please select a
        /// component item." because no Required attribute covers it.
        /// </summary>
        public int? ComponentItemId { get; set; }

        /// <summary>
        /// Quantity must be at least 0.01, so a posted 0.005 fails here even though the later check
        /// in OnPost only rejects values of zero or below.
        /// </summary>
        [Range(0.01, 99999.99, ErrorMessage = "Quantity must be between 0.01 and 99999.99.")]
        public decimal Quantity { get; set; }

        [MaxLength(30)]
        public string? UOM { get; set; }

        /// <summary>
        /// With an upper bound of 99.99, a posted 100 fails this attribute even though the loop in
        /// OnPost only rejects values above 100.
        /// </summary>
        [Range(0, 99.99, ErrorMessage = "Scrap percentage must be below 100.")]
        public decimal ScrapPercent { get; set; }
    }

    public class CreateModel : PageModel
    {
        /// <summary>
        /// The three services are injected through the constructor and only read afterwards.
        /// </summary>
        private readonly IConfiguration _config;
        private readonly LoggingService _logger;
        private readonly PermissionService _permissionService;

        /// <summary>
        /// Bind product.
        /// Example: selected "Cup Manufacturing"
        /// ProductItemId stores that selected Item's ItemId.
        /// </summary>
        [BindProperty]
        [Required(ErrorMessage = "Product is required.")]
        public int? ProductItemId { get; set; }

        /// <summary>
        /// BOM version.
        /// Example: 1.0
        /// </summary>
        [BindProperty]
        [MaxLength(5, ErrorMessage = "BOM version cannot exceed 5 characters.")]
        public string? BOMVersion { get; set; } = "1.0";

        /// <summary>
        /// Pre-filled with today's date for a fresh form; it is stored as posted, including null,
        /// with no further check.
        /// </summary>
        [BindProperty]
        public DateTime? EffectiveFrom { get; set; } = DateTime.Today;

        [BindProperty]
        [MaxLength(100, ErrorMessage = "Description cannot exceed 100 characters.")]
        public string? Description { get; set; }

        [BindProperty]
        public bool IsActive { get; set; } = true;

        /// <summary>
        /// Receives the indexed component rows from the form; their order becomes the LineNumber
        /// order on insert.
        /// </summary>
        [BindProperty]
        public List<BOMComponentInput> Components { get; set; } = new();
        // =====================================================
        // DROPDOWN DATA
        // This list contains the active Product items that can
        // be selected as the finished product in the BOM.
        // =====================================================
        public List<ItemOption> Items { get; set; } = new();

        // Dropdown data for BOM component rows.
        // This list contains active items from the
        // 'Component Item' category only.
        public List<ItemOption> ComponentItems { get; set; } = new();

        public CreateModel(
            IConfiguration config,
            LoggingService logger,
            PermissionService permissionService)
        {
            _config = config;
            _logger = logger;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Read each time it is used, so every query method builds its own connection from the
        /// "B2BDB" connection string.
        /// </summary>
        private string Connection =>
            _config.GetConnectionString("B2BDB")!;

        /// <summary>
        /// Runs when the user opens the Create BOM page.
        /// This only loads the dropdown data.
        /// </summary>
        public async Task<IActionResult> OnGet()
        {
            // The session company id scopes every query, so a request without one goes to login
            // before the permission check.
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            if (!await _permissionService.HasPermission(HttpContext, "BOM_MANAGE"))
            {
                return RedirectToPage("/AccessDenied");
            }

            // No product is bound on a GET, so the component list is not filtered against a
            // product here.
            await LoadItems(companyId.Value);

            return Page();
        }

        /// <summary>
        /// User clicks Save.
        /// Steps:
        /// 1. Check permission
        /// 2. Validate model
        /// 3. Check selected Item exists
        /// 4. Generate BOMCode
        /// 5. Insert into BOMs and BOMItems
        /// 6. Redirect back
        /// </summary>
        public async Task<IActionResult> OnPost()
        {
            // Check permission
            if (!await _permissionService.HasPermission(HttpContext, "BOM_MANAGE"))
            {
                return RedirectToPage("/AccessDenied");
            }

            // --- Security guards ----------------------------

            var companyId = HttpContext.Session.GetInt32("CompanyId");
            // The user id is needed for the audit and error log calls, so it is required alongside
            // the company id.
            var userId = HttpContext.Session.GetInt32("UserId");

            if (companyId == null || userId == null)
            {
                return RedirectToPage("/Login");
            }

            // -----------------------------------------------

            // Trim text fields to remove leading/trailing whitespace.
            BOMVersion = BOMVersion?.Trim() ?? "";
            Description = Description?.Trim();

            // Makes sure the loops and the Count check below always work on a list.
            Components ??= new List<BOMComponentInput>();

            foreach (var component in Components)
            {
                // Normalize component UOM.
                component.UOM = component.UOM?.Trim() ?? "";
            }

            // Loaded before validation so that every later return of Page() has both dropdowns
            // filled; because ProductItemId is already bound, the posted product is left out of
            // ComponentItems.
            await LoadItems(companyId.Value);


            if (ProductItemId == null)
            {
                ModelState.AddModelError(
                    nameof(ProductItemId),
                    "Please select a product.");
            }

            if (string.IsNullOrWhiteSpace(BOMVersion))
            {
                ModelState.AddModelError(
                    nameof(BOMVersion),
                    "BOM version is required.");
            }

            // Reported under the empty key, so it shows in the page-level summary rather than
            // beside a field.
            if (Components.Count == 0)
            {
                ModelState.AddModelError("", "At least one BOM component is required.");
            }

            // Each failing row adds its own error, so three rows with no item selected add the
            // same message three times.
            foreach (var component in Components)
            {
                if (component.ComponentItemId == null)
                {
                    ModelState.AddModelError(
                        "",
                        "Please select a component item.");
                }

                if (component.Quantity <= 0)
                {
                    ModelState.AddModelError(
                        "",
                        "Component quantity must be greater than zero.");
                }

                if (string.IsNullOrWhiteSpace(component.UOM))
                {
                    ModelState.AddModelError(
                        "",
                        "Component UOM is required.");
                }

                if (component.ScrapPercent < 0 || component.ScrapPercent > 100)
                {
                    ModelState.AddModelError(
                        "",
                        "Scrap percentage must be between 0 and 100.");
                }

                // Rejects a row whose component equals the chosen product; the null checks keep
                // this from firing when either side is missing, since those cases are already
                // reported above.
                if (ProductItemId != null &&
                    component.ComponentItemId != null &&
                    component.ComponentItemId.Value == ProductItemId.Value)
                {
                    ModelState.AddModelError(
                        "",
                        "The finished product cannot be used as its own BOM component.");
                }
            }

            // Groups the selected item ids; for rows with ids 5, 7, 5 the group for 5 has two
            // entries, so the error is added once. Rows with no item are left out because they
            // were already reported.
            bool hasDuplicateComponents = Components
                .Where(x => x.ComponentItemId != null)
                .GroupBy(x => x.ComponentItemId!.Value)
                .Any(g => g.Count() > 1);

            if (hasDuplicateComponents)
            {
                ModelState.AddModelError(
                    "",
                    "The same component item cannot be added more than once.");
            }

            // Holds both the attribute errors from binding and the errors added above; nothing
            // reaches the database unless all of them pass.
            if (!ModelState.IsValid)
            {
                return Page();
            }

            using SqlConnection con = new(Connection);
            await con.OpenAsync();

            // Every check and insert below runs on this one transaction, so an early return after
            // Rollback leaves neither the BOM nor any of its lines written.
            using var transaction = con.BeginTransaction();

            try
            {
                // Validate that the selected Item is active
                // and belongs to the 'Product' category.
                const string productItemCheckSql = @"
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
          AND c.CategoryName = 'Product'";

                // ProductItemId is known to be non-null here, because a null value added a
                // ModelState error and returned before the connection was opened.
                var productItemExists =
                    await con.ExecuteScalarAsync<int>(
                        productItemCheckSql,
                        new
                        {
                            ProductItemId = ProductItemId!.Value,
                            CompanyId = companyId.Value
                        },
                        transaction: transaction);

                // Catches a product that was valid when the dropdown was built but has since been
                // deleted, deactivated, recategorised or belongs to another company.
                if (productItemExists == 0)
                {
                    ModelState.AddModelError(
                        nameof(ProductItemId),
                        "Selected product was not found.");

                    transaction.Rollback();
                    return Page();
                }

                // Validate that each selected component item is active
                // and belongs to the 'Component Item' category.
                const string componentItemCheckSql = @"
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
          AND c.CategoryName = 'Component Item'";

                // One query per row; the first invalid row stops the loop and rolls back, and
                // ComponentItemId is non-null because null rows were rejected earlier.
                foreach (var component in Components)
                {
                    var componentItemExists =
                        await con.ExecuteScalarAsync<int>(
                            componentItemCheckSql,
                            new
                            {
                                ItemId = component.ComponentItemId!.Value,
                                CompanyId = companyId.Value
                            },
                            transaction: transaction);

                    if (componentItemExists == 0)
                    {
                        ModelState.AddModelError(
                            "",
                            "One or more selected component items are invalid.");

                        transaction.Rollback();
                        return Page();
                    }

                    // Applies the self-component rule again per row inside the transaction, before
                    // any insert.
                    if (component.ComponentItemId.Value == ProductItemId.Value)
                    {
                        ModelState.AddModelError(
                            "",
                            "The finished product cannot be used as its own BOM component.");

                        transaction.Rollback();
                        return Page();
                    }
                }

                // Prevent duplicate product + BOM version combinations.
                // This still allows multiple versions for the same product,
                // for example:
                // Cup Manufacturing + 1.0
                // Cup Manufacturing + 2.0
                //
                // But it prevents accidentally creating the same version twice.
                const string duplicateBomVersionSql = @"
                        SELECT COUNT(1)
                        FROM BOMs
                        WHERE CompanyId = @CompanyId
                          AND ProductItemId = @ProductItemId
                          AND LOWER(LTRIM(RTRIM(BOMVersion))) =
                              LOWER(LTRIM(RTRIM(@BOMVersion)))
                          AND IsDeleted = 0";

                // The query trims and lower-cases both sides, so a stored " 1.0 " matches a posted
                // "1.0", and "V2" matches "v2"; deleted BOMs do not count.
                var bomVersionExists =
                    await con.ExecuteScalarAsync<int>(
                        duplicateBomVersionSql,
                        new
                        {
                            CompanyId = companyId.Value,
                            ProductItemId = ProductItemId.Value,
                            BOMVersion = BOMVersion
                        },
                        transaction: transaction);

                // Any count above zero blocks the insert, and the error is shown beside the
                // version field.
                if (bomVersionExists > 0)
                {
                    ModelState.AddModelError(
                        nameof(BOMVersion),
                        "A BOM with the same product and version already exists.");

                    transaction.Rollback();
                    return Page();
                }


                // NEXT VALUE FOR = calls DB sequence directly
                // This is thread-safe and does NOT depend on MAX()
                var nextSeq = await con.ExecuteScalarAsync<long>(
                    "SELECT NEXT VALUE FOR Seq_BOMCode",
                    transaction: transaction
                );

                // Final BOM Code
                var bomCode = $"BOM-{nextSeq:00000000}";

                // IsDeleted is always written as 0 and CreatedAt uses the server's UTC time; the
                // trailing SELECT returns the new identity from the same batch.
                const string insertBomSql = @"
                        INSERT INTO BOMs
                        (
                            CompanyId,
                            BOMCode,
                            ProductItemId,
                            BOMVersion,
                            EffectiveFrom,
                            Description,
                            IsActive,
                            IsDeleted,
                            CreatedAt
                        )
                        VALUES
                        (
                            @CompanyId,
                            @BOMCode,
                            @ProductItemId,
                            @BOMVersion,
                            @EffectiveFrom,
                            @Description,
                            @IsActive,
                            0,
                            SYSUTCDATETIME()
                        );

                        SELECT CAST(SCOPE_IDENTITY() AS INT);";

                // The returned BOMId is the key that links every BOMItems row below to this
                // header.
                var bomId = await con.ExecuteScalarAsync<int>(
                    insertBomSql,
                    new
                    {
                        CompanyId = companyId.Value,
                        BOMCode = bomCode,
                        ProductItemId = ProductItemId.Value,
                        BOMVersion = BOMVersion,
                        EffectiveFrom = EffectiveFrom,
                        Description = Description,
                        IsActive = IsActive
                    },
                    transaction: transaction);

                const string insertComponentSql = @"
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
                    );";

                // Line numbers start at 1 and follow the submitted row order, so three rows get 1,
                // 2 and 3.
                int lineNumber = 1;

                foreach (var component in Components)
                {
                    // UOM was trimmed in the normalising loop and checked as non-blank, so the
                    // stored value has no surrounding spaces.
                    await con.ExecuteAsync(
                        insertComponentSql,
                        new
                        {
                            BOMId = bomId,
                            ComponentItemId = component.ComponentItemId!.Value,
                            Quantity = component.Quantity,
                            UOM = component.UOM,
                            ScrapPercent = component.ScrapPercent,
                            LineNumber = lineNumber
                        },
                        transaction: transaction);

                    lineNumber++;
                }

                // Header and lines become visible together here; the audit call after it runs
                // outside the transaction.
                transaction.Commit();

                // Audit log of the action performed.
                await _logger.LogAudit(
                        companyId.Value,
                        userId.Value,
                        "CREATE",
                        "BOM",
                        bomId,
                        $"BOM '{bomCode}' created (Version: {BOMVersion})"
                    );

                // After a successful save the browser is sent to the list page, so refreshing it
                // does not post the form again.
                return RedirectToPage("/Manufacturing/BillOfMaterials/Index");
            }
            catch (Exception ex)
            {
                // Rollback is wrapped because it can throw itself, for example when the commit has
                // already succeeded and the later audit call failed; the original exception is
                // what gets logged.
                try { transaction.Rollback(); } catch { }

                await _logger.LogError(
                    $"Error creating BOM for CompanyId {companyId.Value}", ex,
                    companyId.Value, userId.Value);

                // The message goes through TempData instead of ModelState, and the dropdowns
                // loaded before validation are still in place for the redisplayed page.
                TempData["Error"] = "Unable to create BOM. Please try again.";
                return Page();
            }
        }


        /// <summary>
        /// Load dropdown values for the Create BOM page.
        /// </summary>
        private async Task LoadItems(int companyId)
        {
            using SqlConnection con = new(Connection);

            // Product dropdown:
            // Finished goods / products only.
            const string productSql = @"
        SELECT
            i.ItemId,
            i.SKU,
            i.ItemName,
            i.UnitOfMeasure
        FROM Items i
        INNER JOIN Categories c
            ON c.CategoryId = i.CategoryId
            AND c.CompanyId = i.CompanyId
        WHERE i.CompanyId = @CompanyId
          AND i.IsDeleted = 0
          AND i.IsActive = 1
          AND c.IsActive = 1
          AND c.CategoryName = 'Product'
        ORDER BY
            i.ItemName";

            // Lists only active, non-deleted items in an active 'Product' category of the company,
            // ordered by name; Dapper opens the closed connection for the query.
            Items = (await con.QueryAsync<ItemOption>(
                productSql,
                new { CompanyId = companyId })).ToList();

            // Component item dropdown.
            await LoadComponentItems(companyId);
        }

        /// <summary>
        /// Load dropdown values for BOM component rows.
        ///
        /// This only returns ACTIVE operational components:
        /// - Items belonging to the 'Component Item' category
        ///
        /// Inactive items are intentionally excluded so users
        /// cannot select obsolete or disabled components.
        /// </summary>
        private async Task LoadComponentItems(int companyId)
        {
            using SqlConnection con = new(Connection);

            const string sql = @"
        SELECT
            i.ItemId,
            i.SKU,
            i.ItemName,
            i.UnitOfMeasure
        FROM Items i
        INNER JOIN Categories c
            ON c.CategoryId = i.CategoryId
            AND c.CompanyId = i.CompanyId
        WHERE i.CompanyId = @CompanyId
          AND i.IsDeleted = 0
          AND i.IsActive = 1
          AND c.IsActive = 1
          AND c.CategoryName = 'Component Item'
        ORDER BY
            i.ItemName";

            // Uses the same filters as the product query but for the 'Component Item' category, on
            // its own connection outside any transaction.
            ComponentItems = (await con.QueryAsync<ItemOption>(
                sql,
                new { CompanyId = companyId })).ToList();

            // If a finished product is selected, prevent the same item
            // from being chosen as its own component.
            if (ProductItemId != null)
            {
                // On a POST with a product selected, for example ItemId 12, item 12 is removed so
                // the redisplayed rows cannot offer the product as its own component.
                ComponentItems = ComponentItems
                    .Where(x => x.ItemId != ProductItemId.Value)
                    .ToList();
            }
        }
    }
}
