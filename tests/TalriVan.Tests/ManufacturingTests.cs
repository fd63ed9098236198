/*
 * Drives the manufacturing pages over HTTP as an operator of a manufacturing company, checking
 * results both in the returned pages and directly in the database. Each test seeds a fresh company
 * with CompanyAsync and then builds only the records it needs. The helpers chain in a fixed order
 * (BOM, plan, production order, work order, finished-goods receipt), and each reads back its new
 * id with a MAX query scoped to the company. Edit and prefilled create pages are posted through
 * Shown, which scrapes the page's current fields so that a post changes only the fields it names.
 * A successful post is expected to redirect, while a refused post comes back as a page that
 * carries the error text.
 */
using System.Net;
using System.Text.Json;

namespace TalriVan.Tests;

/// <summary>Manufacturing (BOMs, machines, plans, production and work orders, material consumption,
/// finished goods, raw materials, reports) and the machine template download, each job tried as an operator
/// of a manufacturing company.</summary>
[Collection("app")]
public sealed class ManufacturingTests(AppFactory app)
{
    /// <summary>
    /// Static readonly, so it is computed once per test process. Every date field posted in this
    /// class uses it.
    /// </summary>
    private static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");

    /// <summary>
    /// Carries the browser session together with the ids that CompanyAsync seeds, so helpers and
    /// tests can build form values and SQL parameters from one object.
    /// </summary>
    private sealed record Company(Browser Browser, long Id, long UserId, long Product, long Component, long Warehouse);

    /// <summary>An operator of a manufacturing company with a product (category Product), a component
    /// (category Component Item, 100 in stock) and a warehouse.</summary>
    private async Task<Company> CompanyAsync()
    {
        // Every later insert is keyed on this account's CompanyId, so the seeded rows belong to
        // the company the browser acts for. The costing test calls CompanyAsync a second time to
        // get another company.
        var (browser, account) = await Accounts.OperatorAsync(app, "MANUFACTURING");
        var c = account.CompanyId;
        // OUTPUT INSERTED returns the new identity in the same statement, so ScalarAsync yields
        // the id without a second query.
        var productCat = await app.ScalarAsync<long>(
            "INSERT INTO Categories (CompanyId, CategoryCode, CategoryName) OUTPUT INSERTED.CategoryId VALUES (@c, 'P', 'Product')", new { c });
        var componentCat = await app.ScalarAsync<long>(
            "INSERT INTO Categories (CompanyId, CategoryCode, CategoryName) OUTPUT INSERTED.CategoryId VALUES (@c, 'C', 'Component Item')", new { c });
        // The SKU gets the company id as a suffix, so each company's codes differ. For company 7
        // this gives CH7 here and OAK7 for the component.
        var product = await app.ScalarAsync<long>(
            "INSERT INTO Items (CompanyId, CategoryId, ItemType, SKU, ItemName, UnitOfMeasure) OUTPUT INSERTED.ItemId VALUES (@c, @productCat, 'FINISHED GOODS', @sku, 'Chair', 'EA')",
            new { c, productCat, sku = "CH" + c });
        var component = await app.ScalarAsync<long>(
            "INSERT INTO Items (CompanyId, CategoryId, ItemType, SKU, ItemName, UnitOfMeasure) OUTPUT INSERTED.ItemId VALUES (@c, @componentCat, 'RAW MATERIAL', @sku, 'Oak Plank', 'EA')",
            new { c, componentCat, sku = "OAK" + c });
        // The warehouse code gets the same company-id suffix.
        var warehouse = await app.ScalarAsync<long>(
            "INSERT INTO Warehouses (CompanyId, WarehouseCode, WarehouseName) OUTPUT INSERTED.WarehouseId VALUES (@c, @code, 'Main Store')",
            new { c, code = "WH" + c });
        // Seeds 100 units of the component in the warehouse. The consumption tests start from this
        // figure: consuming 15 leaves 85, and a refused request for 41 leaves it at 100.
        await app.ExecuteAsync(
            "INSERT INTO InventoryStocks (CompanyId, WarehouseId, ItemId, AvailableQty) VALUES (@c, @warehouse, @component, 100)",
            new { c, warehouse, component });
        return new Company(browser, c, account.UserId, product, component, warehouse);
    }

