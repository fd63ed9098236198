using System.Net;
using System.Text.Json;

namespace TalriVan.Tests;

/// <summary>Issue 11: manufacturing (BOMs, machines, plans, production and work orders, material consumption,
/// finished goods, raw materials, reports) and the machine template download, each job tried as an operator
/// of a manufacturing company.</summary>
[Collection("app")]
public sealed class ManufacturingTests(AppFactory app)
{
    private static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");

    private sealed record Company(Browser Browser, long Id, long UserId, long Product, long Component, long Warehouse);

    /// <summary>An operator of a manufacturing company with a product (category Product), a component
    /// (category Component Item, 100 in stock) and a warehouse.</summary>
    private async Task<Company> CompanyAsync()
    {
        var (browser, account) = await Accounts.OperatorAsync(app, "MANUFACTURING");
        var c = account.CompanyId;
        var productCat = await app.ScalarAsync<long>(
            "INSERT INTO Categories (CompanyId, CategoryCode, CategoryName) OUTPUT INSERTED.CategoryId VALUES (@c, 'P', 'Product')", new { c });
        var componentCat = await app.ScalarAsync<long>(
            "INSERT INTO Categories (CompanyId, CategoryCode, CategoryName) OUTPUT INSERTED.CategoryId VALUES (@c, 'C', 'Component Item')", new { c });
        var product = await app.ScalarAsync<long>(
            "INSERT INTO Items (CompanyId, CategoryId, ItemType, SKU, ItemName, UnitOfMeasure) OUTPUT INSERTED.ItemId VALUES (@c, @productCat, 'FINISHED GOODS', @sku, 'Chair', 'EA')",
            new { c, productCat, sku = "CH" + c });
        var component = await app.ScalarAsync<long>(
            "INSERT INTO Items (CompanyId, CategoryId, ItemType, SKU, ItemName, UnitOfMeasure) OUTPUT INSERTED.ItemId VALUES (@c, @componentCat, 'RAW MATERIAL', @sku, 'Oak Plank', 'EA')",
            new { c, componentCat, sku = "OAK" + c });
        var warehouse = await app.ScalarAsync<long>(
            "INSERT INTO Warehouses (CompanyId, WarehouseCode, WarehouseName) OUTPUT INSERTED.WarehouseId VALUES (@c, @code, 'Main Store')",
            new { c, code = "WH" + c });
        await app.ExecuteAsync(
            "INSERT INTO InventoryStocks (CompanyId, WarehouseId, ItemId, AvailableQty) VALUES (@c, @warehouse, @component, 100)",
            new { c, warehouse, component });
        return new Company(browser, c, account.UserId, product, component, warehouse);
    }

    private static async Task AssertRedirectAsync(HttpResponseMessage response)
    {
        Assert.True(response.StatusCode == HttpStatusCode.Redirect, await response.Content.ReadAsStringAsync());
    }

    private async Task<long> BOMAsync(Company co, string version = "1.0")
    {
        await AssertRedirectAsync(await co.Browser.PostFormAsync("/Manufacturing/BillOfMaterials/Create", Browser.Form(
            ("ProductItemId", co.Product.ToString()), ("BOMVersion", version), ("EffectiveFrom", Today), ("Description", "Chair v" + version),
            ("IsActive", "true"), ("Components[0].ComponentItemId", co.Component.ToString()), ("Components[0].Quantity", "4"),
            ("Components[0].UOM", "EA"), ("Components[0].ScrapPercent", "0"))));
        return await app.ScalarAsync<long>("SELECT MAX(BOMId) FROM BOMs WHERE CompanyId = @Id", new { co.Id });
    }

    // ---------- machines ----------

    [Fact]
    public async Task A_machine_is_created_with_a_code_and_listed()
    {
        var co = await CompanyAsync();
        await AssertRedirectAsync(await co.Browser.PostFormAsync("/Manufacturing/Machines/Create", Browser.Form(
            ("MachineName", "Lathe 1"), ("MachineType", "Lathe"), ("ProductionLine", "L1"), ("Capacity", "30"),
            ("CapacityUOM", "PCS"), ("Description", "Main lathe"), ("IsActive", "true"))));

        Assert.StartsWith("MC-", await app.ScalarAsync<string>("SELECT MachineCode FROM Machines WHERE CompanyId = @Id", new { co.Id }));
        Assert.Contains("Lathe 1", await co.Browser.GetPageAsync("/Manufacturing/Machines/Index?Search=Lathe"));
    }

    [Fact]
    public async Task A_machine_is_edited_and_its_posted_name_is_bound()
    {
        var co = await CompanyAsync();
        await AssertRedirectAsync(await co.Browser.PostFormAsync("/Manufacturing/Machines/Create", Browser.Form(
            ("MachineName", "Press"), ("MachineType", "Press"), ("IsActive", "true"))));
        var id = await app.ScalarAsync<long>("SELECT MachineId FROM Machines WHERE CompanyId = @Id", new { co.Id });

        await AssertRedirectAsync(await co.Browser.PostFormAsync($"/Manufacturing/Machines/Edit/{id}", Browser.Form(
            ("MachineId", id.ToString()), ("MachineName", "Press"), ("MachineType", "Hydraulic"), ("Capacity", "12"), ("IsActive", "true"))));

        Assert.Equal("Hydraulic", await app.ScalarAsync<string>("SELECT MachineType FROM Machines WHERE MachineId = @id", new { id }));
        Assert.Contains("Press", await app.ScalarAsync<string>(
            "SELECT TOP 1 DetailsJson FROM AuditLogs WHERE CompanyId = @Id AND Action = 'UPDATE' ORDER BY CreatedAt DESC", new { co.Id }));
    }

