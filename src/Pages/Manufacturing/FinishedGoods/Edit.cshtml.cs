/*
 * Loads one finished-good record for the company held in session into an edit form and, on post,
 * validates and saves it inside one SQL transaction. The GET handler reads the row joined to its
 * work order and item. The POST handler re-reads the row under update locks, copies product, line,
 * production order, planned quantity and UOM from the owning work order, and enforces the status
 * rules. When the saved status is Completed, it raises warehouse inventory stock, writes an
 * inventory transaction, raises finished-goods stock with a history row, and cascades Completed
 * status to the work order and possibly the production order. Each query is filtered by the
 * session company id, and the product list is reloaded whenever the page is shown again.
 */
using System.ComponentModel.DataAnnotations;
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Manufacturing.FinishedGoods;
/// <summary>
/// Page model whose Products and ErrorMessage are filled per request for display, while
/// FinishedGood carries the record between the form and the database.
/// </summary>
public class EditModel : PageModel
{
    /// <summary>
    /// Supplies the "B2BDB" connection string that every query in this class opens a connection
    /// with.
    /// </summary>
    private readonly IConfiguration _configuration;

    /// <summary>
    /// Filled only by LoadDropdownsAsync; it stays empty when the company id is missing or not
    /// positive.
    /// </summary>
    public List<ProductOption> Products { get; set; } = [];
    /// <summary>
    /// BindProperty without SupportsGet binds only on POST; on GET this is replaced by the row read
    /// from the database.
    /// </summary>
    [BindProperty]
    public FinishedGoodInput FinishedGood { get; set; } = new FinishedGoodInput();

    /// <summary>
    /// Shown on the redisplayed page; it can hold raw exception text from SQL Server or from the
    /// validation exceptions thrown during save.
    /// </summary>
    public string? ErrorMessage { get; set; }

