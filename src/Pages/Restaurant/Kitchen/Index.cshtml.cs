/*
 * Runs a kitchen board for the company whose id is held in session. The GET handler lists orders
 * that are in KITCHEN, COOKING or READY state, along with their item lines. Four POST handlers
 * each move one order forward. Starting to cook gives a KITCHEN order to a free chef. Marking it
 * READY frees that chef and at once hands them the oldest unassigned KITCHEN order. Take-away and
 * delivery orders then go from READY to COMPLETED. Each POST changes POSDiningOrders and
 * POSHeaders in one transaction, stores its outcome in TempData["KitchenMessage"] and redirects
 * back, so the message shows on the next GET.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Restaurant.Kitchen
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;

        /// <summary>
        /// Filled by OnGetAsync, with each order's Items list loaded by a separate query.
        /// </summary>
        public List<KitchenOrderVM> Orders { get; set; } = new();

        public IndexModel(IConfiguration config)
        {
            _config = config;
        }

        /// <summary>
        /// Read from configuration on every access; each handler builds its own connections from
        /// it.
        /// </summary>
        private string Connection =>
            _config.GetConnectionString("B2BDB");

        public async Task<IActionResult> OnGetAsync()
        {
            // Every handler starts with this check, because all queries are scoped by CompanyId
            // and cannot run without it.
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            using SqlConnection con = new(Connection);

            // The CASE gives take-away and delivery orders a text label in place of a table
            // number; a dine-in order with no matching table gets an empty string. The sort ranks
            // status first and opening time second. A KITCHEN order opened later therefore still
            // lists above a COOKING order opened earlier.
            string sql = @"

SELECT
    PH.POSId,
    PH.POSNumber,
   CASE
    WHEN DO.OrderType = 'TAKEAWAY'
        THEN 'Take Away'
    WHEN DO.OrderType = 'DELIVERY'
        THEN 'Delivery'
    ELSE ISNULL(RT.TableNumber, '')
END AS TableNumber,
    DO.GuestCount,

    U.FullName AS WaiterName,

  DO.ChefUserId,

ISNULL(CHEF.FullName, '') AS ChefName,

DO.OrderStatus,
DO.OrderType,
DO.OpenedAt

FROM POSHeaders PH

INNER JOIN POSDiningOrders DO
    ON PH.POSId = DO.POSId

LEFT JOIN RestaurantTables RT
    ON DO.TableId = RT.TableId

LEFT JOIN Users U
    ON DO.WaiterUserId = U.UserId

LEFT JOIN Users CHEF
    ON DO.ChefUserId  = CHEF.UserId

WHERE
    PH.CompanyId = @CompanyId

AND DO.OrderStatus IN
(
    'KITCHEN',
    'COOKING',
    'READY'
)

ORDER BY
    CASE
        WHEN DO.OrderStatus = 'KITCHEN' THEN 0
        WHEN DO.OrderStatus = 'COOKING' THEN 1
        WHEN DO.OrderStatus = 'READY' THEN 2
        ELSE 3
    END,
    DO.OpenedAt

";

            // The connection is never opened here, so Dapper opens and closes it around each
            // query.
            var orders = await con.QueryAsync<KitchenOrderVM>(
                sql,
                new { CompanyId = companyId.Value }
            );

            Orders = orders.ToList();

            // One item query runs per order, so loading N orders takes N + 1 round trips.
            foreach (var order in Orders)
            {
                // The inner join drops any line whose ItemId has no row in Items.
                string itemSql = @"

SELECT
    I.ItemName,
    PL.Qty

FROM POSLines PL

INNER JOIN Items I
    ON PL.ItemId = I.ItemId

WHERE
    PL.POSId = @POSId

ORDER BY
    I.ItemName

";

                var items = await con.QueryAsync<KitchenItemVM>(
                    itemSql,
                    new { POSId = order.POSId }
                );

                order.Items = items.ToList();
            }

            return Page();
        }


    /// <summary>
    /// Moves one order from KITCHEN to COOKING and assigns it a chef. The chef lookup and the
    /// guarded update share a transaction, so a failure in either leaves both tables unchanged.
    /// </summary>
    public async Task<IActionResult> OnPostStartCookingAsync(long posId)
{
    var companyId = HttpContext.Session.GetInt32("CompanyId");

    if (companyId == null)
    {
        return RedirectToPage("/Login");
    }

    await using SqlConnection con = new(Connection);

    await con.OpenAsync();

    await using var transaction = await con.BeginTransactionAsync();

    try
    {
        // Picks the active CHEF of this company with the lowest UserId who holds no COOKING order.
        // For example, with chefs 4 and 7 where 4 is already cooking, chef 7 is returned.
        string findChefSql = @"

SELECT TOP 1
    C.UserId

FROM Users C

WHERE
    C.CompanyId = @CompanyId

  AND C.Role = 'CHEF'

AND C.Status = 'ACTIVE'

AND NOT EXISTS
    (
        SELECT 1

        FROM POSDiningOrders D

        WHERE
D.ChefUserId = C.UserId

            AND D.OrderStatus = 'COOKING'
    )

ORDER BY
    C.UserId

";

        long? chefUserId =
            await con.ExecuteScalarAsync<long?>(
                findChefSql,
                new
                {
                    CompanyId = companyId.Value
                },
                transaction: transaction
            );

        // No free chef: the order stays in KITCHEN with no chef, and OnPostReadyAsync can pick it
        // up later when a chef finishes.
        if (chefUserId == null)
        {
            await transaction.RollbackAsync();

            TempData["KitchenMessage"] =
                "Both chefs are currently busy. Order is waiting for a free chef.";

            return RedirectToPage();
        }

        // The OrderStatus = 'KITCHEN' guard keeps two concurrent clicks from both assigning a
        // chef. The EXISTS clause keeps an order from another company from being touched.
        string sql = @"

UPDATE POSDiningOrders

SET
    ChefUserId  = @ChefUserId,
    OrderStatus = 'COOKING'

WHERE
    POSId = @POSId

    AND OrderStatus = 'KITCHEN'

    AND EXISTS
    (
        SELECT 1

        FROM POSHeaders PH

        WHERE
            PH.POSId = POSDiningOrders.POSId

            AND PH.CompanyId = @CompanyId
    )

";

        int rows = await con.ExecuteAsync(
            sql,
            new
            {
                POSId = posId,
                ChefUserId = chefUserId.Value,
                CompanyId = companyId.Value
            },
            transaction: transaction
        );

        // Zero rows covers three cases: the order was already moved, it does not exist, or it
        // belongs to another company. All three get the same message.
        if (rows == 0)
        {
            await transaction.RollbackAsync();

            TempData["KitchenMessage"] =
                "This order has already been assigned.";

            return RedirectToPage();
        }

        // Moves the ticket with its dining order, as every other transition does.
        await con.ExecuteAsync(
            "UPDATE POSHeaders SET Status = 'COOKING' WHERE POSId = @POSId AND CompanyId = @CompanyId",
            new { POSId = posId, CompanyId = companyId.Value },
            transaction: transaction);

        // The commit happens before the chef's name is read, so the status change is saved even if
        // the name lookup fails.
        await transaction.CommitAsync();

        // A second connection is used because the first one's transaction has already been
        // committed. If the user row is gone, chefName is null and the message simply shows no
        // name.
        using (var messageCon = new SqlConnection(Connection))
        {
            string chefName =
                await messageCon.ExecuteScalarAsync<string>(

                    @"

SELECT FullName

FROM Users

WHERE
    UserId = @UserId

",

                    new
                    {
                        UserId = chefUserId.Value
                    }
                );

            TempData["KitchenMessage"] =
                "Order assigned to " + chefName + " and cooking started.";

            return RedirectToPage();
        }
    }
    catch
    {
        // Any failure inside the try undoes every change made so far, and the exception is passed
        // on to the framework.
        await transaction.RollbackAsync();
        throw;
    }
}


    /// <summary>
    /// Moves a COOKING order to READY. If it had a chef, that same chef is immediately given the
    /// oldest waiting KITCHEN order, all in one transaction.
    /// </summary>
    public async Task<IActionResult> OnPostReadyAsync(long posId)
{
    var companyId = HttpContext.Session.GetInt32("CompanyId");

    if (companyId == null)
    {
        return RedirectToPage("/Login");
    }

    await using SqlConnection con = new(Connection);

    await con.OpenAsync();

    await using var transaction = await con.BeginTransactionAsync();

    try
    {
   // This validation confirms the order belongs to the session's company. The update statements
   // below filter only by POSId, so they rely on this check.
   string validateSql = @"

SELECT
    DO.POSId,
    DO.ChefUserId
FROM POSDiningOrders DO
INNER JOIN POSHeaders PH
    ON PH.POSId = DO.POSId
WHERE
    DO.POSId = @POSId
    AND PH.CompanyId = @CompanyId
    AND DO.OrderStatus = 'COOKING'

";

// QuerySingleOrDefaultAsync returns null when no row matches and throws if more than one does; an
// exception here is rolled back by the catch.
var validateOrder =
    await con.QuerySingleOrDefaultAsync(
        validateSql,
        new
        {
            POSId = posId,
            CompanyId = companyId.Value
        },
        transaction: transaction
    );

if (validateOrder == null)
{
    await transaction.RollbackAsync();

    TempData["KitchenMessage"] =
        "Order is no longer in COOKING status.";

    return RedirectToPage();
}

// Read from the dynamic row before any update, so the chef is still known after the order leaves
// COOKING.
long? chefUserId = validateOrder.ChefUserId;

// The COOKING guard is repeated here even though validation already checked it.
string updateSql = @"

UPDATE POSDiningOrders

SET
    OrderStatus = 'READY'

WHERE
    POSId = @POSId

    AND OrderStatus = 'COOKING'

";

        await con.ExecuteAsync(
            updateSql,
            new
            {
                POSId = posId
            },
            transaction: transaction
        );

        string updateHeaderSql = @"

UPDATE POSHeaders

SET
    Status = 'READY'

WHERE
    POSId = @POSId

";

        await con.ExecuteAsync(
            updateHeaderSql,
            new
            {
                POSId = posId
            },
            transaction: transaction
        );

        // A null chef means nobody is freed, so no waiting order is pulled.
        if (chefUserId != null)
        {
// This selects only orders with no chef, which are the ones OnPostStartCookingAsync left waiting.
// Ties on OpenedAt are broken by the lower POSId, so the pick is deterministic.
string nextOrderSql = @"

SELECT TOP 1
    DO.POSId

FROM POSDiningOrders DO

INNER JOIN POSHeaders PH
    ON PH.POSId = DO.POSId

WHERE
    PH.CompanyId = @CompanyId

    AND DO.OrderStatus = 'KITCHEN'

    AND DO.ChefUserId  IS NULL

ORDER BY
    DO.OpenedAt ASC,
    DO.POSId ASC

";

var waitingOrder =
    await con.QuerySingleOrDefaultAsync(
        nextOrderSql,
        new
        {
            CompanyId = companyId.Value
        },
        transaction: transaction
    );
  
            if (waitingOrder != null)
            {
                string assignNextSql = @"

UPDATE POSDiningOrders

SET
    ChefUserId  = @ChefUserId,
    OrderStatus = 'COOKING'

WHERE
    POSId = @POSId

    AND OrderStatus = 'KITCHEN'

    AND ChefUserId  IS NULL

";

  // The cast is needed because waitingOrder is dynamic and the anonymous parameter needs a
  // concrete type. The KITCHEN and null-chef guards make this a no-op if the order was assigned
  // meanwhile, but the header below is still set to COOKING.
  await con.ExecuteAsync(
    assignNextSql,
    new
    {
        POSId = (long)waitingOrder.POSId,
        ChefUserId = chefUserId.Value
    },
    transaction: transaction
);

                
                string updateNextHeaderSql = @"

UPDATE POSHeaders

SET
    Status = 'COOKING'

WHERE
    POSId = @POSId

";

    await con.ExecuteAsync(
    updateNextHeaderSql,
    new
    {
        POSId = (long)waitingOrder.POSId
    },
    transaction: transaction
);

                // This read runs inside the transaction because the connection has an open
                // transaction.
                string chefName =
                    await con.ExecuteScalarAsync<string>(

                        @"

SELECT FullName

FROM Users

WHERE UserId = @UserId

",

                        new
                        {
                            UserId = chefUserId.Value
                        },
                        transaction: transaction
                    );

                // The message is set before the commit. If the commit throws, the exception is
                // passed on instead of redirecting.
                TempData["KitchenMessage"] =
                    "Order marked READY. " + chefName + " started the next waiting order.";
            }
            else
            {
                TempData["KitchenMessage"] =
                    "Order marked READY. Chef is now available.";
            }
        }
        else
        {
            TempData["KitchenMessage"] =
                "Order marked READY.";
        }

        await transaction.CommitAsync();

        return RedirectToPage();
    }
    catch
    {
        await transaction.RollbackAsync();
        throw;
    }
}

    /// <summary>
    /// Closes out a take-away order. It succeeds only when the order belongs to this company, is of
    /// type TAKEAWAY and is READY; otherwise it rolls back with a message.
    /// </summary>
    public async Task<IActionResult> OnPostCollectAsync(long posId)
{
    var companyId = HttpContext.Session.GetInt32("CompanyId");

    if (companyId == null)
    {
        return RedirectToPage("/Login");
    }

    await using SqlConnection con = new(Connection);

    await con.OpenAsync();

    await using var transaction = await con.BeginTransactionAsync();

    try
    {
        string validateSql = @"

SELECT
    DO.POSId,
    DO.OrderType,
    DO.OrderStatus

FROM POSDiningOrders DO

INNER JOIN POSHeaders PH
    ON PH.POSId = DO.POSId

WHERE
    DO.POSId = @POSId
    AND PH.CompanyId = @CompanyId
    AND DO.OrderType = 'TAKEAWAY'
    AND DO.OrderStatus = 'READY'

";

        var validateOrder =
            await con.QuerySingleOrDefaultAsync(
                validateSql,
                new
                {
                    POSId = posId,
                    CompanyId = companyId.Value
                },
                transaction: transaction
            );

        if (validateOrder == null)
        {
            await transaction.RollbackAsync();

            TempData["KitchenMessage"] =
                "Take Away order is not READY.";

            return RedirectToPage();
        }

        // COMPLETED is outside the statuses OnGetAsync lists, so the order drops off the board
        // after the redirect.
        string updateDiningOrderSql = @"

UPDATE POSDiningOrders

SET
    OrderStatus = 'COMPLETED'

WHERE
    POSId = @POSId
    AND OrderStatus = 'READY'

";

        await con.ExecuteAsync(
            updateDiningOrderSql,
            new
            {
                POSId = posId
            },
            transaction: transaction
        );

        string updatePosHeaderSql = @"

UPDATE POSHeaders

SET
    Status = 'COMPLETED'

WHERE
    POSId = @POSId
    AND CompanyId = @CompanyId

";

        await con.ExecuteAsync(
            updatePosHeaderSql,
            new
            {
                POSId = posId,
                CompanyId = companyId.Value
            },
            transaction: transaction
        );

        await transaction.CommitAsync();

        TempData["KitchenMessage"] =
            "Take Away order collected successfully.";

        return RedirectToPage();
    }
    catch
    {
        await transaction.RollbackAsync();
        throw;
    }
}

    /// <summary>
    /// Works the same way as OnPostCollectAsync, but accepts only DELIVERY orders. Both set the
    /// dining order and its header to COMPLETED together.
    /// </summary>
    public async Task<IActionResult> OnPostDeliveredAsync(long posId)
{
    var companyId = HttpContext.Session.GetInt32("CompanyId");

    if (companyId == null)
    {
        return RedirectToPage("/Login");
    }

    await using SqlConnection con = new(Connection);

    await con.OpenAsync();

    await using var transaction = await con.BeginTransactionAsync();

    try
    {
        string validateSql = @"

SELECT
    DO.POSId,
    DO.OrderType,
    DO.OrderStatus

FROM POSDiningOrders DO

INNER JOIN POSHeaders PH
    ON PH.POSId = DO.POSId

WHERE
    DO.POSId = @POSId
    AND PH.CompanyId = @CompanyId
    AND DO.OrderType = 'DELIVERY'
    AND DO.OrderStatus = 'READY'

";

        var validateOrder =
            await con.QuerySingleOrDefaultAsync(
                validateSql,
                new
                {
                    POSId = posId,
                    CompanyId = companyId.Value
                },
                transaction: transaction
            );

        if (validateOrder == null)
        {
            await transaction.RollbackAsync();

            TempData["KitchenMessage"] =
                "Delivery order is not READY.";

            return RedirectToPage();
        }

        string updateDiningOrderSql = @"

UPDATE POSDiningOrders

SET
    OrderStatus = 'COMPLETED'

WHERE
    POSId = @POSId
    AND OrderStatus = 'READY'

";

        await con.ExecuteAsync(
            updateDiningOrderSql,
            new
            {
                POSId = posId
            },
            transaction: transaction
        );

        string updatePosHeaderSql = @"

UPDATE POSHeaders

SET
    Status = 'COMPLETED'

WHERE
    POSId = @POSId
    AND CompanyId = @CompanyId

";

        await con.ExecuteAsync(
            updatePosHeaderSql,
            new
            {
                POSId = posId,
                CompanyId = companyId.Value
            },
            transaction: transaction
        );

        await transaction.CommitAsync();

        TempData["KitchenMessage"] =
            "Delivery order marked as delivered successfully.";

        return RedirectToPage();
    }
    catch
    {
        await transaction.RollbackAsync();
        throw;
    }
}

    }
}
