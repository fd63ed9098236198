/*
 * Exercises the restaurant module end to end by posting forms from a signed-in operator's browser
 * and then reading the database with scalar SQL queries to check what the pages wrote. Every test
 * starts from DinerAsync, and the helpers are layered so that one state is reached by repeating
 * the same posts in the same order: DineInAsync, then ReadyDineInAsync, then PaidDineInAsync for
 * tables, and TakeAwayAsync, then PaidTakeAwayAsync for counter orders. StatusAsync joins a
 * ticket's header status and dining-order status into one "HEADER/ORDER" string, so one assertion
 * checks both rows together. Whether a chef exists when an order is sent decides whether it cooks
 * or waits, so the point at which ChefAsync is called is part of each kitchen test.
 */
using System.Net;
using static TalriVan.Tests.Browser;

namespace TalriVan.Tests;

/// <summary>Restaurant: tables and floor plan, dine-in billing, kitchen, take-away, delivery,
/// payment, orders and reports, tried as an operator of a RESTAURANT company.</summary>
[Collection("app")]
public class RestaurantTests(AppFactory app)
{
    private sealed record Diner(Browser Browser, Accounts.Account Account, long TableId, long ItemId)
    {
        /// <summary>
        /// Already has a query string, which is why BillingAsync appends the handler with '&amp;'
        /// rather than '?'.
        /// </summary>
        public string Billing => $"/Restaurant/POSBilling?tableId={TableId}";
    }

