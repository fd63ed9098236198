/*
 * Razor page model for viewing and editing one order that belongs to the signed-in user's company.
 * OnGet loads the order header, its lines and a pick-list of items not yet on the order. The add
 * handler validates the posted line, inserts it and rewrites the header's subtotal, tax and grand
 * total from all lines; the delete handler does the same recalculation after removing a line. The
 * other handlers move the order's Status from NEW to CONFIRMED, from CONFIRMED or INVOICED to
 * SHIPPED, and from SHIPPED to COMPLETED once payment is PAID. Every handler checks a permission
 * first and opens its own SqlConnection.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TalriVan.Pages.Orders
{
    public class DetailsModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        public DetailsModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        public long OrderId { get; set; }
        public long CustomerId { get; set; }

        public string OrderNumber { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string Status { get; set; } = "";
        public string Currency { get; set; } = "";
        public long? QuoteId { get; set; }
        public string? QuoteNumber { get; set; }
        public DateTime? QuoteDate { get; set; }
        public string PaymentStatus { get; set; } = "";
        public DateTime? DeliveryDate { get; set; }
        public string? DeliveryTerms { get; set; }
        public string? PaymentTerms { get; set; }
        public string? CustomerPO { get; set; }
        public string? Notes { get; set; }
        public string? SalesPerson { get; set; }

        public decimal SubTotal { get; set; }
        public decimal TaxPercent { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal DeliveryAmount { get; set; }
        public decimal GrandTotal { get; set; }

        public List<OrderLineVM> Lines { get; set; } = new();
        public List<ItemVM> Items { get; set; } = new();

        [BindProperty]
        public long ItemId { get; set; }

        [BindProperty]
        public decimal Quantity { get; set; } = 1;

        [BindProperty]
        public decimal UnitPrice { get; set; }

        [BindProperty]
        public decimal DiscountPercent { get; set; }

        /// <summary>
        /// Reads the "B2BDB" connection string on each access; each handler wraps its connection in
        /// a using declaration, so the connection is disposed when the handler returns.
        /// </summary>
        private string Connection =>
            _config.GetConnectionString("B2BDB")!;

        /// <summary>
        /// Requires the user to carry a numeric "CompanyId" claim; a missing claim or a non-numeric
        /// value makes this property throw. Queries filter on it to keep another company's rows out
        /// of reach.
        /// </summary>
        private long CompanyId =>
            long.Parse(User.FindFirst("CompanyId")!.Value);

        public async Task<IActionResult> OnGet(long id)
        {
            // Viewing needs ORDERS_VIEW; all the post handlers below require ORDERS_EDIT instead.
            if (!await _permissionService.HasPermission(HttpContext, "ORDERS_VIEW"))
            {
                return RedirectToPage("/AccessDenied");
            }

            OrderId = id;

            using var con = new SqlConnection(Connection);
            // The result is a dynamic row, so the column aliases must match the member names read
            // below. The quote and user joins are LEFT joins, so an order without a quote still
            // loads with null quote fields. SalesPerson prefers the quote creator's full name and
            // falls back to the name stored on the order.
            var order = await con.QueryFirstOrDefaultAsync(
            @"
SELECT
o.OrderNumber,
o.CustomerId,
o.Status,
o.PaymentStatus,
o.Currency,
o.QuoteId,
o.PaymentTerms,
o.CustomerPO,
o.Notes,
o.DeliveryTerms,
q.QuoteNumber,
q.QuoteDate,
COALESCE(u.FullName, o.SalesPerson) AS SalesPerson,
o.ExpectedDeliveryDate,
c.CustomerName,
o.Subtotal,
o.TaxPercent,
o.TaxAmount,
ISNULL(o.DeliveryAmount, 0) AS DeliveryAmount,
o.GrandTotal
FROM OrderHeaders o
JOIN Customers c ON o.CustomerId = c.CustomerId
LEFT JOIN QuoteHeaders q ON o.QuoteId = q.QuoteId
LEFT JOIN Users u ON q.CreatedBy = u.UserId
WHERE o.OrderId = @id
AND o.CompanyId = @CompanyId
",
new
{
    id,
    CompanyId
});
            // An id that does not exist, or that belongs to another company, gives no row and
            // sends the user back to the order list.
            if (order == null)
            {
                return RedirectToPage("/Orders/Index");
            }
            OrderNumber = order.OrderNumber;
            CustomerId = order.CustomerId;
            CustomerName = order.CustomerName;
            Status = order.Status;
            Currency = order.Currency;
            QuoteId = order.QuoteId;
            QuoteNumber = order.QuoteNumber;

            // The zone id comes from the session and defaults to "UTC"; FindSystemTimeZoneById
            // throws if the stored id is not known on the server.
            var timeZone =
            TimeZoneInfo.FindSystemTimeZoneById(
            HttpContext.Session.GetString("TimeZoneId") ?? "UTC");
            // The stored quote date is treated as UTC and shifted into the user's zone, so 10:00
            // UTC shows as 12:00 in a UTC+2 zone. DeliveryDate on the next line is shown exactly
            // as stored.
            QuoteDate = order.QuoteDate != null ? TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(order.QuoteDate, DateTimeKind.Utc), timeZone) : null;
            DeliveryDate = order.ExpectedDeliveryDate;

            // Null header totals are shown as 0 rather than left empty.
            SubTotal = order.Subtotal ?? 0;
            TaxPercent = order.TaxPercent ?? 0;
            TaxAmount = order.TaxAmount ?? 0;
            DeliveryAmount = order.DeliveryAmount ?? 0;
            GrandTotal = order.GrandTotal ?? 0;

            // The EXISTS guard returns no lines when the order is not in the user's company, even
            // when the id matches.
            Lines = (await con.QueryAsync<OrderLineVM>(
            @"
SELECT
l.OrderLineId AS Id,
l.ItemId,
i.ItemName,
l.Quantity,
l.UnitPrice,
l.DiscountPercent
FROM OrderLines l
JOIN Items i ON l.ItemId = i.ItemId
WHERE l.OrderId = @id
AND EXISTS
(
    SELECT 1
    FROM OrderHeaders o
    WHERE o.OrderId = l.OrderId
    AND o.CompanyId = @CompanyId
)",
new
{
    id,
    CompanyId
})).ToList();

            // Lists the company's active PRODUCT and SERVICE items. The price is the
            // customer-specific price when one exists, otherwise the item's default. Items already
            // on this order are left out, so the same item cannot be picked twice from this list.
            Items = (await con.QueryAsync<ItemVM>(
            @"

SELECT
i.ItemId,
i.ItemName,
ISNULL(cip.UnitPrice, i.DefaultPrice) AS Price
FROM Items i
LEFT JOIN CustomerItemPrices cip
ON cip.ItemId = i.ItemId
AND cip.CustomerId = @CustomerId
WHERE
i.CompanyId = @CompanyId
AND i.IsActive = 1
AND i.ItemType IN ('PRODUCT','SERVICE')
AND i.ItemId NOT IN
(
    SELECT ItemId
    FROM OrderLines
    WHERE OrderId = @OrderId
)
ORDER BY i.ItemName

",
new
{
    CustomerId,
    OrderId = id,
    CompanyId
})).ToList();
            PaymentStatus = order.PaymentStatus;
            PaymentTerms = order.PaymentTerms;
            CustomerPO = order.CustomerPO;
            Notes = order.Notes;
            DeliveryTerms = order.DeliveryTerms;
            SalesPerson = order.SalesPerson;
            return Page();
        }

        /// <summary>
        /// On every validation failure, OnGet is called to reload the display data and its result
        /// is discarded. Page() then re-renders with the model error. Success instead redirects
        /// back to the page.
        /// </summary>
        public async Task<IActionResult> OnPostAddItem(long id)
        {
            if (!await _permissionService.HasPermission(HttpContext, "ORDERS_EDIT"))
            {
                return RedirectToPage("/AccessDenied");
            }

            using var con = new SqlConnection(Connection);
            // ItemId stays 0 when no item was selected in the form.
            if (ItemId <= 0)
            {
                ModelState.AddModelError("",
                "Please select a valid item.");
                await OnGet(id);
                return Page();
            }
            // The item must belong to the user's company, not merely exist.
            int itemExists = await con.ExecuteScalarAsync<int>(
            @"
SELECT COUNT(1)
FROM Items
WHERE ItemId = @ItemId
AND CompanyId = @CompanyId
",
new { ItemId, CompanyId });
            if (itemExists == 0)
            {
                ModelState.AddModelError("",
                "Selected item does not exist.");
                await OnGet(id);
                return Page();
            }
            // QUANTITY

            if (Quantity <= 0)
            {
                // A zero or negative quantity is not rejected; it is quietly replaced by 1.
                Quantity = 1;
            }

            if (Quantity > 999999.99m)
            {
                ModelState.AddModelError("",
                "Quantity cannot exceed 999999.99.");
                await OnGet(id);
                return Page();
            }

            // decimal.Round uses banker's rounding to 2 places, so 1.005 becomes 1.00, which
            // differs and is rejected, while 2.50 passes.
            if (decimal.Round(Quantity, 2) != Quantity)
            {
                ModelState.AddModelError("",
                "Quantity can have a maximum of 2 decimal places.");
                await OnGet(id);
                return Page();
            }


            // UNIT PRICE

            if (UnitPrice <= 0)
            {
                // Unlike quantity, a missing or non-positive price has no default and is an error.
                ModelState.AddModelError("",
                "Unit price must be greater than 0.");
                await OnGet(id);
                return Page();
            }

            if (UnitPrice > 999999999.99m)
            {
                ModelState.AddModelError("",
                "Unit Price cannot exceed 999999999.99.");
                await OnGet(id);
                return Page();
            }

            if (decimal.Round(UnitPrice, 2) != UnitPrice)
            {
                ModelState.AddModelError("",
                "Unit Price can have a maximum of 2 decimal places.");
                await OnGet(id);
                return Page();
            }


            // DISCOUNT

            if (DiscountPercent < 0 || DiscountPercent > 100)
            {
                // Both bounds are inclusive; a 100 percent discount gives a line total of 0. The
                // discount has no decimal-places check.
                ModelState.AddModelError("",
                "Discount must be between 0 and 100.");
                await OnGet(id);
                return Page();
            }
            // The order's existence is checked only after all input checks have passed.
            int orderExists = await con.ExecuteScalarAsync<int>(
            @"
SELECT COUNT(1)
FROM OrderHeaders
WHERE OrderId = @OrderId
AND CompanyId = @CompanyId
",
new { OrderId = id, CompanyId });
            if (orderExists == 0)
            {
                ModelState.AddModelError("",
                "Order not found.");
                await OnGet(id);
                return Page();
            }

            string status = await con.ExecuteScalarAsync<string>(
            @"
SELECT Status
FROM OrderHeaders
WHERE OrderId = @OrderId
AND CompanyId = @CompanyId
",
new { OrderId = id, CompanyId });
            // Lines can be added only while the order is NEW; a null status from a missing row
            // also fails this test.
            if (status != "NEW")
            {
                ModelState.AddModelError("",
                "Items cannot be added after order confirmation.");
                await OnGet(id);
                return Page();
            }
            // LineTotal is computed in C#: for example, 3 × 10.00 × (1 − 15/100) = 25.50.
            await con.ExecuteAsync(
            @"
INSERT INTO OrderLines
(
OrderId,
ItemId,
Quantity,
UnitPrice,
DiscountPercent,
LineTotal
)
VALUES
(
@OrderId,
@ItemId,
@Quantity,
@UnitPrice,
@DiscountPercent,
@LineTotal
)",
new
{
    OrderId = id,
    ItemId,
    Quantity,
    UnitPrice,
    DiscountPercent,
    LineTotal = Quantity * UnitPrice * (1 - DiscountPercent / 100)
});

            // The subtotal is recomputed from every line of the order rather than taken from
            // stored LineTotal values. Dividing by 100.0 keeps SQL Server from doing integer
            // division if DiscountPercent is an integer column. ISNULL turns an order with no
            // lines into 0.
            decimal subtotal = await con.ExecuteScalarAsync<decimal>(
            @"
SELECT ISNULL(SUM((Quantity * UnitPrice) * (1 - DiscountPercent / 100.0)),0)
FROM OrderLines
WHERE OrderId = @OrderId
",
new { OrderId = id });

            // Tax is the subtotal times the header's TaxPercent; GrandTotal adds tax and delivery.
            // For example, a subtotal of 25.50 with 10% tax and 5.00 delivery gives 2.55 tax and
            // 33.05 in total.
            await con.ExecuteAsync(
            @"
UPDATE OrderHeaders
SET
    Subtotal = @Subtotal,
    TaxAmount = (@Subtotal * ISNULL(TaxPercent,0) / 100),
    GrandTotal =
        @Subtotal
        + (@Subtotal * ISNULL(TaxPercent,0) / 100)
        + ISNULL(DeliveryAmount,0),
    UpdatedAt = SYSUTCDATETIME()
WHERE OrderId = @OrderId
AND CompanyId = @CompanyId
",
new
{
    OrderId = id,
    Subtotal = subtotal,
    CompanyId
});

            // Redirecting after the post reloads the page through OnGet, so a browser refresh does
            // not repeat the insert.
            return RedirectToPage(new { id });
        }

        /// <summary>
        /// Here id is the OrderLineId to delete, and orderId is the order to recalculate and return
        /// to.
        /// </summary>
        public async Task<IActionResult> OnPostDeleteItem(
        long id,
        long orderId)
        {
            if (!await _permissionService.HasPermission(HttpContext, "ORDERS_EDIT"))
            {
                return RedirectToPage("/AccessDenied");
            }

            using var con = new SqlConnection(Connection);
            // The join to OrderHeaders limits the delete to lines of orders in the user's company.
            // A line id from another company deletes nothing.
            await con.ExecuteAsync(
            @"
DELETE l
FROM OrderLines l
JOIN OrderHeaders o
ON l.OrderId = o.OrderId
WHERE l.OrderLineId = @id
AND o.CompanyId = @CompanyId
",
new
{
    id,
    CompanyId
});

            // Uses the same formula as in OnPostAddItem. When the last line is removed the
            // subtotal becomes 0, so GrandTotal falls back to the delivery amount.
            decimal subtotal = await con.ExecuteScalarAsync<decimal>(
            @"
SELECT ISNULL(
    SUM((Quantity * UnitPrice) * (1 - DiscountPercent / 100.0)),
0)
FROM OrderLines
WHERE OrderId = @OrderId
",
new { OrderId = orderId });

            await con.ExecuteAsync(
            @"
UPDATE OrderHeaders
SET
    Subtotal = @Subtotal,
    TaxAmount = (@Subtotal * ISNULL(TaxPercent,0) / 100),
    GrandTotal = @Subtotal + (@Subtotal * ISNULL(TaxPercent,0) / 100) + ISNULL(DeliveryAmount,0),
    UpdatedAt = SYSUTCDATETIME()
WHERE OrderId = @OrderId
AND CompanyId = @CompanyId
",
new
{
    OrderId = orderId,
    Subtotal = subtotal,
    CompanyId
});

            // The redirect uses orderId because id held the line id.
            return RedirectToPage(new { id = orderId });
        }

        public async Task<IActionResult> OnPostConfirmOrder(long id)
        {
            if (!await _permissionService.HasPermission(HttpContext, "ORDERS_EDIT"))
            {
                return RedirectToPage("/AccessDenied");
            }
            using var con = new SqlConnection(Connection);
            int itemCount = await con.ExecuteScalarAsync<int>(
            @"
SELECT COUNT(*)
FROM OrderLines
WHERE OrderId = @id
",
new { id });

            // Messages go through TempData because they must survive the redirect; the add handler
            // instead re-renders the page directly.
            if (itemCount == 0)
            {
                TempData["Error"] =
                "Cannot confirm order. No items added.";

                return RedirectToPage(new { id });
            }

            int zeroPriceItems = await con.ExecuteScalarAsync<int>(
            @"
SELECT COUNT(*)
FROM OrderLines
WHERE OrderId = @id
AND UnitPrice <= 0
",
new { id });

            if (zeroPriceItems > 0)
            {
                TempData["Error"] =
                "Item price cannot be zero. Please update item price.";

                return RedirectToPage(new { id });
            }
            // The Status = 'NEW' condition makes this a no-op for an order already past NEW.
            await con.ExecuteAsync(
            @"
UPDATE OrderHeaders
SET Status='CONFIRMED',
    UpdatedAt = SYSUTCDATETIME()
WHERE OrderId=@id
AND CompanyId = @CompanyId
AND Status = 'NEW'
",
new { id, CompanyId });
            // Marks the order's source quote as ORDERED. This runs whether or not the previous
            // update changed a row. For an order without a quote, the subquery yields NULL, and
            // QuoteId = NULL matches no row.
            await con.ExecuteAsync(
            @"
UPDATE QuoteHeaders
SET Status='ORDERED'
WHERE QuoteId = (
    SELECT QuoteId
    FROM OrderHeaders
    WHERE OrderId=@id
    AND CompanyId = @CompanyId
)",
new { id, CompanyId });

            return RedirectToPage(new { id });
        }

        public async Task<IActionResult> OnPostMarkShipped(long id)
        {
            if (!await _permissionService.HasPermission(HttpContext, "ORDERS_EDIT"))
            {
                return RedirectToPage("/AccessDenied");
            }

            using var con = new SqlConnection(Connection);
            // Only CONFIRMED or INVOICED orders move to SHIPPED. Any other status leaves the row
            // unchanged with no error shown.
            await con.ExecuteAsync(
            @"
UPDATE OrderHeaders
SET Status='SHIPPED',
    UpdatedAt = SYSUTCDATETIME()
WHERE OrderId=@id
AND CompanyId = @CompanyId
AND Status IN ('CONFIRMED', 'INVOICED')
",
new { id, CompanyId });
            return RedirectToPage(new { id });
        }

        public async Task<IActionResult> OnPostMarkCompleted(long id)
        {
            if (!await _permissionService.HasPermission(HttpContext, "ORDERS_EDIT"))
            {
                return RedirectToPage("/AccessDenied");
            }
            using var con = new SqlConnection(Connection);

            string paymentStatus = await con.ExecuteScalarAsync<string>(
            @"
SELECT PaymentStatus
FROM OrderHeaders
WHERE OrderId = @id
AND CompanyId = @CompanyId
",
new { id, CompanyId });
            string status = await con.ExecuteScalarAsync<string>(
            @"
SELECT Status
FROM OrderHeaders
WHERE OrderId = @id
AND CompanyId = @CompanyId
",
new { id, CompanyId });
            // Status is checked before payment, so an unshipped, unpaid order reports the shipping
            // message. An order that is not found reads both values as null and also stops here.
            if (status != "SHIPPED")
            {
                TempData["Error"] =
                "Order must be shipped before completion.";

                return RedirectToPage(new { id });
            }

            if (paymentStatus != "PAID")
            {
                TempData["Error"] =
                "Payment must be completed before closing order.";

                return RedirectToPage(new { id });
            }

            // The update has no status condition of its own; it relies on the SHIPPED and PAID
            // checks just made.
            await con.ExecuteAsync(
            @"
UPDATE OrderHeaders
SET Status='COMPLETED',
    UpdatedAt = SYSUTCDATETIME()
WHERE OrderId=@id
AND CompanyId = @CompanyId
",
new { id, CompanyId });

            return RedirectToPage(new { id });
        }
    }
}
