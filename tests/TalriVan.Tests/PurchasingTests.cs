/*
 * Exercises the purchasing, goods receipt, inventory, warehouse and report pages as a logged-in
 * operator of a company whose business type fits the page. Master data such as items, suppliers,
 * warehouses, opening stock, projects, customers and invoices is inserted straight into the
 * tables. The actions under test go through HTTP form posts, and each result is checked both in
 * the returned HTML and in the database. The helpers stack: B2BAsync and StockedAsync give an
 * operator its first rows. CreatePurchaseOrderAsync, SubmittedPurchaseOrderAsync and ReceiveAsync
 * carry an order through its states, while InvoicedAsync and PurchasedAsync seed report data dated
 * late on the current day. Names end in the company id so rows left in the shared database by
 * other tests stay apart.
 */
using System.Net;

namespace TalriVan.Tests;

/// <summary>Purchase orders, goods receipts, inventory, warehouses and business reports, each
/// job tried as an operator of a company of the type the page is for.</summary>
[Collection("app")]
public sealed class PurchasingTests(AppFactory app)
{
    /// <summary>
    /// The yyyy-MM-dd form that the date inputs and report filters are posted with; it is computed
    /// once, when the class is first used.
    /// </summary>
    private static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");

    // ---------- master data the jobs start from ----------

    private Task<long> ItemAsync(long companyId, string name, decimal cost = 2m) => app.ScalarAsync<long>(
        "INSERT INTO Items (CompanyId, SKU, ItemName, CostPrice) OUTPUT INSERTED.ItemId VALUES (@companyId, @name, @name, @cost)",
        new { companyId, name, cost });

    /// <summary>
    /// Code and name are both set to the given name, and the new id comes back through OUTPUT
    /// INSERTED.
    /// </summary>
    private Task<long> SupplierAsync(long companyId, string name) => app.ScalarAsync<long>(
        "INSERT INTO Suppliers (CompanyId, SupplierCode, SupplierName) OUTPUT INSERTED.SupplierId VALUES (@companyId, @name, @name)",
        new { companyId, name });

    /// <summary>
    /// Code and name are both the given name; lists and pages are later searched for that name.
    /// </summary>
    private Task<long> WarehouseAsync(long companyId, string name) => app.ScalarAsync<long>(
        "INSERT INTO Warehouses (CompanyId, WarehouseCode, WarehouseName) OUTPUT INSERTED.WarehouseId VALUES (@companyId, @name, @name)",
        new { companyId, name });

    /// <summary>
    /// Inserts a new settings row with EnableWarehouse on; it never updates an existing row.
    /// </summary>
    private Task EnableWarehousesAsync(long companyId) => app.ExecuteAsync(
        "INSERT INTO CompanyERPSettings (CompanyId, EnableWarehouse) VALUES (@companyId, 1)", new { companyId });

    /// <summary>
    /// Writes an opening available quantity straight into the stock table for one warehouse and
    /// item.
    /// </summary>
    private Task StockAsync(long companyId, long warehouseId, long itemId, decimal qty) => app.ExecuteAsync(
        "INSERT INTO InventoryStocks (CompanyId, WarehouseId, ItemId, AvailableQty) VALUES (@companyId, @warehouseId, @itemId, @qty)",
        new { companyId, warehouseId, itemId, qty });

    /// <summary>
    /// Sums every row for the warehouse and item and gives 0 when there is none, so a warehouse
    /// that was never stocked reads as 0 rather than null.
    /// </summary>
    private Task<decimal> StockOfAsync(long warehouseId, long itemId) => app.ScalarAsync<decimal>(
        "SELECT ISNULL(SUM(AvailableQty), 0) FROM InventoryStocks WHERE WarehouseId = @warehouseId AND ItemId = @itemId",
        new { warehouseId, itemId });

    /// <summary>A purchase order made on the Create page: 10 of the item at 5.00 from the supplier.</summary>
    private async Task<long> CreatePurchaseOrderAsync(Browser browser, long supplierId, long itemId, string query = "")
    {
        // Order fields use the PurchaseOrder. prefix, including the single line at index 0. The
        // query string lets a caller add page parameters.
        var response = await browser.PostFormAsync("/Purchases/PurchaseOrders/Create" + query, Browser.Form(
            ("PurchaseOrder.SupplierId", supplierId.ToString()), ("PurchaseOrder.PODate", Today),
            ("PurchaseOrder.Lines[0].ItemId", itemId.ToString()), ("PurchaseOrder.Lines[0].ItemName", "line"),
            ("PurchaseOrder.Lines[0].Quantity", "10"), ("PurchaseOrder.Lines[0].UnitPrice", "5.00")));
        // A saved order redirects to the list, so a validation failure stops the test here.
        Assert.Equal("/Purchases/PurchaseOrders", response.Headers.Location!.OriginalString);
        // Each test makes its own supplier, so the highest order id for that supplier is the order
        // just created.
        return await app.ScalarAsync<long>("SELECT MAX(PurchaseOrderId) FROM PurchaseOrderHeaders WHERE SupplierId = @supplierId", new { supplierId });
    }

