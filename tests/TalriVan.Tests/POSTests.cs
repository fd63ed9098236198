/*
 * Drives the point-of-sale, wholesale, retail and trading features end to end through HTTP, and
 * checks the results directly in the database. ShopAsync seeds a fresh company for each test, so
 * tests share no rows and can assert exact totals and stock levels. The helpers Cart, SaleAsync,
 * HoldAsync and WholesaleOrderAsync send requests shaped like the real screens. Later tests build
 * on the same seed and change one input at a time. Form and the page helpers come from the
 * statically imported Browser class.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using static TalriVan.Tests.Browser;

namespace TalriVan.Tests;

/// <summary>POS screen and its API, wholesale, retail and trading, tried as an operator of a
/// RETAIL, WHOLESALER or TRADING company.</summary>
[Collection("app")]
public class POSTests(AppFactory app)
{
    /// <summary>
    /// Carries everything a test needs from the seed: the signed-in client, the operator account
    /// and the ids of the seeded rows, so tests can both call the app and query the database.
    /// </summary>
    private sealed record Shop(Browser Browser, Accounts.Account Account, long WalkInId, long CustomerId, long ItemId, long WarehouseId);

    /// <summary>An operator's company with a walk-in and a named customer, one item (barcode 12345678,
    /// 10.00 + 10% tax) and 20 of it in one warehouse.</summary>
    private async Task<Shop> ShopAsync(string businessType)
    {
        // Each call makes a new operator and company, which is why every count below can be
        // checked against an exact number.
        var (browser, account) = await Accounts.OperatorAsync(app, businessType);
        // Appending SCOPE_IDENTITY to the same batch returns the id of the row just inserted. The
        // helper binds only CompanyId, so the item insert below calls ScalarAsync itself in order
        // to pass the category too.
        async Task<long> Insert(string sql) => await app.ScalarAsync<long>(sql + "; SELECT CAST(SCOPE_IDENTITY() AS BIGINT)", new { account.CompanyId });
        // Seeded first and used when a sale names no customer; a test further down marks it
        // inactive to make sales fail.
        var walkIn = await Insert("INSERT INTO Customers (CompanyId, CustomerCode, CustomerName) VALUES (@CompanyId, 'CUS-W', 'Walk-In Customer')");
        var customer = await Insert("INSERT INTO Customers (CompanyId, CustomerCode, CustomerName, ShippingAddress, City) VALUES (@CompanyId, 'CUS-A', 'Acme Trading', '1 Main St', 'Singapore')");
        var category = await Insert("INSERT INTO Categories (CompanyId, CategoryCode, CategoryName) VALUES (@CompanyId, 'CAT-1', 'Drinks')");
        // The price of 10 and tax of 10 set here are the figures that Cart repeats and that the
        // totals asserted below are worked from.
        var item = await app.ScalarAsync<long>(@"INSERT INTO Items (CompanyId, CategoryId, SKU, Barcode, ItemName, DefaultPrice, CostPrice, TaxPercent, IsQuickItem)
VALUES (@CompanyId, @category, 'SKU-1', '12345678', 'Green Tea', 10, 6, 10, 1); SELECT CAST(SCOPE_IDENTITY() AS BIGINT)", new { account.CompanyId, category });
        var warehouse = await Insert("INSERT INTO Warehouses (CompanyId, WarehouseCode, WarehouseName) VALUES (@CompanyId, 'WH-1', 'Main Store')");
        // With 20 in stock, the tests pick sale quantities under or over this to hit success and
        // refusal paths.
        await app.ExecuteAsync("INSERT INTO InventoryStocks (CompanyId, WarehouseId, ItemId, AvailableQty) VALUES (@CompanyId, @warehouse, @item, 20)",
            new { account.CompanyId, warehouse, item });
        return new Shop(browser, account, walkIn, customer, item, warehouse);
    }

    /// <summary>
    /// Checking for 200 first means a failed call fails the test on its status, not later with a
    /// confusing JSON parse error.
    /// </summary>
    private static async Task<JsonElement> GetJsonAsync(Shop shop, string url)
    {
        var response = await shop.Browser.Client.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>
    /// Always a single line of the seeded item at the seeded price and tax. A null customerId
    /// leaves the choice of customer to the server, and holdBillId links the sale to a held bill.
    /// </summary>
    private static object Cart(Shop shop, decimal qty, long? customerId = null, long? holdBillId = null) => new
    {
        CustomerId = customerId,
        HoldBillId = holdBillId,
        PaymentMethodId = 1,
        Items = new[] { new { ItemId = shop.ItemId, ItemName = "Green Tea", Qty = qty, UnitPrice = 10m, TaxPercent = 10m, DiscountPercent = 0m } },
    };

    /// <summary>Completes a sale of <paramref name="qty"/> items as the screen does; returns its invoice id and number.</summary>
    private static async Task<(long InvoiceId, string InvoiceNumber)> SaleAsync(Shop shop, decimal qty, long? customerId = null)
    {
        // The response is read with lower-camel property names, unlike the list endpoints below,
        // whose rows are read with PascalCase names.
        var response = await shop.Browser.Client.PostAsJsonAsync("/api/pos/create", Cart(shop, qty, customerId));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var sale = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        return (sale.GetProperty("invoiceId").GetInt64(), sale.GetProperty("invoiceNumber").GetString()!);
    }

    // ---- POS screen and API ----

    [Fact]
    public async Task Pos_screen_opens()
    {
        var shop = await ShopAsync("RETAIL");
        var page = await shop.Browser.GetPageAsync("/POS");
        // Only checks that the rendered page refers to the item-list endpoint the screen loads
        // from.
        Assert.Contains("/api/pos/items/all", page);
    }

    [Fact]
    public async Task Api_searches_customers()
    {
        var shop = await ShopAsync("RETAIL");
        var list = await GetJsonAsync(shop, "/api/pos/customers/search?term=Acme");
        // The search for the term returns only the named customer, not the walk-in customer.
        Assert.Equal("Acme Trading", Assert.Single(list.EnumerateArray()).GetProperty("CustomerName").GetString());
    }

    [Fact]
    public async Task Api_gives_the_company_currency()
    {
        var shop = await ShopAsync("RETAIL");
        // The raw body is compared as a plain string, not as JSON.
        Assert.Equal("SGD", await shop.Browser.Client.GetStringAsync("/api/pos/currency"));
    }

    [Fact]
    public async Task Api_lists_payment_methods()
    {
        var shop = await ShopAsync("RETAIL");
        // Gathers the method names, then requires two of them to be present without limiting the
        // list to those two.
        var names = (await GetJsonAsync(shop, "/api/pos/paymentmethods")).EnumerateArray().Select(m => m.GetProperty("MethodName").GetString()).ToList();
        Assert.Contains("PayNow", names);
        Assert.Contains("Cash", names);
    }

    [Fact]
    public async Task Api_lists_sales_persons()
    {
        var shop = await ShopAsync("RETAIL");
        // The email has the company id in it, so it is different for every seeded company.
        await app.ExecuteAsync("INSERT INTO Users (CompanyId, FullName, Email, Status, Role) VALUES (@CompanyId, 'Sam Seller', @email, 'ACTIVE', 'SALES')",
            new { shop.Account.CompanyId, email = $"sam{shop.Account.CompanyId}@test.example" });
        var list = await GetJsonAsync(shop, "/api/pos/salespersons");
        // Assert.Single means the list holds only the inserted SALES user.
        Assert.Equal("Sam Seller", Assert.Single(list.EnumerateArray()).GetProperty("FullName").GetString());
    }

    [Fact]
    public async Task Api_searches_items_by_barcode_and_by_name()
    {
        var shop = await ShopAsync("RETAIL");
        // An exact barcode finds the item, and its selling price matches the seeded default price.
        var byBarcode = Assert.Single((await GetJsonAsync(shop, "/api/pos/items/search?term=12345678")).EnumerateArray());
        Assert.Equal(10m, byBarcode.GetProperty("SellingPrice").GetDecimal());
        // A barcode with one digit missing returns nothing, so a barcode term is not matched by
        // prefix.
        Assert.Empty((await GetJsonAsync(shop, "/api/pos/items/search?term=1234567")).EnumerateArray());
        // A lowercase part of the name still finds the item.
        Assert.Equal("SKU-1", Assert.Single((await GetJsonAsync(shop, "/api/pos/items/search?term=green")).EnumerateArray()).GetProperty("SKU").GetString());
    }

    [Fact]
    public async Task Api_lists_all_sellable_items()
    {
        var shop = await ShopAsync("RETAIL");
        // Passing the whole account binds its CompanyId. The deleted row must not appear, so only
        // the seeded item remains.
        await app.ExecuteAsync("INSERT INTO Items (CompanyId, SKU, ItemName, IsDeleted) VALUES (@CompanyId, 'SKU-X', 'Gone', 1)", shop.Account);
        Assert.Equal("Green Tea", Assert.Single((await GetJsonAsync(shop, "/api/pos/items/all")).EnumerateArray()).GetProperty("ItemName").GetString());
    }

    [Fact]
    public async Task Api_gives_one_item()
    {
        var shop = await ShopAsync("RETAIL");
        Assert.Equal("Green Tea", (await GetJsonAsync(shop, $"/api/pos/item/{shop.ItemId}")).GetProperty("ItemName").GetString());
        // Adding 1000 gives an id that is not one of this company's items.
        Assert.Equal(HttpStatusCode.NotFound, (await shop.Browser.Client.GetAsync($"/api/pos/item/{shop.ItemId + 1000}")).StatusCode);
    }

    [Fact]
    public async Task Api_completes_a_walk_in_sale()
    {
        var shop = await ShopAsync("RETAIL");
        // With no customer the sale still succeeds; the matches test below shows it is billed to
        // the walk-in customer.
        var (invoiceId, number) = await SaleAsync(shop, 2);
        Assert.StartsWith("INV-", number);
        // 2 × 10 = 20, plus 10% tax, gives 22, and the invoice must already be PAID.
        Assert.Equal(22m, await app.ScalarAsync<decimal>("SELECT GrandTotal FROM InvoiceHeaders WHERE InvoiceId = @invoiceId AND PaymentStatus = 'PAID'", new { invoiceId }));
        // A single payment allocation covers the whole 22 of the invoice.
        Assert.Equal(22m, await app.ScalarAsync<decimal>("SELECT AllocatedAmount FROM CustomerPaymentAllocations WHERE InvoiceId = @invoiceId", new { invoiceId }));
        // Stock drops by the quantity sold: 20 − 2 = 18.
        Assert.Equal(18m, await app.ScalarAsync<decimal>("SELECT AvailableQty FROM InventoryStocks WHERE ItemId = @ItemId", shop));
    }

    [Fact]
    public async Task Api_sale_takes_its_stock_from_two_warehouses()
    {
        var shop = await ShopAsync("RETAIL");
        // Adds a second warehouse holding 5 of the same item, so 25 are on hand across both.
        var second = await app.ScalarAsync<long>("INSERT INTO Warehouses (CompanyId, WarehouseCode, WarehouseName) VALUES (@CompanyId, 'WH-2', 'Back Store'); SELECT CAST(SCOPE_IDENTITY() AS BIGINT)", shop.Account);
        await app.ExecuteAsync("INSERT INTO InventoryStocks (CompanyId, WarehouseId, ItemId, AvailableQty) VALUES (@CompanyId, @second, @ItemId, 5)",
            new { shop.Account.CompanyId, second, shop.ItemId });
        // 22 is more than either warehouse holds alone, so the sale has to draw from both.
        await SaleAsync(shop, 22);
        // 25 − 22 = 3 units remain in total.
        Assert.Equal(3m, await app.ScalarAsync<decimal>("SELECT SUM(AvailableQty) FROM InventoryStocks WHERE ItemId = @ItemId", shop));
        // A minimum of 0 means one warehouse was emptied completely and the other keeps the
        // remaining 3.
        Assert.Equal(0m, await app.ScalarAsync<decimal>("SELECT MIN(AvailableQty) FROM InventoryStocks WHERE ItemId = @ItemId", shop));
    }

    [Fact]
    public async Task Api_completes_a_return_at_the_price_the_item_was_sold_at()
    {
        var shop = await ShopAsync("RETAIL");
        // After this sale 20 − 3 = 17 are left, which the return below brings back to 18.
        var (invoiceId, _) = await SaleAsync(shop, 3);
        var lineId = await app.ScalarAsync<long>("SELECT InvoiceLineId FROM InvoiceLines WHERE InvoiceId = @invoiceId", new { invoiceId });
        var response = await shop.Browser.Client.PostAsJsonAsync("/api/pos/return", new
        {
            InvoiceId = invoiceId, CustomerId = shop.WalkInId,
            Items = new[] { new { InvoiceLineId = lineId, ItemId = shop.ItemId, Qty = 1m, UnitPrice = 50m, TaxPercent = 20m, DiscountPercent = 0m } },
        });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.StartsWith("RET-", JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("returnNumber").GetString());
        // The sold line records how much of it has been returned.
        Assert.Equal(1m, await app.ScalarAsync<decimal>("SELECT ReturnedQty FROM InvoiceLines WHERE InvoiceLineId = @lineId", new { lineId }));
        // The one returned unit goes back to stock: 17 + 1 = 18.
        Assert.Equal(18m, await app.ScalarAsync<decimal>("SELECT AvailableQty FROM InventoryStocks WHERE ItemId = @ItemId", shop));
        Assert.Equal(11m, await app.ScalarAsync<decimal>("SELECT GrandTotal FROM POSReturnHeaders WHERE InvoiceId = @invoiceId", new { invoiceId })); // 10 + 10% as sold, not the request's 50 + 20%
    }

    [Fact]
    public async Task Api_prints_a_receipt_as_pdf()
    {
        var shop = await ShopAsync("RETAIL");
        var (invoiceId, number) = await SaleAsync(shop, 1);
        var response = await shop.Browser.Client.GetAsync($"/api/pos/receipt/{invoiceId}");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("application/pdf", response.Content.Headers.ContentType!.MediaType);
        // The text is pulled out of the PDF bytes so the invoice number and item name can be
        // searched for.
        var text = PdfText(await response.Content.ReadAsByteArrayAsync());
        Assert.Contains(number, text);
        Assert.Contains("Green Tea", text);
    }

    /// <summary>The PDF's text by pdftotext (poppler-utils).</summary>
    private static string PdfText(byte[] pdf)
    {
        // pdftotext reads from a file, so the bytes are written to a temporary file first and
        // deleted afterwards.
        var file = Path.GetTempFileName();
        File.WriteAllBytes(file, pdf);
        // The "-" argument sends the text to standard output, which is redirected so it can be
        // read here.
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("pdftotext", [file, "-"]) { RedirectStandardOutput = true })!;
        // Standard output is read to the end before WaitForExit, so the child process cannot block
        // on a full output pipe.
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        File.Delete(file);
        return text;
    }

    [Fact]
    public async Task Api_finds_invoices_to_return()
    {
        var shop = await ShopAsync("RETAIL");
        var (_, number) = await SaleAsync(shop, 1);
        // Only the last four characters of the invoice number are sent, so a partial number must
        // still find exactly one invoice.
        var match = Assert.Single((await GetJsonAsync(shop, $"/api/pos/return/matches?term={number[^4..]}")).EnumerateArray());
        Assert.Equal(number, match.GetProperty("InvoiceNumber").GetString());
        // A sale made without a customer shows up under the walk-in customer.
        Assert.Equal("Walk-In Customer", match.GetProperty("CustomerName").GetString());
    }

    [Fact]
    public async Task Api_loads_an_invoice_for_return()
    {
        var shop = await ShopAsync("RETAIL");
        var (invoiceId, number) = await SaleAsync(shop, 2);
        // Unlike the matches search, this lookup takes the full invoice number and returns the
        // header with its lines.
        var invoice = await GetJsonAsync(shop, $"/api/pos/return/search?invoiceNo={number}");
        Assert.Equal(invoiceId, invoice.GetProperty("invoiceId").GetInt64());
        var line = Assert.Single(invoice.GetProperty("items").EnumerateArray());
        Assert.Equal(2m, line.GetProperty("Qty").GetDecimal());
        // A number that matches no invoice gives 404 instead of an empty body.
        Assert.Equal(HttpStatusCode.NotFound, (await shop.Browser.Client.GetAsync("/api/pos/return/search?invoiceNo=INV-NONE")).StatusCode);
    }

    private static async Task<string> HoldAsync(Shop shop)
    {
        // Holds a cart of 4 units for the named customer. The body is returned as text because the
        // hold number comes back as the raw body.
        var response = await shop.Browser.Client.PostAsJsonAsync("/api/pos/hold", Cart(shop, 4, shop.CustomerId));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    [Fact]
    public async Task Api_holds_a_bill()
    {
        var shop = await ShopAsync("RETAIL");
        Assert.StartsWith("HOLD-", await HoldAsync(shop));
        // 4 × 10 = 40, so the held total is the amount before the 10% tax.
        Assert.Equal(40m, await app.ScalarAsync<decimal>("SELECT TotalAmount FROM POSHoldBills WHERE CompanyId = @CompanyId AND Status = 'HOLD'", shop.Account));
    }

    [Fact]
    public async Task Api_lists_held_bills_and_a_completed_sale_leaves_the_list()
    {
        var shop = await ShopAsync("RETAIL");
        var number = await HoldAsync(shop);
        var held = Assert.Single((await GetJsonAsync(shop, "/api/pos/holds")).EnumerateArray());
        Assert.Equal(number, held.GetProperty("HoldNumber").GetString());
        // Completing a sale with the held bill's id must take that bill off the list of open
        // holds.
        var response = await shop.Browser.Client.PostAsJsonAsync("/api/pos/create", Cart(shop, 4, holdBillId: held.GetProperty("HoldBillId").GetInt64()));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Empty((await GetJsonAsync(shop, "/api/pos/holds")).EnumerateArray());
    }

    [Fact]
    public async Task Api_gives_one_held_bill()
    {
        var shop = await ShopAsync("RETAIL");
        await HoldAsync(shop);
        var id = await app.ScalarAsync<long>("SELECT HoldBillId FROM POSHoldBills WHERE CompanyId = @CompanyId", shop.Account);
        var hold = await GetJsonAsync(shop, $"/api/pos/hold/{id}");
        // CartJson is a JSON document stored inside a string, so it has to be parsed a second time
        // to reach the lines.
        var cart = JsonDocument.Parse(hold.GetProperty("CartJson").GetString()!).RootElement;
        Assert.Equal(shop.ItemId, Assert.Single(cart.EnumerateArray()).GetProperty("ItemId").GetInt64());
        // An id 1000 higher than the hold gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await shop.Browser.Client.GetAsync($"/api/pos/hold/{id + 1000}")).StatusCode);
    }

    [Fact]
    public async Task Api_lists_quick_item_categories()
    {
        var shop = await ShopAsync("RETAIL");
        // The one category of the seeded quick item is listed.
        Assert.Equal("Drinks", Assert.Single((await GetJsonAsync(shop, "/api/pos/quickitems/categories")).EnumerateArray()).GetProperty("CategoryName").GetString());
    }

    [Fact]
    public async Task Api_pages_quick_items()
    {
        var shop = await ShopAsync("RETAIL");
        // With only one quick item, page 1 holds it and page 2 is empty.
        Assert.Equal("Green Tea", Assert.Single((await GetJsonAsync(shop, "/api/pos/quickitems?page=1")).EnumerateArray()).GetProperty("ItemName").GetString());
        Assert.Empty((await GetJsonAsync(shop, "/api/pos/quickitems?page=2")).EnumerateArray());
    }

    // ---- Wholesale ----

    /// <summary>Creates an order of 5 items from the form, as the page posts it; returns its id.</summary>
    private async Task<long> WholesaleOrderAsync(Shop shop, decimal qty = 5)
    {
        // The field names follow the indexed Lines[n] form the page posts. The delivery date is
        // set two days after today.
        var response = await shop.Browser.PostFormAsync("/Wholesale/Orders/Create", Form(("CustomerId", shop.CustomerId.ToString()),
            ("SalesPerson", "Sam"), ("DeliveryDate", DateTime.Today.AddDays(2).ToString("yyyy-MM-dd")),
            ("Lines[0].ItemId", shop.ItemId.ToString()), ("Lines[0].ItemName", "Green Tea"), ("Lines[0].WarehouseId", shop.WarehouseId.ToString()),
            ("Lines[0].Quantity", qty.ToString()), ("Lines[0].UnitPrice", "9.50")));
        // A redirect to the order list is the sign of success; a refused order re-renders the form
        // with 200, as the short-stock tests show.
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal("/Wholesale/Orders", response.Headers.Location!.OriginalString);
        // The newest order id for the company is taken as the one just made, which holds because
        // every seed starts with no orders.
        return await app.ScalarAsync<long>("SELECT MAX(OrderId) FROM OrderHeaders WHERE CompanyId = @CompanyId", shop.Account);
    }

    [Fact]
    public async Task Wholesale_order_is_created_and_reserves_stock()
    {
        var shop = await ShopAsync("WHOLESALER");
        var orderId = await WholesaleOrderAsync(shop);
        // A new order starts as CONFIRMED.
        Assert.Equal("CONFIRMED", await app.ScalarAsync<string>("SELECT Status FROM OrderHeaders WHERE OrderId = @orderId", new { orderId }));
        // Stock is reserved for the order at creation but not removed from AvailableQty; the
        // delivery test below checks that.
        Assert.Equal(5m, await app.ScalarAsync<decimal>("SELECT ReservedQty FROM InventoryStocks WHERE ItemId = @ItemId", shop));
    }

    [Fact]
    public async Task Wholesale_orders_are_listed_and_searched()
    {
        var shop = await ShopAsync("WHOLESALER");
        await WholesaleOrderAsync(shop);
        var page = await shop.Browser.GetPageAsync("/Wholesale/Orders?Search=Acme");
        Assert.Contains("Acme Trading", page);
        // A search term that matches no customer must leave the customer out of the list.
        Assert.DoesNotContain("Acme Trading", await shop.Browser.GetPageAsync("/Wholesale/Orders?Search=Nobody"));
    }

    [Fact]
    public async Task Wholesale_order_shows_its_lines()
    {
        var shop = await ShopAsync("WHOLESALER");
        var orderId = await WholesaleOrderAsync(shop);
        var page = await shop.Browser.GetPageAsync($"/Wholesale/Orders/Details?id={orderId}");
        Assert.Contains("Green Tea", page);
        Assert.Contains("Main Store", page);
        // 5 × 9.50 = 47.50 is the line total shown on the page.
        Assert.Contains("47.50", page);
    }

    [Fact]
    public async Task Wholesale_delivery_invoices_the_order_once_fully_delivered()
    {
        var shop = await ShopAsync("WHOLESALER");
        var orderId = await WholesaleOrderAsync(shop);
        var lineId = await app.ScalarAsync<long>("SELECT OrderLineId FROM OrderLines WHERE OrderId = @orderId", new { orderId });
        // Each delivery posts the one order line with the quantity to deliver now; the quantities
        // add up across calls.
        async Task<HttpResponseMessage> Deliver(string qty) => await shop.Browser.PostFormAsync($"/Wholesale/Orders/Deliver?id={orderId}",
            Form(("Order.OrderId", orderId.ToString()), ("Lines[0].OrderLineId", lineId.ToString()), ("Lines[0].DeliverQty", qty)));

        // A successful delivery redirects to the order details.
        Assert.Equal($"/Wholesale/Orders/Details?id={orderId}", (await Deliver("2")).Headers.Location!.OriginalString);
        Assert.Equal("PARTIAL_DELIVERED", await app.ScalarAsync<string>("SELECT Status FROM OrderHeaders WHERE OrderId = @orderId", new { orderId }));
        // After 2 of 5 units the order is partly delivered and no invoice exists yet.
        Assert.Equal(0, await app.ScalarAsync<int>("SELECT COUNT(*) FROM InvoiceHeaders WHERE OrderId = @orderId", new { orderId }));

        // 2 + 3 = 5 completes the order. The redirect is followed so the details page can be
        // checked for the invoice link.
        var page = await shop.Browser.FollowAsync(await Deliver("3"));
        Assert.Contains("View Invoice", page);
        // The invoice total equals the order total of 5 × 9.50 = 47.50, with no tax added.
        Assert.Equal(47.50m, await app.ScalarAsync<decimal>("SELECT GrandTotal FROM InvoiceHeaders WHERE OrderId = @orderId", new { orderId }));
        Assert.Equal(15m, await app.ScalarAsync<decimal>("SELECT AvailableQty FROM InventoryStocks WHERE ItemId = @ItemId", shop));
        // Delivery takes the 5 units out of stock (20 − 5 = 15) and releases the whole
        // reservation.
        Assert.Equal(0m, await app.ScalarAsync<decimal>("SELECT ReservedQty FROM InventoryStocks WHERE ItemId = @ItemId", shop));
    }

    [Fact]
    public async Task Wholesale_dashboard_shows_period_charts()
    {
        var shop = await ShopAsync("WHOLESALER");
        await WholesaleOrderAsync(shop);
        // A POS sale to the named customer adds invoice data beside the wholesale order.
        await SaleAsync(shop, 1, shop.CustomerId);
        // Each period type has to render its chart and the named customer.
        foreach (var type in new[] { "Daily", "Weekly", "Monthly", "Yearly" })
        {
            var page = await shop.Browser.GetPageAsync($"/Wholesale/Dashboard?type={type}");
            Assert.Contains("chart-row", page);
            Assert.Contains("Acme Trading", page);
        }
    }

    [Fact]
    public async Task Wholesale_cashier_dashboard_shows_todays_sales()
    {
        var shop = await ShopAsync("WHOLESALER");
        await SaleAsync(shop, 2);
        var page = await shop.Browser.GetPageAsync("/Wholesale/CashierDashboard");
        // 2 units at 11 each gives 22.00, shown both as sales and as collections, because the POS
        // sale is paid at once.
        Assert.Contains("<div class=\"fs-4 fw-bold\" id=\"todaySales\">22.00</div>", page);
        Assert.Contains("<div class=\"fs-4 fw-bold\" id=\"todayCollections\">22.00</div>", page);
    }

    // ---- Retail and trading ----

    [Fact]
    public async Task Retail_dashboard_shows_todays_bills()
    {
        var shop = await ShopAsync("RETAIL");
        await SaleAsync(shop, 2);
        var page = await shop.Browser.GetPageAsync("/Retail/Dashboard");
        // One sale gives one bill for today, worth 22.00.
        Assert.Contains("id=\"todayBills\">1<", page);
        Assert.Contains("id=\"todayRevenue\">22.00<", page);
    }

    [Fact]
    public async Task Trading_dashboard_counts_each_invoice_once_in_daily_sales()
    {
        var shop = await ShopAsync("TRADING");
        // A second item with no tax, so the invoice will have two lines.
        await app.ExecuteAsync("INSERT INTO Items (CompanyId, SKU, ItemName, DefaultPrice, CostPrice) VALUES (@CompanyId, 'SKU-2', 'Black Tea', 5, 2)", shop.Account);
        var second = await app.ScalarAsync<long>("SELECT ItemId FROM Items WHERE SKU = 'SKU-2' AND CompanyId = @CompanyId", shop.Account);
        await app.ExecuteAsync("INSERT INTO InventoryStocks (CompanyId, WarehouseId, ItemId, AvailableQty) VALUES (@CompanyId, @WarehouseId, @second, 20)",
            new { shop.Account.CompanyId, shop.WarehouseId, second });
        var response = await shop.Browser.Client.PostAsJsonAsync("/api/pos/create", new
        {
            PaymentMethodId = 1,
            Items = new[] { new { ItemId = shop.ItemId, Qty = 1m, UnitPrice = 10m, TaxPercent = 0m, DiscountPercent = 0m },
                            new { ItemId = second, Qty = 2m, UnitPrice = 5m, TaxPercent = 0m, DiscountPercent = 0m } },
        });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var page = await shop.Browser.GetPageAsync("/Trading/Dashboard");
        Assert.Contains("id=\"todaySales\">SGD 20.00<", page);
        // Only the text after the last daily-row marker is checked, and it must show 20.00: one
        // invoice with two lines counted once.
        Assert.Contains(">20.00</div>", page.Split("daily-row").Last());
    }
    // ---- Rules and error paths ----

    [Fact]
    public async Task Api_needs_a_signed_in_company_and_keeps_to_it()
    {
        var shop = await ShopAsync("RETAIL");
        // A new browser has no sign-in, so the same endpoint must not answer with 200.
        var anonymous = await app.NewBrowser().Client.GetAsync("/api/pos/items/all");
        Assert.NotEqual(HttpStatusCode.OK, anonymous.StatusCode);
        var other = await ShopAsync("RETAIL");
        // A second company cannot load the first company's item by id.
        Assert.Equal(HttpStatusCode.NotFound, (await other.Browser.Client.GetAsync($"/api/pos/item/{shop.ItemId}")).StatusCode);
        // A search by the shared barcode may return the second company's own item, but never the
        // first company's item.
        Assert.Empty((await GetJsonAsync(other, "/api/pos/items/search?term=12345678")).EnumerateArray().Where(i => i.GetProperty("ItemId").GetInt64() == shop.ItemId));
    }

    [Fact]
    public async Task Sale_is_refused_for_an_empty_cart_short_stock_or_no_walk_in_customer()
    {
        var shop = await ShopAsync("RETAIL");
        // A cart with no lines is refused.
        var empty = await shop.Browser.Client.PostAsJsonAsync("/api/pos/create", new { PaymentMethodId = 1, Items = Array.Empty<object>() });
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        // 21 is one more than the 20 in stock.
        var tooMany = await shop.Browser.Client.PostAsJsonAsync("/api/pos/create", Cart(shop, 21));
        Assert.Equal(HttpStatusCode.BadRequest, tooMany.StatusCode);
        Assert.Contains("Insufficient stock", await tooMany.Content.ReadAsStringAsync());
        // A refused sale must leave stock untouched and write no invoice.
        Assert.Equal(20m, await app.ScalarAsync<decimal>("SELECT AvailableQty FROM InventoryStocks WHERE ItemId = @ItemId", shop));
        Assert.Equal(0, await app.ScalarAsync<int>("SELECT COUNT(*) FROM InvoiceHeaders WHERE CompanyId = @CompanyId", shop.Account));

        // With the walk-in customer inactive, a sale without a customer has nobody to bill, and
        // the body carries the exact message.
        await app.ExecuteAsync("UPDATE Customers SET Status = 'INACTIVE' WHERE CustomerId = @WalkInId", shop);
        var noWalkIn = await shop.Browser.Client.PostAsJsonAsync("/api/pos/create", Cart(shop, 1));
        Assert.Equal("Walk-In Customer not configured.", await noWalkIn.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_refused_sale_leaves_no_order_invoice_or_stock_change()
    {
        var shop = await ShopAsync("RETAIL");
        // This item has no stock row at all, so any sale of it is short.
        var second = await app.ScalarAsync<long>("INSERT INTO Items (CompanyId, SKU, ItemName, DefaultPrice) VALUES (@CompanyId, 'SKU-2', 'Black Tea', 5); SELECT CAST(SCOPE_IDENTITY() AS BIGINT)", shop.Account);
        var line = new { ItemId = shop.ItemId, Qty = 2m, UnitPrice = 10m, TaxPercent = 10m, DiscountPercent = 0m };
        var noStock = await shop.Browser.Client.PostAsJsonAsync("/api/pos/create", new
        {
            PaymentMethodId = 1,
            Items = new[] { line, new { ItemId = second, Qty = 1m, UnitPrice = 5m, TaxPercent = 0m, DiscountPercent = 0m } },
        });
        Assert.Equal(HttpStatusCode.BadRequest, noStock.StatusCode);
        // A payment method id of 0 is refused with its own message.
        var noMethod = await shop.Browser.Client.PostAsJsonAsync("/api/pos/create", new { PaymentMethodId = 0, Items = new[] { line } });
        Assert.Equal("Invalid payment method.", await noMethod.Content.ReadAsStringAsync());
        // Neither refusal may touch stock or leave an order or invoice behind.
        Assert.Equal(20m, await app.ScalarAsync<decimal>("SELECT AvailableQty FROM InventoryStocks WHERE ItemId = @ItemId", shop));
        Assert.Equal(0, await app.ScalarAsync<int>("SELECT COUNT(*) FROM OrderHeaders WHERE CompanyId = @CompanyId", shop.Account));
        Assert.Equal(0, await app.ScalarAsync<int>("SELECT COUNT(*) FROM InvoiceHeaders WHERE CompanyId = @CompanyId", shop.Account));
    }

    [Fact]
    public async Task Return_cannot_exceed_the_quantity_sold()
    {
        var shop = await ShopAsync("RETAIL");
        var (invoiceId, _) = await SaleAsync(shop, 2);
        var lineId = await app.ScalarAsync<long>("SELECT InvoiceLineId FROM InvoiceLines WHERE InvoiceId = @invoiceId", new { invoiceId });
        var response = await shop.Browser.Client.PostAsJsonAsync("/api/pos/return", new
        {
            InvoiceId = invoiceId,
            Items = new[] { new { InvoiceLineId = lineId, ItemId = shop.ItemId, Qty = 3m, UnitPrice = 10m, TaxPercent = 10m, DiscountPercent = 0m } },
        });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("Return quantity exceeds sold quantity.", await response.Content.ReadAsStringAsync());
        Assert.Equal(0, await app.ScalarAsync<int>("SELECT COUNT(*) FROM POSReturnHeaders WHERE InvoiceId = @invoiceId", new { invoiceId }));
        // The refused return writes no return header and leaves the line's returned quantity at 0.
        Assert.Equal(0m, await app.ScalarAsync<decimal>("SELECT ReturnedQty FROM InvoiceLines WHERE InvoiceLineId = @lineId", new { lineId }));
    }

    [Fact]
    public async Task Wholesale_order_refused_for_short_stock_keeps_its_form_filled()
    {
        var shop = await ShopAsync("WHOLESALER");
        var response = await shop.Browser.PostFormAsync("/Wholesale/Orders/Create", Form(("CustomerId", shop.CustomerId.ToString()),
            ("SalesPerson", "Sam"), ("DeliveryDate", DateTime.Today.AddDays(2).ToString("yyyy-MM-dd")),
            ("Lines[0].ItemId", shop.ItemId.ToString()), ("Lines[0].ItemName", "Green Tea"), ("Lines[0].WarehouseId", shop.WarehouseId.ToString()),
            ("Lines[0].Quantity", "25"), ("Lines[0].UnitPrice", "9.50")));
        // A refused order answers 200 with the form rendered again, not a redirect.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var page = await response.Content.ReadAsStringAsync();
        Assert.Contains("Green Tea: insufficient stock in selected warehouse.", page);
        // The customer and warehouse that were posted are still selected on the re-rendered form.
        Assert.Contains($"<option selected=\"selected\" value=\"{shop.CustomerId}\">Acme Trading</option>", page);
        Assert.Contains("Main Store", page);
        Assert.Equal(0, await app.ScalarAsync<int>("SELECT COUNT(*) FROM OrderHeaders WHERE CompanyId = @CompanyId", shop.Account));
    }

    [Fact]
    public async Task Wholesale_order_refused_when_two_lines_of_one_item_or_another_orders_reservation_exceed_the_stock()
    {
        var shop = await ShopAsync("WHOLESALER");
        var response = await shop.Browser.PostFormAsync("/Wholesale/Orders/Create", Form(("CustomerId", shop.CustomerId.ToString()),
            ("SalesPerson", "Sam"), ("DeliveryDate", DateTime.Today.AddDays(2).ToString("yyyy-MM-dd")),
            ("Lines[0].ItemId", shop.ItemId.ToString()), ("Lines[0].ItemName", "Green Tea"), ("Lines[0].WarehouseId", shop.WarehouseId.ToString()),
            ("Lines[0].Quantity", "15"), ("Lines[0].UnitPrice", "9.50"),
            ("Lines[1].ItemId", shop.ItemId.ToString()), ("Lines[1].ItemName", "Green Tea"), ("Lines[1].WarehouseId", shop.WarehouseId.ToString()),
            ("Lines[1].Quantity", "15"), ("Lines[1].UnitPrice", "9.50")));
        Assert.Contains("Green Tea: insufficient stock in selected warehouse.", await response.Content.ReadAsStringAsync());
        // ISNULL covers a ReservedQty that was never set, and nothing may be reserved after the
        // refusal.
        Assert.Equal(0m, await app.ScalarAsync<decimal>("SELECT ISNULL(ReservedQty, 0) FROM InventoryStocks WHERE ItemId = @ItemId", shop));

        // A successful order reserves 15, leaving 20 − 15 = 5 free.
        await WholesaleOrderAsync(shop, 15);
        var second = await shop.Browser.PostFormAsync("/Wholesale/Orders/Create", Form(("CustomerId", shop.CustomerId.ToString()),
            ("SalesPerson", "Sam"), ("DeliveryDate", DateTime.Today.AddDays(2).ToString("yyyy-MM-dd")),
            ("Lines[0].ItemId", shop.ItemId.ToString()), ("Lines[0].ItemName", "Green Tea"), ("Lines[0].WarehouseId", shop.WarehouseId.ToString()),
            ("Lines[0].Quantity", "15"), ("Lines[0].UnitPrice", "9.50")));
        // 15 more is over the 5 still free, so the second order is refused.
        Assert.Contains("Green Tea: insufficient stock in selected warehouse.", await second.Content.ReadAsStringAsync());
        // The refusal leaves only the first order's reservation of 15.
        Assert.Equal(15m, await app.ScalarAsync<decimal>("SELECT ReservedQty FROM InventoryStocks WHERE ItemId = @ItemId", shop));
    }

    [Fact]
    public async Task Orders_for_another_companys_customer_are_refused()
    {
        var shop = await ShopAsync("WHOLESALER");
        var other = await ShopAsync("WHOLESALER");
        // The second company posts an order for the first company's customer, using its own item
        // and warehouse.
        var response = await other.Browser.PostFormAsync("/Wholesale/Orders/Create", Form(("CustomerId", shop.CustomerId.ToString()),
            ("SalesPerson", "Sam"), ("DeliveryDate", DateTime.Today.AddDays(2).ToString("yyyy-MM-dd")),
            ("Lines[0].ItemId", other.ItemId.ToString()), ("Lines[0].ItemName", "Green Tea"), ("Lines[0].WarehouseId", other.WarehouseId.ToString()),
            ("Lines[0].Quantity", "5"), ("Lines[0].UnitPrice", "9.50")));
        // Status 200 here means the form came back refused, not redirected.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // A POS sale to the other company's customer is refused too.
        var sale = await other.Browser.Client.PostAsJsonAsync("/api/pos/create", Cart(other, 1, shop.CustomerId));
        Assert.Equal(HttpStatusCode.BadRequest, sale.StatusCode);
        Assert.Equal(0, await app.ScalarAsync<int>("SELECT COUNT(*) FROM OrderHeaders WHERE CompanyId = @CompanyId", other.Account));
    }

    [Fact]
    public async Task Wholesale_delivery_cannot_exceed_the_pending_quantity()
    {
        var shop = await ShopAsync("WHOLESALER");
        var orderId = await WholesaleOrderAsync(shop);
        var lineId = await app.ScalarAsync<long>("SELECT OrderLineId FROM OrderLines WHERE OrderId = @orderId", new { orderId });
        var response = await shop.Browser.PostFormAsync($"/Wholesale/Orders/Deliver?id={orderId}",
            Form(("Order.OrderId", orderId.ToString()), ("Lines[0].OrderLineId", lineId.ToString()), ("Lines[0].DeliverQty", "6")));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("Delivery quantity cannot exceed pending quantity (5.00).", await response.Content.ReadAsStringAsync());
        // The refused delivery records nothing on the line.
        Assert.Equal(0m, await app.ScalarAsync<decimal>("SELECT DeliveredQty FROM OrderLines WHERE OrderLineId = @lineId", new { lineId }));
    }

    [Fact]
    public async Task Wholesale_delivery_refused_on_a_later_line_or_left_empty_changes_nothing()
    {
        var shop = await ShopAsync("WHOLESALER");
        var orderId = await WholesaleOrderAsync(shop);
        var lineId = await app.ScalarAsync<long>("SELECT OrderLineId FROM OrderLines WHERE OrderId = @orderId", new { orderId });
        // A second line of 3 units is added straight to the table, so the order now has two lines.
        var second = await app.ScalarAsync<long>(@"INSERT INTO OrderLines (OrderId, ItemId, WarehouseId, Quantity, UnitPrice, LineTotal)
VALUES (@orderId, @ItemId, @WarehouseId, 3, 9.50, 28.50); SELECT CAST(SCOPE_IDENTITY() AS BIGINT)", new { orderId, shop.ItemId, shop.WarehouseId });
        var deliver = $"/Wholesale/Orders/Deliver?id={orderId}";
        var refused = await shop.Browser.PostFormAsync(deliver, Form(("Order.OrderId", orderId.ToString()),
            ("Lines[0].OrderLineId", lineId.ToString()), ("Lines[0].DeliverQty", "2"), ("Lines[1].OrderLineId", second.ToString()), ("Lines[1].DeliverQty", "4")));
        Assert.Equal(HttpStatusCode.OK, refused.StatusCode);
        // The fault on the later line rolls back the valid first line too: nothing is delivered
        // and stock stays at 20.
        Assert.Equal(0m, await app.ScalarAsync<decimal>("SELECT DeliveredQty FROM OrderLines WHERE OrderLineId = @lineId", new { lineId }));
        Assert.Equal(20m, await app.ScalarAsync<decimal>("SELECT AvailableQty FROM InventoryStocks WHERE ItemId = @ItemId", shop));

        // A delivery with quantity 0 must leave the order status as it was.
        await shop.Browser.PostFormAsync(deliver, Form(("Order.OrderId", orderId.ToString()), ("Lines[0].OrderLineId", lineId.ToString()), ("Lines[0].DeliverQty", "0")));
        Assert.Equal("CONFIRMED", await app.ScalarAsync<string>("SELECT Status FROM OrderHeaders WHERE OrderId = @orderId", new { orderId }));
    }

    [Fact]
    public async Task Wholesale_order_of_another_company_is_not_found()
    {
        var shop = await ShopAsync("WHOLESALER");
        var orderId = await WholesaleOrderAsync(shop);
        var other = await ShopAsync("WHOLESALER");
        // Another company gets 404 for both the order's details and its delivery page, not an
        // empty page.
        Assert.Equal(HttpStatusCode.NotFound, (await other.Browser.Client.GetAsync($"/Wholesale/Orders/Details?id={orderId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await other.Browser.Client.GetAsync($"/Wholesale/Orders/Deliver?id={orderId}")).StatusCode);
    }
}
