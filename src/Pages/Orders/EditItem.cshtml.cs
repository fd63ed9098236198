/*
 * Lets a user change the quantity, unit price and discount of one order line, then refreshes the
 * order's totals. OnGet loads the line, scoped to the user's company, into the bound Item. OnPost
 * validates the posted values, computes the new line total in C# and refuses the change unless the
 * parent order's status is NEW. The line update runs before the header recalculation, because the
 * header sums the stored line totals. Both handlers require the ORDERS_EDIT permission.
 */
using System.Threading.Tasks;
using TalriVan.Services;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Orders
{
    public class EditItemModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        public EditItemModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        private string Connection =>
            _config.GetConnectionString("B2BDB")!;

        /// <summary>
        /// Throws if the CompanyId claim is missing or not a number; every query here filters on
        /// it.
        /// </summary>
        private long CompanyId =>
            long.Parse(User.FindFirst("CompanyId")!.Value);

        /// <summary>
        /// Filled from the form on POST only. Id and OrderId must be posted back too, because
        /// OnPost uses Id to find the line and OrderId to recalculate totals and redirect.
        /// </summary>
        [BindProperty]
        public EditOrderItemVM Item { get; set; } =
            new EditOrderItemVM();

        public async Task<IActionResult> OnGet(long id)
        {
            bool allowed =
                await _permissionService.HasPermission(
                    HttpContext,
                    "ORDERS_EDIT");

            if (!allowed)
                return RedirectToPage("/AccessDenied");

            using SqlConnection con =
                new(Connection);

            // Id is the order line id. Joining the header and filtering by company makes another
            // company's line read as not found.
            var data =
                await con.QueryFirstOrDefaultAsync<EditOrderItemVM>(
                    @"
SELECT
    ol.OrderLineId AS Id,
    ol.OrderId,
    ol.Quantity,
    ol.UnitPrice,
    ISNULL(ol.DiscountPercent,0) AS DiscountPercent
FROM OrderLines ol
JOIN OrderHeaders oh ON ol.OrderId = oh.OrderId
WHERE ol.OrderLineId = @id
AND oh.CompanyId = @CompanyId
",
                    new
                    {
                        id,
                        CompanyId
                    });

            Item = data!;

            // Null here means no visible line, and the response is 404 rather than a redirect.
            if (Item == null)
                return NotFound();

            return Page();
        }

        public async Task<IActionResult>
            OnPost()
        {
            bool allowed =
                await _permissionService.HasPermission(
                    HttpContext,
                    "ORDERS_EDIT");

            if (!allowed)
                return RedirectToPage("/AccessDenied");

            // The explicit checks below run only after model binding succeeds. Each one returns
            // the page with a single error, so only the first failing rule is reported.
            if (!ModelState.IsValid)
                return Page();

            if (Item.Quantity <= 0)
            {
                ModelState.AddModelError(
                    "",
                    "Quantity must be greater than 0.");

                return Page();
            }

            if (Item.UnitPrice <= 0)
            {
                ModelState.AddModelError(
                    "",
                    "Unit price must be greater than 0.");

                return Page();
            }

            // Both ends are allowed, so a 100% discount gives a line total of 0. Quantity and
            // price above must be strictly positive.
            if (Item.DiscountPercent < 0 ||
                Item.DiscountPercent > 100)
            {
                ModelState.AddModelError(
                    "",
                    "Discount must be between 0 and 100.");

                return Page();
            }

            using SqlConnection con =
                new(Connection);

            // Example: 3 × 50.00 gives 150.00 gross, a 10% discount removes 15.00, and the total
            // is 135.00. This matches the LineTotal formula used by the download page.
            decimal lineGross =
                Item.Quantity * Item.UnitPrice;

            decimal discountAmount =
                lineGross * (Item.DiscountPercent / 100);

            decimal finalTotal =
                lineGross - discountAmount;

            // Read before the update so a non-NEW order is never changed. A null or empty result
            // means the line is missing or belongs to another company.
            var status =
                await con.ExecuteScalarAsync<string>(
                    @"
SELECT oh.Status
FROM OrderLines ol
JOIN OrderHeaders oh
    ON ol.OrderId = oh.OrderId
WHERE ol.OrderLineId = @Id
AND oh.CompanyId = @CompanyId",
                    new
                    {
                        Item.Id,
                        CompanyId
                    });

            if (string.IsNullOrEmpty(status))
            {
                TempData["Error"] =
                    "Order not found.";

                return RedirectToPage(
                    "/Orders/Index");
            }

            // The comparison ignores case, so "new" also passes; any other status leaves the line
            // untouched.
            if (!string.Equals(
                    status,
                    "NEW",
                    StringComparison
                        .OrdinalIgnoreCase))
            {
                TempData["Error"] =
                    "Order items can only be edited while order status is NEW.";

                return RedirectToPage(
                    "Details",
                    new
                    {
                        id = Item.OrderId
                    });
            }

            // The company join repeats the scoping, so the statement changes no rows for a line
            // outside the company.
            await con.ExecuteAsync(
                @"
UPDATE ol
SET
    Quantity = @Quantity,
    UnitPrice = @UnitPrice,
    DiscountPercent = @DiscountPercent,
    LineTotal = @LineTotal
FROM OrderLines ol
JOIN OrderHeaders oh ON ol.OrderId = oh.OrderId
WHERE ol.OrderLineId = @Id
AND oh.CompanyId = @CompanyId
",
                new
                {
                    Item.Quantity,
                    Item.UnitPrice,
                    Item.DiscountPercent,
                    LineTotal = finalTotal,
                    Item.Id,
                    CompanyId
                });

            // This must run after the line update so the new LineTotal is included in the sum.
            // Subtotal is the sum of stored LineTotal values, and a null tax rate or delivery counts
            // as 0. Example: 200.00 at 15% with delivery 10.00 gives tax 30.00 and a grand total of
            // 240.00. An order with no lines yields no joined row and keeps its old totals.
            await con.ExecuteAsync(
                @"
UPDATE oh
SET
    Subtotal = x.Total,
    TaxAmount = (x.Total * ISNULL(oh.TaxPercent,0) / 100),
    GrandTotal = x.Total + (x.Total * ISNULL(oh.TaxPercent,0) / 100) + ISNULL(oh.DeliveryAmount,0)
FROM OrderHeaders oh
JOIN
(
    SELECT ol.OrderId,
       SUM(ol.LineTotal) AS Total
FROM OrderLines ol
JOIN OrderHeaders oh
    ON ol.OrderId = oh.OrderId
WHERE ol.OrderId = @OrderId
AND oh.CompanyId = @CompanyId
GROUP BY ol.OrderId
) x ON oh.OrderId = x.OrderId
WHERE oh.CompanyId = @CompanyId
",
                new
                {
                    Item.OrderId,
                    CompanyId
                });

            // Returns to the order's details page, where the refreshed totals appear.
            return RedirectToPage(
                "Details",
                new
                {
                    id = Item.OrderId
                });
        }
    }

    /// <summary>
    /// Holds one order item's quantity, unit price and discount percent for editing.
    /// Id holds the OrderLineId, from the alias in the OnGet query.
    /// </summary>
    public class EditOrderItemVM
    {
        public long Id { get; set; }
        /// <summary>
        /// Filled by the OnGet query and posted back unchanged; OnPost uses it only for the totals
        /// recalculation and the redirects.
        /// </summary>
        public long OrderId { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountPercent { get; set; }
    }
}
