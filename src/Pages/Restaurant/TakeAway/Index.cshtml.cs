/*
 * Runs a takeaway order screen: it lists the company's active food items and shows the newest open
 * takeaway order with its lines and totals. The company comes from the session key "CompanyId",
 * and the open order is looked up again on every request from POSDiningOrders rather than kept in
 * page state. The add, decrease and delete handlers each change POSLines inside one transaction.
 * Each then recomputes the header totals through UpdatePOSTotals before committing, and redirects
 * so the GET handler reloads the page. Checkout validates the phone, checks that the order has
 * lines, stores the phone in session under the POS id and redirects to the payment page.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Linq;
using System.Data;
namespace TalriVan.Pages.Restaurant.TakeAway
{
    public class IndexModel : PageModel
    {
        /// <summary>
        /// Used only to read the "B2BDB" connection string; each handler opens its own connection.
        /// </summary>
        private readonly Microsoft.Extensions.Configuration.IConfiguration _config;

        /// <summary>
        /// Filled by OnGetAsync on every render, including re-renders after a failed checkout.
        /// </summary>
        public List<MenuItemVM> Items { get; set; } = new();
        public List<OrderItemVM> CurrentOrder { get; set; } = new();
        /// <summary>
        /// Stays empty when no currency row matches the company's country.
        /// </summary>
        public string Currency { get; set; } = "";
        public IndexModel(Microsoft.Extensions.Configuration.IConfiguration config)
        {
            _config = config;
        }

        /// <summary>
        /// Without SupportsGet this binds only on POST, so on a plain GET it stays null until
        /// OnGetAsync restores it from session.
        /// </summary>
        [BindProperty]
        public string? Phone { get; set; }

        /// <summary>
        /// These four stay zero when there is no open takeaway order, because OnGetAsync returns
        /// before reading the header.
        /// </summary>
        public decimal SubTotal { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal GrandTotal { get; set; }

        /// <summary>
        /// Checkout also calls this to rebuild the page after a validation error, so it must not
        /// overwrite a phone that was just posted.
        /// </summary>
        public async Task OnGetAsync()
        {
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB")
            );

            // Reaches the currency through the company's country; TOP 1 keeps a single code if the
            // country has several.
            var currency = await con.ExecuteScalarAsync<string>(@"
SELECT TOP 1
    C.CurrencyCode
FROM Companies CO
INNER JOIN Countries CN
    ON CO.Country = CN.CountryCode
INNER JOIN Currencies C
    ON CN.CountryCode = C.CountryCode
WHERE CO.CompanyId = @CompanyId
", new { CompanyId = companyId });

            Currency = currency ?? "";
            // DefaultPrice is aliased to SellingPrice so Dapper maps it onto MenuItemVM by name.
            var items = await con.QueryAsync<MenuItemVM>(@"
SELECT
    ItemId,
    ItemName,
    DefaultPrice AS SellingPrice,
    CategoryId,
    ImageUrl
FROM Items
WHERE CompanyId=@CompanyId
AND IsActive=1
AND IsDeleted=0
AND IsFoodItem=1
ORDER BY ItemName",
                new { CompanyId = companyId });

            Items = items.ToList();

            // The newest open takeaway order for the company, by highest DiningOrderId, is treated
            // as the current order.
            var posId = await con.ExecuteScalarAsync<long?>(@"
SELECT TOP 1 POSId
FROM POSDiningOrders
WHERE CompanyId=@CompanyId
AND OrderType='TAKEAWAY'
AND OrderStatus='OPEN'
ORDER BY DiningOrderId DESC",
                new { CompanyId = companyId });

            // With no open order the page shows only the menu, with an empty order and zero
            // totals.
            if (posId == null)
                return;

            // The phone given at checkout is kept in session by POS id, as the delivery page keeps
            // its customer details; a phone just posted is left as entered.
            Phone ??= HttpContext.Session.GetString($"TakeAway_Phone_{posId.Value}");

            // QueryFirstAsync throws if the header row is missing; the result is dynamic, so each
            // column is converted to decimal when assigned below.
            var total = await con.QueryFirstAsync(@"
SELECT
    SubTotal,
    TaxAmount,
    DiscountAmount,
    GrandTotal
FROM POSHeaders
WHERE POSId=@POSId",
                new { POSId = posId });

            SubTotal = total.SubTotal;
            TaxAmount = total.TaxAmount;
            DiscountAmount = total.DiscountAmount;
            GrandTotal = total.GrandTotal;

            // UnitPrice is aliased to SellingPrice, so OrderItemVM.LineTotal is recomputed in
            // memory from the stored price and quantity.
            var lines = await con.QueryAsync<OrderItemVM>(@"
SELECT
    PL.ItemId,
    I.ItemName,
    PL.UnitPrice AS SellingPrice,
    PL.Qty
FROM POSLines PL
INNER JOIN Items I
    ON I.ItemId = PL.ItemId
WHERE PL.POSId=@POSId
ORDER BY PL.POSLineId",
                new { POSId = posId });

            CurrentOrder = lines.ToList();
        }
        /// <summary>
        /// Adds one unit of an item, creating the order header and dining order first if no
        /// takeaway order is open.
        /// </summary>
        public async Task<IActionResult> OnPostAddItemAsync(long itemId)
        {
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            // The connection must be open before BeginTransaction, and every command below passes
            // tran because SqlClient rejects commands without it while a local transaction is
            // pending.
            await con.OpenAsync();
            using var tran = con.BeginTransaction();

            try
            {
                var posId = await con.ExecuteScalarAsync<long?>(@"
SELECT TOP 1 POSId
FROM POSDiningOrders
WHERE CompanyId=@CompanyId
AND OrderType='TAKEAWAY'
AND OrderStatus='OPEN'
ORDER BY DiningOrderId DESC",
 new
 {
     CompanyId = companyId
 },
 tran);

                /* CREATE HEADER IF NEW */

                if (posId == null)
                {
                    var userId = HttpContext.Session.GetInt32("UserId");
                    // The header starts with zero totals, status OPEN and TableId 0. POSNumber is
                    // "TA" plus the UTC time to the second (14 digits), and OUTPUT INSERTED.POSId
                    // returns the new id.
                    posId = await con.ExecuteScalarAsync<long>(@"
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
    CONCAT('TA',FORMAT(SYSUTCDATETIME(),'yyyyMMddHHmmss')),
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
    0,
    'TAKEAWAY'
)",
new { CompanyId = companyId, UserId = userId }, tran);

                    // This is the row that later lookups find through OrderType 'TAKEAWAY' and
                    // OrderStatus 'OPEN'.
                    var orderId = await con.ExecuteScalarAsync<long>(@"
INSERT INTO POSDiningOrders
(
    CompanyId,
    POSId,
    TableId,
    GuestCount,
    OrderType,
    OrderStatus,
    OpenedAt
)
OUTPUT INSERTED.DiningOrderId
VALUES
(
    @CompanyId,
    @POSId,
    0,
    1,
    'TAKEAWAY',
    'OPEN',
    GETUTCDATE()
)",
new { CompanyId = companyId, POSId = posId }, tran);

                    // Links the header back to its dining order; this has to follow both inserts,
                    // because each needs the other's generated id.
                    await con.ExecuteAsync(@"
UPDATE POSHeaders
SET DiningOrderId=@DiningOrderId
WHERE POSId=@POSId",
new { DiningOrderId = orderId, POSId = posId }, tran);
                }

                /* FETCH ITEM */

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
new { CompanyId = companyId, ItemId = itemId }, tran);

                // This handler keeps at most one line per item, so a repeat add raises the
                // quantity instead of inserting a new line.
                var lineId = await con.ExecuteScalarAsync<long?>(@"
SELECT POSLineId
FROM POSLines
WHERE POSId=@POSId
AND ItemId=@ItemId
",
new { POSId = posId, ItemId = itemId }, tran);

                // A new line starts at quantity 1 with LineTotal equal to the price. Tax and
                // discount percents are copied from the item now, so later item edits leave this
                // line unchanged.
                if (lineId == null)
                {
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
    ItemId = itemId,
    Price = item.DefaultPrice,
    Tax = item.TaxPercent,
    Discount = item.DiscountPercent
}, tran);
                }
                else
                {
                    // T-SQL evaluates SET expressions with the pre-update values, so Qty + 1 here
                    // is the new quantity: Qty 2 at 5.00 becomes Qty 3 with LineTotal 15.00.
                    await con.ExecuteAsync(@"
UPDATE POSLines
SET
    Qty = Qty + 1,
  LineTotal = UnitPrice * (Qty + 1)
WHERE POSLineId=@POSLineId
",
new { POSLineId = lineId }, tran);
                }

                // Totals are recomputed inside the same transaction, so the header and lines
                // commit together.
                await UpdatePOSTotals(con, tran, posId.Value);

                tran.Commit();

                return RedirectToPage();
            }
            catch
            {
                // Any failure, including an item not found for this company, undoes the header,
                // line and totals changes before rethrowing.
                tran.Rollback();
                throw;
            }
        }
        public async Task<IActionResult> OnPostDecreaseItemAsync(long itemId)
        {
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            await con.OpenAsync();
            using var tran = con.BeginTransaction();

            try
            {
                // Dapper returns 0 for long when no row exists, so with no open order the
                // statements below match no lines.
                var posId = await con.ExecuteScalarAsync<long>(@"
SELECT TOP 1 POSId
FROM POSDiningOrders
WHERE CompanyId=@CompanyId
AND OrderType='TAKEAWAY'
AND OrderStatus='OPEN'",
new { CompanyId = companyId }, tran);

                // Yields 0 when the item has no line on this order, which then falls to the delete
                // branch.
                var qty = await con.ExecuteScalarAsync<int>(@"
SELECT Qty
FROM POSLines
WHERE POSId=@POSId
AND ItemId=@ItemId",
new { POSId = posId, ItemId = itemId }, tran);

                // Quantities above 1 drop by one (Qty 3 at 4.00 becomes Qty 2 with LineTotal
                // 8.00); at 1 the line is removed instead.
                if (qty > 1)
                {
                    await con.ExecuteAsync(@"
UPDATE POSLines
SET Qty = Qty - 1,
    LineTotal = UnitPrice * (Qty - 1)
WHERE POSId=@POSId
AND ItemId=@ItemId",
new { POSId = posId, ItemId = itemId }, tran);
                }
                else
                {
                    await con.ExecuteAsync(@"
DELETE FROM POSLines
WHERE POSId=@POSId
AND ItemId=@ItemId",
new { POSId = posId, ItemId = itemId }, tran);
                }

                await UpdatePOSTotals(con, tran, posId);

                tran.Commit();

                return RedirectToPage();
            }
            catch
            {
                tran.Rollback();
                throw;
            }
        }
        /// <summary>
        /// Removes the item's line entirely, whatever its quantity, then recomputes the totals.
        /// </summary>
        public async Task<IActionResult> OnPostDeleteItemAsync(long itemId)
        {
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            await con.OpenAsync();
            using var tran = con.BeginTransaction();

            try
            {
                var posId = await con.ExecuteScalarAsync<long>(@"
SELECT TOP 1 POSId
FROM POSDiningOrders
WHERE CompanyId=@CompanyId
AND OrderType='TAKEAWAY'
AND OrderStatus='OPEN'",
new { CompanyId = companyId }, tran);

                await con.ExecuteAsync(@"
DELETE FROM POSLines
WHERE POSId=@POSId
AND ItemId=@ItemId",
new { POSId = posId, ItemId = itemId }, tran);

                await UpdatePOSTotals(con, tran, posId);

                tran.Commit();

                return RedirectToPage();
            }
            catch
            {
                tran.Rollback();
                throw;
            }
        }
        public async Task<IActionResult> OnPostCheckoutAsync()
        {
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            // Trimming first lets surrounding spaces pass validation and keeps them out of
            // session.
            Phone = Phone?.Trim();

            // A blank phone is allowed; otherwise it must be 6 to 15 ASCII digits with no plus
            // sign or spaces, so "12345" fails and "123456" passes.
            if (!string.IsNullOrWhiteSpace(Phone) &&
                !Regex.IsMatch(Phone, @"^[0-9]{6,15}$"))
            {
                ModelState.AddModelError(nameof(Phone),
                    "Phone Number must contain 6 to 15 digits");
            }

            // OnGetAsync refills Items, the order and the totals, since page properties are not
            // carried between requests; the posted Phone survives because of the ??= there.
            if (!ModelState.IsValid)
            {
                await OnGetAsync();
                return Page();
            }

            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB")
            );

            var posId = await con.ExecuteScalarAsync<long?>(@"
SELECT TOP 1 POSId
FROM POSDiningOrders
WHERE CompanyId=@CompanyId
AND OrderType='TAKEAWAY'
AND OrderStatus='OPEN'
ORDER BY DiningOrderId DESC",
            new { CompanyId = companyId });

            if (posId == null)
            {
                ModelState.AddModelError("", "Please add at least one item before checkout.");
                await OnGetAsync();
                return Page();
            }

            // Only lines with a positive quantity count, so an order whose lines were all removed
            // cannot proceed.
            var count = await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM POSLines
