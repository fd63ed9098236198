/*
 * Creates production plan records for the company stored in the session. GET and POST both require
 * a logged-in company and the PRODUCTION_PLANNING_CREATE permission. POST trims and checks the
 * bound fields in memory first. Inside one SQL transaction it then confirms that the product,
 * production line and BOM belong to that company, takes a plan code from a database sequence,
 * inserts the row and commits. The dropdown loaders mark the option matching the current bound
 * value as selected, so on a failed POST they run after binding to keep the user's choices. Two
 * JSON GET handlers return BOM options and product details for a chosen product.
 */
using System.ComponentModel.DataAnnotations;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;

using Dapper;
using Microsoft.Data.SqlClient;

using TalriVan.Services;

namespace TalriVan.Pages.Manufacturing.ProductionPlanning;

/// <summary>
/// Page model whose bound properties carry the form values, while the SelectListItem lists hold
/// dropdown options that are rebuilt on every render and never bound back.
/// </summary>
public class CreateModel : PageModel
{
    private readonly IConfiguration _config;
    private readonly LoggingService _logger;
    private readonly PermissionService _permissionService;

    /// <summary>
    /// Nullable so that an empty dropdown value binds as null and trips Required; OnPostAsync also
    /// rejects zero or negative ids.
    /// </summary>
    [BindProperty]
    [Required(ErrorMessage = "Product is required.")]
    public int? ProductItemId { get; set; }

    [BindProperty]
    public int? ProductionLineId { get; set; }

    /// <summary>
    /// Initialised to today for a fresh form; OnGetAsync sets the same default again, and the
    /// insert stores only the date part.
    /// </summary>
    [BindProperty]
    [Required(
        ErrorMessage = "Plan date is required."
    )]
    public DateTime? PlanDate { get; set; }
        = DateTime.Today;

    /// <summary>
    /// Range bounds are given as doubles; OnPostAsync repeats the upper and lower limits with
    /// decimal literals and adds a two-decimal-place rule that Range cannot express.
    /// </summary>
    [BindProperty]
    [Required(
        ErrorMessage =
            "Planned quantity is required."
    )]
    [Range(
        0.01,
        99999.99,
        ErrorMessage =
            "Planned quantity must be between " +
            "0.01 and 99999.99."
    )]

    public decimal PlannedQuantity { get; set; }

    /// <summary>
    /// Limited to 30 characters; OnPostAsync trims it and reports an error when it is empty or
    /// whitespace.
    /// </summary>
    [BindProperty]
    [Required(
        ErrorMessage = "UOM is required."
    )]
    [MaxLength(30)]
    public string UOM { get; set; } = "";

    /// <summary>
    /// Optional: null or a non-positive value skips the BOM existence check, and the value is then
    /// passed to the insert as posted.
    /// </summary>
    [BindProperty]
    public int? BOMId { get; set; }

    /// <summary>
    /// Checked in OnPostAsync against a fixed list, ignoring case, but stored as typed after
    /// trimming, so "draft" is saved in lower case.
    /// </summary>
    [BindProperty]
    [MaxLength(30)]
    public string Status { get; set; } =
        "Draft";

    /// <summary>
    /// Trimmed in OnPostAsync; whitespace-only input becomes an empty string, not null.
    /// </summary>
    [BindProperty]
    [MaxLength(
        200,
        ErrorMessage =
            "Description cannot exceed " +
            "200 characters."
    )]
    public string? Description { get; set; }

    [BindProperty]
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Filled by LoadProductsAsync; it is not posted back, so each redisplay of the page must
    /// reload it.
    /// </summary>
    public List<SelectListItem> Products
    { get; set; } = new();

    public List<SelectListItem>
        ProductionLines
    { get; set; } = new();

    /// <summary>
    /// Stays empty on GET and is filled only when a POST is redisplayed with a product chosen;
    /// OnGetBOMsAsync returns the same rows as JSON.
    /// </summary>
    public List<SelectListItem> BOMs
    { get; set; } = new();