    private async Task<(Browser Browser, long CompanyId, long Supplier, long Item, long Warehouse)> B2BAsync()
    {
        // Each call signs up a separate B2B operator, so the company id is new to the test.
        var (browser, account) = await Accounts.OperatorAsync(app, "B2B");
        var c = account.CompanyId;
        // Supplier, item and warehouse names end in the company id, keeping them distinct from
        // other tests' rows.
        return (browser, c, await SupplierAsync(c, "Acme Supplies " + c), await ItemAsync(c, "Bolt " + c), await WarehouseAsync(c, "Main " + c));
    }

    private async Task<long> SubmittedPurchaseOrderAsync(Browser browser, long supplierId, long itemId)
    {
        var po = await CreatePurchaseOrderAsync(browser, supplierId, itemId);
        // Posts an empty form to the Submit handler. The response is not checked here; callers
        // assert the resulting status.
        await browser.PostFormAsync($"/Purchases/PurchaseOrders/Details?id={po}", new Dictionary<string, string>(),
            $"/Purchases/PurchaseOrders/Details?handler=Submit&id={po}");
        return po;
    }

    private async Task<long> ReceiveAsync(Browser browser, long po, long warehouseId, long itemId, string qty)
    {
        // Receipt fields use the Header. prefix for the warehouse and date and plain Lines[0] for
        // the line, unlike the order form.
        var response = await browser.PostFormAsync($"/Purchases/GoodsReceipts/Create?purchaseOrderId={po}", Browser.Form(
            ("PurchaseOrderId", po.ToString()), ("Header.WarehouseId", warehouseId.ToString()), ("Header.ReceivedDate", Today),
            ("Lines[0].ItemId", itemId.ToString()), ("Lines[0].ItemName", "Bolt"), ("Lines[0].ReceivedQty", qty)));
        // The response body is passed as the assertion message, so a refused receipt prints its
        // validation text.
        Assert.True(response.StatusCode == HttpStatusCode.Redirect, await response.Content.ReadAsStringAsync());
        Assert.Equal("/Purchases/GoodsReceipts", response.Headers.Location!.OriginalString);
        // The highest receipt id for the order is the receipt just posted.
        return await app.ScalarAsync<long>("SELECT MAX(GRNId) FROM GoodsReceiptHeaders WHERE PurchaseOrderId = @po", new { po });
    }

    // ---------- purchase orders ----------

    [Fact]
    public async Task Purchase_orders_list_shows_the_orders_and_the_open_material_requests()
    {
        var (browser, company, supplier, item, _) = await B2BAsync();
        await CreatePurchaseOrderAsync(browser, supplier, item);
        // Inserted directly in SUBMITTED state so the list has an open request to show next to the
        // orders.
        await app.ExecuteAsync("INSERT INTO MaterialRequests (CompanyId, ProjectId, RequestNo, RequestDate, Status) VALUES (@company, 1, 'MR-LIST-1', @today, 'SUBMITTED')",
            new { company, today = DateTime.Today });

        var page = await browser.GetPageAsync("/Purchases/PurchaseOrders");

        // The list shows the generated order number, which starts with PO-0, and the supplier
        // name.
        Assert.Contains("PO-0", page);
        Assert.Contains("Acme Supplies", page);
        Assert.Contains("MR-LIST-1", page);
    }

    [Fact]
    public async Task A_purchase_order_is_created_as_a_draft_with_its_lines_and_totals()
    {
        var (browser, _, supplier, item, _) = await B2BAsync();

        var po = await CreatePurchaseOrderAsync(browser, supplier, item);

        Assert.Equal("DRAFT", await app.ScalarAsync<string>("SELECT Status FROM PurchaseOrderHeaders WHERE PurchaseOrderId = @po", new { po }));
        // The single line of 10 at 5.00 gives a grand total of 50.00.
        Assert.Equal(50m, await app.ScalarAsync<decimal>("SELECT GrandTotal FROM PurchaseOrderHeaders WHERE PurchaseOrderId = @po", new { po }));
        Assert.Equal(10m, await app.ScalarAsync<decimal>("SELECT Quantity FROM PurchaseOrderLines WHERE PurchaseOrderId = @po", new { po }));
    }

    [Fact]
    public async Task A_purchase_order_made_from_a_material_request_takes_its_items_and_closes_it()
    {
        var (browser, company, supplier, item, _) = await B2BAsync();
        // A submitted request whose one item line asks for 7.
        var mr = await app.ScalarAsync<long>(
            "INSERT INTO MaterialRequests (CompanyId, ProjectId, RequestNo, RequestDate, Status) OUTPUT INSERTED.MaterialRequestId VALUES (@company, 1, 'MR-PO-1', @today, 'SUBMITTED')",
            new { company, today = DateTime.Today });
        await app.ExecuteAsync("INSERT INTO MaterialRequestItems (MaterialRequestId, ItemId, ItemName, RequestedQuantity) VALUES (@mr, @item, 'Bolt', 7)", new { mr, item });

        var form = await browser.GetPageAsync($"/Purchases/PurchaseOrders/Create?MaterialRequestId={mr}");
        // The create form is prefilled with the requested 7.
        Assert.Contains("value=\"7", form);
        // MaterialRequestId goes in both the query and the form, tying the new order to the
        // request.
        var response = await browser.PostFormAsync($"/Purchases/PurchaseOrders/Create?MaterialRequestId={mr}", Browser.Form(
            ("MaterialRequestId", mr.ToString()), ("PurchaseOrder.SupplierId", supplier.ToString()), ("PurchaseOrder.PODate", Today),
            ("PurchaseOrder.Lines[0].ItemId", item.ToString()), ("PurchaseOrder.Lines[0].ItemName", "Bolt"),
            ("PurchaseOrder.Lines[0].Quantity", "7"), ("PurchaseOrder.Lines[0].UnitPrice", "3.00")));

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // Making the order moves the request to PO_CREATED.
        Assert.Equal("PO_CREATED", await app.ScalarAsync<string>("SELECT Status FROM MaterialRequests WHERE MaterialRequestId = @mr", new { mr }));
        // 7 x 3.00 = 21.00, found through the order's MaterialRequestId.
        Assert.Equal(21m, await app.ScalarAsync<decimal>("SELECT GrandTotal FROM PurchaseOrderHeaders WHERE MaterialRequestId = @mr", new { mr }));
    }

