/*
 * Loads one production plan for the company in the session, lets the user change it, and writes
 * the changes back to the ProductionPlans table. OnGetAsync reads the plan, copies its columns
 * into the bound properties, then fills the product, production line and BOM dropdowns.
 * OnPostAsync trims and validates the posted values, then runs one transaction that confirms the
 * plan, product, line and BOM still exist for the company before issuing the UPDATE. Every failure
 * path after the session checks refills the dropdowns through ReloadPageDataAsync and redisplays
 * the page, and a successful save logs an audit entry and redirects to the index page.
 */
using System.ComponentModel.DataAnnotations;
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Manufacturing.ProductionPlanning
{
    /// <summary>
    /// Every query this page model runs is filtered by the session's CompanyId, so a plan, item,
    /// line or BOM of another company is treated as not found.
    /// </summary>
    public class EditModel : PageModel
    {
        /// <summary>
        /// These three dependencies come in through the constructor and are kept for the lifetime
        /// of the page model.
        /// </summary>
        private readonly IConfiguration _config;
        private readonly LoggingService _logger;
        private readonly PermissionService _permissionService;

        public EditModel(
            IConfiguration config,
            LoggingService logger,
            PermissionService permissionService)
        {
            _config = config;
            _logger = logger;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Read again on every use, so a missing "B2BDB" entry surfaces as an
        /// InvalidOperationException at the first query rather than at construction.
        /// </summary>
        private string Connection =>
            _config.GetConnectionString("B2BDB")
            ?? throw new InvalidOperationException(
                "B2BDB connection string is not configured.");

        /// <summary>
        /// SupportsGet lets the plan id bind from the route or query string on GET and from the
        /// form on POST; both handlers send anything not above zero back to the index.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int Id { get; set; }

        /// <summary>
        /// Not bound, so on a POST it stays empty until the existing plan row has been read inside
        /// the transaction.
        /// </summary>
        public string ProductionPlanCode { get; set; } = "";

        /// <summary>
        /// Nullable so that a missing selection binds as null and the Required message applies;
        /// OnPostAsync also rejects zero or negative ids.
        /// </summary>
        [BindProperty]
        [Required(ErrorMessage = "Product is required.")]
        public int? ProductItemId { get; set; }

        /// <summary>
        /// Display-only and not bound; set from the Items row each time the page is rendered.
        /// </summary>
        public string ProductName { get; set; } = "";

        public string ProductSKU { get; set; } = "";

        /// <summary>
        /// Optional; a null or non-positive value skips the production line check on save.
        /// </summary>
        [BindProperty]
        public int? ProductionLineId { get; set; }

        [BindProperty]
        [Required(ErrorMessage = "Plan date is required.")]
        public DateTime? PlanDate { get; set; }

        /// <summary>
        /// The attribute range is repeated by manual checks in OnPostAsync, so an out-of-range
        /// value such as 0 can show two messages for this field.
        /// </summary>
        [BindProperty]
        [Required(ErrorMessage = "Planned quantity is required.")]
        [Range(
            0.01,
            99999.99,
            ErrorMessage =
                "Planned quantity must be between 0.01 and 99999.99."
        )]
        public decimal PlannedQuantity { get; set; }

        /// <summary>
        /// Bound and trimmed on save; when the stored value is blank, the page falls back to the
        /// product's UnitOfMeasure for display.
        /// </summary>
        [BindProperty]
        [Required(ErrorMessage = "UOM is required.")]
        [MaxLength(30)]
        public string UOM { get; set; } = "";

        [BindProperty]
        public int? BOMId { get; set; }

        /// <summary>
        /// Defaults to "Draft" when no value is stored or posted; OnPostAsync only accepts the five
        /// statuses in its allowed list.
        /// </summary>
        [BindProperty]
        [MaxLength(30)]
        public string Status { get; set; } = "Draft";

        [BindProperty]
        [MaxLength(
            200,
            ErrorMessage =
                "Description cannot exceed 200 characters."
        )]
        public string? Description { get; set; }

        /// <summary>
        /// A checkbox-bound flag written straight into the IsActive column on save.
        /// </summary>
        [BindProperty]
        public bool IsActive { get; set; }

        /// <summary>
        /// Dropdown items; each list is rebuilt from the database on every render because none of
        /// them are posted back.
        /// </summary>
        public List<SelectListItem> Products { get; set; } = new();

        public List<SelectListItem> ProductionLines { get; set; } = new();

        /// <summary>
        /// Only filled when a product is selected, because BOMs are listed per product.
        /// </summary>
        public List<SelectListItem> BOMs { get; set; } = new();

        /// <summary>
        /// Guards with session, permission and id checks, loads the plan, and fills the dropdowns
        /// and product details before rendering.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {
            // A missing CompanyId in the session is treated as not logged in.
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            // Both handlers gate on the PRODUCTION_PLANNING_CREATE permission code.
            bool canCreate =
                await _permissionService.HasPermission(
                    HttpContext,
                    "PRODUCTION_PLANNING_CREATE"
                );

            if (!canCreate)
            {
                return RedirectToPage("/AccessDenied");
            }

            if (Id <= 0)
            {
                return RedirectToPage(
                    "/Manufacturing/ProductionPlanning/Index"
                );
            }

            using var con =
                new SqlConnection(Connection);

            // IsDeleted = 0 hides soft-deleted plans, so they give the same not-found result as a
            // wrong id.
            const string sql = @"
                    SELECT
                        ProductionPlanId,
                        CompanyId,
                        ProductionPlanCode,
                        ProductItemId,
                        ProductionLineId,
                        PlanDate,
                        PlannedQuantity,
                        UOM,
                        BOMId,
                        Status,
                        Description,
                        IsActive
                    FROM ProductionPlans
                    WHERE ProductionPlanId = @ProductionPlanId
                      AND CompanyId = @CompanyId
                      AND IsDeleted = 0
                    ";

            // QuerySingleOrDefaultAsync returns null for zero rows; the filter on the plan id is
            // expected to match at most one row.
            var data = await con.QuerySingleOrDefaultAsync<ProductionPlanRecord>(
                sql,
                new
                {
                    ProductionPlanId = Id,
                    CompanyId = companyId.Value
                }
            );

            // Not found redirects with a TempData message instead of showing an empty form.
            if (data == null)
            {
                TempData["Error"] =
                    "Production plan was not found.";

                return RedirectToPage(
                    "/Manufacturing/ProductionPlanning/Index"
                );
            }

            // Null text columns are turned into empty strings, or "Draft" for Status, so the form
            // never binds nulls into non-nullable fields.
            ProductionPlanCode =
                data.ProductionPlanCode ?? "";

            ProductItemId = data.ProductItemId;
            ProductionLineId = data.ProductionLineId;
            PlanDate = data.PlanDate;
            PlannedQuantity = data.PlannedQuantity;
            UOM = data.UOM ?? "";
            BOMId = data.BOMId;
            Status = data.Status ?? "Draft";
            Description = data.Description;
            IsActive = data.IsActive;

            // Products and lines are loaded after the plan so that their Selected flags can
            // compare against the ids just copied from it.
            await LoadProductsAsync(companyId.Value);
            await LoadProductionLinesAsync(companyId.Value);

            // BOMs depend on the product, so a plan with no product shows an empty BOM list.
            if (ProductItemId.HasValue)
            {
                await LoadBOMsAsync(
                    companyId.Value,
                    ProductItemId.Value
                );
            }

            // Looks up the product name, SKU and unit for display; if the item has since been
            // deleted, these fields stay empty.
            if (ProductItemId.HasValue)
            {
                var productSql = @"
                        SELECT
                            ItemId,
                            ItemName,
                            SKU,
                            UnitOfMeasure
                        FROM Items
                        WHERE ItemId = @ProductItemId
                          AND CompanyId = @CompanyId
                          AND IsDeleted = 0
                        ";

                var product =
                    await con.QuerySingleOrDefaultAsync<ProductInfo>(
                        productSql,
                        new
                        {
                            ProductItemId = ProductItemId.Value,
                            CompanyId = companyId.Value
                        }
                    );

                if (product != null)
                {
                    ProductName =
                        product.ItemName ?? "";

                    ProductSKU =
                        product.SKU ?? "";

                    // The unit of the item fills UOM only when the plan itself has none stored, so
                    // a unit saved on the plan is kept.
                    if (string.IsNullOrWhiteSpace(UOM))
                    {
                        UOM =
                            product.UnitOfMeasure ?? "";
                    }
                }
            }

            return Page();
        }

        /// <summary>
        /// Validates the posted form, then updates the plan inside one transaction, checking each
        /// referenced row before the write.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()
        {
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            var userId =
                HttpContext.Session.GetInt32("UserId");

            // The user id is required here as well as the company id, because the audit entry
            // records who made the change.
            if (companyId == null || userId == null)
            {
                return RedirectToPage("/Login");
            }

            bool canCreate =
                await _permissionService.HasPermission(
                    HttpContext,
                    "PRODUCTION_PLANNING_CREATE"
                );

            if (!canCreate)
            {
                return RedirectToPage("/AccessDenied");
            }

            if (Id <= 0)
            {
                return RedirectToPage(
                    "/Manufacturing/ProductionPlanning/Index"
                );
            }

            // Trimming happens before validation, so an all-space UOM counts as blank and a padded
            // status still matches the allowed list.
            UOM =
                UOM?.Trim() ?? "";

            Status =
                Status?.Trim() ?? "Draft";

            Description =
                Description?.Trim();

            // Manual checks add to the errors already placed in ModelState by the data annotation
            // attributes during binding.
            if (ProductItemId == null ||
                ProductItemId.Value <= 0)
            {
                ModelState.AddModelError(
                    nameof(ProductItemId),
                    "Please select a product."
                );
            }

            if (PlanDate == null)
            {
                ModelState.AddModelError(
                    nameof(PlanDate),
                    "Plan date is required."
                );
            }

            // PlannedQuantity is a non-nullable decimal, so a missing value binds as 0 and is
            // caught by this check.
            if (PlannedQuantity <= 0)
            {
                ModelState.AddModelError(
                    nameof(PlannedQuantity),
                    "Planned quantity must be greater than zero."
                );
            }

            if (PlannedQuantity > 99999.99m)
            {
                ModelState.AddModelError(
                    nameof(PlannedQuantity),
                    "Planned quantity cannot exceed 99999.99."
                );
            }

            // Rounding to two places changes the value only when there are more digits; for
            // example 12.345 rounds to 12.35 and is rejected, while 12.50 stays 12.50 and passes.
            if (decimal.Round(
                    PlannedQuantity,
                    2
                ) != PlannedQuantity)
            {
                ModelState.AddModelError(
                    nameof(PlannedQuantity),
                    "Planned quantity can have a maximum of 2 decimal places."
                );
            }

            if (string.IsNullOrWhiteSpace(UOM))
            {
                ModelState.AddModelError(
                    nameof(UOM),
                    "UOM is required."
                );
            }

            // Matching is case-insensitive, but the posted text is stored as typed after trimming,
            // so "draft" is saved in lower case.
            string[] allowedStatuses =
            {
                "Draft",
                "Planned",
                "Released",
                "Completed",
                "Cancelled"
            };

            if (!allowedStatuses.Contains(
                    Status,
                    StringComparer.OrdinalIgnoreCase
                ))
            {
                ModelState.AddModelError(
                    nameof(Status),
                    "Invalid production plan status."
                );
            }

            // Any error, from the attributes or the manual checks, stops before a database
            // connection is opened for the update.
            if (!ModelState.IsValid)
            {
                await ReloadPageDataAsync(companyId.Value);
                return Page();
            }

            using var con =
                new SqlConnection(Connection);

            // The connection is opened explicitly because BeginTransaction needs an open
            // connection.
            await con.OpenAsync();

            using var transaction =
                con.BeginTransaction();

            try
            {
                // Only the id, code, product and status are selected; the remaining
                // ProductionPlanRecord properties keep their default values and are not read here.
                var existingSql = @"
                        SELECT
                            ProductionPlanId,
                            ProductionPlanCode,
                            ProductItemId,
                            Status
                        FROM ProductionPlans
                        WHERE ProductionPlanId = @ProductionPlanId
                          AND CompanyId = @CompanyId
                          AND IsDeleted = 0
                        ";

                var existingPlan =
                    await con.QuerySingleOrDefaultAsync<ProductionPlanRecord>(
                        existingSql,
                        new
                        {
                            ProductionPlanId = Id,
                            CompanyId = companyId.Value
                        },
                        transaction
                    );

                // Each early exit inside the transaction rolls back first, then refills the
                // dropdowns on separate connections and redisplays the page.
                if (existingPlan == null)
                {
                    ModelState.AddModelError(
                        "",
                        "Production plan was not found."
                    );

                    transaction.Rollback();

                    await ReloadPageDataAsync(
                        companyId.Value
                    );

                    return Page();
                }

                // Filled here so the redisplayed page can show the code after a later validation
                // error.
                ProductionPlanCode =
                    existingPlan.ProductionPlanCode ?? "";

                // The product must still exist, not be deleted and belong to the company; it does
                // not have to be active here, unlike in the product dropdown.
                var productSql = @"
                        SELECT
                            ItemId,
                            ItemName,
                            SKU,
                            UnitOfMeasure
                        FROM Items
                        WHERE ItemId = @ProductItemId
                          AND CompanyId = @CompanyId
                          AND IsDeleted = 0
                        ";

                var product =
                    await con.QuerySingleOrDefaultAsync<ProductInfo>(
                        productSql,
                        new
                        {
                            ProductItemId =
                                ProductItemId!.Value,
                            CompanyId = companyId.Value
                        },
                        transaction
                    );

                // The null-forgiving operators on ProductItemId rely on the earlier check having
                // returned when it was null or not positive.
                if (product == null)
                {
                    ModelState.AddModelError(
                        nameof(ProductItemId),
                        "Selected product was not found."
                    );

                    transaction.Rollback();

                    await ReloadPageDataAsync(
                        companyId.Value
                    );

                    return Page();
                }

                // The line must be active and not deleted, which matches what
                // LoadProductionLinesAsync offers in the dropdown.
                if (ProductionLineId != null &&
                    ProductionLineId.Value > 0)
                {
                    var lineSql = @"
                            SELECT COUNT(1)
                            FROM ProductionLines
                            WHERE ProductionLineId =
                                  @ProductionLineId
                              AND CompanyId =
                                  @CompanyId
                              AND IsDeleted = 0
                              AND IsActive = 1
                            ";

                    int lineCount =
                        await con.ExecuteScalarAsync<int>(
                            lineSql,
                            new
                            {
                                ProductionLineId =
                                    ProductionLineId.Value,
                                CompanyId = companyId.Value
                            },
                            transaction
                        );

                    if (lineCount == 0)
                    {
                        ModelState.AddModelError(
                            nameof(ProductionLineId),
                            "Selected production line was not found."
                        );

                        transaction.Rollback();

                        await ReloadPageDataAsync(
                            companyId.Value
                        );

                        return Page();
                    }
                }

                // The BOM must belong to the selected product, so changing the product while
                // keeping an old BOM id fails this check.
                if (BOMId != null &&
                    BOMId.Value > 0)
                {
                    var bomSql = @"
                            SELECT COUNT(1)
                            FROM BOMs
                            WHERE BOMId = @BOMId
                              AND CompanyId = @CompanyId
                              AND ProductItemId = @ProductItemId
                              AND IsDeleted = 0
                              AND IsActive = 1
                            ";

                    int bomCount =
                        await con.ExecuteScalarAsync<int>(
                            bomSql,
                            new
                            {
                                BOMId = BOMId.Value,
                                ProductItemId =
                                    ProductItemId!.Value,
                                CompanyId = companyId.Value
                            },
                            transaction
                        );

                    if (bomCount == 0)
                    {
                        ModelState.AddModelError(
                            nameof(BOMId),
                            "Selected BOM is invalid for this product."
                        );

                        transaction.Rollback();

                        await ReloadPageDataAsync(
                            companyId.Value
                        );

                        return Page();
                    }
                }

                // The update repeats the company and IsDeleted filters, so a plan deleted or moved
                // between the checks and this statement affects zero rows.
                var updateSql = @"
                        UPDATE ProductionPlans
                        SET
                            ProductItemId =
                                @ProductItemId,

                            ProductionLineId =
                                @ProductionLineId,

                            PlanDate =
                                @PlanDate,

                            PlannedQuantity =
                                @PlannedQuantity,

                            UOM =
                                @UOM,

                            BOMId =
                                @BOMId,

                            Status =
                                @Status,

                            Description =
                                @Description,

                            IsActive =
                                @IsActive,

                            UpdatedAt =
                                SYSUTCDATETIME()

                        WHERE ProductionPlanId =
                              @ProductionPlanId

                          AND CompanyId =
                              @CompanyId

                          AND IsDeleted = 0
                        ";

                // PlanDate is reduced to its date part, so any time component posted with it is
                // dropped; ProductionLineId and BOMId are passed as they are, including null.
                int rows =
                    await con.ExecuteAsync(
                        updateSql,
                        new
                        {
                            ProductionPlanId = Id,
                            CompanyId = companyId.Value,
                            ProductItemId =
                                ProductItemId!.Value,
                            ProductionLineId =
                                ProductionLineId,
                            PlanDate =
                                PlanDate!.Value.Date,
                            PlannedQuantity =
                                PlannedQuantity,
                            UOM =
                                UOM,
                            BOMId =
                                BOMId,
                            Status =
                                Status,
                            Description =
                                Description,
                            IsActive =
                                IsActive
                        },
                        transaction
                    );

                // Zero rows is turned into an exception so the catch block rolls back and shows
                // the message.
                if (rows == 0)
                {
                    throw new Exception(
                        "Production plan could not be updated."
                    );
                }

                // The audit log and TempData message come after the commit, so they are only
                // written for a saved change.
                transaction.Commit();

                // The audit description uses the plan code read inside the transaction, for
                // example "Production Plan 'PP-1' updated".
                await _logger.LogAudit(
                    companyId.Value,
                    userId.Value,
                    "UPDATE",
                    "PRODUCTION_PLAN",
                    Id,
                    "Production Plan '" +
                    existingPlan.ProductionPlanCode +
                    "' updated"
                );

                // TempData carries the message across the redirect for the index page to display.
                TempData["Success"] =
                    "Production Plan " +
                    existingPlan.ProductionPlanCode +
                    " updated successfully.";

                return RedirectToPage(
                    "/Manufacturing/ProductionPlanning/Index"
                );
            }
            catch (Exception ex)
            {
                // Rollback throws if the transaction has already been committed or aborted, for
                // example when the audit call fails after Commit; the empty catch keeps the
                // original exception as the one reported.
                try
                {
                    transaction.Rollback();
                }
                catch
                {
                }

                // The exception message is shown as a page-level error with the "UPDATE ERROR: "
                // prefix.
                ModelState.AddModelError(
                    "",
                    "UPDATE ERROR: " + ex.Message
                );

                await ReloadPageDataAsync(
                    companyId.Value
                );

                return Page();
            }
        }

        /// <summary>
        /// Rebuilds everything a POST does not carry back: the three dropdowns and the product
        /// name, SKU and fallback unit.
        /// </summary>
        private async Task ReloadPageDataAsync(
            int companyId)
        {
            await LoadProductsAsync(companyId);
            await LoadProductionLinesAsync(companyId);

            if (ProductItemId.HasValue)
            {
                await LoadBOMsAsync(
                    companyId,
                    ProductItemId.Value
                );
            }

            // Same lookup as in OnGetAsync, but on its own connection, because it is called after
            // the handler's transaction has ended.
            if (ProductItemId.HasValue)
            {
                // Dapper opens and closes a closed connection around each query, so this
                // connection is never opened by hand.
                using var con =
                    new SqlConnection(Connection);

                var productSql = @"
                        SELECT
                            ItemId,
                            ItemName,
                            SKU,
                            UnitOfMeasure
                        FROM Items
                        WHERE ItemId = @ProductItemId
                          AND CompanyId = @CompanyId
                          AND IsDeleted = 0
                        ";

                var product =
                    await con.QuerySingleOrDefaultAsync<ProductInfo>(
                        productSql,
                        new
                        {
                            ProductItemId = ProductItemId.Value,
                            CompanyId = companyId
                        }
                    );

                if (product != null)
                {
                    ProductName =
                        product.ItemName ?? "";

                    ProductSKU =
                        product.SKU ?? "";

                    if (string.IsNullOrWhiteSpace(UOM))
                    {
                        UOM =
                            product.UnitOfMeasure ?? "";
                    }
                }
            }
        }

        /// <summary>
        /// Fills Products with the company's active items whose active category is named "product",
        /// marking the current ProductItemId as selected.
        /// </summary>
        private async Task LoadProductsAsync(
            int companyId)
        {
            using var con =
                new SqlConnection(Connection);

            // The category name is trimmed and lowercased before comparing, so " Product "
            // matches; items are listed newest id first.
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
          AND LOWER(LTRIM(RTRIM(c.CategoryName))) = 'product'
        ORDER BY i.ItemId desc
        ";

            IEnumerable<ItemOption> data =
                await con.QueryAsync<ItemOption>(
                    sql,
                    new { CompanyId = companyId }
                );

            // Text shows the SKU in brackets only when one exists, for example "Widget (W-100)" or
            // just "Widget".
            Products = data
                .Select(x => new SelectListItem
                {
                    Value = x.ItemId.ToString(),

                    Text =
                        string.IsNullOrWhiteSpace(
                            x.SKU)

                            ? x.ItemName

                            : x.ItemName +
                              " (" +
                              x.SKU +
                              ")",

                    Selected =
                        ProductItemId.HasValue &&
                        ProductItemId.Value ==
                        x.ItemId
                })
                .ToList();
        }

        /// <summary>
        /// Fills ProductionLines with the company's active, non-deleted lines sorted by name,
        /// marking the current ProductionLineId as selected.
        /// </summary>
        private async Task LoadProductionLinesAsync(
            int companyId)
        {
            using var con =
                new SqlConnection(Connection);

            const string sql = @"
                    SELECT
                        ProductionLineId,
                        ProductionLineName
                    FROM ProductionLines
                    WHERE CompanyId = @CompanyId
                      AND IsDeleted = 0
                      AND IsActive = 1
                    ORDER BY ProductionLineName
                    ";

            IEnumerable<ProductionLineOption> data =
                await con.QueryAsync<ProductionLineOption>(
                    sql,
                    new { CompanyId = companyId }
                );

            // Value carries the id as text so the selected option binds back into the nullable
            // ProductionLineId.
            ProductionLines = data
                .Select(x => new SelectListItem
                {
                    Value =
                        x.ProductionLineId.ToString(),

                    Text =
                        x.ProductionLineName,

                    Selected =
                        ProductionLineId.HasValue &&
                        ProductionLineId.Value ==
                        x.ProductionLineId
                })
                .ToList();
        }

        /// <summary>
        /// Fills BOMs with the active, non-deleted BOMs of one product, marking the current BOMId
        /// as selected.
        /// </summary>
        private async Task LoadBOMsAsync(
            int companyId,
            int productItemId)
        {
            using var con =
                new SqlConnection(Connection);

            // Sorted by EffectiveFrom first and BOMVersion second, both descending, so the latest
            // effective BOM appears at the top.
            const string sql = @"
                    SELECT
                        BOMId,
                        BOMCode,
                        BOMVersion,
                        EffectiveFrom
                    FROM BOMs
                    WHERE CompanyId = @CompanyId
                      AND ProductItemId = @ProductItemId
                      AND IsDeleted = 0
                      AND IsActive = 1
                    ORDER BY
                        EffectiveFrom DESC,
                        BOMVersion DESC
                    ";

            IEnumerable<BOMOption> data =
                await con.QueryAsync<BOMOption>(
                    sql,
                    new
                    {
                        CompanyId = companyId,
                        ProductItemId = productItemId
                    }
                );

            // Text combines code and version, for example "BOM-7 - Version 2"; EffectiveFrom is
            // used only for ordering.
            BOMs = data
                .Select(x => new SelectListItem
                {
                    Value =
                        x.BOMId.ToString(),

                    Text =
                        x.BOMCode +
                        " - Version " +
                        x.BOMVersion,

                    Selected =
                        BOMId.HasValue &&
                        BOMId.Value ==
                        x.BOMId
                })
                .ToList();
        }

        /// <summary>
        /// Shared by the full select in OnGetAsync and the partial select in OnPostAsync; columns
        /// not selected keep their default values.
        /// </summary>
        public class ProductionPlanRecord
        {
            public int ProductionPlanId { get; set; }
            public int CompanyId { get; set; }

            public string? ProductionPlanCode { get; set; }

            public int? ProductItemId { get; set; }

            public int? ProductionLineId { get; set; }

            public DateTime PlanDate { get; set; }

            public decimal PlannedQuantity { get; set; }

            public string? UOM { get; set; }

            public int? BOMId { get; set; }

            public string? Status { get; set; }

            public string? Description { get; set; }

            public bool IsActive { get; set; }
        }

        /// <summary>
        /// Row shape for the product dropdown query; ItemName defaults to an empty string when no
        /// value is mapped to it.
        /// </summary>
        public class ItemOption
        {
            public int ItemId { get; set; }

            public string ItemName { get; set; } = "";

            public string? SKU { get; set; }

            public string? UnitOfMeasure { get; set; }
        }

        /// <summary>
        /// Row shape for the single-product lookups that fill ProductName, ProductSKU and the
        /// fallback UOM.
        /// </summary>
        public class ProductInfo
        {
            public int ItemId { get; set; }

            public string? ItemName { get; set; }

            public string? SKU { get; set; }

            public string? UnitOfMeasure { get; set; }
        }

        /// <summary>
        /// Row shape for the production line dropdown query.
        /// </summary>
        public class ProductionLineOption
        {
            public int ProductionLineId { get; set; }

            public string ProductionLineName { get; set; } = "";
        }

        /// <summary>
        /// Row shape for the BOM dropdown query.
        /// </summary>
        public class BOMOption
        {
            public int BOMId { get; set; }

            public string BOMCode { get; set; } = "";

            public string BOMVersion { get; set; } = "";

            /// <summary>
            /// Nullable, so a BOM without an effective date still maps.
            /// </summary>
            public DateTime? EffectiveFrom { get; set; }
        }
    }
}
