/*
 * Page model for a restaurant delivery order screen. It shows the session company's active food
 * items and the newest open delivery order, found through POSDiningOrders, along with that order's
 * header totals and lines. The add, decrease and delete handlers each change POSLines inside one
 * transaction and then rebuild the header totals with UpdatePOSTotals. Customer name, phone and
 * address live in session under keys ending in the order's POSId, so each open order keeps its own
 * details. Checkout checks the bound fields, requires at least one line, stores the fee, discount
 * and grand total, and then redirects to the payment page.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using System.ComponentModel.DataAnnotations;

namespace TalriVan.Pages.Restaurant.Delivery
{
    /// <summary>
    /// Every handler reads the company from the session "CompanyId" value and repeats the same
    /// "newest OPEN DELIVERY order" query, so all of them work on the same order.
    /// </summary>
    public class IndexModel : PageModel
    {
        /// <summary>
        /// Used only to read the "B2BDB" connection string; each handler opens and disposes its own
        /// connection.
        /// </summary>
        private readonly IConfiguration _config;

        public IndexModel(IConfiguration config)
        {
            _config = config;
        }

    /// <summary>
    /// The menu grid, filled by OnGetAsync from active, non-deleted food items ordered by name.
    /// </summary>
    public List<MenuItemVM> Items { get; set; } = new();
        /// <summary>
        /// The lines of the open order in POSLineId order; it stays empty when no open delivery
        /// order exists.
        /// </summary>
        public List<OrderItemVM> CurrentOrder { get; set; } = new();
        [BindProperty]
        [Required(ErrorMessage = "Customer Name is required.")]
        [StringLength(50, ErrorMessage = "Customer Name cannot exceed 50 characters.")]
        public string CustomerName { get; set; } = "";

        /// <summary>
        /// The pattern allows only 1 to 20 ASCII digits, so "+44 20" or "98-76" fail, while
        /// "9876543210" passes.
        /// </summary>
        [BindProperty]
        [Required(ErrorMessage = "Phone number is required.")]
        [RegularExpression(@"^[0-9]{1,20}$", ErrorMessage = "Phone number must contain numbers only and cannot exceed 20 digits.")]
        public string Phone { get; set; } = "";

        /// <summary>
        /// Optional, unlike name and phone: only the length is checked.
        /// </summary>
        [BindProperty]
        [StringLength(500, ErrorMessage = "Delivery Address cannot exceed 500 characters.")]
        public string Address { get; set; } = "";
        /// <summary>
        /// SubTotal, TaxAmount and GrandTotal are display-only copies of the POSHeaders columns,
        /// written by UpdatePOSTotals or Checkout.
        /// </summary>
        public decimal SubTotal { get; set; }
        public decimal TaxAmount { get; set; }

        /// <summary>
        /// The same range is checked by hand in ValidateDeliveryCharges for handlers that take the
        /// discount as a parameter.
        /// </summary>
        [BindProperty]
        [Range(typeof(decimal), "0", "99999.99",
    ErrorMessage="Discount must be between 0.00 and 99999.99.")]
        public decimal DiscountAmount { get; set; }

        public decimal GrandTotal { get; set; }

        /// <summary>
        /// Not bound; OnGetAsync always sets it, falling back to "INR".
        /// </summary>
        public string Currency { get; set; }
        [BindProperty]
        [Range(
    typeof(decimal),
    "0",
    "999999.99",
    ErrorMessage="Delivery Fee must be between 0.00 and 999999.99.")]
        public decimal DeliveryFee { get; set; }
        /// <summary>
        /// Builds the whole page state. Other handlers also call it to refill the page after a
        /// validation failure, so it must stay usable from a POST.
        /// </summary>
        public async Task OnGetAsync()
        {
            var companyId =
            HttpContext.Session.GetInt32("CompanyId");

            await using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            // The LEFT JOIN still returns the company row when no active currency matches its
            // country, giving a null code that the fallback below handles.
            var currency =
            await con.ExecuteScalarAsync<string>(@"
SELECT TOP 1
    c.CurrencyCode
FROM Companies co
LEFT JOIN Currencies c
    ON c.CountryCode = co.Country
    AND c.IsActive = 1
WHERE co.CompanyId = @CompanyId",
            new
            {
                CompanyId = companyId
            });

            // Null, empty or whitespace codes, including the case where the company row is
            // missing, all become "INR".
            Currency = string.IsNullOrWhiteSpace(currency)
                ? "INR"
                : currency;
            // DefaultPrice is aliased to SellingPrice so Dapper can map it onto MenuItemVM;
            // columns with no matching property are skipped.
            Items = (await con.QueryAsync<MenuItemVM>(@"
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
                new { CompanyId = companyId }))
                .ToList();

            // Goes through POSDiningOrders, not POSHeaders. If several open delivery orders exist,
            // the highest DiningOrderId wins. No row gives null.
            var posId =
                await con.ExecuteScalarAsync<long?>(@"
SELECT TOP 1 POSId
FROM POSDiningOrders
WHERE CompanyId=@CompanyId
AND OrderType='DELIVERY'
AND OrderStatus='OPEN'
ORDER BY DiningOrderId DESC",
                    new { CompanyId = companyId });

            // With no open order, the customer fields and totals keep their defaults and
            // CurrentOrder stays empty.
            if (posId == null)
                return;
            // Session keys carry the POSId, so details typed for an earlier order do not appear on
            // a new one.
            CustomerName =
    HttpContext.Session.GetString(
        $"Delivery_CustomerName_{posId.Value}")
        ?? "";

            Phone =
                HttpContext.Session.GetString(
                    $"Delivery_Phone_{posId.Value}")
                    ?? "";

            Address =
                HttpContext.Session.GetString(
                    $"Delivery_Address_{posId.Value}")
                    ?? "";


            // Returns a dynamic row; the five assignments below convert its columns into the
            // decimal properties.
            var totals =
                await con.QueryFirstAsync(@"
SELECT
    SubTotal,
    TaxAmount,
    DiscountAmount,
    DeliveryFee,
    GrandTotal
FROM POSHeaders
WHERE POSId=@POSId",
                new { POSId = posId });

            SubTotal = totals.SubTotal;
            TaxAmount = totals.TaxAmount;
            DiscountAmount = totals.DiscountAmount;
            DeliveryFee = totals.DeliveryFee;
            GrandTotal = totals.GrandTotal;

            // PL.UnitPrice, the price stored when the line was added, is aliased to SellingPrice,
            // so later changes to the Items price do not reprice existing lines.
            CurrentOrder =
                (await con.QueryAsync<OrderItemVM>(@"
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
                new { POSId = posId }))
                .ToList();
        }

        /// <summary>
        /// The fee, discount and customer fields come in as handler parameters, so they are saved
        /// on every add, even before checkout.
        /// </summary>
        public async Task<IActionResult> OnPostAddItemAsync(
            long itemId,
            string customerName = "",
    string phone = "",
    string address = "",
    decimal deliveryFee = 0,
    decimal discountAmount = 0
)
        {
            // On bad charges nothing is written; OnGetAsync reloads the page so it can show the
            // ModelState errors.
            if (!ValidateDeliveryCharges(deliveryFee, discountAmount))
            {
                await OnGetAsync();
                return Page();
            }

            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            await using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            // The connection is opened explicitly because BeginTransaction needs an open
            // connection. Every command below passes tran so they commit or roll back together.
            await con.OpenAsync();

            await using var tran =
                con.BeginTransaction();

            try
            {
            // Find active delivery POS

            var posId =
                await con.ExecuteScalarAsync<long?>(@"
SELECT TOP 1 POSId
FROM POSDiningOrders
WHERE CompanyId=@CompanyId
AND OrderType='DELIVERY'
AND OrderStatus='OPEN'
ORDER BY DiningOrderId DESC",
                        new { CompanyId = companyId },
                        tran);

            // The first add with no open order creates the header, then the dining order that
            // points to it, then writes DiningOrderId back into the header. This order is needed
            // because each insert needs the id the other one generates.
            if (posId == null)
            {
                // POSNumber is "DL" plus the UTC time formatted as yyyyMMddHHmmss. TableId 0 marks
                // a delivery order with no table. All totals start at 0.
                posId =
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
    CONCAT('DL',FORMAT(SYSUTCDATETIME(),'yyyyMMddHHmmss')),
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
    'DELIVERY'
)",
new
{
    CompanyId = companyId,
    UserId =
        HttpContext.Session.GetInt32("UserId")
},
tran);

                // ALSO CREATE DiningOrder
                var diningOrderId =
                    await con.ExecuteScalarAsync<long>(@"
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
    'DELIVERY',
    'OPEN',
    GETUTCDATE()
)",
new
{
    CompanyId = companyId,
    POSId = posId
},
tran);

                await con.ExecuteAsync(@"
UPDATE POSHeaders
SET DiningOrderId=@DiningOrderId
WHERE POSId=@POSId",
new
{
    DiningOrderId = diningOrderId,
    POSId = posId
},
tran);
            }

            // Get menu item

            var item =
                await con.QueryFirstAsync(@"
SELECT
    ItemId,
    DefaultPrice,
    TaxPercent,
    DiscountPercent
FROM Items
WHERE CompanyId=@CompanyId
AND ItemId=@ItemId",
                    new
                    {
                        CompanyId = companyId,
                        ItemId = itemId
                    },
                    tran);

            // Existing order line

            var existingLine =
                await con.ExecuteScalarAsync<long?>(@"
SELECT POSLineId
FROM POSLines
WHERE POSId=@POSId
AND ItemId=@ItemId",
                    new
                    {
                        POSId = posId,
                        ItemId = itemId
                    },
                    tran);

            // The item row comes from Items filtered by this company. If no row matches, Dapper's
            // QueryFirstAsync throws and the catch rolls back everything, including a header
            // created just above. A new line starts at Qty 1, so LineTotal equals the price, and
            // it copies the item's tax and discount percentages.
            if (existingLine == null)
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
)",
                    new
                    {
                        POSId = posId,
                        ItemId = itemId,

                        Price = item.DefaultPrice,
                        Tax = item.TaxPercent,
                        Discount = item.DiscountPercent
                    },
                    tran);
            }
            else
            {
                // SQL evaluates the right-hand sides with the pre-update Qty, so Qty 2 at price 50
                // becomes Qty 3 with LineTotal 150.
                await con.ExecuteAsync(@"
UPDATE POSLines
SET
    Qty = Qty + 1,
    LineTotal = UnitPrice * (Qty + 1)
WHERE POSLineId=@POSLineId",
                    new
                    {
                        POSLineId = existingLine
                    },
                    tran);
            }

            // The first recalculation updates SubTotal and TaxAmount for the changed line. The
            // second, after the fee and discount are stored, is the one whose GrandTotal uses the
            // posted values.
            await UpdatePOSTotals(
                con,
                tran,
                posId.Value);

            // This overwrites the header's fee and discount with whatever the form posted,
            // including the parameter defaults of 0.
            await con.ExecuteAsync(@"
    UPDATE POSHeaders
    SET
        DeliveryFee = @DeliveryFee,
        DiscountAmount = @DiscountAmount
    WHERE POSId = @POSId
", new
            {
                POSId = posId.Value,
                DeliveryFee = deliveryFee,
                DiscountAmount = discountAmount
            }, tran);

            await UpdatePOSTotals(
    con,
    tran,
    posId.Value);
            // Written inside the try and before Commit, so the session details are saved under
            // this order's POSId.
            HttpContext.Session.SetString(
                $"Delivery_CustomerName_{posId.Value}",
                customerName ?? "");

            HttpContext.Session.SetString(
                $"Delivery_Phone_{posId.Value}",
                phone ?? "");

            HttpContext.Session.SetString(
                $"Delivery_Address_{posId.Value}",
                address ?? "");

            tran.Commit();

            // Redirecting back to GET keeps a browser refresh from adding the item again.
            return RedirectToPage();
            }
            catch
            {
                // Rolling back before rethrowing leaves no partly created header, dining order or
                // line behind.
                tran.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Unlike AddItem, this handler never creates an order and does not touch the customer
        /// details in session.
        /// </summary>
        public async Task<IActionResult> OnPostDecreaseItemAsync(
            long itemId,
            decimal deliveryFee = 0,
    decimal discountAmount = 0)
        {
            if (!ValidateDeliveryCharges(deliveryFee, discountAmount))
            {
                await OnGetAsync();
                return Page();
            }

            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            await using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            await con.OpenAsync();

            await using var tran =
                con.BeginTransaction();

            try
            {
            // Only OPEN orders match here, as in the other handlers: a paid order has moved on to
            // the kitchen.
            var posId =
                await con.ExecuteScalarAsync<long>(@"
SELECT TOP 1 POSId
FROM POSDiningOrders
WHERE CompanyId=@CompanyId
AND OrderType='DELIVERY'
AND OrderStatus='OPEN'
ORDER BY DiningOrderId DESC",
                    new
                    {
                        CompanyId = companyId
                    },
                    tran);

            // If the line does not exist, the scalar comes back as 0, the else branch runs, and
            // its DELETE affects no rows.
            var qty =
                await con.ExecuteScalarAsync<int>(@"
SELECT Qty
FROM POSLines
WHERE POSId=@POSId
AND ItemId=@ItemId",
                    new
                    {
                        POSId = posId,
                        ItemId = itemId
                    },
                    tran);

            // Example: Qty 3 at price 40 becomes Qty 2 with LineTotal 80, because the old Qty is
            // used on the right-hand side. Qty 1 removes the line instead of leaving Qty 0.
            if (qty > 1)
            {
                await con.ExecuteAsync(@"
UPDATE POSLines
SET
    Qty = Qty - 1,
    LineTotal = UnitPrice * (Qty - 1)
WHERE POSId=@POSId
AND ItemId=@ItemId",
                    new
                    {
                        POSId = posId,
                        ItemId = itemId
                    },
                    tran);
            }
            else
            {
                await con.ExecuteAsync(@"
DELETE FROM POSLines
WHERE POSId=@POSId
AND ItemId=@ItemId",
                    new
                    {
                        POSId = posId,
                        ItemId = itemId
                    },
                    tran);
            }

            // The fee and discount are stored before UpdatePOSTotals, so the rebuilt GrandTotal
            // already includes them.
            await con.ExecuteAsync(@"
    UPDATE POSHeaders
    SET
        DeliveryFee = @DeliveryFee,
        DiscountAmount = @DiscountAmount
    WHERE POSId = @POSId
", new
            {
                POSId = posId,
                DeliveryFee = deliveryFee,
                DiscountAmount = discountAmount
            }, tran);

            await UpdatePOSTotals(
                con,
                tran,
                posId);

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
        /// Removes the whole line whatever its quantity. The fee and discount are not posted here,
        /// so the stored header values are used when totals are rebuilt.
        /// </summary>
        public async Task<IActionResult> OnPostDeleteItemAsync(long itemId)
        {
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            await using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            await con.OpenAsync();

            await using var tran =
                con.BeginTransaction();

            try
            {
            var posId =
                await con.ExecuteScalarAsync<long>(@"
SELECT TOP 1 POSId
FROM POSDiningOrders
WHERE CompanyId=@CompanyId
AND OrderType='DELIVERY'
AND OrderStatus='OPEN'
ORDER BY DiningOrderId DESC",
                    new
                    {
                        CompanyId = companyId
                    },
                    tran);

            await con.ExecuteAsync(@"
DELETE FROM POSLines
WHERE POSId=@POSId
AND ItemId=@ItemId",
                new
                {
                    POSId = posId,
                    ItemId = itemId
                },
                tran);

            await UpdatePOSTotals(
                con,
                tran,
                posId);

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
        /// Relies on the [BindProperty] fields and their attributes rather than handler parameters,
        /// so ModelState already holds any Required, StringLength, RegularExpression or Range
        /// errors.
        /// </summary>
        public async Task<IActionResult> OnPostCheckoutAsync()
        {
            // A snapshot is taken because OnGetAsync overwrites these properties from session and
            // the database. Without it, the user's rejected input would vanish from the form.
            var enteredCustomerName = CustomerName;
            var enteredPhone = Phone;
            var enteredAddress = Address;
            var enteredDeliveryFee = DeliveryFee;
            var enteredDiscountAmount = DiscountAmount;
            if (!ModelState.IsValid)
            {
                await OnGetAsync();

                CustomerName = enteredCustomerName;
                Phone = enteredPhone;
                Address = enteredAddress;
                DeliveryFee = enteredDeliveryFee;
                DiscountAmount = enteredDiscountAmount;

                return Page();
            }
            var companyId =
         HttpContext.Session.GetInt32("CompanyId");

            // There is no explicit open or transaction here; Dapper opens and closes the
            // connection around each command.
            await using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            var posId =
                await con.ExecuteScalarAsync<long?>(@"
SELECT TOP 1 POSId
FROM POSDiningOrders
WHERE CompanyId=@CompanyId
AND OrderType='DELIVERY'
AND OrderStatus='OPEN'
ORDER BY DiningOrderId DESC",
                    new
                    {
                        CompanyId = companyId
                    });

            // This branch shows the same message as an open order with no lines, since both mean
            // nothing has been added yet.
            if (posId == null)
            {
                ModelState.AddModelError(
                    "",
                    "Please add at least one menu item before checkout.");
                CustomerName = enteredCustomerName;
                Phone = enteredPhone;
                Address = enteredAddress;
                DeliveryFee = enteredDeliveryFee;
                DiscountAmount = enteredDiscountAmount;
                await OnGetAsync();
                // OnGetAsync reloads the page fields, so the posted values are restored again.
                CustomerName = enteredCustomerName;
                Phone = enteredPhone;
                Address = enteredAddress;
                DeliveryFee = enteredDeliveryFee;
                DiscountAmount = enteredDiscountAmount;
                return Page();
            }

            // An order can still be OPEN after its last line was decreased or deleted, so an empty
            // order is checked separately from a missing one.
            var itemCount =
                await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM POSLines
WHERE POSId=@POSId",
                    new
                    {
                        POSId = posId.Value
                    });

            if (itemCount == 0)
            {
                ModelState.AddModelError(
                    "",
                    "Please add at least one menu item before checkout.");
                CustomerName = enteredCustomerName;
                Phone = enteredPhone;
                Address = enteredAddress;
                DeliveryFee = enteredDeliveryFee;
                DiscountAmount = enteredDiscountAmount;
                await OnGetAsync();
                CustomerName = enteredCustomerName;
                Phone = enteredPhone;
                Address = enteredAddress;
                DeliveryFee = enteredDeliveryFee;
                DiscountAmount = enteredDiscountAmount;
                return Page();
            }
            if (posId != null)
            {
                // GrandTotal is computed inline from the stored SubTotal and TaxAmount. Example:
                // SubTotal 200, TaxAmount 10, fee 30 and discount 20 give 220.
                await con.ExecuteAsync(@"
    UPDATE POSHeaders
    SET
        DeliveryFee = @DeliveryFee,
        DiscountAmount = @DiscountAmount,
        GrandTotal =
            SubTotal
            + TaxAmount
            + @DeliveryFee
            - @DiscountAmount
    WHERE POSId = @POSId",
new
{
    POSId = posId.Value,
    DeliveryFee,
    DiscountAmount
});
                // The validated values are saved, replacing whatever AddItem stored earlier for
                // this order.
                HttpContext.Session.SetString(
                    $"Delivery_CustomerName_{posId.Value}",
                    CustomerName ?? "");

                HttpContext.Session.SetString(
                    $"Delivery_Phone_{posId.Value}",
                    Phone ?? "");

                HttpContext.Session.SetString(
                    $"Delivery_Address_{posId.Value}",
                    Address ?? "");
            }

            // The payment page receives the order through the posId route value.
            return RedirectToPage("/Restaurant/Payment/Index",
                new { posId = posId.Value });
        }

        /// <summary>
        /// Checks the same ranges as the attributes on DeliveryFee and DiscountAmount. Errors are
        /// filed under those property names so they appear next to the matching inputs. Both checks
        /// always run, so two bad values produce two errors.
        /// </summary>
        private bool ValidateDeliveryCharges(
            decimal deliveryFee,
            decimal discountAmount)
        {
            var valid = true;

            if (deliveryFee < 0m || deliveryFee > 999999.99m)
            {
                ModelState.AddModelError(
                    nameof(DeliveryFee),
                    "Delivery Fee must be between 0.00 and 999999.99.");
                valid = false;
            }

            if (discountAmount < 0m || discountAmount > 99999.99m)
            {
                ModelState.AddModelError(
                    nameof(DiscountAmount),
                    "Discount must be between 0.00 and 99999.99.");
                valid = false;
            }

            return valid;
        }

        /// <summary>
        /// Rebuilds SubTotal, TaxAmount and GrandTotal from all lines of the order, using the fee
        /// and discount already stored on the header. Callers must pass the same open transaction.
        /// </summary>
        private async Task UpdatePOSTotals(
            SqlConnection con,
            SqlTransaction tran,
            long posId)
        {
            // Example: lines (2 × 100 at 5%) and (1 × 50 at 0%) give SubTotal 250 and Tax 10. With
            // fee 30 and discount 20, GrandTotal is 270. ISNULL turns the null sums of an order
            // with no lines into 0, and a null fee or discount counts as 0.
            await con.ExecuteAsync(@"

UPDATE PH
SET
    SubTotal = X.SubTotal,
    TaxAmount = X.Tax,

    GrandTotal =
        X.SubTotal
        + X.Tax
        + ISNULL(PH.DeliveryFee, 0)
        - ISNULL(PH.DiscountAmount, 0)

FROM POSHeaders PH

CROSS APPLY
(
    SELECT
        ISNULL(
            SUM(Qty * UnitPrice),
            0
        ) AS SubTotal,

        ISNULL(
            SUM(
                Qty
                * UnitPrice
                * TaxPercent
                / 100
            ),
            0
        ) AS Tax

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

        /// <summary>
        /// One menu entry as loaded by OnGetAsync; ImageUrl may be null.
        /// </summary>
        public class MenuItemVM
        {
            public long ItemId { get; set; }
            public string ItemName { get; set; } = "";
            public decimal SellingPrice { get; set; }
            public string? ImageUrl { get; set; }
        }

        /// <summary>
        /// One order line. SellingPrice holds the line's stored UnitPrice, not the current menu
        /// price.
        /// </summary>
        public class OrderItemVM
        {
            public long ItemId { get; set; }

            public string ItemName { get; set; } = "";

            public decimal SellingPrice { get; set; }

            public int Qty { get; set; }

            /// <summary>
            /// Computed in memory rather than read from the POSLines.LineTotal column, e.g. Qty 3 ×
            /// 40 = 120.
            /// </summary>
            public decimal LineTotal =>
                Qty * SellingPrice;
        }

    }
}