    /// <summary>An operator of a restaurant company on the free trial (the item page checks it) with
    /// table T1 (4 seats) and one item at 10.00 with 10% tax, each made on its page, and the
    /// 'Walk-in Customer' that ticket invoices are made out to.</summary>
    private async Task<Diner> DinerAsync()
    {
        // Creates the company user for the restaurant type. The second call puts that company on
        // the trial.
        var (browser, account) = await Accounts.OperatorAsync(app, "RESTAURANT");
        await Accounts.SubscribeTrialAsync(app, browser, "RESTAURANT");
        await browser.PostFormAsync("/RestaurantTables/Create", Form(("Input.TableNumber", "T1"), ("Input.Capacity", "4"),
            ("Input.Status", "Available"), ("Input.IsActive", "true")));
        // The table's id is read back by number within the company, because the create post's
        // response is not used for it and every test's company has its own 'T1'.
        var tableId = await app.ScalarAsync<long>("SELECT TableId FROM RestaurantTables WHERE CompanyId = @CompanyId AND TableNumber = 'T1'", account);
        var created = await browser.PostFormAsync("/Items/Create", Form(("ItemName", "Chicken Rice"), ("DefaultPrice", "10"), ("TaxPercent", "10"),
            ("DiscountPercent", "0"), ("ItemType", "PRODUCT"), ("UnitOfMeasure", "EA"), ("Barcode", ""), ("CategoryId", ""), ("Description", "")));
        // Checking the redirect here makes a refused item form fail the setup at this point rather
        // than later at the ItemId lookup. One unit costs 10.00 plus 10% tax, which is 11.00, and
        // the totals asserted in the tests below are built from that.
        Assert.Equal("/Items", created.Headers.Location!.OriginalString);
        var itemId = await app.ScalarAsync<long>("SELECT ItemId FROM Items WHERE CompanyId = @CompanyId AND ItemName = 'Chicken Rice'", account);
        // Inserted straight into the table rather than through a page, under the fixed code
        // 'CUS-W'.
        await app.ExecuteAsync(@"INSERT INTO Customers (CompanyId, CustomerCode, CustomerName, Country, Currency)
VALUES (@CompanyId, 'CUS-W', 'Walk-in Customer', 'SG', 'SGD')", new { account.CompanyId });
        return new Diner(browser, account, tableId, itemId);
    }

    /// <summary>
    /// Inserts an active CHEF user and returns its new id from SCOPE_IDENTITY in the same batch. A
    /// fresh Guid gives each chef a distinct email. The kitchen tests call this before or after
    /// sending an order to control whether a free chef exists at that moment.
    /// </summary>
    private async Task<long> ChefAsync(Diner d, string name) => await app.ScalarAsync<long>(
        @"INSERT INTO Users (CompanyId, FullName, Email, Status, Role) VALUES (@CompanyId, @name, @email, 'ACTIVE', 'CHEF');
SELECT CAST(SCOPE_IDENTITY() AS BIGINT)", new { d.Account.CompanyId, name, email = $"{Guid.NewGuid():N}@chef.example" });

    /// <summary>
    /// TableId always goes first and the caller's fields are spread after it. The handler name only
    /// appears in the query string of the last argument.
    /// </summary>
    private Task<HttpResponseMessage> BillingAsync(Diner d, string handler, params (string Key, string Value)[] fields) =>
        d.Browser.PostFormAsync(d.Billing, Form([("TableId", d.TableId.ToString()), .. fields]), $"{d.Billing}&handler={handler}");

    /// <summary>Starts a dine-in order for 2 on the table and adds the item once; returns the ticket.</summary>
    private async Task<long> DineInAsync(Diner d)
    {
        // An empty WaiterId leaves the order without a waiter. That is why the waiter report lists
        // these sales as "Unassigned".
        await BillingAsync(d, "StartOrder", ("InputGuestCount", "2"), ("WaiterId", ""));
        await BillingAsync(d, "AddItem", ("ItemId", d.ItemId.ToString()));
        // The lookup by table expects one ticket per table. That holds in the fresh company each
        // test makes, unless a test creates a second ticket on the same table.
        return await app.ScalarAsync<long>("SELECT POSId FROM POSHeaders WHERE CompanyId = @CompanyId AND TableId = @TableId", new { d.Account.CompanyId, d.TableId });
    }

    /// <summary>
    /// The inner join means a ticket gets a status string only when it has a POSDiningOrders row.
    /// Take-away tickets are checked here too, so they carry such a row as well. For example, a
    /// paid dine-in order reads "PAID/CLOSED".
    /// </summary>
    private Task<string?> StatusAsync(long posId) => app.ScalarAsync<string>(
        "SELECT PH.Status + '/' + DO.OrderStatus FROM POSHeaders PH JOIN POSDiningOrders DO ON DO.POSId = PH.POSId WHERE PH.POSId = @posId", new { posId });

    private Task<string?> TableStatusAsync(Diner d) =>
        app.ScalarAsync<string>("SELECT Status FROM RestaurantTables WHERE TableId = @TableId", d);

    /// <summary>A dine-in order sent to the kitchen, cooked and made ready by a chef.</summary>
    private async Task<long> ReadyDineInAsync(Diner d)
    {
        var posId = await DineInAsync(d);
        // The chef is added after the order is built but before it is sent. The send then assigns
        // this free chef and moves the order to COOKING instead of leaving it waiting in KITCHEN.
        await ChefAsync(d, "Chef Ready");
        await BillingAsync(d, "SendToKitchen");
        // Ready is posted to the kitchen page with the ticket id alone; the table is not involved
        // in this step.
        await d.Browser.PostFormAsync("/Restaurant/Kitchen", Form(("posId", posId.ToString())), "/Restaurant/Kitchen?handler=Ready");
        // Fails early if the kitchen steps did not land, so later steps never run on an order in
        // the wrong state.
        Assert.Equal("READY/READY", await StatusAsync(posId));
        return posId;
    }

    /// <summary>Pays a ticket in cash (method 1) with the exact amount.</summary>
    private async Task<HttpResponseMessage> PayAsync(Diner d, long posId)
    {
        var url = $"/Restaurant/Payment?posId={posId}";
        // The number and total are read from the database so the post matches the ticket exactly.
        // AmountReceived equals GrandTotal, 11.00 for one item, so no change is due.
        var number = await app.ScalarAsync<string>("SELECT POSNumber FROM POSHeaders WHERE POSId = @posId", new { posId });
        var total = await app.ScalarAsync<decimal>("SELECT GrandTotal FROM POSHeaders WHERE POSId = @posId", new { posId });
        // Method 1 is the one the payment summary report later shows as "Cash". The invariant
        // culture keeps the decimal point a dot whatever culture the test host runs in.
        var response = await d.Browser.PostFormAsync(url, Form(("POSId", posId.ToString()), ("POSNumber", number!), ("PaymentMethodId", "1"),
            ("AmountReceived", total.ToString(System.Globalization.CultureInfo.InvariantCulture))));
        // The page body is the failure message, so a re-rendered payment form with its validation
        // text shows up when the redirect does not happen.
        Assert.True(response.StatusCode == HttpStatusCode.Redirect, await response.Content.ReadAsStringAsync());
        return response;
    }

    /// <summary>A dine-in order served and paid.</summary>
    private async Task<long> PaidDineInAsync(Diner d)
    {
        var posId = await ReadyDineInAsync(d);
        // Serve comes before payment. The other payment paths are only taken with a served dine-in
        // order or with take-away and delivery tickets.
        await BillingAsync(d, "Serve");
        // A successful payment of a dine-in ticket redirects to the invoice list.
        Assert.Equal("/Invoices", (await PayAsync(d, posId)).Headers.Location!.OriginalString);
        return posId;
    }

    // ---- RestaurantTables ----

    [Fact]
    public async Task Restaurant_tables_are_listed_and_searched()
    {
        var d = await DinerAsync();
        // A second table, B7, is added next to the T1 that setup made, so the search has something
        // to leave out.
        await d.Browser.PostFormAsync("/RestaurantTables/Create", Form(("Input.TableNumber", "B7"), ("Input.Capacity", "2"), ("Input.Status", "Available"), ("Input.IsActive", "true")));
        var page = await d.Browser.GetPageAsync("/RestaurantTables?Search=B7");
        Assert.Contains("B7", page);
        // Matching ">T1<" checks for the table number as cell text. A bare "T1" could also match
        // other markup on the page.
        Assert.DoesNotContain(">T1<", page);
    }

    [Fact]
    public async Task A_table_is_created()
    {
        var d = await DinerAsync();
        var response = await d.Browser.PostFormAsync("/RestaurantTables/Create", Form(("Input.TableNumber", "P2"), ("Input.Capacity", "6"),
            ("Input.Status", "Available"), ("Input.IsActive", "true")));
        // The success message only appears on the page reached by following the redirect, not in
        // the post response.
        Assert.Contains("Restaurant Table created successfully.", await d.Browser.FollowAsync(response));
        Assert.Equal(6, await app.ScalarAsync<int>("SELECT Capacity FROM RestaurantTables WHERE CompanyId = @CompanyId AND TableNumber = 'P2'", d.Account));
    }

    [Fact]
    public async Task A_table_number_that_is_taken_or_not_alphanumeric_is_refused()
    {
        var d = await DinerAsync();
        // T1 already exists from DinerAsync, so this number is a duplicate within the company.
        var taken = await d.Browser.PostFormAsync("/RestaurantTables/Create", Form(("Input.TableNumber", "T1"), ("Input.Capacity", "2"), ("Input.Status", "Available"), ("Input.IsActive", "true")));
        Assert.Contains("Table Number already exists.", await taken.Content.ReadAsStringAsync());
        // "A 1" contains a space, which the table form refuses as not letters and numbers only.
        var spaced = await d.Browser.PostFormAsync("/RestaurantTables/Create", Form(("Input.TableNumber", "A 1"), ("Input.Capacity", "2"), ("Input.Status", "Available"), ("Input.IsActive", "true")));
        Assert.Contains("letters and numbers only", await spaced.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_table_is_edited_including_its_number()
    {
        var d = await DinerAsync();
        var edit = $"/RestaurantTables/Edit?id={d.TableId}";
        // The form carries Input.TableId along with the new values. The number, capacity and
        // status all change in one post.
        var response = await d.Browser.PostFormAsync(edit, Form(("Input.TableId", d.TableId.ToString()), ("Input.TableNumber", "T9"),
            ("Input.Capacity", "8"), ("Input.Status", "Reserved"), ("Input.IsActive", "true")));
        Assert.Contains("Restaurant Table updated successfully.", await d.Browser.FollowAsync(response));
        // Number, capacity and status are joined into one string so a single query checks all
        // three edits.
        Assert.Equal("T9|8|Reserved", await app.ScalarAsync<string>(
            "SELECT TableNumber + '|' + CAST(Capacity AS NVARCHAR(10)) + '|' + Status FROM RestaurantTables WHERE TableId = @TableId", d));
    }

    // ---- Floor, billing ----

    [Fact]
    public async Task The_dashboard_shows_today_sales()
    {
        var d = await DinerAsync();
        // One paid item, 10.00 plus 10% tax, makes today's sales 11.00.
        await PaidDineInAsync(d);
        var page = await d.Browser.GetPageAsync("/Restaurant/Dashboard");
        Assert.Contains("Restaurant Dashboard", page);
        Assert.Contains("11.00", page);
    }

    [Fact]
    public async Task The_floor_plan_shows_a_table_with_its_open_order()
    {
        var d = await DinerAsync();
        await DineInAsync(d);
        var page = await d.Browser.GetPageAsync("/Restaurant/Tables");
        Assert.Contains("Table T1", page);
        // The "2 guests" comes from the guest count that DineInAsync starts the order with.
        Assert.Contains("OPEN · 2 guests", page);
        Assert.Contains($"/Restaurant/POSBilling?tableId={d.TableId}", page);
    }

    [Fact]
    public async Task The_billing_screen_opens_for_a_table_and_an_unknown_table_goes_back_to_the_floor()
    {
        var d = await DinerAsync();
        var page = await d.Browser.GetPageAsync(d.Billing);
        Assert.Contains("Table T1", page);
        Assert.Contains("Start order", page);
        // The raw client response is used so its Location header can be read. An unknown table id
        // sends the user back to the floor plan.
        var unknown = await d.Browser.Client.GetAsync("/Restaurant/POSBilling?tableId=999999");
        Assert.Equal("/Restaurant/Tables", unknown.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task A_dine_in_order_is_started_and_the_table_occupied()
    {
        var d = await DinerAsync();
        // Three guests fit the table's four seats.
        var response = await BillingAsync(d, "StartOrder", ("InputGuestCount", "3"), ("WaiterId", ""));
        var page = await d.Browser.FollowAsync(response);
        // The item name shows even though nothing is ordered yet. It appears as a menu entry on
        // the billing screen.
        Assert.Contains("Chicken Rice", page);
        // The table shows Occupied as soon as the order starts, before any item is added.
        Assert.Equal("OPEN/OPEN", await StatusAsync(await app.ScalarAsync<long>("SELECT POSId FROM POSHeaders WHERE TableId = @TableId", d)));
        Assert.Equal("Occupied", await TableStatusAsync(d));
    }

    [Fact]
    public async Task More_guests_than_seats_are_refused()
    {
        var d = await DinerAsync();
        // Five guests exceed the table's capacity of 4.
        var page = await d.Browser.FollowAsync(await BillingAsync(d, "StartOrder", ("InputGuestCount", "5"), ("WaiterId", "")));
        Assert.Contains("Guest Count cannot exceed table capacity (4).", page);
        // No header exists for the table, so the refusal happens before any ticket row is written.
        Assert.Equal(0, await app.ScalarAsync<int>("SELECT COUNT(*) FROM POSHeaders WHERE TableId = @TableId", d));
    }

    [Fact]
    public async Task The_guest_count_is_changed()
    {
        var d = await DinerAsync();
        var posId = await DineInAsync(d);
        // Four equals the capacity, so the new count is accepted.
        await BillingAsync(d, "UpdateGuestCount", ("NewGuestCount", "4"));
        Assert.Equal(4, await app.ScalarAsync<int>("SELECT GuestCount FROM POSDiningOrders WHERE POSId = @posId", new { posId }));
    }

    [Fact]
    public async Task Items_are_added_and_line_quantities_changed_with_the_totals()
    {
        var d = await DinerAsync();
        var posId = await DineInAsync(d);
        // Adding the same item again raises the quantity on the existing line to 2. The single
        // POSLineId read next depends on there being one line.
        await BillingAsync(d, "AddItem", ("ItemId", d.ItemId.ToString()));
        var lineId = await app.ScalarAsync<long>("SELECT POSLineId FROM POSLines WHERE POSId = @posId", new { posId });
        // Worked example: 2 becomes 3 with the increase, then 2 again with the decrease. The total
        // is 2 × 10.00 × 1.10 = 22.00.
        await BillingAsync(d, "IncreaseQty", ("posLineId", lineId.ToString()));
        await BillingAsync(d, "DecreaseQty", ("posLineId", lineId.ToString()));
        Assert.Equal(2m, await app.ScalarAsync<decimal>("SELECT Qty FROM POSLines WHERE POSLineId = @lineId", new { lineId }));
        Assert.Equal(22m, await app.ScalarAsync<decimal>("SELECT GrandTotal FROM POSHeaders WHERE POSId = @posId", new { posId }));
        // Two more decreases take the quantity from 2 to 0. At zero the line is removed, not kept
        // with quantity 0.
        await BillingAsync(d, "DecreaseQty", ("posLineId", lineId.ToString()));
        await BillingAsync(d, "DecreaseQty", ("posLineId", lineId.ToString()));
        Assert.Equal(0, await app.ScalarAsync<int>("SELECT COUNT(*) FROM POSLines WHERE POSId = @posId", new { posId }));
    }

    [Fact]
    public async Task An_order_is_held_and_resumed()
    {
        var d = await DinerAsync();
        var posId = await DineInAsync(d);
        // Holding sends the user back to the floor plan. Both the ticket and its dining order go
        // to HOLD.
        var held = await BillingAsync(d, "HoldOrder");
        Assert.Equal("/Restaurant/Tables", held.Headers.Location!.OriginalString);
        Assert.Equal("HOLD/HOLD", await StatusAsync(posId));
        Assert.Equal("Hold", await TableStatusAsync(d));
        // Starting an order on a held table resumes the same ticket: the same posId returns to
        // OPEN rather than a new header being made.
        await BillingAsync(d, "StartOrder", ("InputGuestCount", "2"), ("WaiterId", ""));
        Assert.Equal("OPEN/OPEN", await StatusAsync(posId));
    }

    [Fact]
    public async Task Sending_to_the_kitchen_assigns_a_free_chef()
    {
        var d = await DinerAsync();
        var posId = await DineInAsync(d);
        // The chef exists before the send, so the send assigns this chef directly.
        var chef = await ChefAsync(d, "Chef One");
        var sent = await BillingAsync(d, "SendToKitchen");
        // A successful send redirects to the order list, not back to the billing screen.
        Assert.Equal("/Restaurant/Orders", sent.Headers.Location!.OriginalString);
        Assert.Equal("COOKING/COOKING", await StatusAsync(posId));
        Assert.Equal(chef, await app.ScalarAsync<long>("SELECT ChefUserId FROM POSDiningOrders WHERE POSId = @posId", new { posId }));
    }

    [Fact]
    public async Task Without_a_free_chef_the_order_waits_in_the_kitchen()
    {
        var d = await DinerAsync();
        var posId = await DineInAsync(d);
        // No chef exists in this company, so the order is accepted but left waiting with status
        // KITCHEN.
        var page = await d.Browser.FollowAsync(await BillingAsync(d, "SendToKitchen"));
        Assert.Contains("All chefs are currently busy.", page);
        Assert.Equal("KITCHEN/KITCHEN", await StatusAsync(posId));
    }

    [Fact]
    public async Task An_empty_order_is_not_sent_to_the_kitchen()
    {
        var d = await DinerAsync();
        // The order is started but no item is added, so the send is refused.
        await BillingAsync(d, "StartOrder", ("InputGuestCount", "2"), ("WaiterId", ""));
        var page = await d.Browser.FollowAsync(await BillingAsync(d, "SendToKitchen"));
        Assert.Contains("Please add at least one item before sending the order to kitchen.", page);
    }

    [Fact]
    public async Task A_ready_order_is_marked_served()
    {
        var d = await DinerAsync();
        var posId = await ReadyDineInAsync(d);
        await BillingAsync(d, "Serve");
        Assert.Equal("SERVED/SERVED", await StatusAsync(posId));
    }

    [Fact]
    public async Task A_served_order_goes_to_payment()
    {
        var d = await DinerAsync();
        var posId = await ReadyDineInAsync(d);
        await BillingAsync(d, "Serve");
        // Checkout on a served order redirects to the payment page for that ticket, and that page
        // lists its lines.
        var response = await BillingAsync(d, "Checkout");
        Assert.Equal($"/Restaurant/Payment?posId={posId}", response.Headers.Location!.OriginalString);
        Assert.Contains("Chicken Rice", await d.Browser.FollowAsync(response));
    }

    [Fact]
    public async Task An_order_is_cancelled_and_the_table_freed()
    {
        var d = await DinerAsync();
        var posId = await DineInAsync(d);
        // An empty reason is accepted while the order is still OPEN, and cancelling frees the
        // table.
        var response = await BillingAsync(d, "CancelOrder", ("CancellationReason", ""));
        Assert.Equal("/Restaurant/Tables", response.Headers.Location!.OriginalString);
        Assert.Equal("CANCELLED/CANCELLED", await StatusAsync(posId));
        Assert.Equal("Available", await TableStatusAsync(d));
    }

    [Fact]
    public async Task An_order_in_the_kitchen_needs_a_reason_to_be_cancelled()
    {
        var d = await DinerAsync();
        var posId = await DineInAsync(d);
        // With no chef the order waits in KITCHEN. From there an empty reason is refused and a
        // non-empty one is accepted.
        await BillingAsync(d, "SendToKitchen");
        var page = await d.Browser.FollowAsync(await BillingAsync(d, "CancelOrder", ("CancellationReason", "")));
        Assert.Contains("Cancellation reason is required for this order.", page);
        await BillingAsync(d, "CancelOrder", ("CancellationReason", "Guest left"));
        Assert.Equal("CANCELLED/CANCELLED", await StatusAsync(posId));
    }

    // ---- Kitchen ----

    [Fact]
    public async Task The_kitchen_display_lists_orders_with_their_items()
    {
        var d = await DinerAsync();
        await DineInAsync(d);
        // No chef exists, so the order waits in the kitchen and the display offers "Start cooking"
        // for it.
        await BillingAsync(d, "SendToKitchen");
        var page = await d.Browser.GetPageAsync("/Restaurant/Kitchen");
        Assert.Contains("Chicken Rice", page);
        Assert.Contains("Start cooking", page);
    }

    [Fact]
    public async Task Starting_to_cook_moves_the_order_and_its_ticket()
    {
        var d = await DinerAsync();
        var posId = await DineInAsync(d);
        await BillingAsync(d, "SendToKitchen");
        // The chef is added only after the send, so the order is waiting. Starting to cook then
        // assigns this chef by name.
        await ChefAsync(d, "Chef Two");
        var response = await d.Browser.PostFormAsync("/Restaurant/Kitchen", Form(("posId", posId.ToString())), "/Restaurant/Kitchen?handler=StartCooking");
        Assert.Contains("Order assigned to Chef Two and cooking started.", await d.Browser.FollowAsync(response));
        Assert.Equal("COOKING/COOKING", await StatusAsync(posId));
    }

    [Fact]
    public async Task A_ready_order_passes_its_chef_to_the_next_waiting_order()
    {
        var d = await DinerAsync();
        var first = await DineInAsync(d);
        var chef = await ChefAsync(d, "Chef Solo");
        // The only chef takes the first order, so that chef is busy from here on.
        await BillingAsync(d, "SendToKitchen");
        // A second table's order waits: the only chef is busy.
        await d.Browser.PostFormAsync("/RestaurantTables/Create", Form(("Input.TableNumber", "T2"), ("Input.Capacity", "4"), ("Input.Status", "Available"), ("Input.IsActive", "true")));
        // Reuses the same browser and account with the second table's id, so the billing helpers
        // work on T2.
        var second = d with { TableId = await app.ScalarAsync<long>("SELECT TableId FROM RestaurantTables WHERE CompanyId = @CompanyId AND TableNumber = 'T2'", d.Account) };
        var secondPos = await DineInAsync(second);
        await BillingAsync(second, "SendToKitchen");
        Assert.Equal("KITCHEN/KITCHEN", await StatusAsync(secondPos));

        // Marking the first order ready frees the chef. The assertions below show the chef handed
        // straight to the waiting order.
        await d.Browser.PostFormAsync("/Restaurant/Kitchen", Form(("posId", first.ToString())), "/Restaurant/Kitchen?handler=Ready");
        Assert.Equal("READY/READY", await StatusAsync(first));
        Assert.Equal("COOKING", await app.ScalarAsync<string>("SELECT OrderStatus FROM POSDiningOrders WHERE POSId = @secondPos", new { secondPos }));
        Assert.Equal(chef, await app.ScalarAsync<long>("SELECT ChefUserId FROM POSDiningOrders WHERE POSId = @secondPos", new { secondPos }));
    }

    [Fact]
    public async Task A_ready_take_away_order_is_collected()
    {
        var d = await DinerAsync();
        // The take-away order is paid before any chef exists, so it waits; the chef added next is
        // free for StartCooking.
        var posId = await PaidTakeAwayAsync(d);
        await ChefAsync(d, "Chef Three");
        await d.Browser.PostFormAsync("/Restaurant/Kitchen", Form(("posId", posId.ToString())), "/Restaurant/Kitchen?handler=StartCooking");
        await d.Browser.PostFormAsync("/Restaurant/Kitchen", Form(("posId", posId.ToString())), "/Restaurant/Kitchen?handler=Ready");
        // A ready take-away order shows a "Collected" action on the kitchen display. Posting
        // Collect completes both the header and the dining order.
        Assert.Contains("Collected", await d.Browser.GetPageAsync("/Restaurant/Kitchen"));
        await d.Browser.PostFormAsync("/Restaurant/Kitchen", Form(("posId", posId.ToString())), "/Restaurant/Kitchen?handler=Collect");
        Assert.Equal("COMPLETED/COMPLETED", await StatusAsync(posId));
    }

    // ---- Take-away and delivery ----

    private async Task<long> TakeAwayAsync(Diner d)
    {
        // Two AddItem posts of the same item give a quantity of 2, a total of 22.00.
        await d.Browser.PostFormAsync("/Restaurant/TakeAway", Form(("itemId", d.ItemId.ToString())), "/Restaurant/TakeAway?handler=AddItem");
        await d.Browser.PostFormAsync("/Restaurant/TakeAway", Form(("itemId", d.ItemId.ToString())), "/Restaurant/TakeAway?handler=AddItem");
        // No table is involved. The ticket is found by order type, which expects one take-away
        // ticket in the company.
        return await app.ScalarAsync<long>("SELECT POSId FROM POSHeaders WHERE CompanyId = @CompanyId AND OrderType = 'TAKEAWAY'", d.Account);
    }

    private async Task<long> PaidTakeAwayAsync(Diner d)
    {
        // Take-away is paid straight from the counter, without the serve step that dine-in needs.
        var posId = await TakeAwayAsync(d);
        Assert.Equal("/Invoices", (await PayAsync(d, posId)).Headers.Location!.OriginalString);
        return posId;
    }

    [Fact]
    public async Task A_take_away_order_is_built()
    {
        var d = await DinerAsync();
        var posId = await TakeAwayAsync(d);
        // Worked example: the quantity goes from 2 to 1, so the total drops from 22.00 to 11.00.
        await d.Browser.PostFormAsync("/Restaurant/TakeAway", Form(("itemId", d.ItemId.ToString())), "/Restaurant/TakeAway?handler=DecreaseItem");
        var page = await d.Browser.GetPageAsync("/Restaurant/TakeAway");
        Assert.Contains("Chicken Rice", page);
        Assert.Equal(11m, await app.ScalarAsync<decimal>("SELECT GrandTotal FROM POSHeaders WHERE POSId = @posId", new { posId }));
        // Deleting removes the line outright, whatever its quantity.
        await d.Browser.PostFormAsync("/Restaurant/TakeAway", Form(("itemId", d.ItemId.ToString())), "/Restaurant/TakeAway?handler=DeleteItem");
        Assert.Equal(0, await app.ScalarAsync<int>("SELECT COUNT(*) FROM POSLines WHERE POSId = @posId", new { posId }));
    }

    [Fact]
    public async Task A_take_away_order_is_checked_out_to_payment()
    {
        var d = await DinerAsync();
        var posId = await TakeAwayAsync(d);
        // An eight-digit phone passes and checkout redirects to payment for the take-away ticket.
        var response = await d.Browser.PostFormAsync("/Restaurant/TakeAway", Form(("Phone", "91234567")), "/Restaurant/TakeAway?handler=Checkout");
        Assert.Equal($"/Restaurant/Payment?posId={posId}", response.Headers.Location!.OriginalString);
        // "12ab" has only two digits and contains letters, so it is refused with the 6 to 15 digit
        // message.
        var bad = await d.Browser.PostFormAsync("/Restaurant/TakeAway", Form(("Phone", "12ab")), "/Restaurant/TakeAway?handler=Checkout");
        Assert.Contains("Phone Number must contain 6 to 15 digits", await bad.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_take_away_phone_stays_with_its_order_after_checkout()
    {
        var d = await DinerAsync();
        await TakeAwayAsync(d);
        await d.Browser.PostFormAsync("/Restaurant/TakeAway", Form(("Phone", "91234567")), "/Restaurant/TakeAway?handler=Checkout");
        // After checkout the take-away page still shows the entered phone in its input.
        Assert.Contains("value=\"91234567\"", await d.Browser.GetPageAsync("/Restaurant/TakeAway"));
    }

    /// <summary>
    /// Shared delivery fields for AddItem: a fee of 5 and a discount of 2. The Checkout posts below
    /// use the capitalised field names instead.
    /// </summary>
    private static readonly (string, string)[] Customer = [("customerName", "Ann Lee"), ("phone", "91234567"), ("address", "1 Bay Road"), ("deliveryFee", "5"), ("discountAmount", "2")];

    [Fact]
    public async Task A_delivery_order_is_built_with_fee_and_discount()
    {
        var d = await DinerAsync();
        // The customer details travel with AddItem, so the first item creates the delivery ticket
        // with its fee and discount.
        await d.Browser.PostFormAsync("/Restaurant/Delivery", Form([("itemId", d.ItemId.ToString()), .. Customer]), "/Restaurant/Delivery?handler=AddItem");
        var posId = await app.ScalarAsync<long>("SELECT POSId FROM POSHeaders WHERE CompanyId = @CompanyId AND OrderType = 'DELIVERY'", d.Account);
        // Worked example: 11.00 for the item plus the 5.00 fee minus the 2.00 discount gives
        // 14.00. The three values are joined into one string so one query checks all of them.
        Assert.Equal("5.00|2.00|14.00", await app.ScalarAsync<string>(
            "SELECT CAST(DeliveryFee AS NVARCHAR(20)) + '|' + CAST(DiscountAmount AS NVARCHAR(20)) + '|' + CAST(GrandTotal AS NVARCHAR(20)) FROM POSHeaders WHERE POSId = @posId", new { posId }));
        var page = await d.Browser.GetPageAsync("/Restaurant/Delivery");
        Assert.Contains("Ann Lee", page);
        Assert.Contains("Chicken Rice", page);
    }

    [Fact]
    public async Task A_delivery_order_is_checked_out_to_payment_and_needs_a_customer()
    {
        var d = await DinerAsync();
        await d.Browser.PostFormAsync("/Restaurant/Delivery", Form([("itemId", d.ItemId.ToString()), .. Customer]), "/Restaurant/Delivery?handler=AddItem");
        var posId = await app.ScalarAsync<long>("SELECT POSId FROM POSHeaders WHERE CompanyId = @CompanyId AND OrderType = 'DELIVERY'", d.Account);
        // An empty customer name is refused at checkout, and the response body carries the
        // message.
        var missing = await d.Browser.PostFormAsync("/Restaurant/Delivery", Form(("CustomerName", ""), ("Phone", ""), ("Address", ""), ("DeliveryFee", "5"), ("DiscountAmount", "0")),
            "/Restaurant/Delivery?handler=Checkout");
        Assert.Contains("Customer Name is required.", await missing.Content.ReadAsStringAsync());
        // Checkout takes a new fee of 6 and a discount of 1, giving 11.00 + 6.00 − 1.00 = 16.00.
        var response = await d.Browser.PostFormAsync("/Restaurant/Delivery", Form(("CustomerName", "Ann Lee"), ("Phone", "91234567"), ("Address", "1 Bay Road"),
            ("DeliveryFee", "6"), ("DiscountAmount", "1")), "/Restaurant/Delivery?handler=Checkout");
        Assert.Equal($"/Restaurant/Payment?posId={posId}", response.Headers.Location!.OriginalString);
        Assert.Equal(16m, await app.ScalarAsync<decimal>("SELECT GrandTotal FROM POSHeaders WHERE POSId = @posId", new { posId }));
    }

    [Fact]
    public async Task After_a_delivery_order_is_paid_the_next_one_is_a_new_order_that_goes_to_payment()
    {
        var d = await DinerAsync();
        await d.Browser.PostFormAsync("/Restaurant/Delivery", Form([("itemId", d.ItemId.ToString()), .. Customer]), "/Restaurant/Delivery?handler=AddItem");
        var paid = await app.ScalarAsync<long>("SELECT POSId FROM POSHeaders WHERE CompanyId = @CompanyId AND OrderType = 'DELIVERY'", d.Account);
        // After this payment, the next AddItem must start a new delivery ticket rather than add to
        // the paid one.
        await PayAsync(d, paid);
        await d.Browser.PostFormAsync("/Restaurant/Delivery", Form([("itemId", d.ItemId.ToString()), .. Customer]), "/Restaurant/Delivery?handler=AddItem");
        // MAX picks the newest delivery ticket, since two now exist in the company.
        var next = await app.ScalarAsync<long>("SELECT MAX(POSId) FROM POSHeaders WHERE CompanyId = @CompanyId AND OrderType = 'DELIVERY'", d.Account);
        Assert.NotEqual(paid, next);
        var response = await d.Browser.PostFormAsync("/Restaurant/Delivery", Form(("CustomerName", "Ann Lee"), ("Phone", "91234567"), ("Address", "1 Bay Road"),
            ("DeliveryFee", "5"), ("DiscountAmount", "2")), "/Restaurant/Delivery?handler=Checkout");
        // The null-conditional access turns a missing Location into a plain assertion failure
        // rather than an exception.
        Assert.Equal($"/Restaurant/Payment?posId={next}", response.Headers.Location?.OriginalString);
    }

    // ---- Payment ----

    [Fact]
    public async Task Payment_invoices_the_ticket_allocates_the_payment_and_closes_the_table()
    {
        var d = await DinerAsync();
        var posId = await PaidDineInAsync(d);
        // Payment sets the header to PAID and closes the dining order.
        Assert.Equal("PAID/CLOSED", await StatusAsync(posId));
        // Payment also frees the table.
        Assert.Equal("Available", await TableStatusAsync(d));
        // The invoice is linked to the ticket through POSId. The full 11.00 is allocated to it.
        var invoiceId = await app.ScalarAsync<long>("SELECT InvoiceId FROM InvoiceHeaders WHERE POSId = @posId", new { posId });
        Assert.Equal(11m, await app.ScalarAsync<decimal>("SELECT AllocatedAmount FROM CustomerPaymentAllocations WHERE InvoiceId = @invoiceId", new { invoiceId }));
        var number = await app.ScalarAsync<string>("SELECT POSNumber FROM POSHeaders WHERE POSId = @posId", new { posId });
        // The payment's reference number is the ticket's POSNumber.
        Assert.Equal(number, await app.ScalarAsync<string>(
            "SELECT CP.ReferenceNumber FROM CustomerPayments CP JOIN CustomerPaymentAllocations A ON A.CustomerPaymentId = CP.CustomerPaymentId WHERE A.InvoiceId = @invoiceId", new { invoiceId }));
    }

    [Fact]
    public async Task Paying_less_than_the_bill_is_refused_and_nothing_is_written()
    {
        var d = await DinerAsync();
        var posId = await ReadyDineInAsync(d);
        await BillingAsync(d, "Serve");
        // One is less than the 11.00 bill, so the payment is refused.
        var response = await d.Browser.PostFormAsync($"/Restaurant/Payment?posId={posId}", Form(("POSId", posId.ToString()), ("POSNumber", "x"),
            ("PaymentMethodId", "1"), ("AmountReceived", "1")));
        Assert.Contains("Amount received is less than bill amount.", await response.Content.ReadAsStringAsync());
        // After the refusal the order is still SERVED and no invoice exists for the ticket.
        Assert.Equal("SERVED/SERVED", await StatusAsync(posId));
        Assert.Equal(0, await app.ScalarAsync<int>("SELECT COUNT(*) FROM InvoiceHeaders WHERE POSId = @posId", new { posId }));
    }

    [Fact]
    public async Task A_paid_order_is_not_paid_a_second_time()
    {
        var d = await DinerAsync();
        var posId = await PaidDineInAsync(d);
        var number = await app.ScalarAsync<string>("SELECT POSNumber FROM POSHeaders WHERE POSId = @posId", new { posId });
        // A second payment of the full 11.00 on a ticket that is already paid.
        var again = await d.Browser.PostFormAsync($"/Restaurant/Payment?posId={posId}", Form(("POSId", posId.ToString()), ("POSNumber", number!),
            ("PaymentMethodId", "1"), ("AmountReceived", "11")));
        // No redirect means the second payment was not accepted. The allocation count stays at one
        // and the status is unchanged.
        Assert.NotEqual(HttpStatusCode.Redirect, again.StatusCode);
        Assert.Equal(1, await app.ScalarAsync<int>(
            "SELECT COUNT(*) FROM CustomerPaymentAllocations A JOIN InvoiceHeaders I ON I.InvoiceId = A.InvoiceId WHERE I.POSId = @posId", new { posId }));
        Assert.Equal("PAID/CLOSED", await StatusAsync(posId));
    }

    [Fact]
    public async Task A_paid_take_away_order_goes_to_the_kitchen()
    {
        var d = await DinerAsync();
        // The chef exists before payment, so paying for take-away sends the order to the kitchen
        // and it starts COOKING with this chef.
        var chef = await ChefAsync(d, "Chef Four");
        var posId = await PaidTakeAwayAsync(d);
        Assert.Equal("COOKING/COOKING", await StatusAsync(posId));
        Assert.Equal(chef, await app.ScalarAsync<long>("SELECT ChefUserId FROM POSDiningOrders WHERE POSId = @posId", new { posId }));
    }

    // ---- Orders ----

    [Fact]
    public async Task Orders_are_listed_and_searched()
    {
        var d = await DinerAsync();
        var posId = await DineInAsync(d);
        // A take-away ticket is made next to the dine-in one, so the search has a ticket to leave
        // out.
        await TakeAwayAsync(d);
        var number = await app.ScalarAsync<string>("SELECT POSNumber FROM POSHeaders WHERE POSId = @posId", new { posId });
        // Searching "DINEIN" lists the dine-in ticket's number and no TAKEAWAY entry.
        var page = await d.Browser.GetPageAsync("/Restaurant/Orders?Search=DINEIN");
        Assert.Contains(number!, page);
        Assert.DoesNotContain("TAKEAWAY", page);
    }

    [Fact]
    public async Task An_order_is_viewed_with_its_waiter_and_lines()
    {
        var d = await DinerAsync();
        // A WAITER user is inserted the same way ChefAsync inserts chefs.
        var waiter = await app.ScalarAsync<long>(@"INSERT INTO Users (CompanyId, FullName, Email, Status, Role) VALUES (@CompanyId, 'Wendy Waiter', @email, 'ACTIVE', 'WAITER');
SELECT CAST(SCOPE_IDENTITY() AS BIGINT)", new { d.Account.CompanyId, email = $"{Guid.NewGuid():N}@waiter.example" });
        // The waiter's id is passed when the order starts, so the details page can show the
        // waiter's name.
        await BillingAsync(d, "StartOrder", ("InputGuestCount", "2"), ("WaiterId", waiter.ToString()));
        await BillingAsync(d, "AddItem", ("ItemId", d.ItemId.ToString()));
        var posId = await app.ScalarAsync<long>("SELECT POSId FROM POSHeaders WHERE TableId = @TableId", d);
        var page = await d.Browser.GetPageAsync($"/Restaurant/Orders/Details?id={posId}");
        Assert.Contains("Wendy Waiter", page);
        Assert.Contains("Chicken Rice", page);
    }

    [Fact]
    public async Task An_order_is_sent_to_the_kitchen_and_served_from_its_details()
    {
        var d = await DinerAsync();
        var posId = await DineInAsync(d);
        var details = $"/Restaurant/Orders/Details?id={posId}";
        // No chef exists, so sending from the details page leaves the order waiting in KITCHEN and
        // redirects to the order list.
        var sent = await d.Browser.PostFormAsync(details, Form(("posId", posId.ToString())), $"{details}&handler=SendToKitchen");
        Assert.Equal("/Restaurant/Orders", sent.Headers.Location!.OriginalString);
        Assert.Equal("KITCHEN/KITCHEN", await StatusAsync(posId));
        // The dining order is set to READY directly in SQL, skipping the kitchen steps, so the
        // serve action can be tried from the details page.
        await app.ExecuteAsync("UPDATE POSDiningOrders SET OrderStatus = 'READY' WHERE POSId = @posId", new { posId });
        var served = await d.Browser.PostFormAsync(details, Form(("posId", posId.ToString())), $"{details}&handler=ServeFood");
        Assert.Contains("SERVED", await d.Browser.FollowAsync(served));
        Assert.Equal("SERVED/SERVED", await StatusAsync(posId));
    }

    [Fact]
    public async Task An_order_is_invoiced_from_its_details_once()
    {
        var d = await DinerAsync();
        var posId = await DineInAsync(d);
        var details = $"/Restaurant/Orders/Details?id={posId}";
        // Checkout from the details page makes an invoice for the ticket without any payment, then
        // redirects to that invoice's details.
        var first = await d.Browser.PostFormAsync(details, Form(("posId", posId.ToString())), $"{details}&handler=Checkout");
        Assert.True(first.StatusCode == HttpStatusCode.Redirect, await first.Content.ReadAsStringAsync());
        var invoiceId = await app.ScalarAsync<long>("SELECT InvoiceId FROM InvoiceHeaders WHERE POSId = @posId", new { posId });
        Assert.Equal($"/Invoices/Details?id={invoiceId}", first.Headers.Location!.OriginalString);
        // A second checkout points to the same invoice. The count below stays at one.
        var again = await d.Browser.PostFormAsync(details, Form(("posId", posId.ToString())), $"{details}&handler=Checkout");
        Assert.True(again.StatusCode == HttpStatusCode.Redirect, await again.Content.ReadAsStringAsync());
        Assert.Equal($"/Invoices/Details?id={invoiceId}", again.Headers.Location!.OriginalString);
        Assert.Equal(1, await app.ScalarAsync<int>("SELECT COUNT(*) FROM InvoiceHeaders WHERE POSId = @posId", new { posId }));
    }

    // ---- Reports ----

    /// <summary>A report over its default period: today in the company's time zone.</summary>
    private static Task<string> ReportAsync(Diner d, string report, string query = "") =>
        d.Browser.GetPageAsync($"/Restaurant/Reports/{report}{query}");

    [Fact]
    public async Task The_daily_sales_report_shows_a_paid_bill()
    {
        var d = await DinerAsync();
        await PaidDineInAsync(d);
        // The paid bill's 11.00 appears in a right-aligned cell of today's daily sales.
        Assert.Contains("<td class=\"text-end\">11.00</td>", await ReportAsync(d, "DailySales"));
    }

    [Fact]
    public async Task The_item_sales_report_shows_the_item()
    {
        var d = await DinerAsync();
        await PaidDineInAsync(d);
        // The search narrows the report to the item. 10.00 is the item's pre-tax amount for its
        // one unit.
        var page = await ReportAsync(d, "ItemSales", "?ItemSearch=Chicken");
        Assert.Contains("Chicken Rice", page);
        Assert.Contains("10.00", page);
    }

    [Fact]
    public async Task The_order_type_report_shows_dine_in()
    {
        var d = await DinerAsync();
        await PaidDineInAsync(d);
        // The dine-in sale appears with its 11.00 total.
        Assert.Contains("<td class=\"text-end\">11.00</td>", await ReportAsync(d, "OrderTypeSales"));
    }

    [Fact]
    public async Task The_tax_report_shows_the_tax()
    {
        var d = await DinerAsync();
        await PaidDineInAsync(d);
        // The tax is 10% of 10.00, that is 1.00.
        Assert.Contains("<td class=\"text-end\">1.00</td>", await ReportAsync(d, "Tax"));
    }

    [Fact]
    public async Task The_waiter_report_shows_unassigned_sales()
    {
        var d = await DinerAsync();
        await PaidDineInAsync(d);
        // The order was started with an empty WaiterId, so its 11.00 is listed under "Unassigned".
        var page = await ReportAsync(d, "WaiterSales");
        Assert.Contains("Unassigned", page);
        Assert.Contains("11.00", page);
    }

    [Fact]
    public async Task The_payment_method_report_shows_cash()
    {
        var d = await DinerAsync();
        await PaidDineInAsync(d);
        // The route is written with a lowercase 'p'. Payment method 1, used by PayAsync, is listed
        // as "Cash" with the 11.00 paid.
        var page = await ReportAsync(d, "paymentSummary");
        Assert.Contains("Cash", page);
        Assert.Contains("11.00", page);
    }
}