    [Fact]
    public async Task A_draft_purchase_order_is_edited_on_its_page()
    {
        var (browser, _, supplier, item, _) = await B2BAsync();
        var po = await CreatePurchaseOrderAsync(browser, supplier, item);

        // Save handler of the details page. Its line fields use the plain Lines[0] prefix and also
        // carry ReceivedQty, here 0.
        var response = await browser.PostFormAsync($"/Purchases/PurchaseOrders/Details?id={po}", Browser.Form(
            ("PurchaseOrder.PODate", Today), ("PurchaseOrder.Remarks", "rush order"),
            ("Lines[0].ItemId", item.ToString()), ("Lines[0].ItemName", "Bolt"), ("Lines[0].ReceivedQty", "0"),
            ("Lines[0].Quantity", "12"), ("Lines[0].UnitPrice", "5.00")), $"/Purchases/PurchaseOrders/Details?handler=Save&id={po}");

        var page = await browser.FollowAsync(response);
        Assert.Contains("rush order", page);
        // The quantity rises from 10 to 12 at 5.00, so both the page and the stored total show
        // 60.00.
        Assert.Contains("60.00", page);
        Assert.Equal(60m, await app.ScalarAsync<decimal>("SELECT GrandTotal FROM PurchaseOrderHeaders WHERE PurchaseOrderId = @po", new { po }));
    }

    [Fact]
    public async Task A_draft_purchase_order_is_submitted()
    {
        var (browser, _, supplier, item, _) = await B2BAsync();

        var po = await SubmittedPurchaseOrderAsync(browser, supplier, item);

        Assert.Equal("SUBMITTED", await app.ScalarAsync<string>("SELECT Status FROM PurchaseOrderHeaders WHERE PurchaseOrderId = @po", new { po }));
        // Once the order is submitted, its details page offers to receive goods.
        Assert.Contains("Receive Goods", await browser.GetPageAsync($"/Purchases/PurchaseOrders/Details?id={po}"));
    }

    // ---------- goods receipts ----------

    [Fact]
    public async Task Goods_received_against_a_purchase_order_raise_the_stock_and_the_order_status()
    {
        var (browser, _, supplier, item, warehouse) = await B2BAsync();
        var po = await SubmittedPurchaseOrderAsync(browser, supplier, item);

        // The receipt form for the order lists its item.
        Assert.Contains("Bolt", await browser.GetPageAsync($"/Purchases/GoodsReceipts/Create?purchaseOrderId={po}"));
        // Receives 4 of the 10 ordered.
        await ReceiveAsync(browser, po, warehouse, item, "4");

        Assert.Equal(4m, await StockOfAsync(warehouse, item));
        // 4 of 10 leaves the order part received; the next 6 bring it to 10, which gives RECEIVED.
        Assert.Equal("PARTIAL_RECEIVED", await app.ScalarAsync<string>("SELECT Status FROM PurchaseOrderHeaders WHERE PurchaseOrderId = @po", new { po }));
        await ReceiveAsync(browser, po, warehouse, item, "6");
        Assert.Equal("RECEIVED", await app.ScalarAsync<string>("SELECT Status FROM PurchaseOrderHeaders WHERE PurchaseOrderId = @po", new { po }));
    }

    [Fact]
    public async Task No_more_than_the_pending_quantity_is_received()
    {
        var (browser, _, supplier, item, warehouse) = await B2BAsync();
        var po = await SubmittedPurchaseOrderAsync(browser, supplier, item);

        // 11 against an order for 10, one more than is pending.
        var response = await browser.PostFormAsync($"/Purchases/GoodsReceipts/Create?purchaseOrderId={po}", Browser.Form(
            ("PurchaseOrderId", po.ToString()), ("Header.WarehouseId", warehouse.ToString()), ("Header.ReceivedDate", Today),
            ("Lines[0].ItemId", item.ToString()), ("Lines[0].ItemName", "Bolt"), ("Lines[0].ReceivedQty", "11")));

        // A refused receipt re-renders the form with 200 instead of redirecting.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("Cannot receive more than pending quantity", await response.Content.ReadAsStringAsync());
        // Nothing reaches the stock table, so the warehouse still reads 0.
        Assert.Equal(0m, await StockOfAsync(warehouse, item));
    }

