/*
 * Runs the point-of-sale screen for one restaurant table. The GET handler loads the table, its
 * newest active dining order, the company's waiters, currency, food menu and the order's lines and
 * totals. Each POST handler changes that order inside a SQL transaction and then redirects back to
 * this page or on to the tables, orders or payment page. An order moves through OPEN, HOLD,
 * KITCHEN, COOKING, READY and SERVED until it is CLOSED or CANCELLED, and the handlers keep
 * POSHeaders and POSDiningOrders in the same status while RestaurantTables.Status tracks
 * occupancy. Every handler that changes lines ends with UpdatePOSTotals, so the header totals are
 * rebuilt from the lines before commit.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Configuration;

using Microsoft.Data.SqlClient;
using Dapper;

using TalriVan.Models.POS;

using TalriVan.Models.Restaurant;

namespace TalriVan.Pages.Restaurant.POSBilling
{
    /// <summary>
    /// Holds the display state that OnGetAsync fills and the bound inputs the POST handlers read. A
    /// new instance is created for each request, so during a POST only the [BindProperty] members
    /// carry values and every display property is back at its default.
    /// </summary>
    public class IndexModel : PageModel
    {
        private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
        public string TableNumber { get; set; } = "";
        /// <summary>
        /// Status shown on screen: an OPEN order shows "Occupied", a HOLD order shows "Hold", and
        /// anything else shows the table's own Status column.
        /// </summary>
        public string Status { get; set; } = "";
        /// <summary>
        /// Bound on POST, but StartOrder reads InputGuestCount and UpdateGuestCount reads
        /// NewGuestCount. On GET it holds the order's guest count, or 1 when the table has no
        /// active order.
        /// </summary>
        [BindProperty]
        public int GuestCount { get; set; } = 1;
        /// <summary>
        /// Active food items of the company, sorted by category name and then item name.
        /// </summary>
        public List<POSQuickItemVM> MenuItems { get; set; }
    = new();
        /// <summary>
        /// Lines of the table's newest active order. The list stays empty when DiningOrderId is 0.
        /// </summary>
        public List<POSOrderLineVM> OrderLines { get; set; }
    = new();
        /// <summary>
        /// Empty when no currency row can be reached through the company's country.
        /// </summary>
        public string Currency { get; set; } = "";
        public string WaiterName { get; set; } = "";
        public List<RestaurantWaiterVM> Waiters { get; set; }
= new();
        /// <summary>
        /// OnPostStartOrderAsync overwrites this with DINEIN before it saves anything, so a posted
        /// value has no effect there.
        /// </summary>
        [BindProperty]
        public string OrderType { get; set; } = "DINEIN";
        public string OrderStatus { get; set; } = "";

        public IndexModel(Microsoft.Extensions.Configuration.IConfiguration config)
        {
            _config = config;
        }

        /// <summary>
        /// OnGetAsync sets this from its argument so the page can post it back. Every POST handler
        /// filters by it and redirects with it, so a form that leaves it out would post 0.
        /// </summary>
        [BindProperty]
        public long TableId { get; set; }

        public int Capacity { get; set; }

        /// <summary>
        /// 0 means the table has no order outside CANCELLED and CLOSED. This value decides whether
        /// lines and totals are loaded.
        /// </summary>
        public long DiningOrderId { get; set; }

        /// <summary>
        /// Item that OnPostAddItemAsync adds to the order, or whose line quantity it increases.
        /// </summary>
        [BindProperty]
public long ItemId { get; set; }

        /// <summary>
        /// Copied from POSHeaders, where UpdatePOSTotals keeps it current. SubTotal, TaxAmount and
        /// GrandTotal stay 0 when there is no order or no header row.
        /// </summary>
        public decimal SubTotal { get; set; }

public decimal TaxAmount { get; set; }

public decimal GrandTotal { get; set; }

        /// <summary>
        /// Guest count for a new order. An absent field binds as 0 and is rejected by the
        /// at-least-1 check.
        /// </summary>
        [BindProperty]
public int InputGuestCount { get; set; }

        /// <summary>
        /// Saved as WaiterUserId on a new order. Null is passed through, so an order can be opened
        /// without a waiter.
        /// </summary>
        [BindProperty]
public long? WaiterId { get; set; }

        /// <summary>
        /// DateTime.MinValue when there is no active order.
        /// </summary>
        public DateTime OpenedAt { get; set; }

        /// <summary>
        /// Read from the B2BDB connection string entry each time a handler needs a connection.
        /// </summary>
        private string Connection
            => _config.GetConnectionString("B2BDB")!;

        /// <summary>
        /// Builds the page for tableId. The waiter, currency and menu queries run whatever the
        /// table's state. The table query decides between a redirect and showing the page, and
        /// lines and totals are read only when an order exists.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(long tableId)
        {
            // A missing session value is sent as a NULL parameter. No row can equal NULL, so every
            // company-scoped query comes back empty, and the table lookup then redirects.
            int? companyId =
                HttpContext.Session.GetInt32("CompanyId");

            // The connection is never opened explicitly here, so Dapper opens and closes it around
            // each query.
            using var con = new SqlConnection(Connection);

            // Fills the waiter picker with ACTIVE users of the company whose role is WAITER.
            Waiters = (await con.QueryAsync<RestaurantWaiterVM>(@"
SELECT
    UserId,
    FullName
FROM Users
WHERE CompanyId=@CompanyId
AND Status='ACTIVE'
and role = 'WAITER'
ORDER BY FullName
",
            new
            {
                CompanyId = companyId
            }))
.ToList();

            // TOP 1 picks a single code when the country joins to more than one currency row. A
            // null result becomes an empty string.
            Currency = await con.ExecuteScalarAsync<string>(@"
SELECT TOP 1
    C.CurrencyCode
FROM Companies CO
INNER JOIN Countries CN
    ON CO.Country = CN.CountryCode
INNER JOIN Currencies C
    ON CN.CountryCode = C.CountryCode
WHERE CO.CompanyId = @CompanyId
",
new
{
    CompanyId = companyId
})
?? "";

            // The OUTER APPLY picks at most one order, the highest DiningOrderId that is not
            // CANCELLED or CLOSED, and still returns the table row when no order matches. In that
            // case every order, header and user column is NULL.
            var table =
                await con.QueryFirstOrDefaultAsync(@"

SELECT
    PH.POSId,
    PH.POSNumber,

    RT.TableId,
    RT.TableNumber,
    RT.Capacity,
    RT.Status,

    DO.DiningOrderId,
    DO.GuestCount,
    DO.WaiterUserId,
    U.FullName AS WaiterName,

    DO.OrderType,
    DO.ChefUserId,
    ISNULL(C.FullName, '') AS ChefName,

    DO.OrderStatus,
    DO.OpenedAt

FROM RestaurantTables RT

OUTER APPLY
(
    SELECT TOP (1)

        D.DiningOrderId,
        D.POSId,
        D.GuestCount,
        D.WaiterUserId,
        D.OrderType,
        D.ChefUserId,
        D.OrderStatus,
        D.OpenedAt

    FROM POSDiningOrders D

    WHERE
        D.CompanyId = RT.CompanyId
        AND D.TableId = RT.TableId
        AND D.OrderStatus NOT IN ('CANCELLED', 'CLOSED')

    ORDER BY
        D.DiningOrderId DESC

) DO

LEFT JOIN POSHeaders PH
    ON PH.POSId = DO.POSId

LEFT JOIN Users U
    ON DO.WaiterUserId = U.UserId

LEFT JOIN Users C
    ON DO.ChefUserId = C.UserId

WHERE
    RT.CompanyId = @CompanyId
    AND RT.TableId = @TableId

",
                new
                {
                    CompanyId = companyId,
                    TableId = tableId
                });

            // Null when the table is not in the session company or does not exist.
            if (table == null)
                return RedirectToPage("/Restaurant/Tables/Index");

            TableId = (long)table.TableId;
            TableNumber = (string)table.TableNumber;
            Capacity = (int)table.Capacity;

            // Example: an order with status KITCHEN matches neither OPEN nor HOLD, so the table's
            // own Status column is shown, for instance "Occupied".
            Status =
                ((string)table.OrderStatus == "OPEN")
                ? "Occupied"
                : ((string)table.OrderStatus == "HOLD")
                ? "Hold"
                : (string)table.Status;

            // Without an order the OUTER APPLY yields NULL. The cast to a nullable type keeps that
            // null, and ?? replaces it with the default.
            DiningOrderId =
                (long?)table.DiningOrderId ?? 0;

            GuestCount =
    (int?)table.GuestCount ?? 1;

            WaiterId =
    (long?)table.WaiterUserId;

            WaiterName =
    (string)table.WaiterName ?? "";

            // Falls back to DINEIN when no order exists, which matches the order type StartOrder
            // always saves.
            OrderType =
    (string?)table.OrderType
    ?? "DINEIN";

            OrderStatus =
                (string)table.OrderStatus ?? "";

            OpenedAt =
                (DateTime?)table.OpenedAt
                ?? DateTime.MinValue;

            MenuItems =
                (await con.QueryAsync<POSQuickItemVM>(@"
SELECT
    I.ItemId,
    I.ItemName,
    I.DefaultPrice,
    I.TaxPercent,
    I.DiscountPercent,
    I.ImageUrl,
    I.CategoryId,
    C.CategoryName
FROM Items I
LEFT JOIN Categories C
    ON I.CategoryId = C.CategoryId
WHERE
    I.CompanyId = @CompanyId
    AND I.IsActive = 1
    AND I.IsFoodItem = 1
ORDER BY
    C.CategoryName,
    I.ItemName
",
new
{
    CompanyId = companyId
}))
.ToList();

            // The subquery resolves POSId with the same filter and ordering as the OUTER APPLY
            // above, so it reads lines of the same order that the header fields describe.
            if (DiningOrderId > 0)
            {
                OrderLines =
                    (await con.QueryAsync<POSOrderLineVM>(@"

SELECT
    PL.POSLineId,
    I.ItemName,
    PL.Qty,
    PL.UnitPrice,
    PL.LineTotal

FROM POSLines PL

INNER JOIN Items I
    ON PL.ItemId = I.ItemId

WHERE
    PL.POSId =
    (
      SELECT TOP 1 POSId
FROM POSDiningOrders
WHERE CompanyId=@CompanyId
AND TableId=@TableId
AND OrderStatus NOT IN ('CANCELLED','CLOSED')
ORDER BY DiningOrderId DESC
    )

ORDER BY
    PL.POSLineId

",
new
{
    CompanyId = companyId,
    TableId = TableId
}))
.ToList();
            }

            // Totals come from the header stored values, not from summing OrderLines, and
            // UpdatePOSTotals keeps the two in step.
            if (DiningOrderId > 0)
            {
                var totals =
                    await con.QueryFirstOrDefaultAsync(@"

SELECT
    PH.SubTotal,
    PH.TaxAmount,
    PH.GrandTotal

FROM POSHeaders PH

INNER JOIN POSDiningOrders DO
    ON PH.POSId = DO.POSId

WHERE
    DO.DiningOrderId=@DiningOrderId

",
                    new
                    {
                        DiningOrderId = DiningOrderId
                    });

                // Null when the order's POSId has no header row. The totals then keep their
                // default of 0.
                if (totals != null)
                {
                    SubTotal =
                        (decimal)totals.SubTotal;

                    TaxAmount =
                        (decimal)totals.TaxAmount;

                    GrandTotal =
                        (decimal)totals.GrandTotal;
                }
            }

            return Page();
        }

        /// <summary>
        /// Opens a new dining order for the table, or resumes the active one. Guest count and
        /// capacity are checked before the transaction starts, so rejected input never touches the
        /// database.
        /// </summary>
        public async Task<IActionResult> OnPostStartOrderAsync()
        {
            int? companyId =
                HttpContext.Session.GetInt32("CompanyId");

            int? userId =
    HttpContext.Session.GetInt32("UserId");

            OrderType = "DINEIN";

            using var con =
                new SqlConnection(Connection);

            // An absent or zero field fails here, so at least one guest is needed to open an
            // order.
            if (InputGuestCount < 1)
            {
                TempData["Error"]
                    = "Guest Count must be at least 1.";

                return RedirectToPage(new
                {
                    tableId = TableId
                });
            }

            // Returns the capacity only for an active table in the session company. Null means the
            // table is missing or inactive.
            var capacity =
    await con.ExecuteScalarAsync<int?>(@"
SELECT Capacity
FROM RestaurantTables
WHERE CompanyId = @CompanyId
AND TableId = @TableId
AND IsActive = 1
",
    new
    {
        CompanyId = companyId,
        TableId = TableId
    });

            if (capacity == null)
            {
                TempData["Error"]
                    = "Restaurant table not found.";

                return RedirectToPage(new
                {
                    tableId = TableId
                });
            }

            // Example: a capacity of 4 and an input of 5 redirects with "Guest Count cannot exceed
            // table capacity (4)."
            if (InputGuestCount > capacity.Value)
            {
                TempData["Error"]
                   = $"Guest Count cannot exceed table capacity ({capacity.Value}).";

                return RedirectToPage(new
                {
                    tableId = TableId
                });
            }

            // The connection is opened by hand because BeginTransaction needs an open connection.
            // Every later command must pass tran to enlist in it.
            await con.OpenAsync();
            using var tran = con.BeginTransaction();

            try
            {
                // Looks for any order on the table that is not CANCELLED or CLOSED. Finding one
                // means the table is resumed, not given a second order.
                var existingOrderId =
    await con.ExecuteScalarAsync<long?>(@"
SELECT TOP 1 DiningOrderId
FROM POSDiningOrders
WHERE CompanyId=@CompanyId
AND TableId=@TableId
AND OrderStatus NOT IN ('CANCELLED','CLOSED')
",
        new
        {
            CompanyId = companyId,
            TableId = TableId
        }, tran);

                // Resume path. The HOLD guards move only held orders back to OPEN, and an order
                // already OPEN or in the kitchen keeps its status. The table is set to Occupied in
                // every case, and the guest count and waiter are not changed.
                if (existingOrderId != null)
                {
                    await con.ExecuteAsync(@"
UPDATE POSDiningOrders
SET OrderStatus='OPEN'
WHERE DiningOrderId=@DiningOrderId
AND OrderStatus='HOLD';

UPDATE POSHeaders
SET Status='OPEN'
WHERE DiningOrderId=@DiningOrderId
AND Status='HOLD';

UPDATE RestaurantTables
SET Status='Occupied'
WHERE TableId=@TableId;
",
                        new
                        {
                            DiningOrderId = existingOrderId,
                            TableId = TableId
                        }, tran);

                    tran.Commit();

                    return RedirectToPage(new
                    {
                        tableId = TableId
                    });
                }

                // Always true at this point, because the path that found an order has already
                // returned.
                if (existingOrderId == null)
                {

                    // The header is inserted first with zero totals so the dining order can
                    // reference its POSId. OUTPUT INSERTED.POSId returns the new key. POSNumber is
                    // 'POS' followed by the UTC time down to the second.
                    var posId =
                        await con.ExecuteScalarAsync<long>(@"

INSERT INTO POSHeaders
(
    CompanyId,
    POSNumber,
    POSDate,
    CustomerId,
    SubTotal,
    TaxAmount,
    DiscountAmount,
    GrandTotal,
    PaymentMethodId,
    AmountPaid,
    ChangeAmount,
    Status,
    CreatedBy,
    CreatedAt,
    TableId,
    OrderType
)

OUTPUT INSERTED.POSId

VALUES
(
    @CompanyId,
    CONCAT('POS',FORMAT(SYSUTCDATETIME(),'yyyyMMddHHmmss')),
    GETUTCDATE(),
    NULL,
    0,
    0,
    0,
    0,
    NULL,
    0,
    0,
    'OPEN',
    @UserId,
    GETUTCDATE(),
    @TableId,
    @OrderType
)

",
                            new
                            {
                                CompanyId = companyId,
                                UserId = userId,
                                TableId = TableId,
                                OrderType = OrderType
                            }, tran);

                    // Creates the dining order as OPEN with the validated guest count, linked to
                    // the new header. It returns its key the same way.
                    var diningOrderId =
                        await con.ExecuteScalarAsync<long>(@"

INSERT INTO POSDiningOrders
(
    CompanyId,
    POSId,
    TableId,
    GuestCount,
    WaiterUserId,
    OrderType,
    OrderStatus,
    OpenedAt
)

OUTPUT INSERTED.DiningOrderId

VALUES
(
    @CompanyId,
    @POSId,
    @TableId,
    @GuestCount,
    @WaiterId,
    @OrderType,
    'OPEN',
    GETUTCDATE()
)

",
                            new
                            {
                                CompanyId = companyId,
                                POSId = posId,
                                TableId = TableId,
                                GuestCount = InputGuestCount,
                                WaiterId = WaiterId,
                                OrderType = OrderType
                            }, tran);

                    existingOrderId = diningOrderId;

                    // Back-links the header to the dining order, which can only happen once both
                    // keys exist. The resume path above finds headers through this DiningOrderId.
                    await con.ExecuteAsync(@"

UPDATE POSHeaders
SET DiningOrderId=@DiningOrderId
WHERE POSId=@POSId

",
                        new
                        {
                            DiningOrderId = diningOrderId,
                            POSId = posId
                        }, tran);

                    // Marks the table as occupied in the same transaction, so a failure rolls back
                    // the header and the order as well.
                    await con.ExecuteAsync(@"

UPDATE RestaurantTables
SET Status='Occupied'
WHERE TableId=@TableId

",
                        new
                        {
                            TableId = TableId
                        }, tran);

                }

                tran.Commit();

                return RedirectToPage(new
                {
                    tableId = TableId
                });
            }
            catch
            {
                // Undoes every insert and update of this request, then rethrows so the failure
                // reaches the framework's error handling.
                tran.Rollback();
                throw;
            }
        }

        /// <summary>
        /// NewGuestCount binds from a form field of that name, not from the bound GuestCount. Each
        /// rejected case rolls back explicitly and redirects with an error message.
        /// </summary>
        public async Task<IActionResult> OnPostUpdateGuestCountAsync(int NewGuestCount)
        {
            int? companyId =
        HttpContext.Session.GetInt32("CompanyId");

            using var con =
                new SqlConnection(Connection);

            await con.OpenAsync();

            using var tran =
                con.BeginTransaction();

            try
            {
                if (NewGuestCount < 1)
                {
                    TempData["Error"]
                        = "Guest Count must be at least 1.";

                    tran.Rollback();

                    return RedirectToPage(new
                    {
                        tableId = TableId
                    });
                }

                // Re-reads the capacity inside the transaction, using the same active-table filter
                // as StartOrder.
                var capacity =
                    await con.ExecuteScalarAsync<int?>(@"
SELECT Capacity
FROM RestaurantTables
WHERE CompanyId = @CompanyId
AND TableId = @TableId
AND IsActive = 1
",
                        new
                        {
                            CompanyId = companyId,
                            TableId = TableId
                        },
                        tran);

                if (capacity == null)
                {
                    TempData["Error"]
                        = "Restaurant table not found.";

                    tran.Rollback();

                    return RedirectToPage(new
                    {
                        tableId = TableId
                    });
                }

                if (NewGuestCount > capacity.Value)
                {
                    TempData["Error"]
                        = $"Guest Count cannot exceed table capacity ({capacity.Value}).";

                    tran.Rollback();

                    return RedirectToPage(new
                    {
                        tableId = TableId
                    });
                }

                // Editable means any kitchen-side state up to READY. A SERVED order cannot change
                // its guest count.
                var diningOrderId =
                    await con.ExecuteScalarAsync<long?>(@"
SELECT TOP 1 DiningOrderId
FROM POSDiningOrders
WHERE CompanyId = @CompanyId
AND TableId = @TableId
AND OrderStatus IN ('OPEN', 'HOLD', 'KITCHEN', 'COOKING', 'READY')
ORDER BY DiningOrderId DESC
",
                        new
                        {
                            CompanyId = companyId,
                            TableId = TableId
                        },
                        tran);

                if (diningOrderId == null)
                {
                    TempData["Error"]
                        = "No editable dining order found.";

                    tran.Rollback();

                    return RedirectToPage(new
                    {
                        tableId = TableId
                    });
                }

                // Repeats the company, table and status filters, so the update only applies while
                // the order is still editable.
                await con.ExecuteAsync(@"
UPDATE POSDiningOrders
SET GuestCount = @GuestCount
WHERE DiningOrderId = @DiningOrderId
AND CompanyId = @CompanyId
AND TableId = @TableId
AND OrderStatus IN ('OPEN', 'HOLD', 'KITCHEN', 'COOKING', 'READY')
",
                    new
                    {
                        GuestCount = NewGuestCount,
                        DiningOrderId = diningOrderId,
                        CompanyId = companyId,
                        TableId = TableId
                    },
                    tran);

                tran.Commit();

                return RedirectToPage(new
                {
                    tableId = TableId
                });
            }
            catch
            {
                tran.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Adds one unit of ItemId to the table's newest editable order. It adds a new line or
        /// increases an existing one, then recomputes the header totals.
        /// </summary>
        public async Task<IActionResult> OnPostAddItemAsync()
        {
            int? companyId =
                HttpContext.Session.GetInt32("CompanyId");

            using var con =
                new SqlConnection(Connection);

            await con.OpenAsync();
            using var tran = con.BeginTransaction();

            try
            {
                // Finds the POSId of the newest order in an editable state.
                var posId =
                    await con.ExecuteScalarAsync<long?>(@"
SELECT TOP 1 POSId
FROM POSDiningOrders
WHERE CompanyId = @CompanyId
AND TableId = @TableId
AND OrderStatus IN
(
    'OPEN',
    'HOLD',
    'KITCHEN',
    'COOKING',
    'READY'
)
ORDER BY DiningOrderId DESC
",
                        new
                        {
                            CompanyId = companyId,
                            TableId = TableId
                        }, tran);

                // Unlike the other handlers, this throws instead of setting TempData. The catch
                // block rolls back and rethrows.
                if (posId == null)
                    throw new Exception("No open POS found for this table.");

                // QueryFirstAsync throws when the item does not belong to the company. That throw
                // also ends in the catch block's rollback.
                var item = await con.QueryFirstAsync(@"
SELECT
ItemId,
DefaultPrice,
TaxPercent,
DiscountPercent

FROM Items

WHERE CompanyId=@CompanyId
AND ItemId=@ItemId
",
                new
                {
                    ItemId = ItemId,
                    CompanyId = companyId
                },
                tran);

                // Each item has at most one line per POS, so adding the same item twice gives one
                // line with Qty 2.
                var existing =
                    await con.ExecuteScalarAsync<long?>(@"
SELECT POSLineId
FROM POSLines
WHERE POSId=@POSId
AND ItemId=@ItemId
",
                        new
                        {
                            POSId = posId,
                            ItemId = ItemId
                        }, tran);

                if (existing == null)
                {
                    // A new line starts at Qty 1 with LineTotal equal to the unit price. Tax and
                    // discount percents are copied from the item so later totals use the values at
                    // the time of adding.
                    await con.ExecuteAsync(@"
INSERT INTO POSLines
(
    POSId,
    ItemId,
    Qty,
    UnitPrice,
    TaxPercent,
    DiscountPercent,
    LineTotal,
    Remarks,
    KitchenSent
)
VALUES
(
    @POSId,
    @ItemId,
    1,
    @Price,
    @Tax,
    @Discount,
    @Price,
    '',
    0
)
",
                        new
                        {
                            POSId = posId,
                            ItemId = ItemId,
                            Price = item.DefaultPrice,
                            Tax = item.TaxPercent,
                            Discount = item.DiscountPercent
                        },
                        tran);
                }
                else
                {
                    // SQL evaluates every SET expression against the pre-update row. Example: Qty
                    // 2 at UnitPrice 10 becomes Qty 3 with LineTotal 10 × 3 = 30. The stored
                    // UnitPrice is used, not the item's current DefaultPrice.
                    await con.ExecuteAsync(@"
UPDATE POSLines
SET
    Qty = Qty + 1,
  LineTotal = UnitPrice * (Qty + 1)
WHERE POSLineId=@POSLineId
",
new
{
    POSLineId = existing
},
tran);
                }

                // Recomputes the header totals inside the same transaction, so lines and totals
                // commit together.
                await UpdatePOSTotals(
        con,
        tran,
        posId.Value);

                tran.Commit();

                return RedirectToPage(new
                {
                    tableId = TableId
                });
            }
            catch
            {
                tran.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Adds one unit to an existing line, but only while its order is OPEN, HOLD, KITCHEN,
        /// COOKING or READY.
        /// </summary>
        public async Task<IActionResult> OnPostIncreaseQtyAsync(
    long posLineId)
        {
            int? companyId =
                HttpContext.Session.GetInt32(
                    "CompanyId");

            using var con =
                new SqlConnection(Connection);

            await con.OpenAsync();

            using var tran =
                con.BeginTransaction();

            try
            {
                // Reaches the order status by joining line to header to dining order, limited to
                // the session company.
                var orderStatus =
                    await con.ExecuteScalarAsync<string>(@"
SELECT TOP 1 DO.OrderStatus
FROM POSLines PL
INNER JOIN POSHeaders PH
    ON PL.POSId = PH.POSId
INNER JOIN POSDiningOrders DO
    ON PH.POSId = DO.POSId
WHERE PL.POSLineId = @POSLineId
AND DO.CompanyId = @CompanyId
",
                        new
                        {
                            POSLineId = posLineId,
                            CompanyId = companyId
                        },
                        tran);

                // A null status, meaning the line was not found or belongs to another company,
                // fails every comparison and also takes this error path.
                if (orderStatus != "OPEN" &&
                    orderStatus != "HOLD" &&
                    orderStatus != "KITCHEN" &&
                    orderStatus != "COOKING" &&
                    orderStatus != "READY")
                {
                    TempData["Error"] =
                        "This order cannot be modified in its current status.";

                    tran.Rollback();

                    return RedirectToPage(new
                    {
                        tableId = TableId
                    });
                }

                await con.ExecuteAsync(@"
UPDATE POSLines
SET
    Qty = Qty + 1,
    LineTotal = UnitPrice * (Qty + 1)
WHERE POSLineId = @POSLineId
",
                    new
                    {
                        POSLineId = posLineId
                    },
                    tran);

                // Reads the POSId from the line so totals are rebuilt for the header that owns it.
                var posId =
                    await con.ExecuteScalarAsync<long>(@"
SELECT POSId
FROM POSLines
WHERE POSLineId = @POSLineId
",
                        new
                        {
                            POSLineId = posLineId
                        },
                        tran);

                await UpdatePOSTotals(
                    con,
                    tran,
                    posId);

                tran.Commit();

                return RedirectToPage(new
                {
                    tableId = TableId
                });
            }
            catch
            {
                tran.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Removes one unit from a line, and deletes the line when it reaches zero. The allowed
        /// statuses leave out READY, so a READY order can be increased here but not decreased.
        /// </summary>
        public async Task<IActionResult> OnPostDecreaseQtyAsync(
    long posLineId)
        {
            int? companyId =
                HttpContext.Session.GetInt32("CompanyId");

            using var con =
                new SqlConnection(Connection);

            await con.OpenAsync();

            using var tran =
                con.BeginTransaction();

            try
            {
                var orderStatus =
                    await con.ExecuteScalarAsync<string>(@"
SELECT TOP 1 DO.OrderStatus
FROM POSLines PL
INNER JOIN POSHeaders PH
    ON PL.POSId = PH.POSId
INNER JOIN POSDiningOrders DO
    ON PH.POSId = DO.POSId
WHERE PL.POSLineId = @POSLineId
AND DO.CompanyId = @CompanyId
",
                        new
                        {
                            POSLineId = posLineId,
                            CompanyId = companyId
                        },
                        tran);

                if (orderStatus != "OPEN" &&
                    orderStatus != "HOLD" &&
                    orderStatus != "KITCHEN" &&
                    orderStatus != "COOKING")
                {
                    TempData["Error"] =
                        "This order cannot be modified in its current status.";

                    tran.Rollback();

                    return RedirectToPage(new
                    {
                        tableId = TableId
                    });
                }

                // The line is read before any change so its POSId is still known if the line is
                // later deleted.
                var line = await con.QueryFirstOrDefaultAsync<dynamic>(@"
SELECT
    POSId,
    Qty,
    UnitPrice
FROM POSLines
WHERE POSLineId = @POSLineId
",
    new
    {
        POSLineId = posLineId
    },
    tran);

                // A missing line rolls back and returns silently, without an error message.
                if (line == null)
{
    tran.Rollback();

    return RedirectToPage(new
    {
        tableId = TableId
    });
}

                // Qty 1 or less deletes the line, so no zero-quantity line is kept. Example: Qty 3
                // at UnitPrice 5 becomes Qty 2 with LineTotal 10.
                if (line.Qty <= 1)
                {
                    await con.ExecuteAsync(@"
DELETE FROM POSLines
WHERE POSLineId = @POSLineId
",
                        new
                        {
                            POSLineId = posLineId
                        },
                        tran);
                }
                else
                {
                    await con.ExecuteAsync(@"
UPDATE POSLines
SET
    Qty = Qty - 1,
    LineTotal = (Qty - 1) * UnitPrice
WHERE POSLineId = @POSLineId
",
                        new
                        {
                            POSLineId = posLineId
                        },
                        tran);
                }
// Uses the POSId read before the delete, since the line row may no longer exist.
await UpdatePOSTotals(con, tran, (long)line.POSId);

tran.Commit();

                return RedirectToPage(new
                {
                    tableId = TableId
                });
            }
            catch
            {
                tran.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Parks the table's OPEN order. Header, dining order and table all change to hold status
        /// in one transaction, and the user is sent back to the tables list.
        /// </summary>
        public async Task<IActionResult> OnPostHoldOrderAsync()
        {
            int? companyId =
                HttpContext.Session.GetInt32("CompanyId");

            using var con =
                new SqlConnection(Connection);

            await con.OpenAsync();

            using var tran =
                con.BeginTransaction();

            try
            {
                // Only an OPEN order can be held. With none, the handler rolls back and reloads
                // the page without a message.
                var pos =
                    await con.QueryFirstOrDefaultAsync<dynamic>(@"
SELECT TOP 1
    POSId
FROM POSDiningOrders
WHERE CompanyId=@CompanyId
AND TableId=@TableId
AND OrderStatus='OPEN'
",
                        new
                        {
                            CompanyId = companyId,
                            TableId = TableId
                        },
                        tran);

                if (pos == null)
                {
                    tran.Rollback();

                    return RedirectToPage(new
                    {
                        tableId = TableId
                    });
                }

                long posId = (long)pos.POSId;

                await con.ExecuteAsync(@"
UPDATE POSHeaders
SET Status='HOLD'
WHERE POSId=@POSId
",
                    new
                    {
                        POSId = posId
                    },
                    tran);

                // Updates every dining order linked to this POSId. StartOrder links exactly one
                // order to each header.
                await con.ExecuteAsync(@"
UPDATE POSDiningOrders
SET OrderStatus='HOLD'
WHERE POSId=@POSId
",
                    new
                    {
                        POSId = posId
                    },
                    tran);

                await con.ExecuteAsync(@"

UPDATE RestaurantTables
SET Status='Hold'
WHERE TableId=@TableId

",
                    new
                    {
                        TableId = TableId
                    },
                    tran);

                tran.Commit();

                return RedirectToPage("/Restaurant/Tables/Index");
            }
            catch
            {
                tran.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Sends the newest OPEN or HOLD order to the kitchen. It assigns a free chef and sets the
        /// order to COOKING when one exists, and otherwise queues it as KITCHEN with no chef.
        /// </summary>
        public async Task<IActionResult> OnPostSendToKitchenAsync()
        {
            int? companyId =
                HttpContext.Session.GetInt32("CompanyId");

            using var con =
                new SqlConnection(Connection);

            await con.OpenAsync();

            using var tran =
                con.BeginTransaction();

            try
            {
                // UPDLOCK with ROWLOCK holds the order row until commit, so two simultaneous sends
                // for the same table run one after the other.
                var order = await con.QueryFirstOrDefaultAsync(@"
SELECT TOP 1
    DiningOrderId,
    POSId
FROM POSDiningOrders WITH (UPDLOCK, ROWLOCK)
WHERE CompanyId = @CompanyId
AND TableId = @TableId
AND OrderStatus IN ('OPEN', 'HOLD')
ORDER BY DiningOrderId DESC
",
                    new
                    {
                        CompanyId = companyId,
                        TableId = TableId
                    }, tran);

                if (order == null)
                {
                    TempData["Error"] = "No open order found for this table.";
                    tran.Rollback();

                    return RedirectToPage(new
                    {
                        tableId = TableId
                    });
                }

                // Counts only lines with a positive quantity. An order with no lines cannot be
                // sent.
                int itemCount = await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM POSLines
WHERE POSId = @POSId
AND Qty > 0
",
                    new
                    {
                        POSId = (long)order.POSId
                    }, tran);

                if (itemCount == 0)
                {
                    TempData["Error"] =
                        "Please add at least one item before sending the order to kitchen.";

                    tran.Rollback();

                    return RedirectToPage(new
                    {
                        tableId = TableId
                    });
                }

                // Picks the first ACTIVE chef by name who has no COOKING order. Example: if chef A
                // is cooking and chef B is not, B is chosen. The update locks on the COOKING rows
                // it reads keep them from changing while this choice commits.
                var freeChefId =
    await con.ExecuteScalarAsync<long?>(@"
SELECT TOP 1
    U.UserId
FROM Users U
WHERE U.CompanyId = @CompanyId
AND U.Role = 'CHEF'
AND U.Status = 'ACTIVE'
AND NOT EXISTS
(
    SELECT 1
    FROM POSDiningOrders DO WITH (UPDLOCK, ROWLOCK)
    WHERE DO.CompanyId = @CompanyId
    AND DO.ChefUserId = U.UserId
    AND DO.OrderStatus = 'COOKING'
)
ORDER BY U.FullName
",
        new
        {
            CompanyId = companyId
        },
        tran);

                // A chef was found, so the order and header both become COOKING, with that chef
                // recorded on the order.
                if (freeChefId != null)
                {
                    await con.ExecuteAsync(@"
UPDATE POSDiningOrders
SET
    ChefUserId = @ChefUserId,
    OrderStatus = 'COOKING'
WHERE DiningOrderId = @DiningOrderId
",
                        new
                        {
                            ChefUserId = freeChefId,
                            DiningOrderId = (long)order.DiningOrderId
                        }, tran);

                    await con.ExecuteAsync(@"
UPDATE POSHeaders
SET Status = 'COOKING'
WHERE POSId = @POSId
",
                        new
                        {
                            POSId = (long)order.POSId
                        }, tran);

                    tran.Commit();

                    return RedirectToPage("/Restaurant/Orders/Index");
                }

                // No chef is free, so the order waits as KITCHEN. ChefUserId is cleared so the
                // order is not counted as any chef's work.
                await con.ExecuteAsync(@"
UPDATE POSDiningOrders
SET
    ChefUserId = NULL,
    OrderStatus = 'KITCHEN'
WHERE DiningOrderId = @DiningOrderId
",
                    new
                    {
                        DiningOrderId = (long)order.DiningOrderId
                    }, tran);

                await con.ExecuteAsync(@"
UPDATE POSHeaders
SET Status = 'KITCHEN'
WHERE POSId = @POSId
",
                    new
                    {
                        POSId = (long)order.POSId
                    }, tran);

                tran.Commit();

                TempData["Info"] = "Order sent to kitchen. All chefs are currently busy. The order is waiting for the next available chef.";

                return RedirectToPage("/Restaurant/Orders/Index");
            }
            catch
            {
                tran.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Marks the table's READY order as SERVED on both the order and the header. The table
        /// status is not changed here.
        /// </summary>
        public async Task<IActionResult> OnPostServeAsync()
        {
            int? companyId =
                HttpContext.Session.GetInt32("CompanyId");

            using var con =
                new SqlConnection(Connection);

            await con.OpenAsync();

            using var tran =
                con.BeginTransaction();

            try
            {
                // Only a READY order can be served. With none, the handler returns silently.
                var order =
                    await con.QueryFirstOrDefaultAsync(@"

SELECT TOP 1
    DiningOrderId,
    POSId
FROM POSDiningOrders
WHERE CompanyId=@CompanyId
AND TableId=@TableId
AND OrderStatus='READY'

",
                        new
                        {
                            CompanyId = companyId,
                            TableId = TableId
                        }, tran);

                if (order == null)
                {
                    tran.Rollback();

                    return RedirectToPage(new
                    {
                        tableId = TableId
                    });
                }

                await con.ExecuteAsync(@"

UPDATE POSDiningOrders
SET OrderStatus='SERVED'
WHERE DiningOrderId=@DiningOrderId

",
                    new
                    {
                        DiningOrderId =
                        (long)order.DiningOrderId
                    }, tran);

                await con.ExecuteAsync(@"

UPDATE POSHeaders
SET Status='SERVED'
WHERE POSId=@POSId

",
                    new
                    {
                        POSId =
                        (long)order.POSId
                    }, tran);

                tran.Commit();

                return RedirectToPage(new
                {
                    tableId = TableId
                });
            }
            catch
            {
                tran.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Read-only handoff to payment, so no transaction is used. It finds the newest SERVED
        /// header for the table and passes its POSId to the payment page.
        /// </summary>
        public async Task<IActionResult> OnPostCheckoutAsync()
        {
            int? companyId =
                HttpContext.Session.GetInt32("CompanyId");

            using var con =
                new SqlConnection(Connection);

            var posId =
                await con.ExecuteScalarAsync<long?>(@"

SELECT TOP 1
    POSId
FROM POSHeaders
WHERE CompanyId = @CompanyId
AND TableId = @TableId
AND Status = 'SERVED'
ORDER BY POSId DESC

",
                    new
                    {
                        CompanyId = companyId,
                        TableId = TableId
                    });

            // With no SERVED header, the page just reloads.
            if (posId == null)
            {
                return RedirectToPage(new
                {
                    tableId = TableId
                });
            }

            return RedirectToPage("/Restaurant/Payment/Index",
                new
                {
                    posId = posId.Value
                });
        }

        /// <summary>
        /// Cancels the table's newest order in any state from OPEN to READY and sets the table back
        /// to Available. Stricter rules apply as the order gets closer to being served.
        /// </summary>
        public async Task<IActionResult> OnPostCancelOrderAsync(
    string CancellationReason)
        {
            int? companyId =
                HttpContext.Session.GetInt32("CompanyId");

            using var con =
                new SqlConnection(Connection);

            await con.OpenAsync();
            using var tran =
                con.BeginTransaction();

            try
            {
                var pos =
                    await con.QueryFirstOrDefaultAsync<dynamic>(@"
SELECT TOP 1
    POSId,
    DiningOrderId,
    OrderStatus
FROM POSDiningOrders
WHERE CompanyId = @CompanyId
AND TableId = @TableId
AND OrderStatus IN
(
    'OPEN',
    'HOLD',
    'KITCHEN',
    'COOKING',
    'READY'
)
ORDER BY DiningOrderId DESC
",
                        new
                        {
                            CompanyId = companyId,
                            TableId = TableId
                        },
                        tran);

                if (pos == null)
                {
                    tran.Rollback();

                    return RedirectToPage(new
                    {
                        tableId = TableId
                    });
                }

                string status = (string)pos.OrderStatus;

                // Once an order has reached the kitchen, a non-blank reason must be posted. OPEN
                // and HOLD orders cancel without one.
                if (status == "KITCHEN" ||
                    status == "COOKING" ||
                    status == "READY")
                {
                    if (string.IsNullOrWhiteSpace(CancellationReason))
                    {
                        TempData["Error"]
                            =
                            "Cancellation reason is required for this order.";

                        tran.Rollback();

                        return RedirectToPage(new
                        {
                            tableId = TableId
                        });
                    }
                }

                // Cancelling a READY order also needs the logged-in user's own role to be MANAGER
                // or ADMIN.
                if (status == "READY")
                {
                    int? loginUserId =
    HttpContext.Session.GetInt32("UserId");

                    if (loginUserId == null)
                    {
                        TempData["Error"]
                            = "User session expired. Please login again.";

                        tran.Rollback();
                        return RedirectToPage(new { tableId = TableId });
                    }

                    // The role is read fresh from Users for the session user, limited to the same
                    // company and to ACTIVE status.
                    var loginRole =
                        await con.ExecuteScalarAsync<string>(@"
SELECT TOP 1 Role
FROM Users
WHERE UserId = @UserId
AND CompanyId = @CompanyId
AND Status = 'ACTIVE'
",
                            new
                            {
                                UserId = loginUserId.Value,
                                CompanyId = companyId
                            },
                            tran);

                    // A null role, meaning the user is inactive or not found, is rejected as well.
                    if (loginRole != "MANAGER" &&
                        loginRole != "ADMIN")
                    {
                        TempData["Error"]
                            =
                            "Only Manager or Admin can approve voiding a READY order.";

                        tran.Rollback();

                        return RedirectToPage(new
                        {
                            tableId = TableId
                        });
                    }
                }

                // The header, dining order and table are changed together, so a failure partway
                // through leaves all three unchanged.
                await con.ExecuteAsync(@"
UPDATE POSHeaders
SET Status = 'CANCELLED'
WHERE POSId = @POSId
",
                    new
                    {
                        POSId =
                            (long)pos.POSId
                    }, tran);

                await con.ExecuteAsync(@"
UPDATE POSDiningOrders
SET OrderStatus = 'CANCELLED'
WHERE DiningOrderId = @DiningOrderId
",
                    new
                    {
                        DiningOrderId =
                            (long)pos.DiningOrderId
                    }, tran);

                await con.ExecuteAsync(@"
UPDATE RestaurantTables
SET Status = 'Available'
WHERE TableId = @TableId
",
                    new
                    {
                        TableId = TableId
                    }, tran);

                tran.Commit();

                return RedirectToPage("/Restaurant/Tables/Index");
            }
            catch
            {
                tran.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Rebuilds a header's SubTotal, TaxAmount, DiscountAmount and GrandTotal from its lines.
        /// It must be given the caller's open transaction so it sees that transaction's uncommitted
        /// line changes.
        /// </summary>
        private async Task UpdatePOSTotals(
    SqlConnection con,
    SqlTransaction tran,
    long posId)
        {
            // The aggregate in CROSS APPLY always returns exactly one row, and ISNULL turns the
            // NULL SUM of zero lines into 0, so an empty order resets to zeros. Example: one line
            // with Qty 2, UnitPrice 10, TaxPercent 5 and DiscountPercent 10 gives SubTotal 20, Tax
            // 1, Discount 2 and GrandTotal 19.
            await con.ExecuteAsync(@"

UPDATE PH
SET
    SubTotal = X.SubTotal,
    TaxAmount = X.Tax,
    DiscountAmount = X.Discount,
    GrandTotal = X.SubTotal + X.Tax - X.Discount

FROM POSHeaders PH

CROSS APPLY
(
    SELECT
        ISNULL(SUM(Qty * UnitPrice),0) AS SubTotal,
        ISNULL(SUM(Qty * UnitPrice * TaxPercent / 100),0) AS Tax,
        ISNULL(SUM(Qty * UnitPrice * DiscountPercent / 100),0) AS Discount

    FROM POSLines
    WHERE POSId = @POSId

) X

WHERE PH.POSId = @POSId;

",
        new
        {
            POSId = posId
        },
        tran);
        }
    }
}
