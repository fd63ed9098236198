/*
 * Lets a user record raw-material consumption against IN_PROGRESS work orders of the company
 * stored in the session. The GET handler fills the work-order dropdown and can preload one work
 * order's components, and the Components handler returns the same data as JSON for the page's AJAX
 * call. The POST handler checks everything again inside one SQL transaction, lowers
 * InventoryStocks.AvailableQty and inserts a CONSUMPTION row into InventoryTransactions for each
 * line. Required quantity is BOM quantity × planned quantity, raised by the scrap percent.
 * Remaining quantity is required minus prior CONSUMPTION rows for the same work order, item and
 * warehouse, floored at zero; this formula is written out three times and the copies must stay in
 * step.
 */
using System.ComponentModel.DataAnnotations;
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Manufacturing.MaterialConsumption
{
    // IN_PROGRESS Work Order dropdown.
    // Shows BOM components, quantities, and warehouse.
    // AJAX load of BOM components.
    // Record material consumption.
    // Validations for work orders not IN_PROGRESS, over-consumption, low stock, duplicate material, and negative stock.
    public class CreateModel : PageModel
    {
        /// <summary>
        /// Read only through ConnectionString; every database helper opens its own connection from
        /// it.
        /// </summary>
        private readonly IConfiguration _config;
        /// <summary>
        /// Every handler asks this service for the MATERIAL_CONSUMPTION_CREATE permission before
        /// touching data.
        /// </summary>
        private readonly PermissionService _permissionService;
        /// <summary>
        /// Written to only from the catch blocks of the Components and POST handlers.
        /// </summary>
        private readonly ILogger<CreateModel> _logger;

        /// <summary>
        /// All three dependencies come from dependency injection and are stored unchanged.
        /// </summary>
        public CreateModel(
            IConfiguration config,
            PermissionService permissionService,
            ILogger<CreateModel> logger)
        {
            _config = config;
            _permissionService = permissionService;
            _logger = logger;
        }

        /// <summary>
        /// Evaluated on every access, so a missing "B2BDB" entry surfaces as an
        /// InvalidOperationException the first time a connection is opened, not at construction.
        /// </summary>
        private string ConnectionString =>
            _config.GetConnectionString("B2BDB")
            ?? throw new InvalidOperationException("Connection string 'B2BDB' was not found.");

        /// <summary>
        /// Bound from the posted form; the POST handler adds its own error when the value is zero
        /// or negative, which the Required attribute does not catch.
        /// </summary>
        [BindProperty]
        [Required(ErrorMessage = "Please select a Work Order.")]
        public int? WorkOrderId { get; set; }

        /// <summary>
        /// Bound from the form, but the POST handler overwrites it with the warehouse of the work
        /// order's production order, so a posted value never selects the stock that is changed.
        /// </summary>
        [BindProperty]
        public long? WarehouseId { get; set; }

        /// <summary>
        /// On POST this holds the submitted lines and is filtered to lines with a positive item id
        /// and quantity. LoadSelectedWorkOrderAsync replaces it with freshly computed lines whose
        /// ConsumeQuantity is 0.
        /// </summary>
        [BindProperty]
        public List<ConsumptionLineInput> Components { get; set; } = new();

        /// <summary>
        /// Trimmed by the POST handler, with blank becoming null, and copied into every
        /// InventoryTransactions row inserted for the submission.
        /// </summary>
        [BindProperty]
        [StringLength(100, ErrorMessage = "Remarks cannot exceed 100 characters.")]
        public string? Remarks { get; set; }

        /// <summary>
        /// Not bound, so it is empty on POST until ReloadPageDataAsync rebuilds it before the page
        /// is shown again.
        /// </summary>
        public List<SelectListItem> WorkOrders { get; set; } = new();

        /// <summary>
        /// Stays null when no work order id was given or the lookup found no non-deleted row for
        /// the company.
        /// </summary>
        public WorkOrderInformation? SelectedWorkOrder { get; set; }

        /// <summary>
        /// Stays null when the production order has no active warehouse; in that case no component
        /// lines are loaded.
        /// </summary>
        public WarehouseInformation? SelectedWarehouse { get; set; }

        /// <summary>
        /// Runs the session and permission checks, then loads the dropdown; a positive workOrderId
        /// from the query string also preloads that work order, its warehouse and its components.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(int? workOrderId = null)
        {
            // A missing CompanyId is treated as a lost session, so the user is sent to the login
            // page.
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            var hasPermission =
                await _permissionService.HasPermission(
                    HttpContext,
                    "MATERIAL_CONSUMPTION_CREATE"
                );

            if (!hasPermission)
            {
                return RedirectToPage("/AccessDenied");
            }

            // The dropdown is loaded before the preselection. The preselected id is not checked
            // against that list, so LoadSelectedWorkOrderAsync loads a non-deleted work order of
            // the company whatever its status.
            await LoadWorkOrdersAsync(companyId.Value);

            // Zero or negative ids are ignored and the page opens with nothing selected.
            if (workOrderId.HasValue && workOrderId.Value > 0)
            {
                WorkOrderId = workOrderId.Value;

                await LoadSelectedWorkOrderAsync(
                    companyId.Value,
                    WorkOrderId.Value
                );
            }

            return Page();
        }

        /// <summary>
        /// Answers the page's AJAX request with JSON. Session and permission failures return 401
        /// and 403, validation failures return 200 with success=false and a message, and database
        /// errors return 500. On success the body carries the header fields and one entry per BOM
        /// component.
        /// </summary>
        public async Task<IActionResult> OnGetComponentsAsync(int workOrderId)
        {
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
            {
                return new JsonResult(
                    new
                    {
                        success = false,
                        message = "Your session has expired."
                    }
                )
                {
                    StatusCode = StatusCodes.Status401Unauthorized
                };
            }

            var hasPermission =
                await _permissionService.HasPermission(
                    HttpContext,
                    "MATERIAL_CONSUMPTION_CREATE"
                );

            if (!hasPermission)
            {
                return new JsonResult(
                    new
                    {
                        success = false,
                        message = "Access denied."
                    }
                )
                {
                    StatusCode = StatusCodes.Status403Forbidden
                };
            }

            // Rejects non-positive ids before any connection is opened.
            if (workOrderId <= 0)
            {
                return new JsonResult(
                    new
                    {
                        success = false,
                        message = "Invalid Work Order."
                    }
                );
            }

            try
            {
                // The connection is disposed when the handler returns, including when it returns
                // from inside the try block.
                await using var con = new SqlConnection(ConnectionString);

                await con.OpenAsync();

                // The INNER JOIN on Items means a work order whose product item is not in this
                // company comes back as null and is reported as not found. The BOMs join is LEFT,
                // so a missing or deleted BOM gives empty BOMCode and BOMVersion instead of
                // dropping the row.
                const string workOrderSql = @"
SELECT
    WO.WorkOrderId,
    WO.WorkOrderCode,
    WO.ProductionOrderId,
    WO.ProductItemId,
    WO.BOMId,
    WO.PlannedQuantity,
    WO.UOM,
    WO.Status,

    ISNULL(I.ItemName, '') AS ProductName,

    ISNULL(B.BOMCode, '') AS BOMCode,
    ISNULL(B.BOMVersion, '') AS BOMVersion

FROM dbo.WorkOrders WO

INNER JOIN dbo.Items I
    ON I.ItemId = WO.ProductItemId
   AND I.CompanyId = @CompanyId

LEFT JOIN dbo.BOMs B
    ON B.BOMId = WO.BOMId
   AND B.CompanyId = @CompanyId
   AND B.IsDeleted = 0

WHERE WO.WorkOrderId = @WorkOrderId
  AND WO.CompanyId = @CompanyId
  AND WO.IsDeleted = 0;
";

                var workOrder =
                    await con.QueryFirstOrDefaultAsync<WorkOrderInformation>(
                        workOrderSql,
                        new
                        {
                            WorkOrderId = workOrderId,
                            CompanyId = companyId.Value
                        }
                    );

                // Covers a wrong id, a deleted work order and a work order that belongs to another
                // company.
                if (workOrder == null)
                {
                    return new JsonResult(
                        new
                        {
                            success = false,
                            message = "Work Order was not found."
                        }
                    );
                }

                // Status is trimmed and compared without regard to case, so " in_progress "
                // passes; a null status fails.
                if (!string.Equals(
                        workOrder.Status?.Trim(),
                        "IN_PROGRESS",
                        StringComparison.OrdinalIgnoreCase))
                {
                    return new JsonResult(
                        new
                        {
                            success = false,
                            message =
                                "Material consumption can only be recorded for Work Orders that are IN_PROGRESS."
                        }
                    );
                }

                // The warehouse is taken from the production order, never from the client. A
                // deleted production order or an inactive warehouse yields no row.
                const string warehouseSql = @"
SELECT
    W.WarehouseId,
    W.WarehouseCode,
    W.WarehouseName
FROM dbo.ProductionOrders PO

INNER JOIN dbo.Warehouses W
    ON W.WarehouseId = PO.WarehouseId
   AND W.CompanyId = PO.CompanyId

WHERE PO.ProductionOrderId = @ProductionOrderId
  AND PO.CompanyId = @CompanyId
  AND PO.IsDeleted = 0
  AND W.IsActive = 1;
";

                var warehouse =
                    await con.QueryFirstOrDefaultAsync<WarehouseInformation>(
                        warehouseSql,
                        new
                        {
                            ProductionOrderId = workOrder.ProductionOrderId,
                            CompanyId = companyId.Value
                        }
                    );

                if (warehouse == null)
                {
                    return new JsonResult(
                        new
                        {
                            success = false,
                            message =
                                "No active warehouse is assigned to the Production Order."
                        }
                    );
                }

                // This handler checks the warehouse before the BOM, while the POST handler checks
                // the BOM first, so a work order missing both gets a different message from each.
                if (workOrder.BOMId == null || workOrder.BOMId <= 0)
                {
                    return new JsonResult(
                        new
                        {
                            success = false,
                            message =
                                "No BOM is assigned to this Work Order."
                        }
                    );
                }

                // The correlated subquery sums earlier CONSUMPTION rows for this work order,
                // component item and warehouse; ISNULL turns "no rows" into 0. Components whose
                // item is deleted or belongs to another company are dropped by the INNER JOIN.
                const string components = @"
SELECT
    BI.BOMItemId,
    BI.BOMId,
    BI.ComponentItemId,

    BI.Quantity AS BOMQuantity,
    BI.UOM,
    BI.ScrapPercent,
    BI.LineNumber,

    ISNULL(I.ItemName, '') AS ItemName,
    ISNULL(I.SKU, '') AS SKU,

    ISNULL(
        (
            SELECT SUM(ISNULL(T.Quantity, 0))
            FROM dbo.InventoryTransactions T
            WHERE T.TransactionType = 'CONSUMPTION'
              AND T.ReferenceType = 'WorkOrder'
              AND T.ReferenceId = @WorkOrderId
              AND T.ItemId = BI.ComponentItemId
              AND T.WarehouseId = @WarehouseId
        ),
        0
    ) AS AlreadyConsumedQuantity

FROM dbo.BOMItems BI

INNER JOIN dbo.Items I
    ON I.ItemId = BI.ComponentItemId
   AND I.CompanyId = @CompanyId
   AND I.IsDeleted = 0

WHERE BI.BOMId = @BOMId

ORDER BY
    BI.LineNumber,
    BI.BOMItemId;
";

                var bomComponents =
                    await con.QueryAsync<BomComponentData>(
                        components,
                        new
                        {
                            WorkOrderId = workOrder.WorkOrderId,
                            WarehouseId = warehouse.WarehouseId,
                            BOMId = workOrder.BOMId.Value,
                            CompanyId = companyId.Value
                        }
                    );

                // Projects to anonymous objects whose camelCase names are the JSON field names the
                // page script reads.
                var items = bomComponents
                    .Select(component =>
                    {
                        // Example: BOM quantity 2 per unit and planned quantity 50 give 100 before
                        // scrap.
                        var requiredQuantity =
                            component.BOMQuantity *
                            workOrder.PlannedQuantity;

                        // Only a positive scrap percent changes the value. Example: 100 with
                        // ScrapPercent 10 becomes 100 × 1.10 = 110.
                        if (component.ScrapPercent > 0)
                        {
                            requiredQuantity =
                                requiredQuantity *
                                (1 + component.ScrapPercent / 100m);
                        }

                        var alreadyConsumedQuantity =
                            component.AlreadyConsumedQuantity;

                        // Example: required 110 with 30 already consumed leaves 80 to consume.
                        var remainingQuantity =
                            requiredQuantity - alreadyConsumedQuantity;

                        // If 120 was already consumed against 110 required, the difference is −10
                        // and is shown as 0 instead.
                        if (remainingQuantity < 0)
                        {
                            remainingQuantity = 0;
                        }

                        return new
                        {
                            bomItemId = component.BOMItemId,
                            componentItemId = component.ComponentItemId,
                            itemName = component.ItemName,
                            sku = component.SKU,
                            uom = component.UOM,

                            bomQuantity = component.BOMQuantity,
                            requiredQuantity = requiredQuantity,
                            alreadyConsumedQuantity =
                                alreadyConsumedQuantity,
                            remainingQuantity = remainingQuantity
                        };
                    })
                    .ToList();

                // Shown as "Name (Code)" when a code exists, otherwise as the name alone.
                var warehouseName = string.IsNullOrWhiteSpace(
                        warehouse.WarehouseCode
                    )
                    ? warehouse.WarehouseName
                    : $"{warehouse.WarehouseName} ({warehouse.WarehouseCode})";

                // A blank BOM code is shown as "-", and the planned quantity is formatted with
                // three decimals followed by its unit. warehouseId is returned so the page can
                // send it back with the form.
                return new JsonResult(
                    new
                    {
                        success = true,

                        workOrderCode =
                            workOrder.WorkOrderCode,

                        productName =
                            workOrder.ProductName,

                        bomCode =
                            string.IsNullOrWhiteSpace(workOrder.BOMCode)
                                ? "-"
                                : workOrder.BOMCode,

                        bomVersion =
                            workOrder.BOMVersion,

                        plannedQuantityDisplay =
                            $"{workOrder.PlannedQuantity:N3} {workOrder.UOM}",

                        warehouseId =
                            warehouse.WarehouseId,

                        warehouseDisplay =
                            warehouseName,

                        components =
                            items
                    }
                );
            }
            catch (Exception ex)
            {
                // Logs the full exception together with the work order and company for later
                // tracing.
                _logger.LogError(
                    ex,
                    "Error loading Material Consumption components. WorkOrderId={WorkOrderId}, CompanyId={CompanyId}",
                    workOrderId,
                    companyId.Value
                );

                // Returns status 500 and puts the exception message in the JSON body for the page
                // to display.
                return new JsonResult(
                    new
                    {
                        success = false,
                        message =
                            $"Unable to load BOM materials: {ex.Message}"
                    }
                )
                {
                    StatusCode = StatusCodes.Status500InternalServerError
                };
            }
        }

        /// <summary>
        /// Validates the form, then runs all checks and stock writes in one transaction; on success
        /// it redirects to the index page, and on any failure it shows the form again with the
        /// error.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()
        {
            var companyId = HttpContext.Session.GetInt32("CompanyId");
            var userId = HttpContext.Session.GetInt32("UserId");

            // Both CompanyId and UserId must be present in the session; if either is missing the
            // user is redirected to log in.
            if (companyId == null || userId == null)
            {
                return RedirectToPage("/Login");
            }

            var hasPermission =
                await _permissionService.HasPermission(
                    HttpContext,
                    "MATERIAL_CONSUMPTION_CREATE"
                );

            if (!hasPermission)
            {
                return RedirectToPage("/AccessDenied");
            }

            // Normalised before the checks below, so whitespace-only remarks are stored as null.
            Remarks = string.IsNullOrWhiteSpace(Remarks)
                ? null
                : Remarks.Trim();

            // Catches zero and negative ids, which the Required attribute lets through.
            if (WorkOrderId == null || WorkOrderId <= 0)
            {
                ModelState.AddModelError(
                    nameof(WorkOrderId),
                    "Please select a Work Order."
                );
            }

            // Drops empty rows, zero quantities and negative quantities, so only lines the user
            // actually filled in reach the transaction loop.
            Components = Components
                .Where(x =>
                    x.ComponentItemId > 0 &&
                    x.ConsumeQuantity > 0)
                .ToList();

            // Raised when every submitted line was filtered out, so the form cannot be saved with
            // nothing to record.
            if (Components.Count == 0)
            {
                ModelState.AddModelError(
                    string.Empty,
                    "Please enter at least one material quantity to consume."
                );
            }

            // Before the page is shown again, the dropdown and component lines are rebuilt.
            // LoadSelectedWorkOrderAsync resets every ConsumeQuantity to 0, so the user's entered
            // quantities are not shown again.
            if (!ModelState.IsValid)
            {
                await ReloadPageDataAsync(companyId.Value);
                return Page();
            }

            // The connection and transaction cover every check and write below. Any exception in
            // the try block rolls back all of them, so a submission is recorded completely or not
            // at all.
            await using var con = new SqlConnection(ConnectionString);

            await con.OpenAsync();

            // BeginTransactionAsync returns a DbTransaction; the cast gives a SqlTransaction,
            // which is passed to every Dapper call so each statement joins the transaction.
            await using var tx = (SqlTransaction)await con.BeginTransactionAsync();

            try
            {
                // Same lookup as the Components handler, run again inside the transaction so the
                // checks never rely on what the browser showed or sent.
                const string workOrderSql = @"
SELECT
    WO.WorkOrderId,
    WO.WorkOrderCode,
    WO.ProductionOrderId,
    WO.ProductItemId,
    WO.BOMId,
    WO.PlannedQuantity,
    WO.UOM,
    WO.Status,

    ISNULL(I.ItemName, '') AS ProductName,

    ISNULL(B.BOMCode, '') AS BOMCode,
    ISNULL(B.BOMVersion, '') AS BOMVersion

FROM dbo.WorkOrders WO

INNER JOIN dbo.Items I
    ON I.ItemId = WO.ProductItemId
   AND I.CompanyId = @CompanyId

LEFT JOIN dbo.BOMs B
    ON B.BOMId = WO.BOMId
   AND B.CompanyId = @CompanyId
   AND B.IsDeleted = 0

WHERE WO.WorkOrderId = @WorkOrderId
  AND WO.CompanyId = @CompanyId
  AND WO.IsDeleted = 0;
";

                // WorkOrderId cannot be null here, because the check above adds a model error for
                // null and the handler has already returned on an invalid model.
                var workOrder =
                    await con.QueryFirstOrDefaultAsync<WorkOrderInformation>(
                        workOrderSql,
                        new
                        {
                            WorkOrderId = WorkOrderId!.Value,
                            CompanyId = companyId.Value
                        },
                        tx
                    );

                // Every failed check below throws InvalidOperationException; the catch block turns
                // its message into a page-level model error.
                if (workOrder == null)
                {
                    throw new InvalidOperationException(
                        "Selected Work Order was not found."
                    );
                }

                if (!string.Equals(
                        workOrder.Status?.Trim(),
                        "IN_PROGRESS",
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "Material consumption can only be recorded for a Work Order that is IN_PROGRESS."
                    );
                }

                if (workOrder.BOMId == null || workOrder.BOMId <= 0)
                {
                    throw new InvalidOperationException(
                        "No BOM is assigned to this Work Order."
                    );
                }

                const string warehouseSql = @"
SELECT
    W.WarehouseId,
    W.WarehouseCode,
    W.WarehouseName
FROM dbo.ProductionOrders PO

INNER JOIN dbo.Warehouses W
    ON W.WarehouseId = PO.WarehouseId
   AND W.CompanyId = PO.CompanyId

WHERE PO.ProductionOrderId =
      @ProductionOrderId

  AND PO.CompanyId =
      @CompanyId

  AND PO.IsDeleted = 0

  AND W.IsActive = 1;
";

                var warehouse =
                    await con.QueryFirstOrDefaultAsync<WarehouseInformation>(
                        warehouseSql,
                        new
                        {
                            ProductionOrderId =
                                workOrder.ProductionOrderId,
                            CompanyId = companyId.Value
                        },
                        tx
                    );

                if (warehouse == null)
                {
                    throw new InvalidOperationException(
                        "No active warehouse is assigned to the Production Order."
                    );
                }

                // The bound property is replaced with the server-side warehouse, so the value
                // stays correct when the page is shown again after an error.
                WarehouseId = warehouse.WarehouseId;

                // Unlike the display query, this one leaves out the consumed-quantity subquery;
                // the consumed total is queried separately for each line inside the loop.
                const string bomItemsSql = @"
SELECT
    BI.BOMItemId,
    BI.BOMId,
    BI.ComponentItemId,

    BI.Quantity AS BOMQuantity,
    BI.UOM,
    BI.ScrapPercent,
    BI.LineNumber,

    ISNULL(I.ItemName, '') AS ItemName,
    ISNULL(I.SKU, '') AS SKU

FROM dbo.BOMItems BI

INNER JOIN dbo.Items I
    ON I.ItemId = BI.ComponentItemId
   AND I.CompanyId = @CompanyId
   AND I.IsDeleted = 0

WHERE BI.BOMId = @BOMId

ORDER BY
    BI.LineNumber,
    BI.BOMItemId;
";

                var bomComponents =
                    await con.QueryAsync<BomComponentData>(
                        bomItemsSql,
                        new
                        {
                            BOMId = workOrder.BOMId.Value,
                            CompanyId = companyId.Value
                        },
                        tx
                    );

                // Keys are cast to long to match ConsumptionLineInput.BOMItemId, which the loop
                // uses for TryGetValue.
                var bomComponentLookup =
                    bomComponents.ToDictionary(
                        x => (long)x.BOMItemId
                    );

                // Also raised when the BOM has rows but none of their items survive the company
                // and deletion filter.
                if (bomComponentLookup.Count == 0)
                {
                    throw new InvalidOperationException(
                        "The BOM does not contain any material components."
                    );
                }

                // Two posted rows with the same BOMItemId would each pass the remaining-quantity
                // check alone, so duplicates are rejected before any stock is changed.
                var duplicateRows = Components
                    .GroupBy(x => x.BOMItemId)
                    .Where(g => g.Count() > 1)
                    .Select(g => g.Key)
                    .ToList();

                if (duplicateRows.Count > 0)
                {
                    throw new InvalidOperationException(
                        "The same BOM material was submitted more than once."
                    );
                }

                // Each line is checked and then written before the next line is processed. A
                // failure on a later line still undoes earlier lines, because the catch block
                // rolls back the whole transaction.
                foreach (var line in Components)
                {
                    // Lines were already filtered to positive quantities, so this skip is only a
                    // second guard.
                    if (line.ConsumeQuantity <= 0)
                    {
                        continue;
                    }

                    // The posted BOMItemId must belong to the BOM of the work order being
                    // consumed.
                    if (!bomComponentLookup.TryGetValue(
                            line.BOMItemId,
                            out var bomComponent))
                    {
                        throw new InvalidOperationException(
                            "One or more selected materials are not part of the Work Order BOM."
                        );
                    }

                    // Stops a posted line from pairing a valid BOM line with a different item id,
                    // which would otherwise let the stock of another item be decremented.
                    if (bomComponent.ComponentItemId !=
                        line.ComponentItemId)
                    {
                        throw new InvalidOperationException(
                            "Invalid component item submitted."
                        );
                    }

                    // Same formula as the display code. Example: 2 × 50 with 10% scrap gives 110.
                    var requiredQuantity =
                        bomComponent.BOMQuantity *
                        workOrder.PlannedQuantity;

                    if (bomComponent.ScrapPercent > 0)
                    {
                        requiredQuantity =
                            requiredQuantity *
                            (1 + bomComponent.ScrapPercent / 100m);
                    }

                    // Runs on the same transaction after the inserts of earlier iterations. If a
                    // second BOM line uses the same component item, it therefore already sees the
                    // quantity the first line just consumed.
                    const string consumedSql = @"
SELECT ISNULL(
    SUM(ISNULL(T.Quantity, 0)),
    0
)
FROM dbo.InventoryTransactions T

WHERE T.TransactionType =
      'CONSUMPTION'

  AND T.ReferenceType =
      'WorkOrder'

  AND T.ReferenceId =
      @WorkOrderId

  AND T.ItemId =
      @ItemId

  AND T.WarehouseId =
      @WarehouseId;
";

                    var alreadyConsumedQuantity =
                        await con.ExecuteScalarAsync<decimal>(
                            consumedSql,
                            new
                            {
                                WorkOrderId =
                                    workOrder.WorkOrderId,

                                ItemId =
                                    bomComponent.ComponentItemId,

                                WarehouseId =
                                    warehouse.WarehouseId
                            },
                            tx
                        );

                    var remainingQuantity =
                        requiredQuantity -
                        alreadyConsumedQuantity;

                    if (remainingQuantity < 0)
                    {
                        remainingQuantity = 0;
                    }

                    // Example: required 110 and consumed 30 leave 80, so 80 is accepted and 80.5
                    // is rejected with both figures in the message.
                    if (line.ConsumeQuantity > remainingQuantity)
                    {
                        throw new InvalidOperationException(
                            $"Cannot consume {line.ConsumeQuantity:N3} {bomComponent.UOM} of {bomComponent.ItemName}. " +
                            $"Remaining quantity is only {remainingQuantity:N3} {bomComponent.UOM}."
                        );
                    }

                    // UPDLOCK with HOLDLOCK keeps an update lock on the matching stock row until
                    // commit or rollback. A second submission for the same item and warehouse
                    // therefore waits instead of reading the same AvailableQty. ReservedQty is
                    // read, but the check uses AvailableQty alone.
                    const string stockSql = @"
SELECT
    InventoryStockId,
    AvailableQty,
    ReservedQty

FROM dbo.InventoryStocks WITH (UPDLOCK, HOLDLOCK)

WHERE CompanyId =
      @CompanyId

  AND WarehouseId =
      @WarehouseId

  AND ItemId =
      @ItemId

  AND IsActive = 1;
";

                    var stock =
                        await con.QueryFirstOrDefaultAsync<
                            InventoryStockRow
                        >(
                            stockSql,
                            new
                            {
                                CompanyId = companyId.Value,
                                WarehouseId =
                                    warehouse.WarehouseId,
                                ItemId =
                                    bomComponent.ComponentItemId
                            },
                            tx
                        );

                    // Consumption needs an existing active stock row; this code never creates one.
                    if (stock == null)
                    {
                        throw new InvalidOperationException(
                            $"No inventory stock record exists for material '{bomComponent.ItemName}'."
                        );
                    }

                    // Example: AvailableQty 50 with a request of 60 fails here and reports both
                    // numbers.
                    if (stock.AvailableQty <
                        line.ConsumeQuantity)
                    {
                        throw new InvalidOperationException(
                            $"Insufficient stock for '{bomComponent.ItemName}'. " +
                            $"Available: {stock.AvailableQty:N3} {bomComponent.UOM}; " +
                            $"Requested: {line.ConsumeQuantity:N3} {bomComponent.UOM}."
                        );
                    }

                    var newAvailableQty =
                        stock.AvailableQty -
                        line.ConsumeQuantity;

                    // The check above already guarantees a non-negative result, so this throw is a
                    // second guard.
                    if (newAvailableQty < 0)
                    {
                        throw new InvalidOperationException(
                            $"Inventory stock for '{bomComponent.ItemName}' cannot become negative."
                        );
                    }

                    // Writes an absolute value computed in C#, while the WHERE clause repeats the
                    // availability test in SQL so the row is changed only if it still holds
                    // enough.
                    const string updateStockSql = @"
UPDATE dbo.InventoryStocks

SET
    AvailableQty =
        @AvailableQty,

    UpdatedAt =
        SYSUTCDATETIME()

WHERE InventoryStockId =
      @InventoryStockId

  AND CompanyId =
      @CompanyId

  AND WarehouseId =
      @WarehouseId

  AND ItemId =
      @ItemId

  AND IsActive = 1

  AND AvailableQty >=
      @Quantity;
";

                    int updatedRows =
                        await con.ExecuteAsync(
                            updateStockSql,
                            new
                            {
                                AvailableQty =
                                    newAvailableQty,

                                InventoryStockId =
                                    stock.InventoryStockId,

                                CompanyId =
                                    companyId.Value,

                                WarehouseId =
                                    warehouse.WarehouseId,

                                ItemId =
                                    bomComponent.ComponentItemId,

                                Quantity =
                                    line.ConsumeQuantity
                            },
                            tx
                        );

                    // Any count other than one means the row no longer matched, for example it
                    // became inactive or ran short; the throw rolls the whole submission back.
                    if (updatedRows != 1)
                    {
                        throw new InvalidOperationException(
                            $"Inventory stock for '{bomComponent.ItemName}' could not be updated."
                        );
                    }

                    // These ledger rows are the ones the consumed-quantity sums count. The sums
                    // filter on work order id, item and warehouse, and no company column is
                    // written.
                    const string transactionSql = @"
INSERT INTO dbo.InventoryTransactions
(
    ItemId,
    WarehouseId,
    TransactionType,
    Quantity,
    ReferenceType,
    ReferenceId,
    Remarks,
    CreatedAt
)
VALUES
(
    @ItemId,
    @WarehouseId,
    'CONSUMPTION',
    @Quantity,
    'WorkOrder',
    @WorkOrderId,
    @Remarks,
    SYSUTCDATETIME()
);
";

                    await con.ExecuteAsync(
                        transactionSql,
                        new
                        {
                            ItemId =
                                bomComponent.ComponentItemId,

                            WarehouseId =
                                warehouse.WarehouseId,

                            Quantity =
                                line.ConsumeQuantity,

                            WorkOrderId =
                                workOrder.WorkOrderId,

                            Remarks
                        },
                        tx
                    );
                }

                // Committed only after every line has passed its checks and been written.
                await tx.CommitAsync();

                // TempData carries the message across the redirect to the index page.
                TempData["Success"] =
                    $"Material consumption recorded successfully for Work Order {workOrder.WorkOrderCode}.";

                return RedirectToPage(
                    "/Manufacturing/MaterialConsumption/Index"
                );
            }
            catch (Exception ex)
            {
                try
                {
                    await tx.RollbackAsync();
                }
                catch
                {
                    // Ignore rollback failures and return the original error.
                }

                // Logs the bound WorkOrderId, which can still be null when the failure came before
                // the work order lookup.
                _logger.LogError(
                    ex,
                    "Error recording Material Consumption. CompanyId={CompanyId}, WorkOrderId={WorkOrderId}",
                    companyId.Value,
                    WorkOrderId
                );

                // Any exception text, including database errors, is shown to the user as a summary
                // error.
                ModelState.AddModelError(
                    string.Empty,
                    ex.Message
                );

                // Reload opens its own connections and does not use the transaction that has just
                // been rolled back.
                await ReloadPageDataAsync(companyId.Value);

                return Page();
            }
        }

        /// <summary>
        /// Builds the dropdown from non-deleted IN_PROGRESS work orders of the company, newest code
        /// first by string order.
        /// </summary>
        private async Task LoadWorkOrdersAsync(int companyId)
        {
            await using var con = new SqlConnection(ConnectionString);

            await con.OpenAsync();

            // The UPPER/LTRIM/RTRIM status test matches the trimmed, case-insensitive comparison
            // the handlers use. The Items join is LEFT, so a work order with no matching item
            // still appears with an empty product name.
            const string sql = @"
SELECT
    WO.WorkOrderId,
    WO.WorkOrderCode,
    WO.PlannedQuantity,
    WO.UOM,

    ISNULL(I.ItemName, '') AS ProductName,

    ISNULL(B.BOMCode, '') AS BOMCode

FROM dbo.WorkOrders WO

LEFT JOIN dbo.Items I
    ON I.ItemId = WO.ProductItemId
   AND I.CompanyId = @CompanyId

LEFT JOIN dbo.BOMs B
    ON B.BOMId = WO.BOMId
   AND B.CompanyId = @CompanyId
   AND B.IsDeleted = 0

WHERE WO.CompanyId = @CompanyId

  AND WO.IsDeleted = 0

  AND UPPER(
        LTRIM(
            RTRIM(
                ISNULL(WO.Status, '')
            )
        )
      ) = 'IN_PROGRESS'

ORDER BY
    WO.WorkOrderCode DESC;
";

            var results =
                await con.QueryAsync<WorkOrderOption>(
                    sql,
                    new
                    {
                        CompanyId = companyId
                    }
                );

            // Example: code WO-7 and product "Chair" appear as "WO-7 - Chair"; the option value is
            // the numeric id as a string.
            WorkOrders = results
                .Select(x => new SelectListItem
                {
                    Value = x.WorkOrderId.ToString(),
                    Text = $"{x.WorkOrderCode} - {x.ProductName}"
                })
                .ToList();
        }

        /// <summary>
        /// Fills SelectedWorkOrder, then SelectedWarehouse, then Components, returning early when a
        /// step finds nothing. Properties not reached keep their previous values, so after a failed
        /// POST Components can still hold the filtered posted lines.
        /// </summary>
        private async Task LoadSelectedWorkOrderAsync(
            int companyId,
            int workOrderId)
        {
            await using var con = new SqlConnection(ConnectionString);

            await con.OpenAsync();

            // Unlike the handler queries, this joins Items with LEFT JOIN and does not check
            // status, so any non-deleted work order of the company can be shown.
            const string workOrderSql = @"
SELECT
    WO.WorkOrderId,
    WO.WorkOrderCode,
    WO.ProductionOrderId,
    WO.ProductItemId,
    WO.BOMId,
    WO.PlannedQuantity,
    WO.UOM,
    WO.Status,

    ISNULL(I.ItemName, '') AS ProductName,

    ISNULL(B.BOMCode, '') AS BOMCode,
    ISNULL(B.BOMVersion, '') AS BOMVersion

FROM dbo.WorkOrders WO

LEFT JOIN dbo.Items I
    ON I.ItemId = WO.ProductItemId
   AND I.CompanyId = @CompanyId

LEFT JOIN dbo.BOMs B
    ON B.BOMId = WO.BOMId
   AND B.CompanyId = @CompanyId
   AND B.IsDeleted = 0

WHERE WO.WorkOrderId =
      @WorkOrderId

  AND WO.CompanyId =
      @CompanyId

  AND WO.IsDeleted = 0;
";

            SelectedWorkOrder =
                await con.QueryFirstOrDefaultAsync<
                    WorkOrderInformation
                >(
                    workOrderSql,
                    new
                    {
                        WorkOrderId = workOrderId,
                        CompanyId = companyId
                    }
                );

            // With no work order there is no production order to look up, so nothing else is
            // loaded.
            if (SelectedWorkOrder == null)
            {
                return;
            }

            const string warehouseSql = @"
SELECT
    W.WarehouseId,
    W.WarehouseCode,
    W.WarehouseName
FROM dbo.ProductionOrders PO

INNER JOIN dbo.Warehouses W
    ON W.WarehouseId = PO.WarehouseId
   AND W.CompanyId = PO.CompanyId

WHERE PO.ProductionOrderId =
      @ProductionOrderId

  AND PO.CompanyId =
      @CompanyId

  AND PO.IsDeleted = 0

  AND W.IsActive = 1;
";

            SelectedWarehouse =
                await con.QueryFirstOrDefaultAsync<
                    WarehouseInformation
                >(
                    warehouseSql,
                    new
                    {
                        ProductionOrderId =
                            SelectedWorkOrder.ProductionOrderId,

                        CompanyId = companyId
                    }
                );

            // Components are computed only when both a BOM and an active warehouse are known,
            // because the consumed sum is scoped to that warehouse.
            if (SelectedWorkOrder.BOMId == null ||
                SelectedWarehouse == null)
            {
                return;
            }

            // Same component query as the AJAX handler, including the consumed-quantity subquery,
            // so the server-rendered page and the AJAX view show the same numbers.
            const string componentSql = @"
SELECT
    BI.BOMItemId,
    BI.BOMId,
    BI.ComponentItemId,

    BI.Quantity AS BOMQuantity,
    BI.UOM,
    BI.ScrapPercent,
    BI.LineNumber,

    ISNULL(I.ItemName, '') AS ItemName,
    ISNULL(I.SKU, '') AS SKU,

    ISNULL(
        (
            SELECT SUM(ISNULL(T.Quantity, 0))
            FROM dbo.InventoryTransactions T
            WHERE T.TransactionType = 'CONSUMPTION'
              AND T.ReferenceType = 'WorkOrder'
              AND T.ReferenceId = @WorkOrderId
              AND T.ItemId = BI.ComponentItemId
              AND T.WarehouseId = @WarehouseId
        ),
        0
    ) AS AlreadyConsumedQuantity

FROM dbo.BOMItems BI

INNER JOIN dbo.Items I
    ON I.ItemId = BI.ComponentItemId
   AND I.CompanyId = @CompanyId
   AND I.IsDeleted = 0

WHERE BI.BOMId = @BOMId

ORDER BY
    BI.LineNumber,
    BI.BOMItemId;
";

            var bomComponents =
                await con.QueryAsync<BomComponentData>(
                    componentSql,
                    new
                    {
                        WorkOrderId =
                            workOrderId,

                        WarehouseId =
                            SelectedWarehouse.WarehouseId,

                        BOMId =
                            SelectedWorkOrder.BOMId.Value,

                        CompanyId =
                            companyId
                    }
                );

            // Same required/remaining formula as the other two copies; each line starts with
            // ConsumeQuantity 0 for the user to fill in.
            Components = bomComponents
                .Select(component =>
                {
                    var requiredQuantity =
                        component.BOMQuantity *
                        SelectedWorkOrder.PlannedQuantity;

                    if (component.ScrapPercent > 0)
                    {
                        requiredQuantity =
                            requiredQuantity *
                            (1 + component.ScrapPercent / 100m);
                    }

                    var alreadyConsumedQuantity =
                        component.AlreadyConsumedQuantity;

                    var remainingQuantity =
                        requiredQuantity -
                        alreadyConsumedQuantity;

                    if (remainingQuantity < 0)
                    {
                        remainingQuantity = 0;
                    }

                    return new ConsumptionLineInput
                    {
                        BOMItemId =
                            component.BOMItemId,

                        ComponentItemId =
                            component.ComponentItemId,

                        ItemName =
                            component.ItemName,

                        SKU =
                            component.SKU,

                        UOM =
                            component.UOM,

                        BOMQuantity =
                            component.BOMQuantity,

                        RequiredQuantity =
                            requiredQuantity,

                        AlreadyConsumedQuantity =
                            alreadyConsumedQuantity,

                        RemainingQuantity =
                            remainingQuantity,

                        ConsumeQuantity =
                            0
                    };
                })
                .ToList();
        }

        /// <summary>
        /// Rebuilds the data that is not bound (dropdown, selected work order, warehouse and
        /// component lines) before the page is shown again after validation or processing errors.
        /// </summary>
        private async Task ReloadPageDataAsync(int companyId)
        {
            await LoadWorkOrdersAsync(companyId);

            if (WorkOrderId.HasValue)
            {
                if (WorkOrderId.Value > 0)
                {
                    await LoadSelectedWorkOrderAsync(
                        companyId,
                        WorkOrderId.Value
                    );
                }
            }
        }

        /// <summary>
        /// Used both for displaying lines and for binding them back on POST. The POST checks read
        /// only BOMItemId, ComponentItemId and ConsumeQuantity; the display quantities are
        /// recomputed on the server.
        /// </summary>
        public class ConsumptionLineInput
        {
            /// <summary>
            /// Declared long, while BomComponentData uses int; the POST lookup casts to long so the
            /// two match.
            /// </summary>
            public long BOMItemId { get; set; }

            public long ComponentItemId { get; set; }

            public string ItemName { get; set; } = string.Empty;

            public string? SKU { get; set; }

            public string UOM { get; set; } = string.Empty;

            public decimal BOMQuantity { get; set; }

            public decimal RequiredQuantity { get; set; }

            public decimal AlreadyConsumedQuantity { get; set; }

            public decimal RemainingQuantity { get; set; }

            /// <summary>
            /// The quantity the user enters. The POST handler keeps only lines where it is positive
            /// and checks it against both remaining quantity and AvailableQty.
            /// </summary>
            public decimal ConsumeQuantity { get; set; }
        }

        /// <summary>
        /// Row shape of the dropdown query; only the id, code and product name are used to build
        /// the options.
        /// </summary>
        public class WorkOrderOption
        {
            public int WorkOrderId { get; set; }

            public string WorkOrderCode { get; set; } = "";

            public string ProductName { get; set; } = "";

            public string? BOMCode { get; set; }

            public decimal PlannedQuantity { get; set; }

            public string? UOM { get; set; }
        }

        /// <summary>
        /// Dapper fills this by column name from the work order queries; ProductionOrderId and
        /// BOMId are nullable because they can be missing on the row.
        /// </summary>
        public class WorkOrderInformation
        {
            public int WorkOrderId { get; set; }

            public string WorkOrderCode { get; set; } = "";

            public int? ProductionOrderId { get; set; }

            public int? ProductItemId { get; set; }

            /// <summary>
            /// A null or non-positive value is treated as "no BOM assigned" by both handlers.
            /// </summary>
            public int? BOMId { get; set; }

            public string ProductName { get; set; } = "";

            public string BOMCode { get; set; } = "";

            /// <summary>
            /// Empty when the BOM join found nothing, because the query wraps it in ISNULL.
            /// </summary>
            public string BOMVersion { get; set; } = "";

            public decimal PlannedQuantity { get; set; }

            public string? UOM { get; set; }

            public string? Status { get; set; }
        }

        /// <summary>
        /// One BOM line joined with its item. AlreadyConsumedQuantity is filled only by the queries
        /// that include the subquery; in the POST handler it stays 0 and the total is queried per
        /// line instead.
        /// </summary>
        public class BomComponentData
        {
            public int BOMItemId { get; set; }

            public int BOMId { get; set; }

            public int ComponentItemId { get; set; }

            public string ItemName { get; set; } = "";

            public string SKU { get; set; } = "";

            public string UOM { get; set; } = "";

            public decimal BOMQuantity { get; set; }

            /// <summary>
            /// A percentage, so 10 raises the required quantity by a tenth.
            /// </summary>
            public decimal ScrapPercent { get; set; }

            public int LineNumber { get; set; }

            public decimal AlreadyConsumedQuantity { get; set; }
        }

        /// <summary>
        /// Warehouse resolved from the production order; the code and name are used only for the
        /// display string.
        /// </summary>
        public class WarehouseInformation
        {
            public long WarehouseId { get; set; }

            public string? WarehouseCode { get; set; }

            public string? WarehouseName { get; set; }
        }

        /// <summary>
        /// Stock row read under lock in the POST loop; InventoryStockId identifies the row that the
        /// following UPDATE changes.
        /// </summary>
        public class InventoryStockRow
        {
            public long InventoryStockId { get; set; }

            public decimal AvailableQty { get; set; }

            public decimal ReservedQty { get; set; }
        }
    }
}