    [Fact]
    public async Task Goods_receipts_list_shows_the_receipt_with_its_purchase_order_number()
    {
        var (browser, _, supplier, item, warehouse) = await B2BAsync();
        var po = await SubmittedPurchaseOrderAsync(browser, supplier, item);
        await ReceiveAsync(browser, po, warehouse, item, "3");
        var poNumber = await app.ScalarAsync<string>("SELECT PONumber FROM PurchaseOrderHeaders WHERE PurchaseOrderId = @po", new { po });

        var page = await browser.GetPageAsync("/Purchases/GoodsReceipts");

        Assert.Contains("GRN-0", page);
        // The number is matched inside a table cell, so it must come from the receipt's row.
        Assert.Contains($"<td>{poNumber}</td>", page);
        Assert.Contains("Acme Supplies", page);
    }

    [Fact]
    public async Task A_goods_receipt_is_viewed_with_its_lines()
    {
        var (browser, _, supplier, item, warehouse) = await B2BAsync();
        var po = await SubmittedPurchaseOrderAsync(browser, supplier, item);
        var grn = await ReceiveAsync(browser, po, warehouse, item, "3");

        var page = await browser.GetPageAsync($"/Purchases/GoodsReceipts/Details?id={grn}");

        Assert.Contains("GRN-0", page);
        Assert.Contains("Bolt", page);
        // 3.00 is the received quantity.
        Assert.Contains("3.00", page);
        Assert.Contains("Admin ", page); // received by
    }

    [Fact]
    public async Task A_retail_shop_stocks_in_without_a_purchase_order()
    {
        // A RETAIL company gets a stock-in form without any purchase order; the page is titled New
        // Stock In and lists the company's items.
        var (browser, account) = await Accounts.OperatorAsync(app, "RETAIL");
        var item = await ItemAsync(account.CompanyId, "Soap");
        var warehouse = await WarehouseAsync(account.CompanyId, "Shop");

        var form = await browser.GetPageAsync("/Purchases/GoodsReceipts/Create");
        Assert.Contains("New Stock In", form);
        Assert.Contains("Soap", form);
        // No PurchaseOrderId is posted, only the warehouse, date and line.
        var response = await browser.PostFormAsync("/Purchases/GoodsReceipts/Create", Browser.Form(
            ("Header.WarehouseId", warehouse.ToString()), ("Header.ReceivedDate", Today),
            ("Lines[0].ItemId", item.ToString()), ("Lines[0].ItemName", "Soap"), ("Lines[0].ReceivedQty", "25")));

        var list = await browser.FollowAsync(response);
        Assert.Contains("Stock In No", list);
        // All 25 land in the chosen warehouse.
        Assert.Equal(25m, await StockOfAsync(warehouse, item));
    }

    // ---------- inventory ----------

    private async Task<(Browser Browser, long CompanyId, long Item, long Warehouse)> StockedAsync(string businessType = "B2B", decimal qty = 10m)
    {
        // Signs up an operator of the given business type; the defaults are B2B with 10 on hand.
        var (browser, account) = await Accounts.OperatorAsync(app, businessType);
        var c = account.CompanyId;
        var item = await ItemAsync(c, "Cement " + c);
        var warehouse = await WarehouseAsync(c, "Yard " + c);
        // The settings row is written before the opening stock, so each caller starts with
        // warehouses on and qty in one warehouse.
        await EnableWarehousesAsync(c);
        await StockAsync(c, warehouse, item, qty);
        return (browser, c, item, warehouse);
    }

    /// <summary>
    /// Returns the raw response, so callers check whether the adjustment was taken or refused.
    /// </summary>
    private async Task<HttpResponseMessage> AdjustAsync(Browser browser, string type, long warehouse, long item, string qty) =>
        await browser.PostFormAsync("/Inventory/StockAdjustments", Browser.Form(
            ("AdjustmentType", type), ("WarehouseId", warehouse.ToString()), ("ItemId", item.ToString()),
            ("Quantity", qty), ("Remarks", "counted")));

    private async Task<HttpResponseMessage> IssueAsync(Browser browser, long warehouse, long item, string qty, params (string, string)[] to)
    {
        // The base fields of an issue; the caller's pairs say who or where the stock goes to.
        var form = Browser.Form(("IssueDate", Today), ("WarehouseId", warehouse.ToString()), ("ItemId", item.ToString()),
            ("Quantity", qty), ("Reason", "site work"));
        // Caller pairs are added to the form, and a key already in the base form is overwritten.
        foreach (var (k, v) in to) form[k] = v;
        return await browser.PostFormAsync("/Inventory/StockIssues/Create", form);
    }

    private async Task<(long Project, long Site)> ProjectSiteAsync(long companyId)
    {
        // Fixed codes and names; the tests look for the project and site names in the rendered
        // pages.
        var project = await app.ScalarAsync<long>(
            "INSERT INTO Projects (CompanyId, ProjectCode, ProjectName, Status) OUTPUT INSERTED.ProjectId VALUES (@companyId, 'P1', 'Tower A', 'ACTIVE')", new { companyId });
        var site = await app.ScalarAsync<long>(
            "INSERT INTO ProjectSites (CompanyId, ProjectId, SiteCode, SiteName) OUTPUT INSERTED.ProjectSiteId VALUES (@companyId, @project, 'S1', 'Block 2')",
            new { companyId, project });
        return (project, site);
    }

