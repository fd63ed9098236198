/*
 * Records deliveries against a wholesale order belonging to the signed-in user's company. A GET
 * checks the WHOLESALE_ORDERS_DELIVER permission and loads the order header with the lines that
 * still have quantity to deliver. The post checks the permission again and confirms the order
 * belongs to the company. Then, inside one transaction, it adds each entered quantity to its
 * line's delivered amount, takes that quantity out of stock and logs an inventory transaction.
 * After the loop it sets the order status from the quantity still outstanding and commits, and a
 * fully delivered order then gets an invoice from WholesaleInvoiceService. Both handlers use
 * LoadOrderAsync, so a rejected post can redisplay the page with the user's entries kept.
 */
using System.Security.Claims;
using TalriVan.Services;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Wholesale.Orders;

public class WholesaleItemVM
{
    public long ItemId { get; set; }

    public string ItemName { get; set; } = "";

    public decimal DefaultPrice { get; set; }
}

public class WholesaleOrderLineVM
{
    public long ItemId { get; set; }

    public string ItemName { get; set; } = "";

    public long WarehouseId { get; set; }

    public decimal AvailableQty { get; set; }

    public decimal Quantity { get; set; }

    public decimal UnitPrice { get; set; }
}

public class DeliverModel : PageModel
{
    private readonly IConfiguration _config;

    private readonly WholesaleInvoiceService _invoiceService;

    private readonly PermissionService _permissionService;

    public DeliverModel(
        IConfiguration config,
        WholesaleInvoiceService invoiceService,
        PermissionService permissionService)
    {
        _config = config;

        _invoiceService = invoiceService;

        _permissionService = permissionService;
    }

    /// <summary>
    /// Reads the connection string named B2BDB; the ! assumes it is configured.
    /// </summary>
    private string Connection =>
        _config.GetConnectionString("B2BDB")!;

    /// <summary>
    /// Parsed from the user's CompanyId claim on each access, so it throws if the claim is absent
    /// or not a number; the queries use it to stay within the user's company.
    /// </summary>
    private long CompanyId =>
        long.Parse(User.FindFirst("CompanyId")!.Value);

    /// <summary>
    /// Bound on post, where the handler reads only OrderId from it, and that id is checked against
    /// the company before any write.
    /// </summary>
    [BindProperty]
    public OrderHeaderVM Order { get; set; }
        = new();

    /// <summary>
    /// Bound on post; each entry's OrderLineId and DeliverQty drive the delivery, while the
    /// displayed fields are reloaded from the database whenever the page is redisplayed.
    /// </summary>
    [BindProperty]
    public List<DeliverLineVM> Lines { get; set; }
        = new();

    public async Task<IActionResult> OnGetAsync(long id)
    {
        var allowed =
            await _permissionService.HasPermission(
                HttpContext,
                "WHOLESALE_ORDERS_DELIVER");

        if (!allowed)
        {
            return RedirectToPage("/AccessDenied");
        }

        // On a GET, Lines is still empty, so no typed quantities are carried over; Order ends up
        // null when the company has no order with this id.
        await LoadOrderAsync(id);

        if (Order == null)
        {
            return NotFound();
        }

        return Page();
    }

