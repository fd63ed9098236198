/*
 * Razor page model for entering a wholesale order. The GET handler fills the customer, warehouse,
 * sales person, currency and item lists, preselects the walk-in customer and starts one empty
 * line. Three GET handlers return JSON for stock, prices and customer address. POST reloads the
 * lists, validates the customer, the sales person and every line with a positive quantity, checks
 * stock, then writes an order header and its lines and raises ReservedQty for each line. Every
 * handler first checks the WHOLESALE_ORDERS_CREATE permission, and every query is limited to the
 * CompanyId taken from the signed-in user's claim.
 */
using TalriVan.Services;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using System.Data;

namespace TalriVan.Pages.Wholesale.Orders
{
    /// <summary>
    /// Each handler opens its own SqlConnection from the B2BDB connection string and disposes it
    /// when the handler returns.
    /// </summary>
    public class CreateModel : PageModel
    {
        private readonly IConfiguration _config;
        public List<SelectListItem> Warehouses { get; set; } = new();
        public List<WholesaleItemVM> Items { get; set; } = new();

        private readonly PermissionService _permissionService;

        /// <summary>
        /// Posted with the form and stored as ExpectedDeliveryDate; a new form defaults to
        /// tomorrow's date on the server.
        /// </summary>
        [BindProperty]
        public DateTime DeliveryDate { get; set; } = DateTime.Today.AddDays(1);

        /// <summary>
        /// Bound as text and only checked for being non-blank before it is stored in
        /// OrderHeaders.SalesPerson; the SalesPersons options carry a UserId as their value.
        /// </summary>
        [BindProperty]
        public string SalesPerson { get; set; } = "";
        public List<SelectListItem> SalesPersons
        {
            get; set;
        } = new();

        /// <summary>
        /// Bound from the posted form; lines with zero or negative Quantity are skipped by
        /// validation, totals and inserts.
        /// </summary>
        [BindProperty]
        public List<WholesaleOrderLineVM> Lines { get; set; } = new();

        public List<SelectListItem> Customers { get; set; } = new();

        /// <summary>
        /// Stays 0 when no customer is posted, which OnPostAsync rejects.
        /// </summary>
        [BindProperty]
        public long CustomerId { get; set; }

        /// <summary>
        /// Not bound, so it is read from the database again on every GET and POST.
        /// </summary>
        public string Currency { get; set; } = "";

        public CreateModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;

        }
        /// <summary>
        /// Returns the unreserved quantity of one item in one warehouse as JSON. Missing permission
        /// gives 401 here rather than the redirect used by the page handlers.
        /// </summary>
        public async Task<IActionResult> OnGetStockAsync(
    long itemId,
    long warehouseId)
        {
            var allowed = await _permissionService
            .HasPermission(HttpContext, "WHOLESALE_ORDERS_CREATE");

            if (!allowed)
                return new UnauthorizedResult();
            using var con = new SqlConnection(Connection);

            var qty = await con.ExecuteScalarAsync<decimal?>(@"
    SELECT ISNULL(AvailableQty,0) - ISNULL(ReservedQty,0)
    FROM InventoryStocks
    WHERE ItemId = @ItemId
    AND WarehouseId = @WarehouseId
    AND CompanyId = @CompanyId",
                new
                {
                    ItemId = itemId,
                    WarehouseId = warehouseId,
                    CompanyId = CompanyId
                });

            return new JsonResult(qty ?? 0);
        }
        /// <summary>
        /// Lists every active item of the company with the price for this customer. An ACTIVE
        /// CustomerItemPrices row wins, otherwise DefaultPrice is used, otherwise 0. For example,
        /// DefaultPrice 5.00 and an active customer price of 4.50 give 4.50.
        /// </summary>
        public async Task<IActionResult> OnGetPricesAsync(long customerId)
        {
            var allowed = await _permissionService
              .HasPermission(HttpContext, "WHOLESALE_ORDERS_CREATE");

            if (!allowed)
                return new UnauthorizedResult();
            using var con = new SqlConnection(Connection);

            var result = await con.QueryAsync<dynamic>(@"
    SELECT
        i.ItemId,
        ISNULL(cp.UnitPrice,
               ISNULL(i.DefaultPrice,0)) AS UnitPrice
    FROM Items i
    LEFT JOIN CustomerItemPrices cp
        ON cp.ItemId = i.ItemId
        AND cp.CustomerId = @customerId
        AND cp.Status = 'ACTIVE'
    WHERE i.CompanyId = @CompanyId
    AND i.IsActive = 1",
                new { customerId = customerId, CompanyId = CompanyId });

            return new JsonResult(result);
        }