    public CreateModel(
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
    /// Read on each access, so a missing "B2BDB" entry fails at the first database call rather than
    /// when the page is constructed.
    /// </summary>
    private string Connection =>
        _config.GetConnectionString("B2BDB") ??
        throw new InvalidOperationException(
            "B2BDB connection string is not configured.");

    /// <summary>
    /// Renders an empty form: without a session company it redirects to login, without the create
    /// permission to AccessDenied, and otherwise it loads products and production lines.
    /// </summary>
    public async Task<IActionResult>
        OnGetAsync()
    {
        var companyId =
            HttpContext.Session.GetInt32(
                "CompanyId"
            );

        if (
            companyId == null
        )
        {
            return RedirectToPage("/Login");
        }

        bool allowed =
            await _permissionService
                .HasPermission(
                    HttpContext,
                    "PRODUCTION_PLANNING_CREATE"
                );

        if (!allowed)
        {
            return RedirectToPage(
                "/AccessDenied"
            );
        }

        // Resets the defaults explicitly so that the form always opens as an active Draft plan
        // dated today.
        PlanDate = DateTime.Today;
        Status = "Draft";
        IsActive = true;

        // ProductItemId and ProductionLineId are null on GET, so no option comes back selected.
        await LoadProductsAsync(
            companyId.Value
        );

        await
            LoadProductionLinesAsync(
                companyId.Value
            );

        return Page();
    }

    /// <summary>
    /// Runs cheap in-memory checks first and touches the database only once ModelState is valid.
    /// Any failure redisplays the page with the lists reloaded, while success commits, writes an
    /// audit entry and redirects to the plan index.
    /// </summary>
    public async Task<IActionResult>
        OnPostAsync()
    {
        var companyId =
            HttpContext.Session.GetInt32(
                "CompanyId"
            );

        var userId =
            HttpContext.Session.GetInt32(
                "UserId"
            );

        // Both ids are required because userId is passed to the audit and error logs.
        if (
            companyId == null ||
            userId == null
        )
        {
            return RedirectToPage("/Login");
        }

        bool allowed =
            await _permissionService
                .HasPermission(
                    HttpContext,
                    "PRODUCTION_PLANNING_CREATE"
                );

        if (!allowed)
        {
            return RedirectToPage(
                "/AccessDenied"
            );
        }

        // Trimming happens after model binding has applied MaxLength, so stored values lose
        // surrounding whitespace, and a null Status falls back to Draft.
        UOM = UOM?.Trim() ?? "";
        Status = Status?.Trim() ?? "Draft";
        Description = Description?.Trim();

        // Catches an explicit zero, which Required on the nullable id does not reject.
        if (
            ProductItemId == null ||
            ProductItemId <= 0
        )
        {
            ModelState.AddModelError(
                nameof(ProductItemId),
                "Please select a product."
            );
        }

        if (!PlanDate.HasValue)
        {
            ModelState.AddModelError(
                nameof(PlanDate),
                "Plan date is required."
            );
        }

        // Uses a decimal literal, so the boundary is exact: 99999.99 passes and 99999.991 fails.
        if (
            PlannedQuantity > 99999.99m
        )
        {
            ModelState.AddModelError(
                nameof(PlannedQuantity),
                "Planned quantity cannot " +
                "exceed 99999.99."
            );
        }

        // Rounding to two places changes any value with more digits, for example 12.345 rounds to
        // 12.34 and is rejected, while 12.34 rounds to itself and passes.
        if (
            decimal.Round(
                PlannedQuantity,
                2
            )
            != PlannedQuantity
        )
        {
            ModelState.AddModelError(
                nameof(PlannedQuantity),
                "Planned quantity can have " +
                "a maximum of 2 decimal places."
            );
        }

        // Several quantity errors can be added for one value; a negative number with three
        // decimals, for example, gets both the decimal-places and the greater-than-zero message.
        if (
            PlannedQuantity <= 0
        )
        {
            ModelState.AddModelError(
                nameof(PlannedQuantity),
                "Planned quantity must be " +
                "greater than zero."
            );
        }

        if (
            string.IsNullOrWhiteSpace(
                UOM
            )
        )
        {
            ModelState.AddModelError(
                nameof(UOM),
                "UOM is required."
            );
        }

        // Fixed set of accepted statuses; any other posted text, including one made up only of
        // spaces, turns into "Draft" through the trim fallback or fails this check.
        string[] allowedStatuses =
        {
            "Draft",
            "Planned",
            "Released",
            "On Hold",
            "Completed",
            "Cancelled"
        };

        if (
            !allowedStatuses.Contains(
                Status,
                StringComparer.OrdinalIgnoreCase
            )
        )
        {
            ModelState.AddModelError(
                nameof(Status),
                "Invalid production plan " +
                "status."
            );
        }

        // BOMs are reloaded only when a product id exists, because their query is filtered by that
        // product.
        if (!ModelState.IsValid)
        {
            await LoadProductsAsync(
                companyId.Value
            );

            await
                LoadProductionLinesAsync(
                    companyId.Value
                );

            if (
                ProductItemId != null
            )
            {
                await LoadBOMsAsync(
                    companyId.Value,
                    ProductItemId.Value
                );
            }

            return Page();
        }

        // Every command below passes the transaction, since SqlClient refuses to run a command
        // without it on a connection that has an open local transaction.
        using var con =
            new SqlConnection(Connection);

        await con.OpenAsync();

        using var transaction =
            con.BeginTransaction();

        try
        {
            // Validate selected product
            const string productSql = """
                SELECT
                    ItemId,
                    ItemName,
                    SKU,
                    UnitOfMeasure
                FROM Items
                WHERE ItemId = @ProductItemId
                  AND CompanyId = @CompanyId
                  AND IsDeleted = 0
                """;
            

            // The posted id is checked again on the server, limited to the session company and to
            // items that are not deleted; unlike LoadProductsAsync, this query does not require
            // the item to be active or in the product category.
            var product =
                await con
                    .QuerySingleOrDefaultAsync
                    <ItemInfo>(
                        productSql,
                        new
                        {
                            ProductItemId =
                                ProductItemId!.Value,
                            CompanyId =
                                companyId.Value
                        },
                        transaction
                    );

            // On this path the BOM list is not reloaded, so the BOM dropdown renders empty.
            if (product == null)
            {
                ModelState.AddModelError(
                    nameof(ProductItemId),
                    "Selected product was not found."
                );

                transaction.Rollback();

                await LoadProductsAsync(
                    companyId.Value
                );

                await
                    LoadProductionLinesAsync(
                        companyId.Value
                    );

                return Page();
            }

            // Fills UOM from the item's unit of measure when it is blank, falling back to an empty
            // string if the item has none.
            if (
                string.IsNullOrWhiteSpace(
                    UOM
                )
            )
            {
                UOM =
                    product.UnitOfMeasure ??
                    "";
            }

            // Validate production line
            if (
                ProductionLineId != null &&
                ProductionLineId > 0
            )
            {
                // Accepts only a line of the same company that is neither deleted nor inactive; a
                // null or zero ProductionLineId skips this and is saved as given.
                const string sql = """
                    SELECT COUNT(1)
                    FROM ProductionLines
                    WHERE ProductionLineId =
                          @ProductionLineId
                      AND CompanyId =
                          @CompanyId
                      AND IsDeleted = 0
                      AND IsActive = 1
                    """;

                int exists =
                    await con
                        .ExecuteScalarAsync
                        <int>(
                            sql,
                            new
                            {
                                ProductionLineId =
                                    ProductionLineId.Value,
                                CompanyId =
                                    companyId.Value
                            },
                            transaction
                        );

                if (exists == 0)
                {
                    ModelState.AddModelError(
                        nameof(
                            ProductionLineId
                        ),
                        "Selected production " +
                        "line was not found."
                    );

                    transaction.Rollback();

                    await LoadProductsAsync(
                        companyId.Value
                    );

                    await
                        LoadProductionLinesAsync(
                            companyId.Value
                        );

                    return Page();
                }
            }

            // Validate BOM
            if (
                BOMId != null &&
                BOMId > 0
            )
            {
                // The BOM must also belong to the selected product, so a valid BOM of another
                // product is rejected.
                const string sql = """
                    SELECT COUNT(1)
                    FROM BOMs
                    WHERE BOMId = @BOMId
                      AND CompanyId = @CompanyId
                      AND ProductItemId =
                          @ProductItemId
                      AND IsDeleted = 0
                      AND IsActive = 1
                    """;

                int exists =
                    await con
                        .ExecuteScalarAsync
                        <int>(
                            sql,
                            new
                            {
                                BOMId =
                                    BOMId!.Value,
                                CompanyId =
                                    companyId!.Value,
                                ProductItemId =
                                    ProductItemId!.Value
                            },
                            transaction
                        );

                if (exists == 0)
                {
                    ModelState.AddModelError(
                        nameof(BOMId),
                        "Selected BOM is " +
                        "invalid for this " +
                        "product."
                    );

                    transaction.Rollback();

                    await LoadProductsAsync(
                        companyId.Value
                    );

                    await
                        LoadProductionLinesAsync(
                            companyId.Value
                        );

                    await LoadBOMsAsync(
                        companyId.Value,
                        ProductItemId!.Value
                    );

                    return Page();
                }
            }

            // Generate Production Plan Code
            const string codeSql = """
                SELECT NEXT VALUE FOR
                    Seq_ProductionPlanCode
                """;

            // SQL Server does not return sequence values on rollback, so a failure after this
            // point leaves a gap in plan codes.
            var sequenceValue =
                await con
                    .ExecuteScalarAsync
                    <long>(
                        codeSql,
                        transaction: transaction
                    );

            // Pads to eight digits: sequence value 42 gives "PP-00000042", and values above
            // 99999999 simply print wider.
            string productionPlanCode =
                $"PP-{sequenceValue:00000000}";

            // SCOPE_IDENTITY in the same batch returns the identity generated by this insert;
            // IsDeleted is fixed to 0 and CreatedAt uses the server's UTC clock.
            const string insertSql = """
                INSERT INTO
                    ProductionPlans
                (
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
                    IsActive,
                    IsDeleted,
                    CreatedAt
                )
                VALUES
                (
                    @CompanyId,
                    @ProductionPlanCode,
                    @ProductItemId,
                    @ProductionLineId,
                    @PlanDate,
                    @PlannedQuantity,
                    @UOM,
                    @BOMId,
                    @Status,
                    @Description,
                    @IsActive,
                    0,
                    SYSUTCDATETIME()
                );

                SELECT
                    CAST(
                        SCOPE_IDENTITY()
                        AS INT
                    );
                """;

            // PlanDate is reduced to its date part, so any time component is dropped before the
            // value is saved.
            int productionPlanId =
                await con
                    .ExecuteScalarAsync
                    <int>(
                        insertSql,
                        new
                        {
                            CompanyId =
                                companyId.Value,

                            ProductionPlanCode =
                                productionPlanCode,

                            ProductItemId =
                                ProductItemId!.Value,

                            ProductionLineId,

                            PlanDate =
                                PlanDate!.Value.Date,

                            PlannedQuantity,

                            UOM,

                            BOMId,

                            Status,

                            Description,

                            IsActive
                        },
                        transaction
                    );

            // The audit log and the success message come only after the commit, so they refer to a
            // row that has been saved.
            transaction.Commit();

            await _logger.LogAudit(
                companyId.Value,
                userId.Value,
                "CREATE",
                "PRODUCTION_PLAN",
                productionPlanId,
                "Production Plan '" +
                productionPlanCode +
                "' created"
            );

            TempData["Success"] =
                "Production Plan " +
                productionPlanCode +
                " created successfully.";

            return RedirectToPage(
                "/Manufacturing/ProductionPlanning/Index"
            );
        }
        catch (Exception ex)
        {
            // Rollback is wrapped in its own try because the transaction may already be committed
            // or the connection broken; swallowing that error keeps the original exception as the
            // one that is logged.
            try
            {
                transaction.Rollback();
            }
            catch
            {
            }

            await _logger.LogError(
                $"Error creating Production Plan " +
                $"for CompanyId {companyId.Value}",
                ex,
                companyId.Value,
                userId.Value
            );

            // Set in TempData even though the page is rendered directly instead of redirecting.
            TempData["Error"] =
                "Unable to create production " +
                "plan. Please try again.";

            await LoadProductsAsync(
                companyId.Value
            );

            await
                LoadProductionLinesAsync(
                    companyId.Value
                );

            if (
                ProductItemId != null
            )
            {
                await LoadBOMsAsync(
                    companyId.Value,
                    ProductItemId.Value
                );
            }

            return Page();
        }
    }

    /// <summary>
    /// Opens its own connection outside any transaction. It lists active, non-deleted items whose
    /// active category name, after trimming and lowering, equals "product", with the newest ItemId
    /// first.
    /// </summary>
    private async Task LoadProductsAsync(
        int companyId)
    {
        using var con =
            new SqlConnection(
                Connection
            );

        var products =
            await con.QueryAsync
            <ItemOption>(
                """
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
                """,
                new
                {
                    CompanyId =
                        companyId
                }
            );

        // Text shows the SKU in brackets when present: name "Bolt" with SKU "B-1" gives "Bolt
        // (B-1)", and a blank SKU gives just "Bolt".
        Products =
            products.Select(x =>
                new SelectListItem
                {
                    Value =
                        x.ItemId.ToString(),

                    Text =
                        string.IsNullOrWhiteSpace(
                            x.SKU
                        )
                            ? x.ItemName
                            : x.ItemName +
                              " (" + x.SKU + ")",

                    Selected =
                        ProductItemId.HasValue &&
                        ProductItemId.Value ==
                        x.ItemId
                }
            ).ToList();
    }

    /// <summary>
    /// Lists the company's active, non-deleted production lines in name order; this is the same
    /// filter the POST check applies.
    /// </summary>
    private async Task
        LoadProductionLinesAsync(
            int companyId)
    {
        using var con =
            new SqlConnection(
                Connection
            );

        var lines =
            await con.QueryAsync
            <ProductionLineOption>(
                """
                    SELECT
                        ProductionLineId,
                        ProductionLineName
                    FROM ProductionLines
                    WHERE CompanyId = @CompanyId
                      AND IsDeleted = 0
                      AND IsActive = 1
                    ORDER BY ProductionLineName
                    """,
                new
                {
                    CompanyId =
                        companyId
                }
            );

        ProductionLines =
            lines.Select(x =>
                new SelectListItem
                {
                    Value =
                        x.ProductionLineId
                         .ToString(),

                    Text =
                        x.ProductionLineName,

                    Selected =
                        ProductionLineId
                            .HasValue &&
                        ProductionLineId
                            .Value ==
                        x.ProductionLineId
                }
            ).ToList();
    }

    /// <summary>
    /// Matches the filter of the POST BOM check, so every option listed here passes that check; the
    /// newest EffectiveFrom comes first and BOMVersion breaks ties.
    /// </summary>
    private async Task LoadBOMsAsync(
        int companyId,
        int productItemId)
    {
        using var con =
            new SqlConnection(
                Connection
            );

        var boms =
            await con.QueryAsync
            <BOMOption>(
                """
                    SELECT
                        BOMId,
                        BOMCode,
                        BOMVersion,
                        EffectiveFrom
                    FROM BOMs
                    WHERE CompanyId = @CompanyId
                      AND ProductItemId =
                          @ProductItemId
                      AND IsDeleted = 0
                      AND IsActive = 1
                    ORDER BY
                        EffectiveFrom DESC,
                        BOMVersion DESC
                    """,
                new
                {
                    CompanyId =
                        companyId,

                    ProductItemId =
                        productItemId
                }
            );

        // Option text has the form "BOMCode - Version BOMVersion", the same format the JSON
        // handler builds.
        BOMs =
            boms.Select(x =>
                new SelectListItem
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
                }
            ).ToList();
    }