    /// <summary>
    /// Accepts only a 302. The response body is passed as the failure message, so a post that
    /// re-renders with validation errors shows that page in the test output.
    /// </summary>
    private static async Task AssertRedirectAsync(HttpResponseMessage response)
    {
        Assert.True(response.StatusCode == HttpStatusCode.Redirect, await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Posts a BOM whose single component line needs 4 of the component per product with no scrap.
    /// For a plan of 10 this gives the 40 that the material tests expect as the required quantity.
    /// </summary>
    private async Task<long> BOMAsync(Company co, string version = "1.0")
    {
        await AssertRedirectAsync(await co.Browser.PostFormAsync("/Manufacturing/BillOfMaterials/Create", Browser.Form(
            ("ProductItemId", co.Product.ToString()), ("BOMVersion", version), ("EffectiveFrom", Today), ("Description", "Chair v" + version),
            ("IsActive", "true"), ("Components[0].ComponentItemId", co.Component.ToString()), ("Components[0].Quantity", "4"),
            ("Components[0].UOM", "EA"), ("Components[0].ScrapPercent", "0"))));
        // Takes the highest BOMId for the company, which assumes the post just made the newest
        // row. The company filter keeps other tests' BOMs out of the result.
        return await app.ScalarAsync<long>("SELECT MAX(BOMId) FROM BOMs WHERE CompanyId = @Id", new { co.Id });
    }

    // ---------- machines ----------

    [Fact]
    public async Task A_machine_is_created_with_a_code_and_listed()
    {
        var co = await CompanyAsync();
        // No MachineCode is posted; the next assertion checks that one was assigned and starts
        // with MC-.
        await AssertRedirectAsync(await co.Browser.PostFormAsync("/Manufacturing/Machines/Create", Browser.Form(
            ("MachineName", "Lathe 1"), ("MachineType", "Lathe"), ("ProductionLine", "L1"), ("Capacity", "30"),
            ("CapacityUOM", "PCS"), ("Description", "Main lathe"), ("IsActive", "true"))));

        Assert.StartsWith("MC-", await app.ScalarAsync<string>("SELECT MachineCode FROM Machines WHERE CompanyId = @Id", new { co.Id }));
        // The listing is checked through its Search query parameter, so the new machine must be
        // found by name.
        Assert.Contains("Lathe 1", await co.Browser.GetPageAsync("/Manufacturing/Machines/Index?Search=Lathe"));
    }

    [Fact]
    public async Task A_machine_is_edited_and_its_posted_name_is_bound()
    {
        var co = await CompanyAsync();
        // Only the name, type and active flag are posted, so every other machine field takes its
        // default.
        await AssertRedirectAsync(await co.Browser.PostFormAsync("/Manufacturing/Machines/Create", Browser.Form(
            ("MachineName", "Press"), ("MachineType", "Press"), ("IsActive", "true"))));
        var id = await app.ScalarAsync<long>("SELECT MachineId FROM Machines WHERE CompanyId = @Id", new { co.Id });

        // The name is posted unchanged while the type and capacity change. The audit check below
        // then expects the unchanged name in the details of the newest UPDATE entry.
        await AssertRedirectAsync(await co.Browser.PostFormAsync($"/Manufacturing/Machines/Edit/{id}", Browser.Form(
            ("MachineId", id.ToString()), ("MachineName", "Press"), ("MachineType", "Hydraulic"), ("Capacity", "12"), ("IsActive", "true"))));

        Assert.Equal("Hydraulic", await app.ScalarAsync<string>("SELECT MachineType FROM Machines WHERE MachineId = @id", new { id }));
        // TOP 1 ordered by CreatedAt DESC picks the company's most recent UPDATE audit row, which
        // should be the one written by the edit above.
        Assert.Contains("Press", await app.ScalarAsync<string>(
            "SELECT TOP 1 DetailsJson FROM AuditLogs WHERE CompanyId = @Id AND Action = 'UPDATE' ORDER BY CreatedAt DESC", new { co.Id }));
    }

    [Fact]
    public async Task A_machine_is_renamed_unless_another_machine_has_the_name()
    {
        var co = await CompanyAsync();
        // Two machines are created so that the rename below can collide with the second one's
        // name.
        foreach (var name in new[] { "Press", "Lathe" })
            await AssertRedirectAsync(await co.Browser.PostFormAsync("/Manufacturing/Machines/Create", Browser.Form(
                ("MachineName", name), ("MachineType", "Shop"), ("IsActive", "true"))));
        var id = await app.ScalarAsync<long>("SELECT MachineId FROM Machines WHERE CompanyId = @Id AND MachineName = 'Press'", new { co.Id });
        var edit = $"/Manufacturing/Machines/Edit/{id}";
        // The lookahead finds the input tag whose attributes include name="MachineName", and the
        // rest of the pattern looks for readonly anywhere in that same tag. The assertion
        // therefore requires the name field to be editable.
        Assert.DoesNotMatch(@"<input(?=[^>]*\bname=""MachineName"")[^>]*\breadonly", await co.Browser.GetPageAsync(edit));

        // Renaming to a free name such as Drill is accepted.
        await AssertRedirectAsync(await co.Browser.PostFormAsync(edit, Browser.Form(("MachineId", id.ToString()), ("MachineName", "Drill"), ("IsActive", "true"))));
        Assert.Equal("Drill", await app.ScalarAsync<string>("SELECT MachineName FROM Machines WHERE MachineId = @id", new { id }));
        // Renaming to Lathe, which the other machine already uses, gets no redirect; the response
        // page must carry the duplicate-name message.
        var taken = await co.Browser.PostFormAsync(edit, Browser.Form(("MachineId", id.ToString()), ("MachineName", "Lathe"), ("IsActive", "true")));
        Assert.Contains("Machine with same name already exists.", await taken.Content.ReadAsStringAsync());
        // The refused rename must leave the stored name at Drill.
        Assert.Equal("Drill", await app.ScalarAsync<string>("SELECT MachineName FROM Machines WHERE MachineId = @id", new { id }));
    }

    // ---------- BOMs ----------

    [Fact]
    public async Task A_BOM_is_created_with_its_components_and_a_second_version_is_accepted()
    {
        var co = await CompanyAsync();
        var bom = await BOMAsync(co);
        // The same product gets a second BOM under version 2.0, which must be accepted as a
        // separate row.
        var second = await BOMAsync(co, "2.0");

        Assert.NotEqual(bom, second);
        Assert.Equal("2.0", await app.ScalarAsync<string>("SELECT BOMVersion FROM BOMs WHERE BOMId = @second", new { second }));
        // The first BOM keeps exactly one component line, matching the single line BOMAsync posts.
        Assert.Equal(1, await app.ScalarAsync<int>("SELECT COUNT(*) FROM BOMItems WHERE BOMId = @bom", new { bom }));
        // The listing is searched by the product name, and it must show a generated BOM- code and
        // the new version.
        var list = await co.Browser.GetPageAsync("/Manufacturing/BillOfMaterials/Index?Search=Chair");
        Assert.Contains("BOM-", list);
        Assert.Contains("2.0", list);
    }

    [Fact]
    public async Task A_BOM_is_edited()
    {
        var co = await CompanyAsync();
        var bom = await BOMAsync(co);
        // The edit page must show the component by its item name, Oak Plank, not only by its id.
        Assert.Contains("Oak Plank", await co.Browser.GetPageAsync($"/Manufacturing/BillOfMaterials/Edit?id={bom}"));
        // The edit form posts the existing BOMCode back, so it is read from the database first.
        // The null-forgiving operator tells the compiler a code is expected to exist.
        var code = await app.ScalarAsync<string>("SELECT BOMCode FROM BOMs WHERE BOMId = @bom", new { bom });

        // Changes the version to 1.1, the component quantity from 4 to 6 and the scrap from 0 to 5
        // percent, with the same single component line.
        await AssertRedirectAsync(await co.Browser.PostFormAsync($"/Manufacturing/BillOfMaterials/Edit?id={bom}", Browser.Form(
            ("BOMId", bom.ToString()), ("BOMCode", code!), ("BOMVersion", "1.1"), ("ProductItemId", co.Product.ToString()),
            ("EffectiveFrom", Today), ("Description", "Revised"), ("IsActive", "true"),
            ("Components[0].ComponentItemId", co.Component.ToString()), ("Components[0].Quantity", "6"),
            ("Components[0].UOM", "EA"), ("Components[0].ScrapPercent", "5"))));

        Assert.Equal("1.1", await app.ScalarAsync<string>("SELECT BOMVersion FROM BOMs WHERE BOMId = @bom", new { bom }));
        Assert.Equal(6m, await app.ScalarAsync<decimal>("SELECT Quantity FROM BOMItems WHERE BOMId = @bom", new { bom }));
    }

    /// <summary>
    /// Status is posted in mixed case (Released, Draft), unlike the upper-case values the
    /// production and work order forms use. The quantity is a string because it goes straight into
    /// the form.
    /// </summary>
    private async Task<long> PlanAsync(Company co, long bom, string status = "Released", string qty = "10")
    {
        await AssertRedirectAsync(await co.Browser.PostFormAsync("/Manufacturing/ProductionPlanning/Create", Browser.Form(
            ("ProductItemId", co.Product.ToString()), ("BOMId", bom.ToString()), ("PlanDate", Today), ("PlannedQuantity", qty),
            ("UOM", "EA"), ("Status", status), ("Description", "Chairs"), ("IsActive", "true"))));
        // Reads back the newest plan id for the company, in the same way as BOMAsync.
        return await app.ScalarAsync<long>("SELECT MAX(ProductionPlanId) FROM ProductionPlans WHERE CompanyId = @Id", new { co.Id });
    }

    /// <summary>
    /// PlannedQuantity is always posted as 1. The production order test still expects the order to
    /// hold the plan's quantity (12 there), so the stored value is expected to come from the plan.
    /// </summary>
    private async Task<long> ProductionOrderAsync(Company co, long plan, string status = "RELEASED")
    {
        await AssertRedirectAsync(await co.Browser.PostFormAsync("/Manufacturing/ProductionOrders/Create", Browser.Form(
            ("ProductionPlanId", plan.ToString()), ("ProductItemId", co.Product.ToString()), ("PlannedQuantity", "1"), ("UOM", "EA"),
            ("WarehouseId", co.Warehouse.ToString()), ("OrderDate", Today),
            ("DueDate", Today), ("Priority", "1"), ("Status", status), ("Description", "Batch"))));
        return await app.ScalarAsync<long>("SELECT MAX(ProductionOrderId) FROM ProductionOrders WHERE CompanyId = @Id", new { co.Id });
    }

    private async Task<long> WorkOrderAsync(Company co, long order, string sequence = "1")
    {
        // Work order fields carry the WorkOrder. prefix, and the production order id is sent both
        // in the query string and in the form. Priority 2 is posted, and the work order test
        // expects it stored as MEDIUM.
        await AssertRedirectAsync(await co.Browser.PostFormAsync($"/Manufacturing/WorkOrders/Create?productionOrderId={order}", Browser.Form(
            ("WorkOrder.ProductionOrderId", order.ToString()), ("WorkOrder.ProductItemId", co.Product.ToString()), ("WorkOrder.OperationSequence", sequence), ("WorkOrder.OperationName", "Assembly"),
            ("WorkOrder.PlannedQuantity", "10"), ("WorkOrder.UOM", "EA"), ("WorkOrder.PlannedStartDate", Today),
            ("WorkOrder.PlannedEndDate", Today), ("WorkOrder.Status", "DRAFT"), ("WorkOrder.Priority", "2"))));
        return await app.ScalarAsync<long>("SELECT MAX(WorkOrderId) FROM WorkOrders WHERE CompanyId = @Id", new { co.Id });
    }

    /// <summary>A released plan of 10 chairs, its production order and one work order.</summary>
    private async Task<(long Bom, long Plan, long Order, long WorkOrder)> ChainAsync(Company co)
    {
        var bom = await BOMAsync(co);
        var plan = await PlanAsync(co, bom);
        var order = await ProductionOrderAsync(co, plan);
        return (bom, plan, order, await WorkOrderAsync(co, order));
    }

    // ---------- production plans, production orders, work orders ----------

    [Fact]
    public async Task A_production_plan_is_created_with_its_BOM_lookup_and_listed()
    {
        var co = await CompanyAsync();
        var bom = await BOMAsync(co);
        // The BOMs handler returns JSON with camelCase names. The first entry must be the BOM just
        // made, because it is the only BOM for this product.
        var boms = JsonDocument.Parse(await co.Browser.GetPageAsync(
            $"/Manufacturing/ProductionPlanning/Create?handler=BOMs&productItemId={co.Product}")).RootElement;
        Assert.Equal(bom, boms.GetProperty("boms")[0].GetProperty("id").GetInt64());
        // The ProductInfo handler must return the product's item name for the chosen product id.
        var info = JsonDocument.Parse(await co.Browser.GetPageAsync(
            $"/Manufacturing/ProductionPlanning/Create?handler=ProductInfo&productItemId={co.Product}")).RootElement;
        Assert.Equal("Chair", info.GetProperty("item").GetProperty("itemName").GetString());

        var plan = await PlanAsync(co, bom);

        Assert.StartsWith("PP-", await app.ScalarAsync<string>("SELECT ProductionPlanCode FROM ProductionPlans WHERE ProductionPlanId = @plan", new { plan }));
        Assert.Contains("Chair", await co.Browser.GetPageAsync("/Manufacturing/ProductionPlanning/Index?Search=Chair"));
    }

    [Fact]
    public async Task A_production_plan_is_edited()
    {
        var co = await CompanyAsync();
        var bom = await BOMAsync(co);
        // The plan is created as Draft so that the edit below can move it to Released and raise
        // the quantity from 10 to 25.
        var plan = await PlanAsync(co, bom, "Draft");

        await AssertRedirectAsync(await co.Browser.PostFormAsync($"/Manufacturing/ProductionPlanning/Edit?Id={plan}", Browser.Form(
            ("Id", plan.ToString()), ("ProductItemId", co.Product.ToString()), ("BOMId", bom.ToString()), ("PlanDate", Today),
            ("PlannedQuantity", "25"), ("UOM", "EA"), ("Status", "Released"), ("Description", "More"), ("IsActive", "true"))));

        Assert.Equal(25m, await app.ScalarAsync<decimal>("SELECT PlannedQuantity FROM ProductionPlans WHERE ProductionPlanId = @plan", new { plan }));
        Assert.Equal("Released", await app.ScalarAsync<string>("SELECT Status FROM ProductionPlans WHERE ProductionPlanId = @plan", new { plan }));
    }

    [Fact]
    public async Task A_production_order_is_created_from_a_released_plan_and_listed()
    {
        var co = await CompanyAsync();
        var bom = await BOMAsync(co);
        // A named argument keeps the default Released status while setting 12 units, the figure
        // checked on the production order.
        var plan = await PlanAsync(co, bom, qty: "12");
        var order = await ProductionOrderAsync(co, plan);

        Assert.Equal(12m, await app.ScalarAsync<decimal>("SELECT PlannedQuantity FROM ProductionOrders WHERE ProductionOrderId = @order", new { order }));
        // The order must carry the product from the plan and company.
        Assert.Equal(co.Product, await app.ScalarAsync<long>("SELECT ProductItemId FROM ProductionOrders WHERE ProductionOrderId = @order", new { order }));
        var list = await co.Browser.GetPageAsync("/Manufacturing/ProductionOrders/Index");
        Assert.Contains("PO-", list);
        Assert.Contains("Chair", list);
    }

    [Fact]
    public async Task A_work_order_is_created_for_a_production_order_and_listed()
    {
        var co = await CompanyAsync();
        // ChainAsync builds the BOM, plan, production order and work order. Only the order and
        // work order ids are needed here.
        var (_, _, order, wo) = await ChainAsync(co);

        Assert.Equal(order, await app.ScalarAsync<long>("SELECT ProductionOrderId FROM WorkOrders WHERE WorkOrderId = @wo", new { wo }));
        // The posted priority 2 is expected to be stored as the text MEDIUM.
        Assert.Equal("MEDIUM", await app.ScalarAsync<string>("SELECT Priority FROM WorkOrders WHERE WorkOrderId = @wo", new { wo }));
        // This listing's search parameter is lower-case search, and it is matched against the
        // operation name Assembly.
        var list = await co.Browser.GetPageAsync("/Manufacturing/WorkOrders/Index?search=Assembly");
        Assert.Contains("WO-", list);
        Assert.Contains("Assembly", list);
    }

    /// <summary>The fields a page's form posts as shown (inputs, selected options, textareas), with <paramref name="changes"/> applied.</summary>
    private static Dictionary<string, string> Shown(string page, params (string Key, string Value)[] changes)
    {
        var form = new Dictionary<string, string>();
        // The pattern needs a space after input, so it matches attributed tags only. The tag text
        // is then searched separately for its name and value attributes.
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(page, "<input [^>]*>"))
        {
            // When a tag has no name attribute the group is empty and name becomes the empty
            // string. The next line skips such tags.
            var name = System.Text.RegularExpressions.Regex.Match(m.Value, "name=\"([^\"]+)\"").Groups[1].Value;
            var value = System.Text.RegularExpressions.Regex.Match(m.Value, "value=\"([^\"]*)\"").Groups[1].Value;
            // Names that start with two underscores are skipped, and the first tag seen for a name
            // wins. When a checkbox is followed by a hidden input of the same name, a checked box
            // keeps its own value. An unchecked box is skipped by the next line, which lets the
            // hidden input's value through instead.
            if (name.Length == 0 || name.StartsWith("__") || form.ContainsKey(name)) continue;
            if (m.Value.Contains("type=\"checkbox\"") && !m.Value.Contains("checked")) continue;
            // Attribute values arrive HTML-encoded, so they are decoded before posting (for
            // example &amp; becomes &).
            form[name] = System.Net.WebUtility.HtmlDecode(value);
        }
        // Singleline lets .*? cross line breaks inside the select. Being lazy, it stops at the
        // first closing tag, so each select is matched on its own.
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(page, "<select [^>]*name=\"([^\"]+)\"[^>]*>(.*?)</select>", System.Text.RegularExpressions.RegexOptions.Singleline))
        {
            // The two alternatives cover value written before selected and selected written before
            // value. Only one group takes part in a match and the other is empty, so joining
            // groups 1 and 2 yields the selected value. With no selected option the field is
            // posted as an empty string.
            var selected = System.Text.RegularExpressions.Regex.Match(m.Groups[2].Value, "<option[^>]*value=\"([^\"]*)\"[^>]*selected|<option[^>]*selected[^>]*value=\"([^\"]*)\"");
            form[m.Groups[1].Value] = selected.Success ? selected.Groups[1].Value + selected.Groups[2].Value : "";
        }
        // The textarea's inner text is trimmed and HTML-decoded to give the posted value.
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(page, "<textarea [^>]*name=\"([^\"]+)\"[^>]*>(.*?)</textarea>", System.Text.RegularExpressions.RegexOptions.Singleline))
            form[m.Groups[1].Value] = System.Net.WebUtility.HtmlDecode(m.Groups[2].Value.Trim());
        // A change replaces a scraped field of the same key or adds a new one. This lets callers
        // send fields the page does not show.
        foreach (var (k, v) in changes) form[k] = v;
        return form;
    }

    /// <summary>
    /// Loads the work order's edit page and posts it back with only the status changed, so every
    /// other field keeps its shown value.
    /// </summary>
    private async Task EditWorkOrderAsync(Company co, long wo, string status)
    {
        var url = $"/Manufacturing/WorkOrders/Edit/{wo}";
        await AssertRedirectAsync(await co.Browser.PostFormAsync(url, Shown(await co.Browser.GetPageAsync(url), ("WorkOrder.Status", status))));
    }

    /// <summary>
    /// The defaults of 9 produced and 1 rejected add up to the work order's 10 planned units. The
    /// create page for the work order is scraped first so its prefilled fields are posted back.
    /// </summary>
    private async Task<long> FinishedGoodAsync(Company co, long wo, string produced = "9", string rejected = "1")
    {
        await AssertRedirectAsync(await co.Browser.PostFormAsync($"/Manufacturing/FinishedGoods/Create?workOrderId={wo}", Shown(
            await co.Browser.GetPageAsync($"/Manufacturing/FinishedGoods/Create?workOrderId={wo}"),
            ("FinishedGood.ProducedQuantity", produced), ("FinishedGood.RejectedQuantity", rejected), ("FinishedGood.ReceiptDate", Today))));
        return await app.ScalarAsync<long>("SELECT MAX(FinishedGoodId) FROM FinishedGoods WHERE CompanyId = @Id", new { co.Id });
    }

    [Fact]
    public async Task A_work_order_is_edited_and_cancelling_it_cancels_its_production_order()
    {
        var co = await CompanyAsync();
        var (_, _, order, wo) = await ChainAsync(co);

        // Moving the work order to IN_PROGRESS must leave its production order at RELEASED.
        await EditWorkOrderAsync(co, wo, "IN_PROGRESS");
        Assert.Equal("IN_PROGRESS", await app.ScalarAsync<string>("SELECT Status FROM WorkOrders WHERE WorkOrderId = @wo", new { wo }));
        Assert.Equal("RELEASED", await app.ScalarAsync<string>("SELECT Status FROM ProductionOrders WHERE ProductionOrderId = @order", new { order }));

        // Cancelling the work order must carry over to its production order, which becomes
        // CANCELLED.
        await EditWorkOrderAsync(co, wo, "CANCELLED");
        Assert.Equal("CANCELLED", await app.ScalarAsync<string>("SELECT Status FROM ProductionOrders WHERE ProductionOrderId = @order", new { order }));
    }

    // ---------- material consumption ----------

    [Fact]
    public async Task Material_is_consumed_against_an_in_progress_work_order_and_reported()
    {
        var co = await CompanyAsync();
        var (_, _, _, wo) = await ChainAsync(co);
        // The work order is put in progress first, and the consumption pages are used only after
        // that.
        await EditWorkOrderAsync(co, wo, "IN_PROGRESS");

        // The Components handler lists what the work order needs. The required 40 is 4 planks per
        // chair from the BOM times 10 planned chairs.
        var lookup = JsonDocument.Parse(await co.Browser.GetPageAsync(
            $"/Manufacturing/MaterialConsumption/Create?handler=Components&workOrderId={wo}")).RootElement;
        // The whole JSON document is the failure message, so an unsuccessful lookup shows its
        // payload.
        Assert.True(lookup.GetProperty("success").GetBoolean(), lookup.ToString());
        var line = lookup.GetProperty("components")[0];
        Assert.Equal(40m, line.GetProperty("requiredQuantity").GetDecimal());

        var url = $"/Manufacturing/MaterialConsumption/Create?workOrderId={wo}";
        // Consuming 15 planks with a remark. Seeded stock of 100 minus 15 gives the 85 checked
        // next.
        await AssertRedirectAsync(await co.Browser.PostFormAsync(url, Shown(await co.Browser.GetPageAsync(url),
            ("Components[0].ConsumeQuantity", "15"), ("Remarks", "First batch"))));

        Assert.Equal(85m, await app.ScalarAsync<decimal>(
            "SELECT AvailableQty FROM InventoryStocks WHERE ItemId = @Component AND WarehouseId = @Warehouse", new { co.Component, co.Warehouse }));
        // The consumption must be recorded as an inventory transaction of type CONSUMPTION that
        // keeps the posted remark.
        Assert.Equal("First batch", await app.ScalarAsync<string>(
            "SELECT Remarks FROM InventoryTransactions WHERE ItemId = @Component AND TransactionType = 'CONSUMPTION'", new { co.Component }));
        var report = await co.Browser.GetPageAsync("/Manufacturing/MaterialConsumption/Index");
        Assert.Contains("Oak Plank", report);
        // The handler named ExportExcel is expected to answer with text/csv content that lists the
        // consumed item.
        var csv = await co.Browser.Client.GetAsync("/Manufacturing/MaterialConsumption/Index?handler=ExportExcel");
        Assert.Equal("text/csv", csv.Content.Headers.ContentType!.MediaType);
        Assert.Contains("Oak Plank", await csv.Content.ReadAsStringAsync());
    }

    // ---------- finished goods ----------

    [Fact]
    public async Task A_finished_goods_receipt_is_created_for_a_work_order_and_listed()
    {
        var co = await CompanyAsync();
        var (_, _, _, wo) = await ChainAsync(co);
        // The defaults post 9 produced and 1 rejected against the 10 planned.
        var fg = await FinishedGoodAsync(co, wo);

        Assert.Equal(9m, await app.ScalarAsync<decimal>("SELECT ProducedQuantity FROM FinishedGoods WHERE FinishedGoodId = @fg", new { fg }));
        var list = await co.Browser.GetPageAsync("/Manufacturing/FinishedGoods/Index");
        // The listing must show a generated FG- code and the product name.
        Assert.Contains("FG-", list);
        Assert.Contains("Chair", list);
    }

    [Fact]
    public async Task Completing_a_finished_goods_receipt_posts_stock_and_closes_the_orders()
    {
        var co = await CompanyAsync();
        var (_, _, order, wo) = await ChainAsync(co);
        // The work order is put in progress before the receipt is created and completed.
        await EditWorkOrderAsync(co, wo, "IN_PROGRESS");
        var fg = await FinishedGoodAsync(co, wo);

        var url = $"/Manufacturing/FinishedGoods/Edit/{fg}";
        // Only the receipt's status is changed, to Completed, through the scraped edit form.
        await AssertRedirectAsync(await co.Browser.PostFormAsync(url, Shown(await co.Browser.GetPageAsync(url), ("FinishedGood.Status", "Completed"))));

        // Product stock in the warehouse must equal the produced 9, not 10, so the 1 rejected unit
        // is not stocked.
        Assert.Equal(9m, await app.ScalarAsync<decimal>(
            "SELECT AvailableQty FROM InventoryStocks WHERE ItemId = @Product AND WarehouseId = @Warehouse", new { co.Product, co.Warehouse }));
        // The same 9 must also appear in FinishedGoodsStock for the product.
        Assert.Equal(9m, await app.ScalarAsync<decimal>("SELECT AvailableQty FROM FinishedGoodsStock WHERE ItemId = @Product", new { co.Product }));
        // Completing the receipt must close the work order as upper-case COMPLETED and the
        // production order as mixed-case Completed, as each assertion states.
        Assert.Equal("COMPLETED", await app.ScalarAsync<string>("SELECT Status FROM WorkOrders WHERE WorkOrderId = @wo", new { wo }));
        Assert.Equal("Completed", await app.ScalarAsync<string>("SELECT Status FROM ProductionOrders WHERE ProductionOrderId = @order", new { order }));
        Assert.Contains("Chair", await co.Browser.GetPageAsync("/Manufacturing/FinishedGoodsStock/Index"));
    }

    // ---------- raw materials ----------

    [Fact]
    public async Task An_item_is_registered_as_raw_material_edited_and_listed()
    {
        var co = await CompanyAsync();
        // The create form uses the Input. prefix and links an existing item (the seeded component)
        // instead of creating a new one.
        await AssertRedirectAsync(await co.Browser.PostFormAsync("/Manufacturing/RawMaterials/Create", Browser.Form(
            ("Input.ItemId", co.Component.ToString()), ("Input.ReorderLevel", "20"), ("Input.Description", "Oak"))));
        var rm = await app.ScalarAsync<long>("SELECT RawMaterialId FROM RawMaterials WHERE CompanyId = @Id", new { co.Id });
        Assert.StartsWith("RM-", await app.ScalarAsync<string>("SELECT RawMaterialCode FROM RawMaterials WHERE RawMaterialId = @rm", new { rm }));

        var url = $"/Manufacturing/RawMaterials/Edit/{rm}";
        // The edit form's fields use the RawMaterial. prefix. Only the reorder level changes, from
        // 20 to 35.
        await AssertRedirectAsync(await co.Browser.PostFormAsync(url, Shown(await co.Browser.GetPageAsync(url), ("RawMaterial.ReorderLevel", "35"))));

        Assert.Equal(35m, await app.ScalarAsync<decimal>("SELECT ReorderLevel FROM RawMaterials WHERE RawMaterialId = @rm", new { rm }));
        // This listing filters through a SearchTerm parameter and must find the raw material by
        // its item name.
        Assert.Contains("Oak Plank", await co.Browser.GetPageAsync("/Manufacturing/RawMaterials/Index?SearchTerm=Oak"));
    }

    // ---------- dashboard, reports, template ----------

    [Fact]
    public async Task The_dashboard_counts_the_companys_production()
    {
        var co = await CompanyAsync();
        // The ids are not needed; the dashboard must show the chain's production order code and
        // product.
        await ChainAsync(co);

        var page = await co.Browser.GetPageAsync("/Manufacturing/Dashboard");

        Assert.Contains("PO-", page);
        Assert.Contains("Chair", page);
    }

    [Fact]
    public async Task The_production_report_shows_planned_and_produced_per_order()
    {
        var co = await CompanyAsync();
        var (_, _, _, wo) = await ChainAsync(co);
        // Receipt of 7 produced and 2 rejected, so the report is expected to show the produced
        // figure as Produced: 7.
        await FinishedGoodAsync(co, wo, "7", "2");

        var page = await co.Browser.GetPageAsync("/Manufacturing/Reports/Production/Index");

        Assert.Contains("PO-", page);
        Assert.Contains("Produced: 7", page);
    }

    [Fact]
    public async Task The_inventory_report_lists_stock_and_exports_it()
    {
        var co = await CompanyAsync();

        // No production is needed, because the component stock seeded by CompanyAsync is enough
        // for the inventory report to list Oak Plank.
        Assert.Contains("Oak Plank", await co.Browser.GetPageAsync("/Manufacturing/Reports/Inventory/Index"));
        var csv = await co.Browser.Client.GetAsync("/Manufacturing/Reports/Inventory/Index?handler=ExportExcel");
        Assert.Equal("text/csv", csv.Content.Headers.ContentType!.MediaType);
        Assert.Contains("Oak Plank", await csv.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task The_costing_report_shows_a_projects_BOQ_budget_and_exports_it()
    {
        var co = await CompanyAsync();
        // The project, BOQ header, BOQ line and sites are inserted directly, since the report only
        // reads them.
        var project = await app.ScalarAsync<long>(
            "INSERT INTO Projects (CompanyId, ProjectCode, ProjectName) OUTPUT INSERTED.ProjectId VALUES (@Id, @code, 'Factory Hall')",
            new { co.Id, code = "PRJ" + co.Id });
        var boq = await app.ScalarAsync<long>(
            "INSERT INTO BOQHeaders (CompanyId, ProjectId, BOQNumber, BOQDate) OUTPUT INSERTED.BOQId VALUES (@Id, @project, @number, SYSUTCDATETIME())",
            new { co.Id, project, number = "BOQ" + co.Id });
        // One line of 10 units at 50 each, so the expected line total is 500.00.
        await app.ExecuteAsync(
            "INSERT INTO BOQLines (BOQId, ItemId, Description, UnitOfMeasure, Quantity, UnitRate, LineNumber) VALUES (@boq, @Component, 'Oak beams', 'EA', 10, 50, 1)",
            new { boq, co.Component });
        // Two sites for the project. If the BOQ line were counted once per site, its 500 would
        // show as 1,000.00.
        await app.ExecuteAsync("INSERT INTO ProjectSites (CompanyId, ProjectId, SiteCode, SiteName) VALUES (@Id, @project, 'S1', 'Bay 1'), (@Id, @project, 'S2', 'Bay 2')",
            new { co.Id, project });

        // The report is filtered to this project through the ProjectId query parameter.
        var page = await co.Browser.GetPageAsync($"/Manufacturing/Reports/Costing/Index?ProjectId={project}");
        Assert.Contains("BOQ" + co.Id, page);
        Assert.Contains("500.00", page);
        Assert.DoesNotContain("1,000.00", page); // the line once, not once per site
        var csv = await co.Browser.Client.GetAsync($"/Manufacturing/Reports/Costing/Index?handler=ExportExcel&ProjectId={project}");
        Assert.Equal("text/csv", csv.Content.Headers.ContentType!.MediaType);
        Assert.Contains("BOQ" + co.Id, await csv.Content.ReadAsStringAsync());
        // A second company's unfiltered costing report must not show this company's BOQ number.
        var other = await CompanyAsync();
        Assert.DoesNotContain("BOQ" + co.Id, await other.Browser.GetPageAsync("/Manufacturing/Reports/Costing/Index"));
    }

    [Fact]
    public async Task The_sales_report_lists_invoices_exports_them_and_its_PDF_button_returns_to_the_report()
    {
        var co = await CompanyAsync();
        var customer = await app.ScalarAsync<long>(
            "INSERT INTO Customers (CompanyId, CustomerCode, CustomerName) OUTPUT INSERTED.CustomerId VALUES (@Id, @code, 'Furniture Mart')",
            new { co.Id, code = "FM" + co.Id });
        var number = "INV-MFG-" + co.Id;
        // The invoice is seeded with a grand total of 300, 100 paid and 200 balance, and is tied
        // to the customer used as the report filter.
        await app.ExecuteAsync(
            "INSERT INTO InvoiceHeaders (CompanyId, CustomerId, InvoiceNumber, InvoiceDate, GrandTotal, PaidAmount, BalanceAmount, Status) VALUES (@Id, @customer, @number, SYSUTCDATETIME(), 300, 100, 200, 'UNPAID')",
            new { co.Id, customer, number });

        // The sales report, filtered to the customer, must list the invoice number.
        var page = await co.Browser.GetPageAsync($"/Manufacturing/Reports/Sales/Index?CustomerId={customer}");
        Assert.Contains(number, page);
        var csv = await co.Browser.Client.GetAsync($"/Manufacturing/Reports/Sales/Index?handler=ExportExcel&CustomerId={customer}");
        Assert.Equal("text/csv", csv.Content.Headers.ContentType!.MediaType);
        Assert.Contains(number, await csv.Content.ReadAsStringAsync());
        // Browser.Client hands back the 302 itself here. The Location header must keep the
        // CustomerId filter, so the redirect returns to the same filtered report.
        var pdf = await co.Browser.Client.GetAsync($"/Manufacturing/Reports/Sales/Index?handler=ExportPdf&CustomerId={customer}");
        Assert.Equal(HttpStatusCode.Redirect, pdf.StatusCode);
        Assert.Contains($"CustomerId={customer}", pdf.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task The_machine_import_template_downloads_with_the_machine_columns()
    {
        var co = await CompanyAsync();

        var response = await co.Browser.Client.GetAsync("/Template/DownloadMachineTemplate");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The file name in Content-Disposition may be quoted, so quotes are trimmed before
        // comparing.
        Assert.Equal("ImportMachines_V1.xlsx", response.Content.Headers.ContentDisposition!.FileName?.Trim('"'));
        // ClosedXML opens the downloaded stream. The header row is row 1 of the first worksheet,
        // and cells 1 and 8 are checked for the expected column names.
        using var book = new ClosedXML.Excel.XLWorkbook(await response.Content.ReadAsStreamAsync());
        var header = book.Worksheet(1).Row(1);
        Assert.Equal("machineCode", header.Cell(1).GetString());
        Assert.Equal("isActive", header.Cell(8).GetString());
    }

    // ---------- rules ----------

    [Fact]
    public async Task A_second_BOM_with_the_same_product_and_version_is_refused()
    {
        var co = await CompanyAsync();
        // The first BOM for the product uses version 3.0, and the post below repeats that pair.
        await BOMAsync(co, "3.0");

        var response = await co.Browser.PostFormAsync("/Manufacturing/BillOfMaterials/Create", Browser.Form(
            ("ProductItemId", co.Product.ToString()), ("BOMVersion", "3.0"), ("EffectiveFrom", Today), ("IsActive", "true"),
            ("Components[0].ComponentItemId", co.Component.ToString()), ("Components[0].Quantity", "1"), ("Components[0].UOM", "EA")));

        // A refusal returns 200 with the page re-rendered instead of redirecting.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("A BOM with the same product and version already exists.", await response.Content.ReadAsStringAsync());
        // Exactly one BOM exists for the company, so the refused post stored nothing.
        Assert.Equal(1, await app.ScalarAsync<int>("SELECT COUNT(*) FROM BOMs WHERE CompanyId = @Id", new { co.Id }));
    }

    [Fact]
    public async Task Consuming_more_than_the_work_order_still_needs_is_refused_and_stock_is_kept()
    {
        var co = await CompanyAsync();
        var (_, _, _, wo) = await ChainAsync(co);
        await EditWorkOrderAsync(co, wo, "IN_PROGRESS");

        var url = $"/Manufacturing/MaterialConsumption/Create?workOrderId={wo}";
        // 41 is one more than the 40 still required (4 per chair times 10 chairs), so the post
        // must be refused.
        var response = await co.Browser.PostFormAsync(url, Shown(await co.Browser.GetPageAsync(url), ("Components[0].ConsumeQuantity", "41")));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("Remaining quantity is only", await response.Content.ReadAsStringAsync());
        // Stock stays at the seeded 100 because nothing was consumed.
        Assert.Equal(100m, await app.ScalarAsync<decimal>(
            "SELECT AvailableQty FROM InventoryStocks WHERE ItemId = @Component AND WarehouseId = @Warehouse", new { co.Component, co.Warehouse }));
    }

    [Fact]
    public async Task A_receipt_producing_more_than_planned_or_a_second_one_for_the_work_order_is_refused()
    {
        var co = await CompanyAsync();
        var (_, _, _, wo) = await ChainAsync(co);
        var url = $"/Manufacturing/FinishedGoods/Create?workOrderId={wo}";

        // 11 produced against 10 planned must be refused with the quantity message.
        var over = await co.Browser.PostFormAsync(url, Shown(await co.Browser.GetPageAsync(url), ("FinishedGood.ProducedQuantity", "11")));
        Assert.Contains("Produced Quantity cannot exceed Planned Quantity.", await over.Content.ReadAsStringAsync());

        // A valid first receipt for the work order, using the default 9 produced and 1 rejected.
        await FinishedGoodAsync(co, wo);
        // The work order is no longer offered; a form posted from an older page still names it.
        var second = await co.Browser.PostFormAsync(url, Shown(await co.Browser.GetPageAsync(url), ("FinishedGood.WorkOrderId", wo.ToString()),
            ("FinishedGood.ProductItemId", co.Product.ToString()), ("FinishedGood.PlannedQuantity", "10"), ("FinishedGood.ProducedQuantity", "1")));
        // The second receipt must be refused with the duplicate message, and the count check
        // confirms only the first receipt was stored.
        Assert.Contains("A Finished Good already exists for the selected Work Order.", await second.Content.ReadAsStringAsync());
        Assert.Equal(1, await app.ScalarAsync<int>("SELECT COUNT(*) FROM FinishedGoods WHERE WorkOrderId = @wo", new { wo }));
    }
}