        /// <summary>
        /// Returns showAddress false with an empty address when the customer is not found as ACTIVE
        /// in this company, or when the customer is named Walk-In Customer.
        /// </summary>
        public async Task<IActionResult> OnGetCustomerAddressAsync(long customerId)
        {
            var allowed = await _permissionService
                .HasPermission(HttpContext, "WHOLESALE_ORDERS_CREATE");

            if (!allowed)
                return new UnauthorizedResult();
            using var con = new SqlConnection(Connection);

            var address = await con.QueryFirstOrDefaultAsync(@"
SELECT
    ShippingAddress,
    City,
    PostalCode,
    Country
FROM Customers
WHERE CustomerId = @CustomerId
AND CompanyId = @CompanyId
AND Status = 'ACTIVE'",
                new
                {
                    CustomerId = customerId,
                    CompanyId = CompanyId
                });

            // QueryFirstOrDefaultAsync without a type returns a dynamic row, or null when nothing
            // matches.
            if (address == null)
                return new JsonResult(new
                {
                    showAddress = false,
                    address = ""
                });
            // Reached only after the ACTIVE row above was found, so the name belongs to that same
            // customer.
            var customerName = await con.ExecuteScalarAsync<string>(@"
SELECT CustomerName
FROM Customers
WHERE CustomerId = @CustomerId
AND CompanyId = @CompanyId",
            new
            {
                CustomerId = customerId,
                CompanyId = CompanyId
            });

            // The name match ignores case, so "walk-in customer" also hides the address.
            if (string.Equals(customerName,
                              "Walk-In Customer",
                              StringComparison.OrdinalIgnoreCase))
            {
                return new JsonResult(new
                {
                    showAddress = false,
                    address = ""
                });
            }
            // Blank or null parts are dropped before joining with ", ", so parts A, B, null and D
            // become "A, B, D". The cast expects each column to be text or null.
            var parts = new List<object>
{
    address.ShippingAddress,
    address.City,
    address.PostalCode,
    address.Country
}
.Where(x => !string.IsNullOrWhiteSpace((string)x))
.ToList();

            return new JsonResult(new
            {
                showAddress = true,
                address = string.Join(", ", parts)
            });
        }

        private string Connection
        {
            get
            {
                // Read on every access; the null-forgiving operator only silences the compiler.
                return _config.GetConnectionString("B2BDB")!;
            }
        }

        /// <summary>
        /// Parsed from the "CompanyId" claim on each use. A missing claim or a non-numeric value
        /// throws instead of returning a default.
        /// </summary>
        private long CompanyId =>
            long.Parse(User.FindFirst("CompanyId")!.Value);