    /// <summary>
    /// Named handler that returns JSON, so a missing session gives a failure object instead of the
    /// redirect used by the page handlers.
    /// </summary>
    public async Task<IActionResult>
        OnGetBOMsAsync(int productItemId)
    {
        var companyId =
            HttpContext.Session.GetInt32(
                "CompanyId"
            );

        if (
            companyId == null
        )
        {
            return new JsonResult(
                new
                {
                    success = false,
                    message = "Session expired."
                }
            );
        }

        // Rejects non-positive ids before opening a connection.
        if (productItemId <= 0)
        {
            return new JsonResult(
                new
                {
                    success = false,
                    message = "Invalid product."
                }
            );
        }

        using var con =
            new SqlConnection(
                Connection
            );

        // Untyped Dapper query: rows come back as dynamic objects, so the column names in the
        // SELECT must match the member names read below.
        var boms =
            await con.QueryAsync(
                """
                    SELECT
                        BOMId,
                        BOMCode,
                        BOMVersion,
                        EffectiveFrom
                    FROM BOMs
                    WHERE CompanyId = @CompanyId
                      AND ProductItemId =
                          @ProductItemId
                      AND IsDeleted = 0
                      AND IsActive = 1
                    ORDER BY
                        EffectiveFrom DESC,
                        BOMVersion DESC
                    """,
                new
                {
                    CompanyId =
                        companyId.Value,

                    ProductItemId =
                        productItemId
                }
            );

        // Each BOM becomes an id and text pair, with text in the same format as LoadBOMsAsync.
        return new JsonResult(
            new
            {
                success = true,

                boms = boms.Select(x =>
                    new
                    {
                        id =
                            x.BOMId,

                        text =
                            $"{x.BOMCode} - Version {x.BOMVersion}"
                    }
                )
            }
        );
    }