WHERE POSId=@POSId
AND Qty > 0",
new { POSId = posId.Value });

            if (count == 0)
            {
                ModelState.AddModelError("", "Please add at least one item before checkout.");
                await OnGetAsync();
                return Page();
            }

            // Keyed by POS id, so OnGetAsync can restore it for the same order; an empty string is
            // stored when no phone was given.
            HttpContext.Session.SetString($"TakeAway_Phone_{posId.Value}", Phone ?? "");

            return RedirectToPage(
                "/Restaurant/Payment/Index",
                new { posId = posId.Value }
            );
        }
        /// <summary>
        /// Rebuilds the header totals from every line of the order, so earlier header values never
        /// carry forward. Tax and discount are both taken on the undiscounted amount: for 2 × 10.00
        /// at 5% tax and 10% discount, this gives SubTotal 20.00, Tax 1.00, Discount 2.00 and
        /// GrandTotal 19.00. ISNULL yields zeros once the last line is deleted.
        /// </summary>
        private async Task UpdatePOSTotals(
            SqlConnection con,
            SqlTransaction tran,
            long posId)
        {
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
new { POSId = posId },
tran);
        }
        /// <summary>
        /// Filled by Dapper from the menu query by column name.
        /// </summary>
        public class MenuItemVM
        {
            public long ItemId { get; set; }
            public string ItemName { get; set; } = "";
            public decimal SellingPrice { get; set; }
            public string? ImageUrl { get; set; }
        }
        public class OrderItemVM
        {
            public long ItemId { get; set; }
            public string ItemName { get; set; } = "";
            public decimal SellingPrice { get; set; }
            public int Qty { get; set; }

            /// <summary>
            /// Computed from the loaded price and quantity rather than read from the stored
            /// POSLines.LineTotal.
            /// </summary>
            public decimal LineTotal => Qty * SellingPrice;
        }
    }
}