    /// <summary>
    /// Replaces Order and Lines with fresh database values, but keeps any DeliverQty values already
    /// bound to Lines by matching them on OrderLineId.
    /// </summary>
    private async Task LoadOrderAsync(long id)
    {
        // A duplicate OrderLineId among the bound lines makes ToDictionary throw.
        var enteredQtys =
            Lines.ToDictionary(
                x => x.OrderLineId,
                x => x.DeliverQty);

        using var con = new SqlConnection(Connection);

        // ================= ORDER =================

        var order =
            await con.QueryFirstOrDefaultAsync<OrderHeaderVM>(@"
SELECT
    OrderId,
    OrderNumber,
    Status
FROM OrderHeaders
WHERE OrderId=@Id
AND CompanyId=@CompanyId",
                new
                {
                    Id = id,
                    CompanyId
                });

        // Null when the order is not the company's; the lines query below still runs, but its join
        // on OrderHeaders with CompanyId then returns no rows.
        Order = order;

        // ================= LINES =================

        var lines =
            await con.QueryAsync<DeliverLineVM>(@"
SELECT
    ol.OrderLineId,
    i.ItemName,
    w.WarehouseName,
    ol.Quantity,
    ol.DeliveredQty,
    (ol.Quantity - ol.DeliveredQty) AS PendingQty
FROM OrderLines ol
INNER JOIN OrderHeaders oh
    ON oh.OrderId = ol.OrderId
    AND oh.CompanyId = @CompanyId
INNER JOIN Items i
    ON i.ItemId = ol.ItemId
LEFT JOIN Warehouses w
    ON w.WarehouseId = ol.WarehouseId
WHERE ol.OrderId=@Id
AND ol.Quantity > ol.DeliveredQty",
                new
                {
                    Id = id,
                    CompanyId
                });

        // Only lines with quantity left to deliver are listed, and PendingQty is Quantity minus
        // DeliveredQty, e.g. 10 ordered and 4 delivered shows 6. The LEFT JOIN keeps lines that
        // have no warehouse.
        Lines = lines.ToList();

        foreach (var line in Lines)
        {
            // Puts back the quantity the user typed for each line that is still pending; typed
            // entries for lines that are no longer pending are dropped.
            if (enteredQtys.TryGetValue(
                    line.OrderLineId,
                    out var qty))
            {
                line.DeliverQty = qty;
            }
        }
    }

    public async Task<IActionResult> OnPostAsync()
    {
        var allowed =
            await _permissionService.HasPermission(
                HttpContext,
                "WHOLESALE_ORDERS_DELIVER");

        if (!allowed)
        {
            return RedirectToPage("/AccessDenied");
        }

        using var con = new SqlConnection(Connection);

        // Dapper opens the closed connection for this check and closes it again; an order outside
        // the company ends the post as not found before anything is written.
        var orderCount =
            await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(1)
FROM OrderHeaders
WHERE OrderId=@OrderId
AND CompanyId=@CompanyId",
                new
                {
                    OrderId = Order.OrderId,
                    CompanyId
                });

        if (orderCount == 0)
        {
            return NotFound();
        }

        // BeginTransaction needs an open connection, and every later command passes tx, so all the
        // writes commit or roll back together.
        await con.OpenAsync();

        using var tx = con.BeginTransaction();

        // Becomes true once any line is written; it decides whether the status change and commit
        // happen at all.
        var delivered = false;