    // ---------- BOMs ----------

    [Fact]
    public async Task A_BOM_is_created_with_its_components_and_a_second_version_is_accepted()
    {
        var co = await CompanyAsync();
        var bom = await BOMAsync(co);
        var second = await BOMAsync(co, "2.0");

        Assert.NotEqual(bom, second);
        Assert.Equal("2.0", await app.ScalarAsync<string>("SELECT BOMVersion FROM BOMs WHERE BOMId = @second", new { second }));
        Assert.Equal(1, await app.ScalarAsync<int>("SELECT COUNT(*) FROM BOMItems WHERE BOMId = @bom", new { bom }));
        var list = await co.Browser.GetPageAsync("/Manufacturing/BillOfMaterials/Index?Search=Chair");
        Assert.Contains("BOM-", list);
        Assert.Contains("2.0", list);
    }

    [Fact]
    public async Task A_BOM_is_edited()
    {
        var co = await CompanyAsync();
        var bom = await BOMAsync(co);
        Assert.Contains("Oak Plank", await co.Browser.GetPageAsync($"/Manufacturing/BillOfMaterials/Edit?id={bom}"));
        var code = await app.ScalarAsync<string>("SELECT BOMCode FROM BOMs WHERE BOMId = @bom", new { bom });

        await AssertRedirectAsync(await co.Browser.PostFormAsync($"/Manufacturing/BillOfMaterials/Edit?id={bom}", Browser.Form(
            ("BOMId", bom.ToString()), ("BOMCode", code!), ("BOMVersion", "1.1"), ("ProductItemId", co.Product.ToString()),
            ("EffectiveFrom", Today), ("Description", "Revised"), ("IsActive", "true"),
            ("Components[0].ComponentItemId", co.Component.ToString()), ("Components[0].Quantity", "6"),
            ("Components[0].UOM", "EA"), ("Components[0].ScrapPercent", "5"))));

        Assert.Equal("1.1", await app.ScalarAsync<string>("SELECT BOMVersion FROM BOMs WHERE BOMId = @bom", new { bom }));
        Assert.Equal(6m, await app.ScalarAsync<decimal>("SELECT Quantity FROM BOMItems WHERE BOMId = @bom", new { bom }));
    }

    private async Task<long> PlanAsync(Company co, long bom, string status = "Released", string qty = "10")
    {
        await AssertRedirectAsync(await co.Browser.PostFormAsync("/Manufacturing/ProductionPlanning/Create", Browser.Form(
            ("ProductItemId", co.Product.ToString()), ("BOMId", bom.ToString()), ("PlanDate", Today), ("PlannedQuantity", qty),
            ("UOM", "EA"), ("Status", status), ("Description", "Chairs"), ("IsActive", "true"))));
        return await app.ScalarAsync<long>("SELECT MAX(ProductionPlanId) FROM ProductionPlans WHERE CompanyId = @Id", new { co.Id });
    }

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
        var boms = JsonDocument.Parse(await co.Browser.GetPageAsync(
            $"/Manufacturing/ProductionPlanning/Create?handler=BOMs&productItemId={co.Product}")).RootElement;
        Assert.Equal(bom, boms.GetProperty("boms")[0].GetProperty("id").GetInt64());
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
        var plan = await PlanAsync(co, bom, qty: "12");
        var order = await ProductionOrderAsync(co, plan);

        Assert.Equal(12m, await app.ScalarAsync<decimal>("SELECT PlannedQuantity FROM ProductionOrders WHERE ProductionOrderId = @order", new { order }));
        Assert.Equal(co.Product, await app.ScalarAsync<long>("SELECT ProductItemId FROM ProductionOrders WHERE ProductionOrderId = @order", new { order }));
        var list = await co.Browser.GetPageAsync("/Manufacturing/ProductionOrders/Index");
        Assert.Contains("PO-", list);
        Assert.Contains("Chair", list);
    }

    [Fact]
    public async Task A_work_order_is_created_for_a_production_order_and_listed()
    {
        var co = await CompanyAsync();
        var (_, _, order, wo) = await ChainAsync(co);

        Assert.Equal(order, await app.ScalarAsync<long>("SELECT ProductionOrderId FROM WorkOrders WHERE WorkOrderId = @wo", new { wo }));
        Assert.Equal("MEDIUM", await app.ScalarAsync<string>("SELECT Priority FROM WorkOrders WHERE WorkOrderId = @wo", new { wo }));
        var list = await co.Browser.GetPageAsync("/Manufacturing/WorkOrders/Index?search=Assembly");
        Assert.Contains("WO-", list);
        Assert.Contains("Assembly", list);
    }
}