    /// <summary>
    /// Returns the name, SKU and unit of measure for one item of the session company; unlike the
    /// BOM handler it has no guard for non-positive ids, which simply find no row.
    /// </summary>
    public async Task<IActionResult>
        OnGetProductInfoAsync(
            int productItemId)
    {
        var companyId =
            HttpContext.Session.GetInt32(
                "CompanyId"
            );

        if (
            companyId == null
        )
        {
            return new JsonResult(
                new
                {
                    success = false,
                    message = "Session expired."
                }
            );
        }

        using var con =
            new SqlConnection(
                Connection
            );

        // Same filter as the POST product check, so an item found here also passes that check.
        const string sql = """
            SELECT
                ItemId,
                ItemName,
                SKU,
                UnitOfMeasure
            FROM Items
            WHERE ItemId = @ProductItemId
              AND CompanyId = @CompanyId
              AND IsDeleted = 0
            """;

        var product =
            await con
                .QuerySingleOrDefaultAsync
                <ItemInfo>(
                    sql,
                    new
                    {
                        ProductItemId =
                            productItemId,
                        CompanyId =
                            companyId.Value
                    }
                );

        if (product == null)
        {
            return new JsonResult(
                new
                {
                    success = false,
                    message =
                        "Product not found."
                }
            );
        }

        return new JsonResult(new
        {
            success = true,

            item = new
            {
                itemId =
                    product.ItemId,

                itemName =
                    product.ItemName,

                sku =
                    product.SKU,

                uom =
                    product.UnitOfMeasure
            }
        });
    }

    /// <summary>
    /// Row shape for the product dropdown; Dapper fills it by matching column names to property
    /// names.
    /// </summary>
    public class ItemOption
    {
        public int ItemId { get; set; }
        public string ItemName { get; set; } = "";
        public string? SKU { get; set; }
        public string? UnitOfMeasure
        { get; set; }
    }

    /// <summary>
    /// Row shape for single-item lookups, used in both the POST check and the product info handler.
    /// </summary>
    public class ItemInfo
    {
        public int ItemId { get; set; }
        public string ItemName { get; set; } = "";
        public string? SKU { get; set; }
        public string? UnitOfMeasure
        { get; set; }
    }

    /// <summary>
    /// Row shape for the production line dropdown.
    /// </summary>
    public class ProductionLineOption
    {
        public int ProductionLineId
        { get; set; }

        public string
            ProductionLineName
        { get; set; } = "";
    }

    /// <summary>
    /// EffectiveFrom is read only as part of the row; the ordering happens in SQL and the option
    /// text does not show it.
    /// </summary>
    public class BOMOption
    {
        public int BOMId { get; set; }
        public string BOMCode { get; set; } = "";
        public string BOMVersion
        { get; set; } = "";
        public DateTime? EffectiveFrom
        { get; set; }
    }
}