    [Fact]
    public async Task A_stock_adjustment_is_posted_and_listed()
    {
        var (browser, _, item, warehouse) = await StockedAsync();

        // 10 on hand plus 5 gives 15.
        var page = await browser.FollowAsync(await AdjustAsync(browser, "INCREASE", warehouse, item, "5"));

        Assert.Equal(15m, await StockOfAsync(warehouse, item));
        Assert.Contains("INCREASE", page);
        Assert.Contains("counted", page);
    }

    [Fact]
    public async Task A_decrease_beyond_the_stock_is_refused()
    {
        var (browser, _, item, warehouse) = await StockedAsync();

        // Asks to remove 11 when 10 are on hand.
        var response = await AdjustAsync(browser, "DECREASE", warehouse, item, "11");

        Assert.Contains("Insufficient stock.", await response.Content.ReadAsStringAsync());
        // The refused decrease leaves the 10 untouched.
        Assert.Equal(10m, await StockOfAsync(warehouse, item));
    }

    [Fact]
    public async Task Stock_is_issued_to_a_member_of_staff()
    {
        var (browser, _, item, warehouse) = await StockedAsync();

        // The recipient type is posted in lower case.
        var response = await IssueAsync(browser, warehouse, item, "3", ("IssuedToType", "staff"), ("IssuedToName", "Jane Tan"));

        var page = await browser.FollowAsync(response);
        Assert.Contains("Stock Out completed successfully", page);
        // 10 on hand minus 3 issued leaves 7.
        Assert.Equal(7m, await StockOfAsync(warehouse, item));
        // The stored type is capitalised even though it was posted in lower case.
        Assert.Equal("Staff", await app.ScalarAsync<string>("SELECT IssuedToType FROM StockIssueHeaders WHERE WarehouseId = @warehouse", new { warehouse }));
    }

    [Fact]
    public async Task A_school_issues_stock_to_a_student()
    {
        var (browser, company, item, warehouse) = await StockedAsync("EDUCATION");
        // The student's name lives on an admission row, which the student row points to.
        var admission = await app.ScalarAsync<long>(
            "INSERT INTO Admissions (CompanyId, FirstName, LastName) OUTPUT INSERTED.AdmissionId VALUES (@company, 'Mei', 'Lim')", new { company });
        var student = await app.ScalarAsync<long>(
            "INSERT INTO Students (CompanyId, AdmissionId, RollNo) OUTPUT INSERTED.StudentId VALUES (@company, @admission, 'R-7')", new { company, admission });

        // The Students handler lists students by first and last name.
        Assert.Contains("Mei Lim", await browser.GetPageAsync("/Inventory/StockIssues/Create?handler=Students"));
        // Only the student id is posted; no recipient name is sent.
        var response = await IssueAsync(browser, warehouse, item, "1", ("IssuedToType", "Student"), ("StudentId", student.ToString()));

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // The recipient name on the issue is filled in from the student's admission.
        Assert.Equal("Mei Lim", await app.ScalarAsync<string>("SELECT IssuedToName FROM StockIssueHeaders WHERE WarehouseId = @warehouse", new { warehouse }));
    }

    [Fact]
    public async Task Stock_issues_list_shows_the_issue_with_its_items()
    {
        var (browser, _, item, warehouse) = await StockedAsync();
        await IssueAsync(browser, warehouse, item, "2", ("IssuedToType", "Department"), ("IssuedToName", "Maintenance"));

        // The list is filtered by the recipient name.
        var page = await browser.GetPageAsync("/Inventory/StockIssues?Search=Maintenance");

        // Issue numbers start with SO-, and the row names the issued item.
        Assert.Contains("SO-", page);
        Assert.Contains("Maintenance", page);
        Assert.Contains("Cement", page);
    }

    [Fact]
    public async Task A_construction_company_issues_stock_to_a_project_site_and_sees_it_in_the_site_history()
    {
        var (browser, company, item, warehouse) = await StockedAsync("CONSTRUCTION");
        var (project, site) = await ProjectSiteAsync(company);

        // The create form offers the company's projects.
        var form = await browser.GetPageAsync("/Inventory/StockIssues/Create");
        Assert.Contains("Tower A", form);
        // No recipient type is sent; the project and site say where the stock goes.
        var response = await IssueAsync(browser, warehouse, item, "4", ("ProjectId", project.ToString()), ("ProjectSiteId", site.ToString()));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);