        foreach (var line in Lines)
        {
            // Zero or negative quantities are skipped, so a post with no positive entry writes
            // nothing.
            if (line.DeliverQty <= 0)
                continue;

            // ================= GET LINE =================

            var dbLine =
                await con.QueryFirstOrDefaultAsync<dynamic>(@"
SELECT
    ItemId,
    WarehouseId,
    Quantity,
    DeliveredQty
FROM OrderLines WITH (UPDLOCK)
WHERE OrderLineId=@OrderLineId
AND OrderId=@OrderId",
                new
                {
                    OrderLineId = line.OrderLineId,
                    OrderId = Order.OrderId
                }, tx);

            // The line is not part of this order. Changes already written for earlier lines in
            // this post are rolled back.
            if (dbLine == null)
            {
                return NotFound();
            }

            // The UPDLOCK in the read above holds the line's row until the transaction ends, so
            // concurrent posts for the same line run one after another and pending is computed
            // from current values. Example: Quantity 10 and DeliveredQty 4 give pending 6;
            // entering 7 is rejected and entering 6 is accepted.
            decimal pending =
                dbLine.Quantity - dbLine.DeliveredQty;

            // ================= VALIDATE =================

            if (line.DeliverQty > pending)
            {
                ModelState.AddModelError(
                    "",
                    $"Delivery quantity cannot exceed pending quantity ({pending}).");

                // Reloads the header and pending lines for redisplay. The quantities typed for
                // each line are restored. Changes for earlier lines in this post are rolled back
                // first.
                tx.Rollback();

                await LoadOrderAsync(Order.OrderId);

                return Page();
            }

            // ================= UPDATE ORDER =================

            await con.ExecuteAsync(@"
UPDATE OrderLines
SET DeliveredQty =
    DeliveredQty + @Qty
WHERE OrderLineId=@OrderLineId
AND OrderId=@OrderId",
                new
                {
                    Qty = line.DeliverQty,
                    OrderLineId = line.OrderLineId,
                    OrderId = Order.OrderId
                }, tx);

            // The steps that follow lower both AvailableQty and ReservedQty of the company's stock
            // row by the delivered amount, then log a SALE_DELIVERY inventory transaction with
            // that positive quantity, referencing the order. They take the item and warehouse from
            // the locked database row, not from the posted form.
            delivered = true;

            // ================= UPDATE STOCK =================

            await con.ExecuteAsync(@"
UPDATE InventoryStocks
SET
    AvailableQty = AvailableQty - @Qty,
    ReservedQty  = ReservedQty - @Qty
WHERE ItemId=@ItemId
AND WarehouseId=@WarehouseId
AND CompanyId=@CompanyId",
                new
                {
                    Qty         = line.DeliverQty,
                    ItemId      = dbLine.ItemId,
                    WarehouseId = dbLine.WarehouseId,
                    CompanyId   = CompanyId
                }, tx);

            // ================= TRANSACTION =================

            await con.ExecuteAsync(@"
INSERT INTO InventoryTransactions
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
    'SALE_DELIVERY',
    @Qty,
    'ORDER',
    @OrderId,
    GETUTCDATE()
)",
                new
                {
                    ItemId      = dbLine.ItemId,
                    WarehouseId = dbLine.WarehouseId,
                    Qty         = line.DeliverQty,
                    OrderId     = Order.OrderId
                }, tx);
        }

        // ================= CHECK REMAINING =================

        var remaining =
            await con.ExecuteScalarAsync<decimal>(@"
SELECT ISNULL(SUM(Quantity-DeliveredQty),0)
FROM OrderLines
WHERE OrderId=@OrderId",
                new
                {
                    OrderId = Order.OrderId
                }, tx);

        // remaining is summed over every line of the order inside the transaction, so it already
        // includes this post's updates, and ISNULL turns an order with no lines into 0. When
        // nothing was delivered the handler leaves without committing, and no writes were made.
        if (!delivered)
        {
            return RedirectToPage(
                "Details",
                new
                {
                    id = Order.OrderId
                });
        }

        // ================= STATUS =================

        var status =
            remaining == 0
                ? "DELIVERED"
                : "PARTIAL_DELIVERED";

        // ================= UPDATE ORDER STATUS =================

        await con.ExecuteAsync(@"
UPDATE OrderHeaders
SET Status=@Status
WHERE OrderId=@OrderId
AND CompanyId=@CompanyId",
            new
            {
                Status = status,
                OrderId = Order.OrderId,
                CompanyId
            }, tx);

        // One commit covers the line, stock, inventory-log and status writes. Example: with lines
        // at 10/4 and 5/5, entering 6 leaves remaining 0, giving DELIVERED; entering 2 leaves 4,
        // giving PARTIAL_DELIVERED.
        tx.Commit();

        // ================= INVOICE =================

        if (status == "DELIVERED")
        {
            // Runs after the commit and only for a fully delivered order, so the delivery stays
            // committed whatever this call does.
            await _invoiceService
                .GenerateInvoiceFromOrder(
                    CompanyId,
                    Order.OrderId);
        }

        return RedirectToPage(
            "Details",
            new
            {
                id = Order.OrderId
            });
    }
}

public class OrderHeaderVM
{
    public long OrderId { get; set; }

    public string OrderNumber { get; set; } = "";

    public string Status { get; set; } = "";
}

/// <summary>
/// PendingQty comes from the query, while DeliverQty is the user's entry and is never read from the
/// database; it stays 0 unless it is bound from the post or restored by LoadOrderAsync.
/// </summary>
public class DeliverLineVM
{
    public long OrderLineId { get; set; }

    public string ItemName { get; set; } = "";

    public string WarehouseName { get; set; } = "";

    public decimal Quantity { get; set; }

    public decimal DeliveredQty { get; set; }

    public decimal PendingQty { get; set; }

    public decimal DeliverQty { get; set; }
}
