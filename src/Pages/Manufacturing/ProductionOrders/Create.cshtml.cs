/*
 * Creates a production order for the company whose id is held in the session. A GET loads the
 * select lists and the default order date, priority and status. A POST validates the bound fields
 * and then, in one SQL Server transaction, draws the next order number from a sequence and checks
 * that the product and warehouse belong to the company. It then copies product, line, BOM,
 * quantity, UOM and date from the chosen plan and inserts the order. If anything in the
 * transaction fails, it rolls back, puts the exception message in TempData and redisplays the form
 * with the lists and selected names reloaded.
 */
using System.ComponentModel.DataAnnotations;
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Manufacturing.ProductionOrders;

/// <summary>
/// Each helper opens its own SqlConnection from the B2BDB connection string, so no connection is
/// shared between the handlers and the loaders.
/// </summary>
public class CreateModel : PageModel
{
    private readonly IConfiguration _configuration;

    public CreateModel(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// This is evaluated on every access, so a missing B2BDB entry throws InvalidOperationException
    /// only when a query is about to run, not when the page model is built.
    /// </summary>
    private string ConnectionString =>
        _configuration.GetConnectionString("B2BDB")
        ?? throw new InvalidOperationException(
            "B2BDB connection string is not configured.");

    /// <summary>
    /// The POST replaces this value with the plan's UOM whenever a plan is found.
    /// </summary>
    [BindProperty]
    public string UOM { get; set; } = "EA";

    [BindProperty]
    public string Status { get; set; } = "Draft";

    [BindProperty]
    public int Priority { get; set; } = 1;

    /// <summary>
    /// The list properties are not bound, so they are empty on a POST until LoadDropdownsAsync
    /// refills them.
    /// </summary>
    public List<ProductionPlanOption> ProductionPlans { get; set; } = new();

    public List<ProductOption> Products { get; set; } = new();
        
    public List<ProductionLineOption> ProductionLines { get; set; } = new();

    public List<WarehouseOption> Warehouses { get; set; } = new();

    public List<BOMOption> BOMs { get; set; } = new();

    /// <summary>
    /// Required on a nullable int makes a missing plan a ModelState error. The POST returns before
    /// the transaction in that case, so a null plan id never reaches the insert.
    /// </summary>
    [BindProperty]
    [Required(ErrorMessage = "Please select a production plan.")]
    public int? ProductionPlanId { get; set; }

    /// <summary>
    /// An empty or missing form value binds as 0, which the POST reports as "Please select a
    /// product."
    /// </summary>
    [BindProperty]
    public int ProductItemId { get; set; }

    [BindProperty]
    public int? ProductionLineId { get; set; }

    /// <summary>
    /// This is a long so it matches WarehouseOption.WarehouseId and the value checked against the
    /// Warehouses table.
    /// </summary>
    [BindProperty]
    public long? WarehouseId { get; set; }

    [BindProperty]
    public int? BOMId { get; set; }

    /// <summary>
    /// When the form omits this value it binds as default(DateTime), and the POST substitutes
    /// today's date.
    /// </summary>
    [BindProperty]
    public DateTime OrderDate { get; set; }

    [BindProperty]
    public decimal PlannedQuantity { get; set; }

    [BindProperty]
    public DateTime? DueDate { get; set; }

    /// <summary>
    /// Null passes this check; only strings longer than 100 characters add a ModelState error.
    /// </summary>
    [BindProperty]
    [MaxLength(
        100,
        ErrorMessage =
            "Description cannot exceed 100 characters.")]
    public string? Description { get; set; }

    // Selected display values
    public string? ProductName { get; set; }
    /// <summary>
    /// These are set only by LoadSelectedInformationAsync, which runs when a failed POST redisplays
    /// the form.
    /// </summary>
    public string? ProductSKU { get; set; }
    public string? ProductionLineName { get; set; }
    public string? BOMCode { get; set; }
    public string? BOMVersion { get; set; }

    /// <summary>
    /// Redirects to login when the session has no company; otherwise it sets the form defaults and
    /// loads the company-scoped lists.
    /// </summary>
    public async Task<IActionResult> OnGetAsync()
    {
        int? companyId =
            HttpContext.Session.GetInt32("CompanyId");

        // Every query below filters by this company id, so the page does nothing without it.
        if (companyId == null)
            return RedirectToPage("/Login");

        OrderDate = DateTime.Today;
        Priority = 1;
        Status = "Draft";

        await LoadDropdownsAsync(companyId.Value);

        return Page();
    }

    /// <summary>
    /// Validates the input, then generates the code, checks ownership, applies the plan and inserts
    /// the order, all inside one transaction.
    /// </summary>
    public async Task<IActionResult> OnPostAsync()
    {
        int? companyId =
            HttpContext.Session.GetInt32("CompanyId");

        if (companyId == null)
            return RedirectToPage("/Login");

        // These manual checks add to the errors already raised by the validation attributes.
        // Because one IsValid test follows, the user sees every error at once.
        if (ProductItemId <= 0)
        {
            ModelState.AddModelError(
                nameof(ProductItemId),
                "Please select a product.");
        }

        if (PlannedQuantity <= 0)
        {
            ModelState.AddModelError(
                nameof(PlannedQuantity),
                "Planned quantity must be greater than zero.");
        }

        if (string.IsNullOrWhiteSpace(UOM))
        {
            ModelState.AddModelError(
                nameof(UOM),
                "UOM is required.");
        }

        // default(DateTime) is 0001-01-01, which means no date was posted.
        if (OrderDate == default)
        {
            OrderDate = DateTime.Today;
        }

        // Priority is clamped to the range 1 to 3 rather than rejected; for example, 0 becomes 1
        // and 7 becomes 3.
        if (Priority < 1)
        {
            Priority = 1;
        }

        if (Priority > 3)
        {
            Priority = 3;
        }

        // Null or a non-positive id counts as no warehouse selected.
        if (WarehouseId == null || WarehouseId.Value <= 0)
        {
            ModelState.AddModelError(
                nameof(WarehouseId),
                "Please select a warehouse.");
        }

        // The lists are not posted back, so both loaders must run before the page is redisplayed.
        if (!ModelState.IsValid)
        {
            await LoadDropdownsAsync(companyId.Value);
            await LoadSelectedInformationAsync(companyId.Value);

            return Page();
        }

        // The connection and transaction are disposed when the handler returns, whichever path it
        // takes.
        await using var con =
            new SqlConnection(ConnectionString);

        await con.OpenAsync();

        await using var transaction =
            await con.BeginTransactionAsync();

        try
        {
            // In SQL Server, sequence values are not returned on rollback, so a failed attempt
            // still consumes a number.
            long nextId =
                await con.ExecuteScalarAsync<long>(@"
                        SELECT NEXT VALUE FOR dbo.ProductionOrderCodeSeq;
                        ",
                    transaction: transaction);

            // The number is zero-padded to eight digits: 42 becomes "PO-00000042". Values longer
            // than eight digits are printed in full.
            string productionOrderCode =
                $"PO-{nextId:00000000}";

            // A count of 0 means the item id is absent or belongs to another company. The
            // exception is caught below, and its message is shown to the user.
            int itemCompanyMatch =
                await con.ExecuteScalarAsync<int>(@"
                        SELECT COUNT(1)
                        FROM Items
                        WHERE ItemId = @ProductItemId
                          AND CompanyId = @CompanyId
                        ",
                    new
                    {
                        ProductItemId,
                        CompanyId = companyId.Value
                    },
                    transaction);

            if (itemCompanyMatch == 0)
            {
                throw new InvalidOperationException(
                    "Selected product was not found.");
            }

            // This is the same company ownership check as for the product, applied to the posted
            // warehouse id.
            int warehouseCompanyMatch =
                await con.ExecuteScalarAsync<int>(@"
                        SELECT COUNT(1)
                        FROM Warehouses
                        WHERE WarehouseId = @WarehouseId
                          AND CompanyId = @CompanyId
                        ",
                    new
                    {
                        WarehouseId,
                        CompanyId = companyId.Value
                    },
                    transaction);

            if (warehouseCompanyMatch == 0)
            {
                throw new InvalidOperationException(
                    "Selected warehouse was not found.");
            }

            // A plan found for the company overrides the posted product, line, BOM, quantity, UOM
            // and order date with the plan's own values.
            if (ProductionPlanId.HasValue)
            {
                var plan =
                    await con.QueryFirstOrDefaultAsync<PlanData>(@"
                            SELECT
                                ProductionPlanId,
                                ProductItemId,
                                ProductionLineId,
                                BOMId,
                                PlanDate,
                                PlannedQuantity,
                                UOM
                            FROM ProductionPlans
                            WHERE ProductionPlanId =
                                  @ProductionPlanId
                              AND CompanyId =
                                  @CompanyId
                            ",
                        new
                        {
                            ProductionPlanId =
                                ProductionPlanId.Value,
                            CompanyId = companyId.Value
                        },
                        transaction);

                // A plan id from another company returns no row and is treated as not found.
                if (plan == null)
                {
                    throw new InvalidOperationException(
                        "Selected production plan was not found.");
                }

                ProductItemId = plan.ProductItemId;
                ProductionLineId = plan.ProductionLineId;
                BOMId = plan.BOMId;
                PlannedQuantity = plan.PlannedQuantity;
                UOM = plan.UOM;
                OrderDate = plan.PlanDate;

                if (PlannedQuantity <= 0)
                {
                    PlannedQuantity = plan.PlannedQuantity;
                }

                if (string.IsNullOrWhiteSpace(UOM))
                {
                    UOM = plan.UOM;
                }
            }

            // IsActive, IsDeleted and CreatedAt are set in SQL. SCOPE_IDENTITY returns the
            // identity generated by this INSERT in the same batch.
            const string sql = @"
                    INSERT INTO ProductionOrders
                    (
                        CompanyId,
                        ProductionOrderCode,
                        ProductionPlanId,
                        ProductItemId,
                        ProductionLineId,
 WarehouseId,
                        BOMId,
                        OrderDate,
                        PlannedQuantity,
                        UOM,
                        Status,
                        Priority,
                        DueDate,
                        Description,
                        IsActive,
                        IsDeleted,
                        CreatedAt
                    )
                    VALUES
                    (
                        @CompanyId,
                        @ProductionOrderCode,
                        @ProductionPlanId,
                        @ProductItemId,
                        @ProductionLineId,
    @WarehouseId,
                        @BOMId,
                        @OrderDate,
                        @PlannedQuantity,
                        @UOM,
                        @Status,
                        @Priority,
                        @DueDate,
                        @Description,
                        1,
                        0,
                        SYSUTCDATETIME()
                    );

                    SELECT CAST(SCOPE_IDENTITY() AS INT);
                    ";

            // Dapper matches the anonymous object's property names to the @parameters, and sends
            // null nullable values as database NULL.
            int productionOrderId =
                await con.ExecuteScalarAsync<int>(
                    sql,
                    new
                    {
                        CompanyId = companyId.Value,
                        ProductionOrderCode =
                            productionOrderCode,
                        ProductionPlanId,
                        ProductItemId,
                        ProductionLineId,
                        WarehouseId,        
                        BOMId,
                        OrderDate,
                        PlannedQuantity,
                        UOM,
                        Status,
                        Priority,
                        DueDate,
                        Description
                    },
                    transaction);

            // The commit comes before the redirect, so the success message only ever follows a
            // stored order.
            await transaction.CommitAsync();

            TempData["Success"] =
                $"Production Order {productionOrderCode} created successfully.";

            return RedirectToPage(
                "/Manufacturing/ProductionOrders/Index");
        }
        catch (Exception ex)
        {
            // Rollback is wrapped because the transaction may already be unusable after the
            // failure. Any rollback error is ignored so that the original exception's message is
            // the one reported.
            try
            {
                await transaction.RollbackAsync();
            }
            catch
            {
            }

            // The not-found messages thrown above surface here as user-facing text.
            TempData["Error"] =
                "Unable to create production order: " +
                ex.Message;

            // The lists are reloaded on fresh connections because the failed request has emptied
            // them.
            await LoadDropdownsAsync(companyId.Value);
            await LoadSelectedInformationAsync(companyId.Value);

            return Page();
        }
    }

    /// <summary>
    /// The five queries run in sequence on one connection. Dapper opens the closed connection for
    /// each call and closes it again afterwards.
    /// </summary>
    private async Task LoadDropdownsAsync(int companyId)
    {
        await using var con =
            new SqlConnection(ConnectionString);

        // Only non-deleted plans with status Released are listed, newest id first. The INNER JOIN
        // drops plans whose product is missing from the company's items. The LEFT JOINs keep plans
        // without a line or BOM, leaving those columns null.
        ProductionPlans =
			(await con.QueryAsync<ProductionPlanOption>(@"
                    SELECT
    PP.ProductionPlanId,
    PP.ProductionPlanCode,

    PP.ProductItemId,
    I.ItemName AS ProductName,
    I.SKU AS ProductSKU,

    PP.ProductionLineId,
    PL.ProductionLineName,

    PP.BOMId,
    B.BOMCode,
    B.BOMVersion,

    PP.PlannedQuantity,
    PP.UOM,
    PP.PlanDate,
    PP.Status

FROM ProductionPlans PP

INNER JOIN Items I
    ON I.ItemId = PP.ProductItemId
   AND I.CompanyId = PP.CompanyId

LEFT JOIN ProductionLines PL
    ON PL.ProductionLineId = PP.ProductionLineId
   AND PL.CompanyId = PP.CompanyId

LEFT JOIN BOMs B
    ON B.BOMId = PP.BOMId
   AND B.CompanyId = PP.CompanyId

WHERE PP.CompanyId = @CompanyId
  AND
  (
      PP.IsDeleted = 0
      OR PP.IsDeleted IS NULL
  )
  AND PP.Status = 'Released'

ORDER BY
    PP.ProductionPlanId DESC
                    ",
                new { CompanyId = companyId }))
            .ToList();

        // Items are filtered only by company, with no active or deleted condition, and sorted by
        // name.
        Products =
            (await con.QueryAsync<ProductOption>(@"
                    SELECT
                        ItemId,
                        ItemName,
                        SKU,
                        UnitOfMeasure
                    FROM Items
                    WHERE CompanyId =
                          @CompanyId
                    ORDER BY
                        ItemName
                    ",
                new { CompanyId = companyId }))
            .ToList();

        // Production lines must be active and not deleted; a NULL IsDeleted counts as not deleted.
        ProductionLines =
            (await con.QueryAsync<ProductionLineOption>(@"
                    SELECT
                        ProductionLineId,
                        ProductionLineName
                    FROM ProductionLines
                    WHERE CompanyId = @CompanyId
                      AND
                      (
                          IsDeleted = 0
                          OR IsDeleted IS NULL
                      )
                      AND IsActive = 1
                    ORDER BY
                        ProductionLineName
                    ",
                new { CompanyId = companyId }))
            .ToList();

        // Warehouses are filtered by IsActive only and sorted by name.
        this.Warehouses = (await con.QueryAsync<WarehouseOption>(@"
        SELECT
            WarehouseId,
            WarehouseCode,
            WarehouseName
        FROM Warehouses
        WHERE CompanyId = @CompanyId
          AND IsActive = 1
        ORDER BY WarehouseName
        ",
            new { CompanyId = companyId })).ToList();

        // Each BOM row carries its product's name so the page can show which product it builds.
        // Rows are ordered by item name, then by version, which is compared as text.
        BOMs =
            (await con.QueryAsync<BOMOption>(@"
                    SELECT
                        B.BOMId,
                        B.BOMCode,
                        B.BOMVersion,
                        B.ProductItemId,
                        I.ItemName AS ProductName,
                        B.EffectiveFrom
                    FROM BOMs B
                    INNER JOIN Items I
                        ON I.ItemId =
                           B.ProductItemId
                       AND I.CompanyId =
                           B.CompanyId
                    WHERE B.CompanyId =
                          @CompanyId
                      AND
                      (
                          B.IsDeleted = 0
                          OR B.IsDeleted IS NULL
                      )
                      AND B.IsActive = 1
                    ORDER BY
                        I.ItemName,
                        B.BOMVersion
                    ",
                new { CompanyId = companyId }))
            .ToList();
    }

    /// <summary>
    /// Resolves display names for the ids chosen so far so the redisplayed form can show them. Ids
    /// with no matching company row leave the related properties null.
    /// </summary>
    private async Task LoadSelectedInformationAsync(
        int companyId)
    {
        await using var con =
            new SqlConnection(ConnectionString);

        // A product id of 0 means none was chosen, so no lookup is made.
        if (ProductItemId > 0)
        {
            var product =
                await con.QueryFirstOrDefaultAsync<ProductOption>(@"
                        SELECT
                            ItemId,
                            ItemName,
                            SKU,
                            UnitOfMeasure
                        FROM Items
                        WHERE ItemId = @ProductItemId
                          AND CompanyId = @CompanyId
                        ",
                    new
                    {
                        ProductItemId,
                        CompanyId = companyId
                    });

            if (product != null)
            {
                ProductName = product.ItemName;
                ProductSKU = product.SKU;
            }
        }

        // ExecuteScalarAsync returns null when no row matches, so the name is cleared in that
        // case.
        if (ProductionLineId.HasValue)
        {
            string? productionLineName =
                await con.ExecuteScalarAsync<string>(@"
                        SELECT ProductionLineName
                        FROM ProductionLines
                        WHERE ProductionLineId =
                              @ProductionLineId
                          AND CompanyId =
                              @CompanyId
                        ",
                    new
                    {
                        ProductionLineId =
                            ProductionLineId.Value,
                        CompanyId = companyId
                    });

            ProductionLineName = productionLineName;
        }

        // Only the code and version are read, so the other BOMOption properties keep their
        // defaults.
        if (BOMId.HasValue)
        {
            var bom =
                await con.QueryFirstOrDefaultAsync<BOMOption>(@"
                        SELECT
                            BOMId,
                            BOMCode,
                            BOMVersion
                        FROM BOMs
                        WHERE BOMId =
                              @BOMId
                          AND CompanyId =
                              @CompanyId
                        ",
                    new
                    {
                        BOMId = BOMId.Value,
                        CompanyId = companyId
                    });

            if (bom != null)
            {
                BOMCode = bom.BOMCode;
                BOMVersion = bom.BOMVersion;
            }
        }
    }
    /// <summary>
    /// The property names match the column aliases in the plan query, which is how Dapper maps each
    /// row.
    /// </summary>
    public class ProductionPlanOption
    {
        public int ProductionPlanId { get; set; }

        public string ProductionPlanCode { get; set; } = "";

        public int ProductItemId { get; set; }

        public string ProductName { get; set; } = "";

        public string? ProductSKU { get; set; }

        public int? ProductionLineId { get; set; }

        public string? ProductionLineName { get; set; }

        public int? BOMId { get; set; }

        public string? BOMCode { get; set; }

        public string? BOMVersion { get; set; }

        public decimal PlannedQuantity { get; set; }

        public string UOM { get; set; } = "EA";

        public DateTime PlanDate { get; set; }

        public string Status { get; set; } = "";
    }
    /// <summary>
    /// This type is used both for the product list and for the single-product lookup when the form
    /// is redisplayed.
    /// </summary>
    public class ProductOption
    {
        public int ItemId { get; set; }

        public string ItemName { get; set; } = "";

        public string? SKU { get; set; }

        public string? UnitOfMeasure { get; set; }
    }

    public class ProductionLineOption
    {
        public int ProductionLineId { get; set; }

        public string ProductionLineName { get; set; } = "";
    }

    /// <summary>
    /// This type is filled in full by the BOM list, but only partly by
    /// LoadSelectedInformationAsync.
    /// </summary>
    public class BOMOption
    {
        public int BOMId { get; set; }

        public string BOMCode { get; set; } = "";

        public string BOMVersion { get; set; } = "";

        public int ProductItemId { get; set; }

        public string? ProductName { get; set; }

        public DateTime? EffectiveFrom { get; set; }
    }

    /// <summary>
    /// Holds the plan columns read inside the POST transaction that are copied onto the order.
    /// </summary>
    private class PlanData
    {
        public int ProductionPlanId { get; set; }

        public int ProductItemId { get; set; }

        public int? ProductionLineId { get; set; }

        public int? BOMId { get; set; }

        public DateTime PlanDate { get; set; }

        public decimal PlannedQuantity { get; set; }

        public string UOM { get; set; } = "EA";
    }
    /// <summary>
    /// The id is a long to match the WarehouseId form property.
    /// </summary>
    public class WarehouseOption
    {
        public long WarehouseId { get; set; }
        public string WarehouseCode { get; set; } = "";
        public string WarehouseName { get; set; } = "";
    }
}
