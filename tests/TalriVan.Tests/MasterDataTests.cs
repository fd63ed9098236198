/*
 * Drives the master-data pages (customers, items, categories, suppliers, customer and bulk prices)
 * over HTTP as a logged-in operator, then checks each outcome twice: in the HTML or JSON the pages
 * return and directly in the database through app.ScalarAsync. Every test starts from
 * OperatorAsync, builds records with helpers that post the pages' own forms, asserts the redirect
 * that marks success, and reads the new row's id back by name. Refused posts come back as a
 * re-rendered page rather than a redirect, so error tests read the body for the message and count
 * rows to prove nothing was written. Image tests write files under the web root and remove that
 * folder in a finally block.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using static TalriVan.Tests.Browser;

namespace TalriVan.Tests;

/// <summary>Master data: customers, items, categories, suppliers, customer and bulk prices;
/// as an operator of a B2B company on the free trial (the create pages check the subscription).</summary>
[Collection("app")]
public class MasterDataTests(AppFactory app)
{
    /// <summary>
    /// Shared by every instance of the class. Only Next reads or changes it.
    /// </summary>
    private static int _count;
    /// <summary>
    /// Fixed bytes used as upload content. Tests compare what the server serves back against them
    /// byte for byte. The same bytes are posted under .png, .jpg and .gif names, so the refused
    /// .gif upload differs from the accepted ones only in its file name.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];

    /// <summary>
    /// Interlocked makes each increment atomic, so every call returns a distinct number for the
    /// whole test run. The first call returns 1, the next 2, and so on. It is used to give a
    /// customer name a suffix that no other test reuses.
    /// </summary>
    private static int Next() => Interlocked.Increment(ref _count);

    /// <summary>
    /// Creates an operator account and subscribes it to the trial through the same browser, in that
    /// order. The browser is then used for every later form post. Pass "RETAIL" to get a retail
    /// company, whose item form takes a barcode and prices.
    /// </summary>
    private async Task<(Browser Browser, Accounts.Account Account)> OperatorAsync(string businessType = "B2B")
    {
        var (browser, account) = await Accounts.OperatorAsync(app, businessType);
        await Accounts.SubscribeTrialAsync(app, browser, businessType);
        return (browser, account);
    }

    /// <summary>
    /// Reads the raw response body. Refused posts are not redirects, so their validation messages
    /// are found here rather than by following a Location header.
    /// </summary>
    private static async Task<string> BodyAsync(HttpResponseMessage response) => await response.Content.ReadAsStringAsync();

    /// <summary>
    /// Parses the whole page as JSON. It is used only for handler URLs that answer with JSON; an
    /// HTML page would make JsonDocument.Parse throw.
    /// </summary>
    private static async Task<JsonElement> JsonAsync(Browser browser, string url) =>
        JsonDocument.Parse(await browser.GetPageAsync(url)).RootElement;

    // ---- helpers that post the pages' own forms ----

    private static Dictionary<string, string> CustomerForm(string name, string email, string country = "SG", string phoneCode = "+65", string currency = "SGD") => Form(
        ("CustomerName", name), ("CustomerType", "Company"), ("UEN", "201912345K"), ("ContactPerson", "Mei Tan"), ("Email", email),
        ("PhoneCountryCode", phoneCode), ("Phone", "91234567"), ("BillingAddress", "1 Harbour Road"), ("ShippingAddress", ""),
        ("City", "Singapore"), ("Country", country), ("PostalCode", "098765"), ("Currency", currency), ("PaymentTerms", "30 Days"),
        ("CreditLimit", "5000"), ("Status", "ACTIVE"));

    /// <summary>
    /// Creates a customer with CustomerForm and returns its id by looking it up by company and
    /// name. The lookup relies on customer names being unique within a company, which the
    /// duplicate-refusal test confirms.
    /// </summary>
    private async Task<long> CreateCustomerAsync(Browser browser, Accounts.Account account, string name)
    {
        var response = await browser.PostFormAsync("/Customers/Create", CustomerForm(name, $"{name.Replace(' ', '.')}@client.example".ToLower()));
        // A successful create redirects to the list. A refused form re-renders with no Location
        // header, so the null-forgiving access throws and fails the test at this point.
        Assert.Equal("/Customers", response.Headers.Location!.OriginalString);
        // Reads the id back with the company filter, so a customer of the same name in another
        // company cannot be returned.
        return await app.ScalarAsync<long>("SELECT CustomerId FROM Customers WHERE CompanyId = @CompanyId AND CustomerName = @name", new { account.CompanyId, name });
    }

    /// <summary>
    /// Creates an active category and returns its id. The description is always "{name} goods",
    /// which later tests match on.
    /// </summary>
    private async Task<long> CreateCategoryAsync(Browser browser, Accounts.Account account, string name)
    {
        // CategoryCode is posted empty, and the server fills it in: the create test expects "CAT-"
        // followed by eight digits.
        var response = await browser.PostFormAsync("/Categories/Create",
            Form(("CategoryCode", ""), ("CategoryName", name), ("Description", $"{name} goods"), ("IsActive", "true")));
        Assert.Equal("/Categories", response.Headers.Location!.OriginalString);
        return await app.ScalarAsync<long>("SELECT CategoryId FROM Categories WHERE CompanyId = @CompanyId AND CategoryName = @name", new { account.CompanyId, name });
    }

    /// <summary>The fields Items/Create posts for a B2B company (no barcode, no prices).</summary>
    private static Dictionary<string, string> ItemForm(string name, long categoryId) => Form(("SKU", ""), ("ItemType", "PRODUCT"),
        ("CategoryId", categoryId.ToString()), ("ItemName", name), ("Description", $"{name} description"), ("UnitOfMeasure", "BOX"));

    /// <summary>
    /// Each file tuple is (form field name, file name, bytes) and is sent as a multipart part next
    /// to the ItemForm fields. Call it with no files for an item without an image.
    /// </summary>
    private async Task<long> CreateItemAsync(Browser browser, Accounts.Account account, string name, long categoryId, params (string, string, byte[])[] files)
    {
        // Items/Create takes multipart data even when no file is attached, so every item post goes
        // through PostMultipartAsync.
        var response = await browser.PostMultipartAsync("/Items/Create", ItemForm(name, categoryId), files);
        Assert.Equal("/Items", response.Headers.Location!.OriginalString);
        return await app.ScalarAsync<long>("SELECT ItemId FROM Items WHERE CompanyId = @CompanyId AND ItemName = @name", new { account.CompanyId, name });
    }

    /// <summary>
    /// A SupplierId of 0 posts a new supplier. An existing id posts an edit of that supplier. Every
    /// field carries the "Supplier." prefix that the Index page's bound property expects.
    /// </summary>
    private static Dictionary<string, string> SupplierForm(long id, string name, string email) => Form(("Supplier.SupplierId", id.ToString()),
        ("Supplier.SupplierName", name), ("Supplier.ContactPerson", "Raj Kumar"), ("Supplier.Email", email), ("Supplier.CountryCode", "IN"),
        ("Supplier.Phone", "9876543210"), ("Supplier.Website", "https://supplier.example"), ("Supplier.BillingAddress", "12 MG Road"),
        ("Supplier.ShippingAddress", ""), ("Supplier.City", "Chennai"), ("Supplier.PostalCode", "600001"), ("Supplier.TaxNumber", "GST123"),
        ("Supplier.CurrencyCode", "INR"), ("Supplier.PaymentTerms", "30 Days"), ("Supplier.CreditLimit", "10000"), ("Supplier.Notes", ""));

    private async Task<long> CreateSupplierAsync(Browser browser, Accounts.Account account, string name)
    {
        // The supplier create and edit form lives on the Index page. The third argument names the
        // Save handler as the post target, as opposed to the page itself.
        var response = await browser.PostFormAsync("/Suppliers/Index", SupplierForm(0, name, $"{name.Replace(' ', '.')}@supplier.example".ToLower()), "/Suppliers/Index?handler=Save");
        Assert.Equal("/Suppliers", response.Headers.Location!.OriginalString);
        return await app.ScalarAsync<long>("SELECT SupplierId FROM Suppliers WHERE CompanyId = @CompanyId AND SupplierName = @name", new { account.CompanyId, name });
    }

    /// <summary>
    /// The folder where uploaded item images for one company are stored. It matches the
    /// "/uploads/items/{CompanyId}/..." URLs that the image tests assert.
    /// </summary>
    private string UploadsOf(Accounts.Account account) => Path.Combine(
        app.Services.GetRequiredService<IWebHostEnvironment>().WebRootPath, "uploads", "items", account.CompanyId.ToString());

    /// <summary>
    /// Deletes the folder recursively if it exists. Image tests call this from finally, so files
    /// are removed even when an assertion fails.
    /// </summary>
    private void DeleteUploads(Accounts.Account account)
    {
        if (Directory.Exists(UploadsOf(account))) Directory.Delete(UploadsOf(account), true);
    }

    // ---- customers ----

    [Fact]
    public async Task A_customer_is_created_with_the_currency_of_its_country()
    {
        // The Currency handler maps a country code to its currency and returns JSON with a
        // "currency" property. For example, "MY" yields "MYR".
        var (browser, account) = await OperatorAsync();
        Assert.Equal("MYR", (await JsonAsync(browser, "/Customers/Create?handler=Currency&country=MY")).GetProperty("currency").GetString());

        // Next keeps this name distinct from every other name the run generates.
        var name = $"Kedai Maju {Next()}";
        // The email is posted in mixed case, and the stored value checked below is all lower case.
        var created = await browser.PostFormAsync("/Customers/Create", CustomerForm(name, "Buyer@KedaiMaju.example", "MY", "+60", "MYR"));
        // FollowAsync loads the redirect target, which is the customer list, so the new name
        // appears there.
        Assert.Contains(name, await browser.FollowAsync(created));

        // The phone is stored as the country code, a space, then the number: "+60" and "91234567"
        // become "+60 91234567".
        Assert.Equal("MY|MYR|+60 91234567|buyer@kedaimaju.example|ACTIVE", await app.ScalarAsync<string>(
            "SELECT Country + '|' + Currency + '|' + Phone + '|' + Email + '|' + Status FROM Customers WHERE CompanyId = @CompanyId AND CustomerName = @name",
            new { account.CompanyId, name }));
        // The server generates the customer code as "CUS-" plus eight digits, since the form posts
        // no code.
        Assert.Matches("^CUS-[0-9]{8}$", await app.ScalarAsync<string>(
            "SELECT CustomerCode FROM Customers WHERE CompanyId = @CompanyId AND CustomerName = @name", new { account.CompanyId, name }));
    }

    [Fact]
    public async Task Customers_are_listed_and_searched()
    {
        // The exact count of 2 below holds only if this operator's company starts with no
        // customers.
        var (browser, account) = await OperatorAsync();
        await CreateCustomerAsync(browser, account, "Alpha Traders");
        await CreateCustomerAsync(browser, account, "Beta Supplies");

        var all = await browser.GetPageAsync("/Customers/Index");
        Assert.Contains("2 customer(s)", all);
        // Beta is created after Alpha, so Beta appearing earlier in the page shows that the list
        // is ordered newest first.
        Assert.True(all.IndexOf("Beta Supplies") < all.IndexOf("Alpha Traders"), "newest first");

        // The search term is lower case while the stored name is not, so this checks a
        // case-insensitive match on part of the name.
        var found = await browser.GetPageAsync("/Customers/Index?Search=alpha");
        Assert.Contains("Alpha Traders", found);
        Assert.DoesNotContain("Beta Supplies", found);
    }

    [Fact]
    public async Task A_customer_is_edited_and_takes_the_currency_of_its_new_country()
    {
        var (browser, account) = await OperatorAsync();
        var id = await CreateCustomerAsync(browser, account, "Gamma Foods");
        var edit = $"/Customers/Edit/{id}";
        // The generated code is read back and posted unchanged with the edit form.
        var code = await app.ScalarAsync<string>("SELECT CustomerCode FROM Customers WHERE CustomerId = @id", new { id });
        // The edit page splits the stored "+65 91234567" back into a separate country-code field.
        // Razor's HTML encoder writes '+' as "&#x2B;", so the raw markup is matched in that form.
        Assert.Contains("name=\"PhoneCountryCode\" value=\"&#x2B;65\"", await browser.GetPageAsync(edit));
        // The same Currency handler is reachable from the edit page, with the customer id in the
        // route.
        Assert.Equal("GBP", (await JsonAsync(browser, $"{edit}?handler=Currency&country=GB")).GetProperty("currency").GetString());

        // The edit form binds through the "Customer." prefix. Only PhoneCountryCode is unprefixed,
        // as the edit page renders it.
        var saved = await browser.PostFormAsync(edit, Form(("Customer.CustomerId", id.ToString()), ("Customer.CustomerCode", code!),
            ("Customer.CustomerName", "Gamma Foods"), ("Customer.CustomerType", "Company"), ("Customer.UEN", "201912345K"),
            ("Customer.ContactPerson", "Olivia Brown"), ("Customer.Email", "olivia@gamma.example"), ("PhoneCountryCode", "+44"),
            ("Customer.Phone", "2071234567"), ("Customer.BillingAddress", "10 Downing Street"), ("Customer.ShippingAddress", ""),
            ("Customer.City", "London"), ("Customer.Country", "GB"), ("Customer.PostalCode", "SW1A 2AA"), ("Customer.Currency", "GBP"),
            ("Customer.PaymentTerms", "45 Days"), ("Customer.CreditLimit", "7500.50"), ("Customer.Status", "ACTIVE")));
        Assert.Contains("Olivia Brown", await browser.FollowAsync(saved));

        // Checks the stored values and the audit field. PaymentTerms and CreditLimit keep the
        // posted values, with CreditLimit read back with two decimals. UpdatedBy is set to the
        // operator who saved the edit.
        Assert.Equal($"GB|GBP|+44 2071234567|45 Days|7500.50|{account.UserId}", await app.ScalarAsync<string>(
            "SELECT Country + '|' + Currency + '|' + Phone + '|' + PaymentTerms + '|' + CAST(CreditLimit AS NVARCHAR(20)) + '|' + CAST(UpdatedBy AS NVARCHAR(20)) FROM Customers WHERE CustomerId = @id",
            new { id }));
    }

    // ---- items ----

    [Fact]
    public async Task Items_are_listed_and_searched()
    {
        // Both items share one category, so the category name must appear in the list beside them.
        var (browser, account) = await OperatorAsync();
        var category = await CreateCategoryAsync(browser, account, "Hardware");
        await CreateItemAsync(browser, account, "Steel Bolt", category);
        await CreateItemAsync(browser, account, "Copper Wire", category);

        var all = await browser.GetPageAsync("/Items/Index");
        // As with customers, the exact count assumes the company starts with no items.
        Assert.Contains("2 item(s)", all);
        Assert.Contains("Hardware", all);

        // The lower-case "copper" finds "Copper Wire" and leaves out the other item.
        var found = await browser.GetPageAsync("/Items/Index?Search=copper");
        Assert.Contains("Copper Wire", found);
        Assert.DoesNotContain("Steel Bolt", found);
    }

    [Fact]
    public async Task An_item_is_created_with_its_image()
    {
        var (browser, account) = await OperatorAsync();
        // try/finally so the uploaded file is removed whatever the outcome.
        try
        {
            var category = await CreateCategoryAsync(browser, account, "Tools");
            // ImageFile is the multipart field the create page reads the image from.
            var id = await CreateItemAsync(browser, account, "Hammer", category, ("ImageFile", "hammer.png", Png));

            var url = await app.ScalarAsync<string>("SELECT ImageUrl FROM Items WHERE ItemId = @id", new { id });
            // The stored URL has the form /uploads/items/{company}/{item}/ followed by 32
            // lower-case hex characters and the uploaded file's extension. The doubled braces
            // escape {32} inside the interpolated string.
            Assert.Matches($"^/uploads/items/{account.CompanyId}/{id}/[0-9a-f]{{32}}\\.png$", url);
            // The image is served as a static file from that URL with exactly the uploaded bytes.
            Assert.Equal(Png, await browser.Client.GetByteArrayAsync(url));
            // A B2B company's items carry no barcode; the SKU comes from Seq_ITEM.
            Assert.Matches("^SKU-[0-9]{8}\\|BOX\\|1\\|$", await app.ScalarAsync<string>(
                "SELECT SKU + '|' + UnitOfMeasure + '|' + CAST(IsActive AS NVARCHAR(1)) + '|' + ISNULL(Barcode, '') FROM Items WHERE ItemId = @id", new { id }));
        }
        finally { DeleteUploads(account); }
    }

    [Fact]
    public async Task An_item_of_a_retail_company_is_created_with_its_barcode_and_prices()
    {
        // A retail company's create form also takes a barcode and price fields, which ItemForm
        // does not send.
        var (browser, account) = await OperatorAsync("RETAIL");
        var category = await CreateCategoryAsync(browser, account, "Snacks");
        var created = await browser.PostMultipartAsync("/Items/Create", Form(("SKU", ""), ("Barcode", "8886001000011"), ("ItemType", "PRODUCT"),
            ("CategoryId", category.ToString()), ("ItemName", "Potato Chips"), ("Description", ""), ("UnitOfMeasure", "PCS"),
            ("DefaultPrice", "2.50"), ("TaxPercent", "9"), ("DiscountPercent", "0")));
        // A redirect to the list means the item was saved.
        Assert.Equal("/Items", created.Headers.Location!.OriginalString);

        // The query filters only by company, so it relies on this being the company's single item.
        // TaxPercent is posted as "9" and reads back as "9.00", which shows it is stored with two
        // decimals.
        Assert.Equal("8886001000011|2.50|9.00", await app.ScalarAsync<string>(
            "SELECT Barcode + '|' + CAST(DefaultPrice AS NVARCHAR(20)) + '|' + CAST(TaxPercent AS NVARCHAR(20)) FROM Items WHERE CompanyId = @CompanyId",
            new { account.CompanyId }));
    }

    [Fact]
    public async Task An_item_is_edited_and_its_image_replaced()
    {
        var (browser, account) = await OperatorAsync();
        try
        {
            var category = await CreateCategoryAsync(browser, account, "Paint");
            // The first image is uploaded under a .jpg name.
            var id = await CreateItemAsync(browser, account, "Primer", category, ("ImageFile", "old.jpg", Png));
            var oldUrl = await app.ScalarAsync<string>("SELECT ImageUrl FROM Items WHERE ItemId = @id", new { id });
            var edit = $"/Items/Edit/{id}";
            // The edit page shows the current image URL.
            Assert.Contains(oldUrl!, await browser.GetPageAsync(edit));

            // Edit fields carry the "Item." prefix, while the file part stays "ImageFile". The SKU
            // is read from the database and posted back unchanged; "?? ''" covers a null SKU.
            var saved = await browser.PostMultipartAsync(edit, Form(("Item.ItemId", id.ToString()), ("Item.ItemType", "PRODUCT"), ("Item.SKU", await app.ScalarAsync<string>("SELECT SKU FROM Items WHERE ItemId = @id", new { id }) ?? ""),
                ("Item.CategoryId", category.ToString()), ("Item.ItemName", "Primer White"), ("Item.UnitOfMeasure", "LTR"), ("Item.IsActive", "true"),
                ("Item.Description", "Undercoat"), ("Item.DefaultPrice", "0"), ("Item.TaxPercent", "0"), ("Item.DiscountPercent", "0")),
                ("ImageFile", "new.webp", [9, 8, 7]));
            Assert.Contains("Primer White", await browser.FollowAsync(saved));

            // The replacement keeps the new upload's extension in the URL.
            var newUrl = await app.ScalarAsync<string>("SELECT ImageUrl FROM Items WHERE ItemId = @id", new { id });
            Assert.EndsWith(".webp", newUrl);
            Assert.Equal([9, 8, 7], await browser.Client.GetByteArrayAsync(newUrl));
            // The old file no longer exists on disk, so its URL now returns 404.
            Assert.Equal(HttpStatusCode.NotFound, (await browser.Client.GetAsync(oldUrl)).StatusCode);
            // The other edited fields were saved along with the image.
            Assert.Equal("LTR|Undercoat", await app.ScalarAsync<string>("SELECT UnitOfMeasure + '|' + Description FROM Items WHERE ItemId = @id", new { id }));
        }
        finally { DeleteUploads(account); }
    }

    [Fact]
    public async Task An_item_barcode_label_is_printed_from_its_SKU()
    {
        var (browser, account) = await OperatorAsync();
        var id = await CreateItemAsync(browser, account, "Label Item", await CreateCategoryAsync(browser, account, "Labels"));
        // The SKU is read back because the label is built from it.
        var sku = await app.ScalarAsync<string>("SELECT SKU FROM Items WHERE ItemId = @id", new { id });

        var label = await browser.GetPageAsync($"/Items/PrintBarcode/{id}");
        Assert.Contains("Label Item", label);
        // Counts occurrences by splitting. Text containing the attribute twice splits into three
        // parts, and three minus one gives two. The label therefore carries the SKU's data-value
        // exactly twice.
        Assert.Equal(2, label.Split($"data-value=\"{sku}\"").Length - 1);
        // An id offset by 1000 from the new item is expected not to resolve for this operator, and
        // the page answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await browser.Client.GetAsync($"/Items/PrintBarcode/{id + 1000}")).StatusCode);
    }

    // ---- categories ----

    [Fact]
    public async Task Categories_are_listed_and_searched()
    {
        var (browser, account) = await OperatorAsync();
        await CreateCategoryAsync(browser, account, "Beverages");
        await CreateCategoryAsync(browser, account, "Dairy");

        // A partial, lower-case fragment of the name is enough to match.
        var found = await browser.GetPageAsync("/Categories/Index?Search=bever");
        Assert.Contains("Beverages", found);
        Assert.DoesNotContain("Dairy", found);
        // Without Search the list is unfiltered, so the category left out above is still listed.
        Assert.Contains("Dairy", await browser.GetPageAsync("/Categories/Index"));
    }

    [Fact]
    public async Task A_category_is_created_with_a_code()
    {
        var (browser, account) = await OperatorAsync();
        var id = await CreateCategoryAsync(browser, account, "Stationery");
        // Checks the generated code, the description from CreateCategoryAsync, and that a new
        // category is active (IsActive 1).
        Assert.Matches("^CAT-[0-9]{8}\\|Stationery goods\\|1$", await app.ScalarAsync<string>(
            "SELECT CategoryCode + '|' + Description + '|' + CAST(IsActive AS NVARCHAR(1)) FROM Categories WHERE CategoryId = @id", new { id }));
    }

    [Fact]
    public async Task Editing_a_category_sets_its_items_active_or_inactive_with_it()
    {
        var (browser, account) = await OperatorAsync();
        var id = await CreateCategoryAsync(browser, account, "Seasonal");
        // The item is placed in the category so the cascade below can be observed on it.
        var item = await CreateItemAsync(browser, account, "Lantern", id);
        var edit = $"/Categories/Edit/{id}";
        Assert.Contains("Seasonal goods", await browser.GetPageAsync(edit));

        // Edit fields carry the "Category." prefix. The generated code is posted back unchanged,
        // with "?? ''" covering a null code.
        var saved = await browser.PostFormAsync(edit, Form(("Category.CategoryId", id.ToString()), ("Category.CategoryCode", await app.ScalarAsync<string>("SELECT CategoryCode FROM Categories WHERE CategoryId = @id", new { id }) ?? ""),
            ("Category.CategoryName", "Seasonal"), ("Category.Description", "Festive goods"), ("Category.IsActive", "false")));
        Assert.Equal("/Categories", saved.Headers.Location!.OriginalString);
        // Joins the item to its category. "Festive goods|0|0" shows that the description changed,
        // the category is inactive, and the item inactive too, set by the category edit alone.
        Assert.Equal("Festive goods|0|0", await app.ScalarAsync<string>(
            "SELECT c.Description + '|' + CAST(c.IsActive AS NVARCHAR(1)) + '|' + CAST(i.IsActive AS NVARCHAR(1)) FROM Categories c JOIN Items i ON i.CategoryId = c.CategoryId WHERE i.ItemId = @item",
            new { item }));
    }

    // ---- suppliers ----

    [Fact]
    public async Task Suppliers_are_listed_and_searched()
    {
        var (browser, account) = await OperatorAsync();
        await CreateSupplierAsync(browser, account, "Delta Metals");
        await CreateSupplierAsync(browser, account, "Echo Plastics");

        var all = await browser.GetPageAsync("/Suppliers/Index");
        Assert.Contains("2 supplier(s)", all);
        // Both suppliers are posted with country code "IN", and the list shows it as the country
        // name "India".
        Assert.Contains("India", all);

        // The supplier list takes its filter from SearchTerm, not Search as the other lists do.
        var found = await browser.GetPageAsync("/Suppliers/Index?SearchTerm=echo");
        Assert.Contains("Echo Plastics", found);
        Assert.DoesNotContain("Delta Metals", found);
    }

    [Fact]
    public async Task A_supplier_is_created_and_edited_inline()
    {
        var (browser, account) = await OperatorAsync();
        // The Suppliers page has its own Currency handler, with the same JSON shape as the
        // customer one.
        Assert.Equal("INR", (await JsonAsync(browser, "/Suppliers/Index?handler=Currency&country=IN")).GetProperty("currency").GetString());
        var id = await CreateSupplierAsync(browser, account, "Foxtrot Parts");
        // A new supplier gets a "SUP-" code with eight digits, an ACTIVE status and the posted
        // currency.
        Assert.Matches("^SUP-[0-9]{8}\\|ACTIVE\\|INR$", await app.ScalarAsync<string>(
            "SELECT SupplierCode + '|' + Status + '|' + CurrencyCode FROM Suppliers WHERE SupplierId = @id", new { id }));

        // Editing is a GET on the Index page's Edit handler, and the form it renders is posted
        // back to Save.
        var editPage = $"/Suppliers/Index?handler=Edit&id={id}";
        Assert.Contains("Edit Supplier SUP-", await browser.GetPageAsync(editPage));
        // The real id in SupplierForm turns the Save post into an update of this row.
        var form = SupplierForm(id, "Foxtrot Parts Ltd", "sales@foxtrot.example");
        // Keys already exist in the form, so the indexer replaces the values in place.
        form["Supplier.CountryCode"] = "AU";
        form["Supplier.CurrencyCode"] = "AUD";
        var saved = await browser.PostFormAsync(editPage, form, "/Suppliers/Index?handler=Save");
        Assert.Contains("Foxtrot Parts Ltd", await browser.FollowAsync(saved));
        // UpdatedBy records the operator who saved the edit.
        Assert.Equal($"Foxtrot Parts Ltd|AU|AUD|{account.UserId}", await app.ScalarAsync<string>(
            "SELECT SupplierName + '|' + CountryCode + '|' + CurrencyCode + '|' + CAST(UpdatedBy AS NVARCHAR(20)) FROM Suppliers WHERE SupplierId = @id", new { id }));
    }

    [Fact]
    public async Task A_deleted_supplier_is_kept_inactive_and_leaves_the_list()
    {
        var (browser, account) = await OperatorAsync();
        var id = await CreateSupplierAsync(browser, account, "Golf Supplies");

        // Delete is posted with an empty form and the supplier id in the query string.
        var deleted = await browser.PostFormAsync("/Suppliers/Index", Form(), $"/Suppliers/Index?handler=Delete&id={id}");
        Assert.DoesNotContain("Golf Supplies", await browser.FollowAsync(deleted));
        // The row stays in the table with IsDeleted set to 1 and Status INACTIVE; it is only left
        // out of the list.
        Assert.Equal("1|INACTIVE", await app.ScalarAsync<string>(
            "SELECT CAST(IsDeleted AS NVARCHAR(1)) + '|' + Status FROM Suppliers WHERE SupplierId = @id", new { id }));
    }

    // ---- prices ----

    [Fact]
    public async Task A_customer_price_is_set_changed_and_its_history_kept()
    {
        var (browser, account) = await OperatorAsync();
        // A customer price needs both a customer and an item of the operator's company.
        var customer = await CreateCustomerAsync(browser, account, "Hotel India");
        var item = await CreateItemAsync(browser, account, "Towel", await CreateCategoryAsync(browser, account, "Linen"));
        // The same dictionary is posted twice, with only UnitPrice changed between the posts.
        var pick = Form(("CustomerId", customer.ToString()), ("ItemId", item.ToString()));

        pick["UnitPrice"] = "12.50";
        // Save redirects to the list of prices, which names the customer and shows the price.
        var set = await browser.PostFormAsync("/CustomerPrices/Index", pick, "/CustomerPrices/Index?handler=Save");
        var list = await browser.FollowAsync(set);
        Assert.Contains("Hotel India", list);
        Assert.Contains("12.50", list);

        pick["UnitPrice"] = "11.00";
        // A second save for the same customer and item replaces the current price.
        await browser.PostFormAsync("/CustomerPrices/Index", pick, "/CustomerPrices/Index?handler=Save");
        // The Price handler returns the current price under "UnitPrice". JsonElement.GetProperty
        // is case-sensitive, and this handler uses PascalCase while History uses camelCase.
        var price = await JsonAsync(browser, $"/CustomerPrices/Index?handler=Price&customerId={customer}&itemId={item}");
        Assert.Equal(11.00m, price.GetProperty("UnitPrice").GetDecimal());

        var history = await JsonAsync(browser, $"/CustomerPrices/Index?handler=History&customerId={customer}&itemId={item}");
        // History holds exactly one entry, the replaced 12.50. The current 11.00 is only in the
        // Price answer.
        Assert.Equal(12.50m, Assert.Single(history.EnumerateArray()).GetProperty("unitPrice").GetDecimal());
    }

    [Fact]
    public async Task Bulk_prices_are_set_per_quantity_tier_and_removed()
    {
        var (browser, account) = await OperatorAsync();
        var customer = await CreateCustomerAsync(browser, account, "Juliet Mart");
        var item = await CreateItemAsync(browser, account, "Rice 5kg", await CreateCategoryAsync(browser, account, "Grocery"));
        // Bulk pricing stays off until the company setting EnableBulkPricing is saved. The whole
        // settings form is posted, since the Settings page expects its other fields as well.
        var settings = await browser.PostFormAsync("/Settings", Form(("AddressLine1", "1 Harbour Road"), ("AddressLine2", "#02-01"), ("Pincode", "098765"),
            ("PhoneCountryCode", "+65"), ("Phone", "61234567"), ("Website", "example.com"), ("EnableWarehouse", "false"), ("EnableLowStockAlerts", "false"),
            ("DefaultLowStockLevel", "25"), ("EnableBulkPricing", "true")));
        Assert.Contains("Company settings saved successfully.", await browser.FollowAsync(settings));
        // Once the setting is on, the prices page links to the bulk pricing page.
        Assert.Contains("/CustomerPrices/BulkPricing", await browser.GetPageAsync("/CustomerPrices/Index"));

        // Builds one tier for the same customer and item. An empty max leaves the tier with no
        // upper bound.
        Dictionary<string, string> Tier(string min, string max, string price) => Form(("CustomerId", customer.ToString()), ("ItemId", item.ToString()),
            ("MinQuantity", min), ("MaxQuantity", max), ("UnitPrice", price));
        // The first tier covers quantities 1 to 9 at 10.00. The second, below, starts at 10 with
        // no maximum at 9.25.
        await browser.PostFormAsync("/CustomerPrices/BulkPricing", Tier("1", "9", "10.00"), "/CustomerPrices/BulkPricing?handler=Save");
        var saved = await browser.PostFormAsync("/CustomerPrices/BulkPricing", Tier("10", "", "9.25"), "/CustomerPrices/BulkPricing?handler=Save");
        var list = await browser.FollowAsync(saved);
        Assert.Contains("9.25", list);
        Assert.Contains("10.00", list);

        // The open-ended tier is found by its NULL MaxQuantity, which is how an empty max is
        // stored.
        var tier = await app.ScalarAsync<long>("SELECT CustomerItemBulkPriceId FROM CustomerItemBulkPrices WHERE CompanyId = @CompanyId AND MaxQuantity IS NULL", new { account.CompanyId });
        // Delete takes the tier id from the query string.
        var removed = await browser.PostFormAsync("/CustomerPrices/BulkPricing", Form(), $"/CustomerPrices/BulkPricing?handler=Delete&id={tier}");
        Assert.DoesNotContain("9.25", await browser.FollowAsync(removed));
        // The tier row is kept with Status INACTIVE, and the list no longer shows it.
        Assert.Equal("INACTIVE", await app.ScalarAsync<string>("SELECT Status FROM CustomerItemBulkPrices WHERE CustomerItemBulkPriceId = @tier", new { tier }));
    }

    // ---- rules and error paths ----

    [Fact]
    public async Task Creating_a_customer_refuses_duplicates_and_incomplete_forms()
    {
        var (browser, account) = await OperatorAsync();
        await CreateCustomerAsync(browser, account, "Kilo Retail");

        // The name differs from the existing one only in case and surrounding spaces, and is still
        // refused as a duplicate.
        Assert.Contains("Customer already exists", await BodyAsync(await browser.PostFormAsync("/Customers/Create", CustomerForm(" KILO retail ", "other@kilo.example"))));
        // The email matches the stored lower-case address except for case, and is refused.
        Assert.Contains("Email already exists", await BodyAsync(await browser.PostFormAsync("/Customers/Create", CustomerForm("Lima Retail", "KILO.retail@client.example"))));
        var incomplete = CustomerForm("Mike Retail", "mike@retail.example");
        // UEN is blanked while CustomerType stays "Company". The phone "12-34" holds four digits,
        // below the range of 6 to 15.
        incomplete["UEN"] = "";
        incomplete["Phone"] = "12-34";
        // Both errors are reported on the same re-rendered page.
        var page = await BodyAsync(await browser.PostFormAsync("/Customers/Create", incomplete));
        Assert.Contains("UEN is required for company customers", page);
        Assert.Contains("Phone Number must contain 6 to 15 digits", page);
        // Only the first customer exists, so none of the three refused posts wrote a row.
        Assert.Equal(1, await app.ScalarAsync<int>("SELECT COUNT(*) FROM Customers WHERE CompanyId = @CompanyId", new { account.CompanyId }));
    }

    [Fact]
    public async Task An_inactive_customer_can_only_be_reactivated()
    {
        var (browser, account) = await OperatorAsync();
        var id = await CreateCustomerAsync(browser, account, "November Hotel");
        var edit = $"/Customers/Edit/{id}";
        var code = await app.ScalarAsync<string>("SELECT CustomerCode FROM Customers WHERE CustomerId = @id", new { id });
        // Posts an Individual customer, so an empty UEN is accepted here. CreditLimit is also left
        // empty.
        Dictionary<string, string> EditForm(string contact, string status) => Form(("Customer.CustomerId", id.ToString()), ("Customer.CustomerCode", code!),
            ("Customer.CustomerName", "November Hotel"), ("Customer.CustomerType", "Individual"), ("Customer.UEN", ""), ("Customer.ContactPerson", contact),
            ("Customer.Email", "november.hotel@client.example"), ("PhoneCountryCode", "+65"), ("Customer.Phone", "91234567"),
            ("Customer.BillingAddress", "1 Harbour Road"), ("Customer.ShippingAddress", ""), ("Customer.City", "Singapore"), ("Customer.Country", "SG"),
            ("Customer.PostalCode", "098765"), ("Customer.Currency", "SGD"), ("Customer.PaymentTerms", "30 Days"), ("Customer.CreditLimit", ""),
            ("Customer.Status", status));

        // Changing only the status to INACTIVE, with the contact unchanged, is accepted and
        // redirects.
        Assert.Equal(HttpStatusCode.Redirect, (await browser.PostFormAsync(edit, EditForm("Mei Tan", "INACTIVE"))).StatusCode);
        // Once the customer is inactive, an edit that changes another field and keeps INACTIVE is
        // refused.
        Assert.Contains("Inactive customers cannot be edited. Activate customer first.",
            await BodyAsync(await browser.PostFormAsync(edit, EditForm("Someone Else", "INACTIVE"))));
        // Setting the status back to ACTIVE with the same contact is accepted.
        Assert.Equal(HttpStatusCode.Redirect, (await browser.PostFormAsync(edit, EditForm("Mei Tan", "ACTIVE"))).StatusCode);
        // The refused contact change was never stored.
        Assert.Equal("ACTIVE|Mei Tan", await app.ScalarAsync<string>("SELECT Status + '|' + ContactPerson FROM Customers WHERE CustomerId = @id", new { id }));
    }

    [Fact]
    public async Task Item_rules_duplicate_names_inactive_items_and_inactive_categories()
    {
        var (browser, account) = await OperatorAsync();
        var category = await CreateCategoryAsync(browser, account, "Oscar");
        var id = await CreateItemAsync(browser, account, "Oscar Widget", category);
        // Same name apart from case and a trailing space, so it counts as a duplicate.
        Assert.Contains("Item with same name already exists.", await BodyAsync(await browser.PostMultipartAsync("/Items/Create", ItemForm("oscar widget ", category))));

        // The category code is posted empty here. Deactivating the category also deactivates its
        // item, which the edit page then reports.
        await browser.PostFormAsync($"/Categories/Edit/{category}", Form(("Category.CategoryId", category.ToString()), ("Category.CategoryCode", ""),
            ("Category.CategoryName", "Oscar"), ("Category.Description", "Oscar goods"), ("Category.IsActive", "false")));
        var edit = $"/Items/Edit/{id}";
        Assert.Contains("This item is inactive", await browser.GetPageAsync(edit));
        // Builds an edit post for the item, with the name and IsActive as the only varying fields.
        Dictionary<string, string> ItemEdit(string name, string active) => Form(("Item.ItemId", id.ToString()), ("Item.ItemType", "PRODUCT"), ("Item.SKU", ""),
            ("Item.CategoryId", category.ToString()), ("Item.ItemName", name), ("Item.UnitOfMeasure", "BOX"), ("Item.IsActive", active),
            ("Item.Description", "Oscar Widget description"), ("Item.DefaultPrice", "0"), ("Item.TaxPercent", "0"), ("Item.DiscountPercent", "0"));
        // Changing an inactive item while leaving it inactive is refused.
        Assert.Contains("Inactive item cannot be edited. Activate it first.", await BodyAsync(await browser.PostMultipartAsync(edit, ItemEdit("Renamed", "false"))));
        // Reactivating the item is refused too, because its category is still inactive.
        Assert.Contains("Item cannot be assigned to an inactive category.", await BodyAsync(await browser.PostMultipartAsync(edit, ItemEdit("Oscar Widget", "true"))));
        // Neither refused post changed the name or the inactive state.
        Assert.Equal("Oscar Widget|0", await app.ScalarAsync<string>("SELECT ItemName + '|' + CAST(IsActive AS NVARCHAR(1)) FROM Items WHERE ItemId = @id", new { id }));
    }

    [Fact]
    public async Task An_item_with_an_image_of_another_type_is_not_saved()
    {
        var (browser, account) = await OperatorAsync();
        var category = await CreateCategoryAsync(browser, account, "Papa");
        // The bytes are the same as in the accepted uploads, and only the .gif name differs.
        var refused = await browser.PostMultipartAsync("/Items/Create", ItemForm("Papa Poster", category), ("ImageFile", "poster.gif", Png));
        Assert.Contains("Only JPG, JPEG, PNG and WEBP images are allowed.", await BodyAsync(refused));
        // The refused create wrote no item.
        Assert.Equal(0, await app.ScalarAsync<int>("SELECT COUNT(*) FROM Items WHERE CompanyId = @CompanyId", new { account.CompanyId }));
    }

    [Fact]
    public async Task A_barcode_is_used_once_within_a_retail_company()
    {
        var (browser, account) = await OperatorAsync("RETAIL");
        var category = await CreateCategoryAsync(browser, account, "Quebec");
        // Both items share one barcode and differ only in name.
        Dictionary<string, string> Retail(string name) => Form(("SKU", ""), ("Barcode", "8886001000028"), ("ItemType", "PRODUCT"),
            ("CategoryId", category.ToString()), ("ItemName", name), ("Description", ""), ("UnitOfMeasure", "PCS"),
            ("DefaultPrice", "1.00"), ("TaxPercent", "0"), ("DiscountPercent", "0"));
        // A redirect means the first item with this barcode was saved.
        Assert.Equal(HttpStatusCode.Redirect, (await browser.PostMultipartAsync("/Items/Create", Retail("Quebec Soda"))).StatusCode);
        // The second item, reusing the barcode within the same company, is refused.
        Assert.Contains("Barcode already exists.", await BodyAsync(await browser.PostMultipartAsync("/Items/Create", Retail("Quebec Juice"))));
    }

    [Fact]
    public async Task A_category_without_a_name_is_shown_again_with_its_message()
    {
        var (browser, _) = await OperatorAsync();
        // A name of a single space counts as missing.
        var response = await browser.PostFormAsync("/Categories/Create", Form(("CategoryCode", ""), ("CategoryName", " "), ("Description", ""), ("IsActive", "true")));
        // A refused create answers 200 with the form shown again, not a redirect.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("Category name is required.", await BodyAsync(response));
    }

    [Fact]
    public async Task Category_rules_unique_names_and_no_changes_while_inactive()
    {
        var (browser, account) = await OperatorAsync();
        var id = await CreateCategoryAsync(browser, account, "Romeo");
        // Trimmed and case-insensitive duplicate of "Romeo".
        Assert.Contains("Category name already exists.", await BodyAsync(await browser.PostFormAsync("/Categories/Create",
            Form(("CategoryCode", ""), ("CategoryName", " romeo "), ("Description", ""), ("IsActive", "true")))));

        var edit = $"/Categories/Edit/{id}";
        Dictionary<string, string> EditForm(string description) => Form(("Category.CategoryId", id.ToString()), ("Category.CategoryCode", ""),
            ("Category.CategoryName", "Romeo"), ("Category.Description", description), ("Category.IsActive", "false"));
        // The first edit only deactivates the category, and it is accepted.
        await browser.PostFormAsync(edit, EditForm("Romeo goods"));
        // Any further change while the category is inactive is refused.
        Assert.Contains("Inactive category cannot be modified. Activate it first.", await BodyAsync(await browser.PostFormAsync(edit, EditForm("Changed"))));
        // The description is still the one saved by the deactivating edit.
        Assert.Equal("Romeo goods|0", await app.ScalarAsync<string>("SELECT Description + '|' + CAST(IsActive AS NVARCHAR(1)) FROM Categories WHERE CategoryId = @id", new { id }));
    }

    [Fact]
    public async Task Supplier_rules_unique_names_valid_fields_and_deleted_names_free_again()
    {
        var (browser, account) = await OperatorAsync();
        var id = await CreateSupplierAsync(browser, account, "Sierra Steel");
        // Every supplier post in this test targets the Save handler.
        const string save = "/Suppliers/Index?handler=Save";
        // An all-upper-case copy of the name counts as a duplicate.
        Assert.Contains("Supplier already exists", await BodyAsync(await browser.PostFormAsync("/Suppliers/Index", SupplierForm(0, "SIERRA STEEL", "x@sierra.example"), save)));

        // "Ta" is two characters, below the minimum of 3. The email has no "@". The website uses
        // ftp rather than http(s).
        var invalid = SupplierForm(0, "Ta", "not-an-email");
        invalid["Supplier.Website"] = "ftp://files.example";
        var page = await BodyAsync(await browser.PostFormAsync("/Suppliers/Index", invalid, save));
        Assert.Contains("Supplier Name must be at least 3 characters", page);
        Assert.Contains("Enter valid email address", page);
        Assert.Contains("Enter a valid website URL, for example https://example.com.", page);

        // Soft-deletes the first supplier.
        await browser.PostFormAsync("/Suppliers/Index", Form(), $"/Suppliers/Index?handler=Delete&id={id}");
        // A deleted supplier's name no longer blocks a new one, so the same name is accepted.
        Assert.Equal(HttpStatusCode.Redirect, (await browser.PostFormAsync("/Suppliers/Index", SupplierForm(0, "Sierra Steel", "sierra.steel@supplier.example"), save)).StatusCode);
        // Two rows now share the name: the deleted one and the new one.
        Assert.Equal(2, await app.ScalarAsync<int>("SELECT COUNT(*) FROM Suppliers WHERE CompanyId = @CompanyId AND SupplierName = 'Sierra Steel'", new { account.CompanyId }));
    }

    [Fact]
    public async Task Customer_price_rules_a_chosen_pair_and_a_price_in_cents()
    {
        var (browser, account) = await OperatorAsync();
        var item = await CreateItemAsync(browser, account, "Coffee Beans", await CreateCategoryAsync(browser, account, "Tango"));
        const string save = "/CustomerPrices/Index?handler=Save";

        // CustomerId "0" means no customer was chosen. "4.125" has three decimals, one more than
        // allowed; both errors appear together.
        var page = await BodyAsync(await browser.PostFormAsync("/CustomerPrices/Index", Form(("CustomerId", "0"), ("ItemId", item.ToString()), ("UnitPrice", "4.125")), save));
        Assert.Contains("Please select customer", page);
        Assert.Contains("Unit Price can have a maximum of 2 decimal places.", page);
        // The refused post wrote no price row.
        Assert.Equal(0, await app.ScalarAsync<int>("SELECT COUNT(*) FROM CustomerItemPrices WHERE CompanyId = @CompanyId", new { account.CompanyId }));
        // Without the company's bulk-pricing setting there is no bulk pricing page.
        Assert.Equal("/AccessDenied", (await browser.Client.GetAsync("/CustomerPrices/BulkPricing")).Headers.Location!.OriginalString);
        // With bulk pricing off, the prices page does not link to it.
        Assert.DoesNotContain("/CustomerPrices/BulkPricing", await browser.GetPageAsync("/CustomerPrices/Index"));
    }

    [Fact]
    public async Task A_new_customer_price_for_another_companys_customer_is_not_saved()
    {
        var (browser, account) = await OperatorAsync();
        // A second, separate account whose company owns the foreign customer.
        var other = await Accounts.ActiveAsync(app);
        // Inserts the customer straight into the table under the other account's CompanyId, bound
        // from its @CompanyId, and returns the new identity as a long.
        var customer = await app.ScalarAsync<long>(@"INSERT INTO Customers (CompanyId, CustomerCode, CustomerName) VALUES (@CompanyId, 'CUS-O', 'Oscar Foods');
SELECT CAST(SCOPE_IDENTITY() AS BIGINT)", other);
        var item = await CreateItemAsync(browser, account, "Olive Oil", await CreateCategoryAsync(browser, account, "Pantry"));

        // Posts this operator's item with the other company's customer id.
        var page = await BodyAsync(await browser.PostFormAsync("/CustomerPrices/Index",
            Form(("CustomerId", customer.ToString()), ("ItemId", item.ToString()), ("UnitPrice", "8.00")), "/CustomerPrices/Index?handler=Save"));
        // The customer is refused as invalid because it belongs to a different company.
        Assert.Contains("Invalid customer", page);
        // No price was stored for this operator's company.
        Assert.Equal(0, await app.ScalarAsync<int>("SELECT COUNT(*) FROM CustomerItemPrices WHERE CompanyId = @CompanyId", new { account.CompanyId }));
    }
}