    public EditModel(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// Always answers with the page, even on failure: a missing company, a missing record or an
    /// exception is reported through ErrorMessage and leaves the form at its defaults.
    /// </summary>
    public async Task<IActionResult> OnGetAsync(long id)
    {
        try
        {
            var companyId = GetCompanyId();

            if (companyId == null)
            {
                ErrorMessage = "Company information could not be determined.";
                return Page();
            }

            // Products are loaded before the record is read, so the product list is present even
            // when the record is not found.
            await LoadDropdownsAsync(companyId.Value);

            // Not opened explicitly; Dapper opens and closes the connection around the single
            // query.
            using var con = new SqlConnection(
                _configuration.GetConnectionString("B2BDB"));

            // The INNER JOIN to WorkOrders means a finished good whose work order row is absent or
            // belongs to another company comes back as null and is reported as not found, while
            // the LEFT JOIN to Items still returns the row when the item is absent.
            var finishedGood =
                await con.QueryFirstOrDefaultAsync<FinishedGoodInput>(
@"
SELECT
    fg.FinishedGoodId,
    fg.FinishedGoodCode,

   fg.WorkOrderId,
wo.WorkOrderCode,
fg.ProductionOrderId,
fg.ProductItemId,
i.ItemName AS ProductName,
i.SKU AS ProductSKU,
fg.ProductionLineId,

fg.ReceiptDate,

    fg.PlannedQuantity,
    fg.ProducedQuantity,
    fg.RejectedQuantity,

    fg.UOM,
    fg.Status,
    fg.Description

FROM dbo.FinishedGoods fg
INNER JOIN dbo.WorkOrders wo
    ON wo.WorkOrderId = fg.WorkOrderId
   AND wo.CompanyId = fg.CompanyId

LEFT JOIN dbo.Items i
    ON i.ItemId = fg.ProductItemId
   AND i.CompanyId = fg.CompanyId

WHERE fg.FinishedGoodId = @FinishedGoodId
  AND fg.CompanyId = @CompanyId;
",
                    new
                    {
                        FinishedGoodId = id,
                        
                        CompanyId = companyId.Value
                    });

            // A null row also covers an id that exists under a different company, because the
            // query filters on CompanyId.
            if (finishedGood == null)
            {
                ErrorMessage = "Finished Good was not found.";
                return Page();
            }

            FinishedGood = finishedGood;

            return Page();
        }
        catch (SqlException ex)
        {
            // SQL errors get their own prefix so they can be told apart from other failures on the
            // page.
            ErrorMessage = "FINISHED GOODS SQL ERROR: " + ex.Message;
            return Page();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Unable to load Finished Good: " + ex.Message;
            return Page();
        }
    }

    /// <summary>
    /// Runs form checks first, then one transaction that re-reads the stored row, applies
    /// work-order values and status rules, posts stock when Completed, and updates the row. Success
    /// redirects to Index with a TempData message, and any failure redisplays the page with
    /// ErrorMessage.
    /// </summary>
    public async Task<IActionResult> OnPostAsync()
    {
        try
        {
            var companyId = GetCompanyId();

            if (companyId == null)
            {
                ErrorMessage = "Company information could not be determined.";
                // Passing 0 only clears Products, because LoadDropdownsAsync returns early for
                // non-positive ids.
                await LoadDropdownsAsync(0);
                return Page();
            }

            // The id comes from the posted form; a missing or non-positive value stops here before
            // any other check or database access.
            if (FinishedGood.FinishedGoodId <= 0)
            {
                ErrorMessage = "Invalid Finished Good.";
                await LoadDropdownsAsync(companyId.Value);
                return Page();
            }

            // These checks use the posted values; product, planned quantity and UOM are later
            // replaced from the work order, so each check here only applies to what the form sent.
            if (FinishedGood.ProductItemId <= 0)
            {
                ModelState.AddModelError(
                    "FinishedGood.ProductItemId",
                    "Please select a Product.");
            }

            if (FinishedGood.PlannedQuantity <= 0)
            {
                ModelState.AddModelError(
                    "FinishedGood.PlannedQuantity",
                    "Planned Quantity must be greater than zero.");
            }

            if (FinishedGood.ProducedQuantity < 0)
            {
                ModelState.AddModelError(
                    "FinishedGood.ProducedQuantity",
                    "Produced Quantity cannot be negative.");
            }

            if (FinishedGood.ProducedQuantity > FinishedGood.PlannedQuantity)
            {
                ModelState.AddModelError(
                    "FinishedGood.ProducedQuantity",
                    "Produced Quantity cannot exceed Planned Quantity.");
            }

            if (FinishedGood.RejectedQuantity < 0)
            {
                ModelState.AddModelError(
                    "FinishedGood.RejectedQuantity",
                    "Rejected Quantity cannot be negative.");
            }

            // Example: planned 100, produced 80, rejected 30 gives 110, which is above 100, so
            // this error is added while each individual check above passes.
            if (FinishedGood.ProducedQuantity + FinishedGood.RejectedQuantity > FinishedGood.PlannedQuantity)
{
    ModelState.AddModelError(
        "FinishedGood.ProducedQuantity",
        "Produced Quantity + Rejected Quantity cannot exceed Planned Quantity.");
}

            if (string.IsNullOrWhiteSpace(FinishedGood.UOM))
            {
                ModelState.AddModelError(
                    "FinishedGood.UOM",
                    "UOM is required.");
            }

            // An unbound DateTime stays at its default value, so an empty or missing date is
            // caught here.
            if (FinishedGood.ReceiptDate == default)
            {
                ModelState.AddModelError(
                    "FinishedGood.ReceiptDate",
                    "Receipt Date is required.");
            }

            // ModelState also carries binding and attribute errors, such as the MaxLength on
            // Description, besides the errors added above.
            if (!ModelState.IsValid)
            {
                await LoadDropdownsAsync(companyId.Value);
                return Page();
            }

            using var con = new SqlConnection(
                _configuration.GetConnectionString("B2BDB"));

            // BeginTransactionAsync needs an open connection, so it is opened explicitly here,
            // unlike in the GET handler.
            await con.OpenAsync();

            using var transaction =
                await con.BeginTransactionAsync();

            // Any exception in the transactional work is rolled back here and rethrown, so the
            // outer catches turn it into ErrorMessage.
            try
            {
                // UPDLOCK with HOLDLOCK keeps this row locked until commit, so concurrent saves of
                // the same finished good run one after another; the ProducedQuantity read here is
                // the baseline for stock deltas.
                var existing =
                    await con.QueryFirstOrDefaultAsync<ExistingFinishedGood>(
@"
SELECT
    FinishedGoodId,
    WorkOrderId,
    Status,
    ProducedQuantity,
    ProductItemId,
    ProductionOrderId

FROM dbo.FinishedGoods WITH (UPDLOCK, HOLDLOCK)

WHERE FinishedGoodId = @FinishedGoodId
  AND CompanyId = @CompanyId;
",
                        new
                        {
                            FinishedGood.FinishedGoodId,
                            
                            CompanyId = companyId.Value
                        },
                        transaction);

                // Thrown inside the transaction, this ends up in the general catch and is shown as
                // "Unable to update Finished Good: Finished Good was not found."
                if (existing == null)
                {
                    throw new InvalidOperationException(
                        "Finished Good was not found.");
                }

                // The stored work order id always wins over the posted one, so the form cannot
                // move a finished good to another work order.
                FinishedGood.WorkOrderId = existing.WorkOrderId;

                var workOrder =
                    await con.QueryFirstOrDefaultAsync<WorkOrderOption>(
@"
SELECT
    wo.WorkOrderId,
    wo.WorkOrderCode,
    wo.ProductItemId,
    wo.ProductionOrderId,
    wo.ProductionLineId,
    wo.PlannedQuantity,
    wo.UOM

FROM dbo.WorkOrders wo

WHERE wo.WorkOrderId = @WorkOrderId
  AND wo.CompanyId = @CompanyId;
",
                        new
                        {
                            WorkOrderId = existing.WorkOrderId,
                            
                            CompanyId = companyId.Value
                        },
                        transaction);

                // This query has no company check beyond the filter and no lock hint, and a
                // missing work order aborts the whole save.
                if (workOrder == null)
                {
                    throw new InvalidOperationException(
                        "Selected Work Order was not found.");
                }

                // From here the posted production order, line, product, planned quantity and UOM
                // are discarded in favour of the work order's values.
                FinishedGood.ProductionOrderId =
                    workOrder.ProductionOrderId;

                FinishedGood.ProductionLineId =
                    workOrder.ProductionLineId;

                FinishedGood.ProductItemId =
                    workOrder.ProductItemId;

                FinishedGood.PlannedQuantity =
                    workOrder.PlannedQuantity;

                FinishedGood.UOM =
                    workOrder.UOM;

                // Checked again because PlannedQuantity may have changed: for example, posted
                // planned 200 with produced 150 passes the form check, but a work order planned
                // quantity of 120 makes 150 exceed 120 and throws.
                if (FinishedGood.ProducedQuantity + FinishedGood.RejectedQuantity > FinishedGood.PlannedQuantity)
                {
                    throw new InvalidOperationException(
                        "Produced Quantity + Rejected Quantity cannot exceed Planned Quantity.");
                }

                // Applies only when the stored status equals Completed ignoring case; each
                // comparison uses the values just copied from the work order.
                if (existing.Status.Equals(
                        "Completed",
                        StringComparison.OrdinalIgnoreCase))
                {
                    if (existing.WorkOrderId != FinishedGood.WorkOrderId)
                    {
                        throw new InvalidOperationException(
                            "A Completed Finished Good cannot be moved to another Work Order.");
                    }

                    if (existing.ProductItemId != FinishedGood.ProductItemId)
                    {
                        throw new InvalidOperationException(
                            "A Completed Finished Good cannot be changed to another Product.");
                    }

                    if (existing.ProductionOrderId != FinishedGood.ProductionOrderId)
                    {
                        throw new InvalidOperationException(
                            "A Completed Finished Good cannot be moved to another Production Order.");
                    }
                }

                // A blank posted status is saved as Draft, and any other status is trimmed before
                // it is compared and saved.
                var newStatus =
                    string.IsNullOrWhiteSpace(FinishedGood.Status)
                        ? "Draft"
                        : FinishedGood.Status.Trim();

                var oldStatus =
                    string.IsNullOrWhiteSpace(existing.Status)
                        ? "Draft"
                        : existing.Status.Trim();

                // Completed is terminal: for example, stored "completed" with posted "Draft"
                // throws, while Completed to Completed is allowed and may post added quantity.
                if (oldStatus.Equals("Completed", StringComparison.OrdinalIgnoreCase)
                    && !newStatus.Equals("Completed", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "A Completed Finished Good cannot be changed to another status.");
                }

                // wasCompleted and isCompleted together decide whether stock gets the full
                // produced quantity or only the increase.
                bool wasCompleted =
                    oldStatus.Equals("Completed", StringComparison.OrdinalIgnoreCase);

                bool isCompleted =
                    newStatus.Equals("Completed", StringComparison.OrdinalIgnoreCase);

                long? warehouseId = null;
                string? warehouseCode = null;

                // The warehouse comes from the production order; no production order, a deleted
                // order, or an order without a matching warehouse leaves both values null.
                if (FinishedGood.ProductionOrderId.HasValue)
                {
                    var warehouse =
                        await con.QueryFirstOrDefaultAsync<WarehouseOption>(
@"
SELECT
    po.WarehouseId,
    w.WarehouseCode
FROM dbo.ProductionOrders po
INNER JOIN dbo.Warehouses w
    ON w.WarehouseId = po.WarehouseId
   AND w.CompanyId = po.CompanyId
WHERE po.ProductionOrderId = @ProductionOrderId
  AND po.CompanyId = @CompanyId
  AND po.IsDeleted = 0;
",
                            new
                            {
                                ProductionOrderId = FinishedGood.ProductionOrderId.Value,
                                
                                CompanyId = companyId.Value
                            },
                            transaction);

                    if (warehouse != null)
                    {
                        warehouseId = warehouse.WarehouseId;
                        warehouseCode = warehouse.WarehouseCode;
                    }
                }

                // Completing requires a warehouse with a positive id and a code; any status other
                // than Completed skips this check and every stock step below.
                if (isCompleted)
                {
                    if (!warehouseId.HasValue
                        || warehouseId.Value <= 0
                        || string.IsNullOrWhiteSpace(warehouseCode))
                    {
                        throw new InvalidOperationException(
                            "A Warehouse must be assigned to the Production Order before the Finished Good can be Completed.");
                    }
                }

                // Example: the first completion with produced 50 adds 50; a later save with
                // produced 70 over a stored 50 adds 20; produced 40 throws; produced 50 again adds
                // 0 and writes nothing.
                if (isCompleted)
                {
                    decimal quantityToAdd;

                    if (wasCompleted)
                    {
                        if (FinishedGood.ProducedQuantity < existing.ProducedQuantity)
                        {
                            throw new InvalidOperationException(
                                "Produced Quantity cannot be reduced after the Finished Good is Completed.");
                        }

                        quantityToAdd =
                            FinishedGood.ProducedQuantity - existing.ProducedQuantity;
                    }
                    else
                    {
                        quantityToAdd =
                            FinishedGood.ProducedQuantity;
                    }

                    if (quantityToAdd > 0)
                    {
                        // warehouseId.Value is safe here because the Completed branch above
                        // already threw when it had no value.
                        await ChangeInventoryStockAsync(
                            con,
                            transaction,
                            companyId.Value,
                            warehouseId.Value,
                            FinishedGood.ProductItemId,
                            quantityToAdd);

                        // One PRODUCTION row records the same delta that was added to
                        // InventoryStocks and references this finished good's id.
                        await con.ExecuteAsync(
@"
INSERT INTO dbo.InventoryTransactions
(
    ItemId,
    WarehouseId,
    TransactionType,
    Quantity,
    ReferenceType,
    ReferenceId,
    CreatedAt
)
VALUES
(
    @ItemId,
    @WarehouseId,
    'PRODUCTION',
    @Quantity,
    'FinishedGood',
    @FinishedGoodId,
    SYSUTCDATETIME()
);
",
                            new
                            {
                                ItemId = FinishedGood.ProductItemId,
                                WarehouseId = warehouseId.Value,
                                Quantity = quantityToAdd,
                                FinishedGood.FinishedGoodId
                            },
                            transaction);
                    }
                }

                // A second stock ledger keyed by warehouse code rather than warehouse id; it is
                // skipped when produced quantity is zero.
                if (isCompleted
                    && !string.IsNullOrWhiteSpace(warehouseCode)
                    && FinishedGood.ProducedQuantity > 0)
                {
                    var quantityToAdd =
                        wasCompleted
                            ? FinishedGood.ProducedQuantity - existing.ProducedQuantity
                            : FinishedGood.ProducedQuantity;

                    // Counts active finished-goods stock rows for this warehouse and item, and
                    // locks them until commit.
                    int fgAlreadyIssued = await con.ExecuteScalarAsync<int>(
@"
SELECT COUNT(1)
FROM dbo.FinishedGoodsStock WITH (UPDLOCK, HOLDLOCK)
WHERE CompanyId = @CompanyId
  AND WarehouseCode = @WarehouseCode
  AND ItemId = @ItemId
  AND IsActive = 1;
",
                        new
                        {
                            CompanyId = companyId.Value,
                            WarehouseCode = warehouseCode.Trim(),
                            ItemId = FinishedGood.ProductItemId
                        },
                        transaction);

                    // When the record was already completed but no active row exists, the full
                    // produced quantity is posted instead of the increase: for example, stored 50
                    // and new 70 with no row posts 70 rather than 20.
                    if (fgAlreadyIssued == 0 && wasCompleted)
                    {
                        quantityToAdd = FinishedGood.ProducedQuantity;
                    }

                    // Zero or negative amounts are skipped here, and ChangeFinishedGoodsStockAsync
                    // would return early on them as well.
                    if (quantityToAdd > 0)
                    {
                        // The remarks tell a first receipt apart from a later adjustment of an
                        // already completed record.
                        await ChangeFinishedGoodsStockAsync(
                            con,
                            transaction,
                            companyId.Value,
                            warehouseCode.Trim(),
                            FinishedGood.ProductItemId,
                            quantityToAdd,
                            FinishedGood.FinishedGoodId,
                            wasCompleted ? "Finished Good production adjustment" : "Finished Good production receipt");
                    }
                }

                if (isCompleted)
                {
                    // ISNULL makes a NULL status count as not cancelled, so such a work order is
                    // also set to COMPLETED; deleted or cancelled work orders are left as they
                    // are.
                    await con.ExecuteAsync(
@"
        UPDATE dbo.WorkOrders
        SET
            Status = 'COMPLETED'
        WHERE WorkOrderId = @WorkOrderId
          AND CompanyId = @CompanyId
          AND IsDeleted = 0
          AND ISNULL(Status, '') <> 'CANCELLED';
        ",
                        new
                        {
                            WorkOrderId = FinishedGood.WorkOrderId,
                            CompanyId = companyId.Value
                        },
                        transaction);

                    // With no production order there is nothing to cascade to, so only the work
                    // order status changes.
                    if (FinishedGood.ProductionOrderId.HasValue)
                    {
                        // Runs in the same transaction, so the work order just set to COMPLETED is
                        // already excluded; a NULL status counts as pending.
                        var pendingWorkOrders =
                            await con.ExecuteScalarAsync<int>(
            @"
                SELECT COUNT(1)
                FROM dbo.WorkOrders
                WHERE ProductionOrderId = @ProductionOrderId
                  AND CompanyId = @CompanyId
                  AND IsDeleted = 0
                  AND ISNULL(Status, '') NOT IN
                      ('COMPLETED', 'CANCELLED');
                ",
            new
            {
                ProductionOrderId =
                    FinishedGood.ProductionOrderId.Value,

                CompanyId = companyId.Value
            },
            transaction);

                        // The production order is completed only when none of its work orders is
                        // still pending.
                        if (pendingWorkOrders == 0)
                        {
                            await con.ExecuteAsync(
            @"
                UPDATE dbo.ProductionOrders
                SET
                    Status = 'Completed'
                WHERE ProductionOrderId = @ProductionOrderId
                  AND CompanyId = @CompanyId
                  AND IsDeleted = 0
                  AND ISNULL(Status, '') <> 'Cancelled';
                ",
            new
            {
                ProductionOrderId =
                    FinishedGood.ProductionOrderId.Value,

                CompanyId = companyId.Value
            },
            transaction);
                        }
                    }
                }

                // Runs for every status, not only Completed, and writes the work-order-derived
                // values together with the trimmed UOM and the normalised status.
                await con.ExecuteAsync(
@"
UPDATE dbo.FinishedGoods

SET
    WorkOrderId = @WorkOrderId,
    ProductionOrderId = @ProductionOrderId,
    ProductItemId = @ProductItemId,
    ProductionLineId = @ProductionLineId,
    ReceiptDate = @ReceiptDate,
    PlannedQuantity = @PlannedQuantity,
    ProducedQuantity = @ProducedQuantity,
    RejectedQuantity = @RejectedQuantity,
    UOM = @UOM,
    Status = @Status,
    Description = @Description,
    UpdatedAt = SYSUTCDATETIME()

WHERE FinishedGoodId = @FinishedGoodId
  AND CompanyId = @CompanyId;
",
                    new
{
    FinishedGood.FinishedGoodId,
    CompanyId = companyId.Value,

    FinishedGood.WorkOrderId,
    FinishedGood.ProductionOrderId,
    FinishedGood.ProductItemId,
    FinishedGood.ProductionLineId,

    FinishedGood.ReceiptDate,

    FinishedGood.PlannedQuantity,
    FinishedGood.ProducedQuantity,
    FinishedGood.RejectedQuantity,

    UOM = FinishedGood.UOM.Trim(),
    Status = newStatus,
    FinishedGood.Description
},
                    transaction);
                // Commits only after the stock, ledger, status and record writes have all
                // succeeded.
                await transaction.CommitAsync();

                // TempData survives the redirect, so the message can be shown on the Index page.
                TempData["SuccessMessage"] =
                    $"Finished Good {FinishedGood.FinishedGoodCode} updated successfully.";

                return RedirectToPage("./Index");
            }
            catch
            {
                // Undoes every write in this transaction, including the stock changes, before the
                // exception is passed on.
                await transaction.RollbackAsync();
                throw;
            }
        }
        catch (SqlException ex)
        {
            // The form is shown again with FinishedGood as it was when the error happened, which
            // may already include values copied from the work order.
            ErrorMessage = "FINISHED GOODS SQL ERROR: " + ex.Message;

            // Read again because the companyId from the try block is out of scope here; products
            // are reloaded only when it is available.
            var companyId = GetCompanyId();

            if (companyId != null)
            {
                await LoadDropdownsAsync(companyId.Value);
            }

            return Page();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Unable to update Finished Good: " + ex.Message;

            var companyId = GetCompanyId();

            if (companyId != null)
            {
                await LoadDropdownsAsync(companyId.Value);
            }

            return Page();
        }
    }

    /// <summary>
    /// Adds a signed quantity to a warehouse's InventoryStocks row, creating the row when none is
    /// active; in this class it is only called with a positive amount.
    /// </summary>
    private async Task ChangeInventoryStockAsync(
    SqlConnection con,
    System.Data.Common.DbTransaction transaction,
    int companyId,
    long warehouseId,
    long itemId,
    decimal quantity)
    {
        // The lock is held until the transaction ends, so two completions for the same item and
        // warehouse cannot both read the same AvailableQty.
        var stock = await con.QueryFirstOrDefaultAsync<InventoryStockRow>(
@"
SELECT
    InventoryStockId,
    AvailableQty,
    ReservedQty

FROM dbo.InventoryStocks WITH (UPDLOCK, HOLDLOCK)

WHERE CompanyId = @CompanyId
  AND WarehouseId = @WarehouseId
  AND ItemId = @ItemId
  AND IsActive = 1;
",
            new
            {
                CompanyId = companyId,
                WarehouseId = warehouseId,
                ItemId = itemId
            },
            transaction);

        if (stock == null)
        {
            // A negative change cannot create a row, because the row would start below zero.
            if (quantity < 0)
            {
                throw new InvalidOperationException(
                    "Cannot reduce warehouse stock because the stock record does not exist.");
            }

            // A new row starts with the quantity as available, and both ReservedQty and
            // ReorderLevel start at 0.
            await con.ExecuteAsync(
@"
INSERT INTO dbo.InventoryStocks
(
    CompanyId,
    WarehouseId,
    ItemId,
    AvailableQty,
    ReservedQty,
    ReorderLevel,
    UpdatedAt,
    IsActive,
    CreatedAt
)
VALUES
(
    @CompanyId,
    @WarehouseId,
    @ItemId,
    @AvailableQty,
    0,
    0,
    SYSUTCDATETIME(),
    1,
    SYSUTCDATETIME()
);
",
                new
                {
                    CompanyId = companyId,
                    WarehouseId = warehouseId,
                    ItemId = itemId,
                    AvailableQty = quantity
                },
                transaction);

            return;
        }

        // Example: available 30 plus 20 gives 50; available 30 with a change of -40 gives -10 and
        // throws. ReservedQty does not take part in this calculation.
        decimal newAvailableQty =
            stock.AvailableQty + quantity;

        if (newAvailableQty < 0)
        {
            throw new InvalidOperationException(
                "Warehouse stock cannot become negative.");
        }

        await con.ExecuteAsync(
@"
UPDATE dbo.InventoryStocks

SET
    AvailableQty = @AvailableQty,
    UpdatedAt = SYSUTCDATETIME()

WHERE InventoryStockId = @InventoryStockId;
",
            new
            {
                AvailableQty = newAvailableQty,
                InventoryStockId = stock.InventoryStockId
            },
            transaction);
    }

    /// <summary>
    /// Adds a quantity to the finished-goods stock for a warehouse code and item, creating the row
    /// when needed, and writes one history row with the resulting balance.
    /// </summary>
    private async Task ChangeFinishedGoodsStockAsync(
        SqlConnection con,
        System.Data.Common.DbTransaction transaction,
        int companyId,
        string warehouseCode,
        long itemId,
        decimal quantity,
        long finishedGoodId,
        string remarks)
    {
        // An empty code is refused before any query, so no stock row can be created without a
        // warehouse.
        if (string.IsNullOrWhiteSpace(warehouseCode))
        {
            throw new InvalidOperationException("Warehouse Code is required for Finished Goods Stock.");
        }

        // A zero or negative amount changes nothing and writes no history.
        if (quantity <= 0)
        {
            return;
        }

        // TOP 1 with ORDER BY picks the lowest-id active row when several exist, so repeated
        // postings always go to the same row.
        var stock = await con.QueryFirstOrDefaultAsync<FinishedGoodsStockRow>(
@"
SELECT TOP 1
    FinishedGoodsStockId,
    AvailableQty,
    ReservedQty
FROM dbo.FinishedGoodsStock WITH (UPDLOCK, HOLDLOCK)
WHERE CompanyId = @CompanyId
  AND WarehouseCode = @WarehouseCode
  AND ItemId = @ItemId
  AND IsActive = 1
ORDER BY FinishedGoodsStockId;
",
            new
            {
                CompanyId = companyId,
                WarehouseCode = warehouseCode,
                ItemId = itemId
            },
            transaction);

        if (stock == null)
        {
            // SCOPE_IDENTITY gives the id of the row inserted in this batch; it is cast to int to
            // match the history parameter.
            var newStockId = await con.ExecuteScalarAsync<int>(
@"
INSERT INTO dbo.FinishedGoodsStock
(
    CompanyId,
    WarehouseCode,
    ItemId,
    AvailableQty,
    ReservedQty,
    ReorderLevel,
    IsActive,
    CreatedBy,
    CreatedDate
)
VALUES
(
    @CompanyId,
    @WarehouseCode,
    @ItemId,
    @AvailableQty,
    0,
    0,
    1,
    @CreatedBy,
    SYSUTCDATETIME()
);

SELECT CAST(SCOPE_IDENTITY() AS int);
",
                new
                {
                    CompanyId = companyId,
                    WarehouseCode = warehouseCode,
                    ItemId = itemId,
                    AvailableQty = quantity,
                    CreatedBy = GetCurrentUserName()
                },
                transaction);

            // For a new row the balance equals the quantity just posted.
            await InsertFinishedGoodsStockHistoryAsync(
                con,
                transaction,
                companyId,
                newStockId,
                warehouseCode,
                itemId,
                quantity,
                quantity,
                finishedGoodId,
                remarks);

            return;
        }

        // Only this row's available quantity changes; because quantity is positive here, the
        // negative check can only trip when the stored balance is already negative enough.
        var newAvailableQty = stock.AvailableQty + quantity;

        if (newAvailableQty < 0)
        {
            throw new InvalidOperationException("Finished Goods Stock cannot become negative.");
        }

        // IsActive is set to 1 again, and the CompanyId filter keeps the update inside the
        // caller's company.
        await con.ExecuteAsync(
@"
UPDATE dbo.FinishedGoodsStock
SET
    AvailableQty = @AvailableQty,
    ModifiedBy = @ModifiedBy,
    ModifiedDate = SYSUTCDATETIME(),
    IsActive = 1
WHERE FinishedGoodsStockId = @FinishedGoodsStockId
  AND CompanyId = @CompanyId;
",
            new
            {
                AvailableQty = newAvailableQty,
                ModifiedBy = GetCurrentUserName(),
                FinishedGoodsStockId = stock.FinishedGoodsStockId,
                CompanyId = companyId
            },
            transaction);

        await InsertFinishedGoodsStockHistoryAsync(
            con,
            transaction,
            companyId,
            stock.FinishedGoodsStockId,
            warehouseCode,
            itemId,
            quantity,
            newAvailableQty,
            finishedGoodId,
            remarks);
    }

    /// <summary>
    /// Writes one PRODUCTION history row; the code is "FGPROD-" plus the finished good id, for
    /// example 42 gives "FGPROD-42", so every posting for the same record shares one code.
    /// </summary>
    private async Task InsertFinishedGoodsStockHistoryAsync(
        SqlConnection con,
        System.Data.Common.DbTransaction transaction,
        int companyId,
        int finishedGoodsStockId,
        string warehouseCode,
        long itemId,
        decimal quantity,
        decimal balanceQty,
        long finishedGoodId,
        string remarks)
    {
        await con.ExecuteAsync(
@"
INSERT INTO dbo.FinishedGoodsStockHistory
(
    CompanyId,
    FinishedGoodsStockId,
    TransactionCode,
    WarehouseCode,
    ItemId,
    TransactionType,
    Quantity,
    BalanceQty,
    ReferenceType,
    ReferenceId,
    Remarks,
    CreatedBy,
    CreatedDate
)
VALUES
(
    @CompanyId,
    @FinishedGoodsStockId,
    @TransactionCode,
    @WarehouseCode,
    @ItemId,
    'PRODUCTION',
    @Quantity,
    @BalanceQty,
    'FinishedGood',
    @ReferenceId,
    @Remarks,
    @CreatedBy,
    SYSUTCDATETIME()
);
",
            new
            {
                CompanyId = companyId,
                FinishedGoodsStockId = finishedGoodsStockId,
                TransactionCode = "FGPROD-" + finishedGoodId,
                WarehouseCode = warehouseCode,
                ItemId = itemId,
                Quantity = quantity,
                BalanceQty = balanceQty,
                ReferenceId = finishedGoodId,
                Remarks = remarks,
                CreatedBy = GetCurrentUserName()
            },
            transaction);
    }

    /// <summary>
    /// Returns null for anonymous requests, which leaves CreatedBy and ModifiedBy null in the stock
    /// and history rows.
    /// </summary>
    private string? GetCurrentUserName()
    {
        if (User?.Identity?.IsAuthenticated != true)
        {
            return null;
        }

        return User.Identity.Name;
    }

    /// <summary>
    /// Clears Products first, so a non-positive company id or a failing query leaves no list from
    /// an earlier load.
    /// </summary>
    private async Task LoadDropdownsAsync(int companyId)
    {
        Products = [];

        if (companyId <= 0)
            return;

        using var con =
            new SqlConnection(
                _configuration.GetConnectionString("B2BDB"));

        // Lists every item of the company ordered by name; ItemId is aliased to match
        // ProductOption.ProductItemId.
        var productRows =
            await con.QueryAsync<ProductOption>(
@"
SELECT
    i.ItemId AS ProductItemId,
    i.ItemName AS ProductName,
    i.SKU

FROM dbo.Items i

WHERE i.CompanyId = @CompanyId

ORDER BY i.ItemName;
",
                new
                {
                    CompanyId = companyId
                });

        Products = productRows.ToList();
    }

    /// <summary>
    /// Returns null when the session has no CompanyId value, which each handler treats as an error.
    /// </summary>
    private int? GetCompanyId()
    {
        return HttpContext.Session.GetInt32("CompanyId");
    }
    /// <summary>
    /// Used both as the GET query's result and as the posted form model; its defaults, EA and
    /// Draft, apply when a value is neither read nor posted.
    /// </summary>
    public class FinishedGoodInput
{
    public long FinishedGoodId { get; set; }
    public string FinishedGoodCode { get; set; } = string.Empty;

    public long WorkOrderId { get; set; }
    public string WorkOrderCode { get; set; } = string.Empty;

    public long? ProductionOrderId { get; set; }

    public long ProductItemId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string? ProductSKU { get; set; }

    public long? ProductionLineId { get; set; }

    public DateTime ReceiptDate { get; set; }

    public decimal PlannedQuantity { get; set; }
    public decimal ProducedQuantity { get; set; }
    public decimal RejectedQuantity { get; set; }

    public string UOM { get; set; } = "EA";
    public string Status { get; set; } = "Draft";

    /// <summary>
    /// This limit is checked through ModelState during binding, and the save is refused when it is
    /// exceeded.
    /// </summary>
    [MaxLength(100, ErrorMessage = "Description cannot exceed 100 characters.")]
    public string? Description { get; set; }
}

/// <summary>
/// Holds the work order row read during save; its values replace the posted product, production
/// order, line, planned quantity and UOM.
/// </summary>
public class WorkOrderOption
{
    public long WorkOrderId { get; set; }

    public string WorkOrderCode { get; set; } = string.Empty;

    public long ProductItemId { get; set; }

    public long? ProductionOrderId { get; set; }

    public long? ProductionLineId { get; set; }

    public decimal PlannedQuantity { get; set; }

    public string UOM { get; set; } = "EA";
}

/// <summary>
/// Filled from the production order joined to its warehouse; the id feeds InventoryStocks and the
/// code feeds FinishedGoodsStock.
/// </summary>
public class WarehouseOption
{
    public long WarehouseId { get; set; }

   public string WarehouseCode { get; set; } = string.Empty;
}

/// <summary>
/// One product-list entry, filled by the query in LoadDropdownsAsync.
/// </summary>
public class ProductOption
{
    public long ProductItemId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string? SKU { get; set; }
}
}