        var history = await browser.GetPageAsync($"/Inventory/SiteInventory/History?ProjectSiteId={site}&ItemId={item}");
        Assert.Contains("SO-", history);
        Assert.Contains("Block 2", history);
        // 10 on hand minus 4 sent to the site leaves 6.
        Assert.Equal(6m, await StockOfAsync(warehouse, item));
    }

    [Fact]
    public async Task Site_inventory_history_needs_the_inventory_view_permission()
    {
        var (_, account) = await Accounts.OperatorAsync(app, "CONSTRUCTION");
        var (_, site) = await ProjectSiteAsync(account.CompanyId);
        var item = await ItemAsync(account.CompanyId, "Sand");
        // Demotes the user to USER, then logs in from a new browser so that session carries the
        // lower role.
        await app.ExecuteAsync("UPDATE Users SET Role = 'USER' WHERE UserId = @UserId", new { account.UserId });
        var browser = app.NewBrowser();
        await Accounts.LogInAsync(browser, account.Email);

        // The raw response is read, so the redirect itself can be checked.
        var response = await browser.Client.GetAsync($"/Inventory/SiteInventory/History?ProjectSiteId={site}&ItemId={item}");

        // Access is refused with a redirect to /AccessDenied. The ?. turns a missing Location into
        // a failed comparison rather than an exception.
        Assert.Equal("/AccessDenied", response.Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task Stock_is_transferred_from_warehouse_to_warehouse()
    {
        var (browser, company, item, from) = await StockedAsync();
        // The second warehouse has no stock row yet, so it reads 0.
        var to = await WarehouseAsync(company, "Annex " + company);

        var response = await browser.PostFormAsync("/Inventory/StockTransfers", Browser.Form(
            ("TransferType", "WAREHOUSE"), ("FromWarehouseId", from.ToString()), ("ToWarehouseId", to.ToString()),
            ("ItemId", item.ToString()), ("Quantity", "4"), ("Remarks", "rebalance")));

        var page = await browser.FollowAsync(response);
        Assert.Contains("Annex", page);
        // 10 - 4 = 6 stay in the source, and 0 + 4 = 4 arrive at the target.
        Assert.Equal(6m, await StockOfAsync(from, item));
        Assert.Equal(4m, await StockOfAsync(to, item));
    }

    [Fact]
    public async Task Stock_transferred_to_a_site_shows_in_the_site_inventory()
    {
        var (browser, company, item, warehouse) = await StockedAsync("CONSTRUCTION");
        var (_, site) = await ProjectSiteAsync(company);

        // A SITE transfer names a target site in place of a target warehouse.
        var response = await browser.PostFormAsync("/Inventory/StockTransfers", Browser.Form(
            ("TransferType", "SITE"), ("FromWarehouseId", warehouse.ToString()), ("ToSiteId", site.ToString()),
            ("ItemId", item.ToString()), ("Quantity", "4")));
        Assert.Contains("Block 2", await browser.FollowAsync(response));

        var page = await browser.GetPageAsync("/Inventory/SiteInventory");
        Assert.Contains("Block 2", page);
        // The site inventory holds the 4 that were moved.
        Assert.Contains("4.00", page);
        Assert.Equal(6m, await StockOfAsync(warehouse, item));
    }

    [Fact]
    public async Task Inventory_history_shows_each_movement_with_a_running_balance()
    {
        // Stock comes from a real receipt rather than a direct insert, so the history has a
        // receipt movement.
        var (browser, company, supplier, item, warehouse) = await B2BAsync();
        var po = await SubmittedPurchaseOrderAsync(browser, supplier, item);
        await ReceiveAsync(browser, po, warehouse, item, "8");
        // Warehouses are switched on after the receipt and before the adjustment.
        await EnableWarehousesAsync(company);
        await AdjustAsync(browser, "DECREASE", warehouse, item, "3");

        var page = await browser.GetPageAsync($"/Inventory/History?WarehouseId={warehouse}&ItemId={item}");

        Assert.Contains("GOODS RECEIPT", page);
        Assert.Contains("ADJUSTMENT DECREASE", page);
        // The decrease shows as a negative amount.
        Assert.Contains("<td class=\"text-end\">-3.00</td>", page);
        Assert.Contains("<td class=\"text-end\">5.00</td>", page); // 8 in, 3 out
    }

    [Fact]
    public async Task Inventory_history_shows_only_the_own_company_movements()
    {
        // Another company is stocked and adjusted first, so its movement is present in the
        // database.
        var (other, _, otherItem, otherWarehouse) = await StockedAsync();
        await AdjustAsync(other, "INCREASE", otherWarehouse, otherItem, "5");
        var otherName = await app.ScalarAsync<string>("SELECT ItemName FROM Items WHERE ItemId = @otherItem", new { otherItem });
        var (browser, _, item, warehouse) = await StockedAsync();
        await AdjustAsync(browser, "INCREASE", warehouse, item, "2");

        var page = await browser.GetPageAsync("/Inventory/History");

        Assert.Contains("ADJUSTMENT INCREASE", page);
        // Item names end in the company id, so the other company's item name in a cell would mean
        // its movement is listed here.
        Assert.DoesNotContain($"<td>{otherName}</td>", page);
    }

    [Fact]
    public async Task Stock_ledger_lists_the_movements_with_totals()
    {
        var (browser, _, item, warehouse) = await StockedAsync();
        await AdjustAsync(browser, "INCREASE", warehouse, item, "5");
        await IssueAsync(browser, warehouse, item, "2", ("IssuedToType", "Other"), ("IssuedToName", "Visitor"));

        // The ledger is filtered to one warehouse and item, and it shows the 5 added and the 2
        // issued.
        var page = await browser.GetPageAsync($"/Inventory/StockLedger?WarehouseId={warehouse}&ItemId={item}");

        Assert.Contains("Cement", page);
        Assert.Contains("5.00", page);
        Assert.Contains("2.00", page);
    }

    [Fact]
    public async Task Movement_history_of_one_warehouse_and_item()
    {
        var (browser, _, item, warehouse) = await StockedAsync();
        await AdjustAsync(browser, "INCREASE", warehouse, item, "5");
        await IssueAsync(browser, warehouse, item, "2", ("IssuedToType", "Other"), ("IssuedToName", "Visitor"));

        var page = await browser.GetPageAsync($"/Inventory/WarehouseStock/History?WarehouseId={warehouse}&ItemId={item}");

        Assert.Contains("Yard", page);
        Assert.Contains("INCREASE", page);
        // An issue appears as STOCK OUT with a negative quantity.
        Assert.Contains("STOCK OUT", page);
        Assert.Contains("-2.00", page);
    }

    // ---------- warehouses ----------

    [Fact]
    public async Task Warehouses_are_listed_and_searched()
    {
        var (browser, account) = await Accounts.OperatorAsync(app, "B2B");
        await WarehouseAsync(account.CompanyId, "North Depot");
        await WarehouseAsync(account.CompanyId, "South Depot");

        // The search term matches one name and must leave out the other.
        var page = await browser.GetPageAsync("/Warehouses?SearchTerm=North");

        Assert.Contains("North Depot", page);
        Assert.DoesNotContain("South Depot", page);
    }

    [Fact]
    public async Task A_warehouse_is_created_and_edited()
    {
        var (browser, account) = await Accounts.OperatorAsync(app, "WHOLESALER");

        // WarehouseId 0 makes the Save handler create a warehouse, whose generated code starts
        // with WH-0.
        var created = await browser.PostFormAsync("/Warehouses", Browser.Form(
            ("Warehouse.WarehouseId", "0"), ("Warehouse.WarehouseName", "Central"), ("Warehouse.Location", "Jurong"),
            ("Warehouse.IsActive", "true"), ("Warehouse.IsDefault", "false")), "/Warehouses?handler=Save");
        Assert.Contains("WH-0", await browser.FollowAsync(created));
        // Reads the new warehouse's id back by its company.
        var id = await app.ScalarAsync<long>("SELECT WarehouseId FROM Warehouses WHERE CompanyId = @CompanyId", new { account.CompanyId });

        Assert.Contains("Central", await browser.GetPageAsync($"/Warehouses?handler=Edit&id={id}"));
        // The same Save handler with the existing id edits the warehouse instead and makes it the
        // default.
        var edited = await browser.PostFormAsync($"/Warehouses?handler=Edit&id={id}", Browser.Form(
            ("Warehouse.WarehouseId", id.ToString()), ("Warehouse.WarehouseName", "Central Hub"), ("Warehouse.Location", "Jurong"),
            ("Warehouse.IsActive", "true"), ("Warehouse.IsDefault", "true")), "/Warehouses?handler=Save");

        Assert.Contains("Central Hub", await browser.FollowAsync(edited));
        Assert.True(await app.ScalarAsync<bool>("SELECT IsDefault FROM Warehouses WHERE WarehouseId = @id", new { id }));
    }

    [Fact]
    public async Task A_warehouse_is_deactivated()
    {
        var (browser, account) = await Accounts.OperatorAsync(app, "B2B");
        var id = await WarehouseAsync(account.CompanyId, "Old Store");

        // The Delete handler is posted with an empty form.
        var response = await browser.PostFormAsync("/Warehouses", new Dictionary<string, string>(), $"/Warehouses?handler=Delete&id={id}");

        Assert.Contains("Inactive", await browser.FollowAsync(response));
        // The row is still there but is marked inactive.
        Assert.False(await app.ScalarAsync<bool>("SELECT IsActive FROM Warehouses WHERE WarehouseId = @id", new { id }));
    }

    // ---------- reports (on the sales documents' tables) ----------

    private async Task<(Browser Browser, long CompanyId, string Customer)> InvoicedAsync()
    {
        // Seeds a B2B customer with one invoice of 100. A payment of 40 is allocated to it,
        // leaving a balance of 60.
        var (browser, account) = await Accounts.OperatorAsync(app, "B2B");
        var c = account.CompanyId;
        var name = "Orchid Traders " + c;
        var customer = await app.ScalarAsync<long>(
            "INSERT INTO Customers (CompanyId, CustomerCode, CustomerName) OUTPUT INSERTED.CustomerId VALUES (@c, @code, @name)",
            new { c, code = "CUS-" + c, name });
        // Late on the current day: a report to "today" must count the whole day.
        var invoice = await app.ScalarAsync<long>(
            "INSERT INTO InvoiceHeaders (InvoiceNumber, InvoiceDate, Status, Currency, GrandTotal, PaidAmount, BalanceAmount, PaymentStatus, CompanyId, CustomerId) " +
            "OUTPUT INSERTED.InvoiceId VALUES (@number, @date, 'SENT', 'SGD', 100, 40, 60, 'PARTIAL', @c, @customer)",
            new { number = "INV-R" + c, date = DateTime.Today.AddHours(15), c, customer });
        // The payment is dated 16:00, also late on the current day.
        var payment = await app.ScalarAsync<long>(
            "INSERT INTO CustomerPayments (CompanyId, CustomerId, PaymentNumber, PaymentDate, Amount, Currency) OUTPUT INSERTED.CustomerPaymentId " +
            "VALUES (@c, @customer, @number, @date, 40, 'SGD')", new { c, customer, number = "PAY-R" + c, date = DateTime.Today.AddHours(16) });
        // Allocates the whole 40 to the invoice.
        await app.ExecuteAsync("INSERT INTO CustomerPaymentAllocations (CustomerPaymentId, InvoiceId, AllocatedAmount) VALUES (@payment, @invoice, 40)",
            new { payment, invoice });
        return (browser, c, name);
    }

    private async Task<long> PurchasedAsync(Browser browser, long company, string supplierName, decimal qty = 6)
    {
        // A supplier of its own, so SubmittedPurchaseOrderAsync finds this order by the supplier.
        var supplier = await SupplierAsync(company, supplierName);
        // Creates and submits the order; its date is then moved to 15:00 today.
        var po = await SubmittedPurchaseOrderAsync(browser, supplier, await ItemAsync(company, "Paint " + company));
        // 10 x 5.00 = 50.00, dated late on the current day.
        await app.ExecuteAsync("UPDATE PurchaseOrderHeaders SET PODate = @date WHERE PurchaseOrderId = @po", new { date = DateTime.Today.AddHours(15), po });
        return po;
    }

    [Fact]
    public async Task Customer_statement_lists_invoices_and_payments_to_the_end_of_the_last_day()
    {
        var (browser, _, customer) = await InvoicedAsync();

        // The name is escaped because it contains a space. From and to are both today, so the
        // 15:00 and 16:00 rows count only if the last day is taken in full.
        var page = await browser.GetPageAsync($"/Reports/CustomerStatement?Customer={Uri.EscapeDataString(customer)}&FromDate={Today}&ToDate={Today}");

        Assert.Contains("INV-R", page);
        Assert.Contains("PAY-R", page);
        Assert.Contains("60.00", page); // outstanding
    }

    [Fact]
    public async Task Supplier_statement_lists_the_purchase_orders_to_the_end_of_the_last_day()
    {
        var (browser, account) = await Accounts.OperatorAsync(app, "B2B");
        var po = await PurchasedAsync(browser, account.CompanyId, "Lotus Paints " + account.CompanyId);
        var number = await app.ScalarAsync<string>("SELECT PONumber FROM PurchaseOrderHeaders WHERE PurchaseOrderId = @po", new { po });

        // The supplier filter is given only the first word of the supplier name.
        var page = await browser.GetPageAsync($"/Reports/SupplierStatement?Supplier=Lotus&FromDate={Today}&ToDate={Today}");

        Assert.Contains(number!, page);
        // The order's 10 x 5.00.
        Assert.Contains("50.00", page);
    }

    [Fact]
    public async Task Inventory_stock_report_values_the_stock()
    {
        // 10 on hand of an item costing 2.00.
        var (browser, _, _, _) = await StockedAsync();

        var page = await browser.GetPageAsync("/Reports/Inventory?Item=Cement");

        Assert.Contains("Cement", page);
        Assert.Contains("Yard", page);
        Assert.Contains("20.00", page); // 10 x cost 2.00
    }

    [Fact]
    public async Task Profit_report_takes_purchases_from_sales()
    {
        var (browser, company, _) = await InvoicedAsync();
        await PurchasedAsync(browser, company, "Lotus Paints " + company);

        var page = await browser.GetPageAsync($"/Reports/Profit?FromDate={Today}&ToDate={Today}");

        // Sales of 100.00 come from the invoice and purchases of 50.00 from the order.
        Assert.Contains("100.00", page);
        Assert.Contains("50.00", page);
    }

    [Fact]
    public async Task Purchase_report_lists_the_bills()
    {
        var (browser, account) = await Accounts.OperatorAsync(app, "B2B");
        var po = await PurchasedAsync(browser, account.CompanyId, "Lotus Paints " + account.CompanyId);
        var number = await app.ScalarAsync<string>("SELECT PONumber FROM PurchaseOrderHeaders WHERE PurchaseOrderId = @po", new { po });

        var page = await browser.GetPageAsync($"/Reports/Purchase?FromDate={Today}&ToDate={Today}");

        Assert.Contains(number!, page);
        Assert.Contains("Lotus Paints", page);
    }

    [Fact]
    public async Task Sales_report_lists_the_invoices_with_what_was_paid()
    {
        var (browser, _, customer) = await InvoicedAsync();

        var page = await browser.GetPageAsync($"/Reports/Sales?Customer={Uri.EscapeDataString(customer)}&FromDate={Today}&ToDate={Today}");

        Assert.Contains("INV-R", page);
        // 40 paid and 60 outstanding out of the invoice's 100.
        Assert.Contains("40.00", page);
        Assert.Contains("60.00", page);
    }

    [Fact]
    public async Task Tax_report_shows_its_figures()
    {
        var (browser, _) = await Accounts.OperatorAsync(app, "B2B");

        var page = await browser.GetPageAsync("/Reports/TaxReport");

        // No tax data is seeded; the test only checks that the page renders its net tax figure.
        Assert.Contains("Net Tax", page);
    }
}