        private long UserId =>
            long.Parse(User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)!.Value);

        /// <summary>
        /// Denied users are redirected to /AccessDenied. Allowed users get the lists with the
        /// walk-in customer preselected and a single blank line, so the form has one row to fill.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {

            var allowed = await _permissionService
      .HasPermission(HttpContext, "WHOLESALE_ORDERS_CREATE");

            if (!allowed)
                return RedirectToPage("/AccessDenied");


            await LoadListsAsync(true);

            Lines = new()
            {
                new WholesaleOrderLineVM()
            };

            return Page();
        }

        // The drop-downs and items of the form: loaded for the form and again when a post re-renders it
        // (defaultCustomer preselects the walk-in customer on a new form only).
        private async Task LoadListsAsync(bool defaultCustomer)
        {
            using var con = new SqlConnection(Connection);

            // The CASE sort puts Walk-In Customer first and the rest follow by name.
            var customers =
        await con.QueryAsync<SelectListItem>(@"
SELECT
    CAST(CustomerId AS varchar) AS Value,
    CustomerName AS Text
FROM Customers
WHERE CompanyId = @CompanyId
AND Status = 'ACTIVE'
ORDER BY
    CASE
        WHEN CustomerName = 'Walk-In Customer' THEN 0
        ELSE 1
    END,
    CustomerName",
                   new { CompanyId });

            Customers = customers.ToList();

            // This matches the name ignoring case, while the SQL sort above compares it by the
            // database collation.
            var walkIn = Customers.FirstOrDefault(x =>
    x.Text.Equals(
        "Walk-In Customer",
        StringComparison.OrdinalIgnoreCase));

            // Only a new form takes the default; a re-rendered POST keeps the customer the user
            // posted.
            if (defaultCustomer && walkIn != null)
                CustomerId = long.Parse(walkIn.Value);

            var warehouses = await con.QueryAsync<SelectListItem>(@"
    SELECT
        CAST(WarehouseId AS varchar) AS Value,
        WarehouseName AS Text
    FROM Warehouses
    WHERE CompanyId = @CompanyId
    ORDER BY WarehouseName",
                new { CompanyId });

            Warehouses = warehouses.ToList();

            // Only ACTIVE users with Role SALES in the company are offered.
            var salesPersons = await con.QueryAsync<SelectListItem>(@"
SELECT
    CAST(UserId AS varchar) AS Value,
    FullName AS Text
FROM Users
WHERE CompanyId = @CompanyId
AND Role = 'SALES'
AND Status = 'ACTIVE'
ORDER BY FullName",
            new { CompanyId });

            SalesPersons = salesPersons.ToList();

            // The currency comes from the company's country; TOP 1 picks one code when several
            // currencies share that country, and the result is null when none match.
            var currency = await con.ExecuteScalarAsync<string>(
    @"
SELECT TOP 1 C.CurrencyCode
FROM Companies CO
JOIN Currencies C
    ON CO.Country = C.CountryCode
WHERE CO.CompanyId = @CompanyId",
    new { CompanyId });

            Currency = currency;

            var items = await con.QueryAsync<WholesaleItemVM>(
                @"
    SELECT
        i.ItemId,
        i.ItemName,
        ISNULL(i.DefaultPrice, 0) AS DefaultPrice
    FROM Items i
    WHERE i.IsActive = 1
    AND i.CompanyId = @CompanyId
    ORDER BY i.ItemName",
        new { CompanyId });

            Items = items.ToList();
        }

        /// <summary>
        /// Steps run in a fixed order: permission, list reload, customer, sales person, per-line
        /// checks and stock, total, order number, then inserts. Every validation failure returns
        /// the page with a single error.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()
        {
            var allowed = await _permissionService
                .HasPermission(HttpContext, "WHOLESALE_ORDERS_CREATE");

            if (!allowed)
                return RedirectToPage("/AccessDenied");

            Console.WriteLine("CustomerId = " + CustomerId);
            Console.WriteLine("Lines Count = " + Lines.Count);

            using var con = new SqlConnection(Connection);

            // Lists are loaded before any validation so that every return Page() below re-renders
            // with filled drop-downs. false keeps the posted CustomerId.
            await LoadListsAsync(false);

            if (CustomerId == 0)
            {
                ModelState.AddModelError("",
                    "Customer is required.");
                return Page();
            }

            // The posted id must exist in this company whatever its status; otherwise the same
            // "Customer is required." message is shown.
            var customerExists = await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(1)
FROM Customers
WHERE CustomerId = @CustomerId
AND CompanyId = @CompanyId",
                new { CustomerId, CompanyId });

            if (customerExists == 0)
            {
                ModelState.AddModelError("",
                    "Customer is required.");
                return Page();
            }

            if (string.IsNullOrWhiteSpace(SalesPerson))
            {
                ModelState.AddModelError("",
                    "Sales Person is required.");
                return Page();
            }

            foreach (var l in Lines)
            {
                Console.WriteLine(
                    $"ItemId={l.ItemId}, Qty={l.Quantity}");
            }
            // At least one line needs a positive quantity; blank rows alone are rejected.
            if (!Lines.Any(x => x.Quantity > 0))
            {
                ModelState.AddModelError("",
                    "Please enter quantity.");
                return Page();
            }
            // Lines are checked in posted order, and the first failing line stops the post.
            foreach (var line in Lines.Where(x => x.Quantity > 0))
            {
                if (line.Quantity > 999999)
                {
                    ModelState.AddModelError("",
                        $"{line.ItemName}: Quantity cannot exceed 999999.");
                    return Page();
                }

                // Rounding to 2 places must leave the value unchanged: 1.25 passes, while 1.255
                // rounds to 1.26 and fails.
                if (Math.Round(line.Quantity, 2) != line.Quantity)
                {
                    ModelState.AddModelError("",
                        $"{line.ItemName}: Quantity can have a maximum of 2 decimal places.");
                    return Page();
                }
                // Prices must lie between 0.01 and 999999999.99 with at most 2 decimals.
                if (line.UnitPrice < 0.01m)
                {
                    ModelState.AddModelError("",
                        $"{line.ItemName}: Price must be at least 0.01.");
                    return Page();
                }

                if (line.UnitPrice > 999999999.99m)
                {
                    ModelState.AddModelError("",
                        $"{line.ItemName}: Price cannot exceed 999999999.99.");
                    return Page();
                }

                if (Math.Round(line.UnitPrice, 2) != line.UnitPrice)
                {
                    ModelState.AddModelError("",
                        $"{line.ItemName}: Price can have a maximum of 2 decimal places.");
                    return Page();
                }

                // Stock is read again for each line, so lines sharing an item and warehouse
                // compare the same total against the same figure. With 10 unreserved and lines of
                // 6 and 5, the sum is 11 and the first of them fails.
                var availableQty =
                    await con.ExecuteScalarAsync<decimal>(
                    @"
    SELECT ISNULL(AvailableQty,0) - ISNULL(ReservedQty,0)
    FROM InventoryStocks
    WHERE ItemId = @ItemId
    AND WarehouseId = @WarehouseId
    AND CompanyId = @CompanyId",
                    new
                    {
                        ItemId = line.ItemId,
                        WarehouseId = line.WarehouseId,
                        CompanyId = CompanyId
                    });

                // Lines of the same item and warehouse draw on the same stock, so their sum is checked
                // against what other orders have not reserved yet.
                if (Lines.Where(x => x.Quantity > 0 && x.ItemId == line.ItemId && x.WarehouseId == line.WarehouseId)
                        .Sum(x => x.Quantity) > availableQty)
                {
                    ModelState.AddModelError("",
                        $"{line.ItemName}: insufficient stock in selected warehouse.");
                    return Page();
                }
            }
            // Sums quantity times price over the positive lines. For example, 2 × 3.50 + 1.25 ×
            // 4.00 = 12.00. Each product has at most 4 decimals, since both inputs have at most 2.
            decimal grandTotal = 0;

            foreach (var line in Lines.Where(x => x.Quantity > 0))
            {
                grandTotal += line.Quantity * line.UnitPrice;
            }
            // Draws the next value of Seq_ORDER; a sequence value is used up even if the inserts
            // below fail.
            var nextOrder =
                await con.ExecuteScalarAsync<int>(
                    "SELECT NEXT VALUE FOR Seq_ORDER");

            // The number is zero-padded to nine digits: 42 becomes "ORD-000000042".
            var orderNumber =
                "ORD-" + nextOrder.ToString("000000000");


            // Same lookup as in LoadListsAsync; its result is what the header stores.
            var currency = await con.ExecuteScalarAsync<string>(
    @"
    SELECT TOP 1 C.CurrencyCode
    FROM Companies CO
    JOIN Currencies C
        ON CO.Country = C.CountryCode
    WHERE CO.CompanyId = @CompanyId",
    new { CompanyId });

            Currency = currency;

            try
            {
                // OUTPUT INSERTED.OrderId returns the new key, which links the lines below.
                // OrderDate and CreatedAt take the server's UTC time, and Status is always
                // CONFIRMED.
                var orderId = await con.ExecuteScalarAsync<long>(@"
   INSERT INTO OrderHeaders
(
    OrderNumber,
    CustomerId,
    CompanyId,
    OrderDate,
    ExpectedDeliveryDate,
    Status,
    Currency,
    GrandTotal,
    SalesPerson,
    CreatedAt
)
OUTPUT INSERTED.OrderId
VALUES
(
    @OrderNumber,
    @CustomerId,
    @CompanyId,
    GETUTCDATE(),
    @DeliveryDate,
    'CONFIRMED',
    @Currency,
    @GrandTotal,
    @SalesPerson,
    GETUTCDATE()
)",
                new
                {
                    OrderNumber = orderNumber,
                    CustomerId,
                    CompanyId,
                    DeliveryDate,
                    Currency,
                    GrandTotal = grandTotal,
                    SalesPerson = SalesPerson
                });

                // Each positive line is inserted with its own LineTotal, then its quantity is
                // added to ReservedQty. Later stock checks, including OnGetStockAsync, then see
                // that much less available.
                foreach (var line in Lines.Where(x => x.Quantity > 0))
                {
                    await con.ExecuteAsync(@"
    INSERT INTO OrderLines
    (
        OrderId,
        ItemId,
        WarehouseId,
        Quantity,
        UnitPrice,
        LineTotal
    )
    VALUES
    (
        @OrderId,
        @ItemId,
     @WarehouseId,
        @Quantity,
        @UnitPrice,
        @LineTotal
    )",
                new
                {
                    OrderId = orderId,
                    line.ItemId,
                    line.WarehouseId,
                    Quantity = line.Quantity,
                    UnitPrice = line.UnitPrice,
                    LineTotal = line.Quantity * line.UnitPrice
                });

                    await con.ExecuteAsync(@"
    UPDATE InventoryStocks
    SET ReservedQty =
        ISNULL(ReservedQty,0) + @Qty
    WHERE ItemId = @ItemId
    AND WarehouseId = @WarehouseId
    AND CompanyId = @CompanyId",
                        new
                        {
                            line.ItemId,
                            line.WarehouseId,
                            Qty = line.Quantity,
                            CompanyId
                        });
                }

                // Reached only after the header and every line and reservation have been written.
                return RedirectToPage("Index");
            }
            catch (Exception ex)
            {
                // Any failure in the inserts re-renders the form with the full exception text as a
                // page-level error.
                ModelState.AddModelError("", ex.ToString());
                return Page();
            }
        }
    }
}
