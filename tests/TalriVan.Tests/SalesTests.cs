/*
 * Integration tests for the sales side of the web app, run as an operator of a B2B company. Each
 * test seeds its own company, customer and item. The operator's Browser then drives the pages: it
 * fetches a page, posts forms that carry the page's antiforgery token, and follows redirects.
 * Results are checked with SQL through the shared AppFactory. Helpers build on one another:
 * ShopAsync, then RfqAsync, QuoteAsync, PriceAsync and SentQuoteLinkAsync on the quote path, and
 * OrderAsync, InvoiceAsync and PaymentAsync on the billing path. The last group resolves
 * InvoiceService and CustomerPaymentService from a DI scope and calls them directly, without going
 * through pages.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using TalriVan.Services;
using static TalriVan.Tests.Browser;

namespace TalriVan.Tests;

/// <summary>Sales documents: RFQs, quotes and the public quote, orders, invoices,
/// customer payments and sales returns, tried as an operator of a B2B company.</summary>
[Collection("app")]
public class SalesTests(AppFactory app)
{
    /// <summary>
    /// Holds what most tests need: the signed-in browser, the account whose CompanyId scopes the
    /// SQL checks, the seeded customer and item keys, and the customer's email address, which
    /// MailToAsync uses to find mail sent to the buyer.
    /// </summary>
    private sealed record Shop(Browser Browser, Accounts.Account Account, long CustomerId, string CustomerEmail, long ItemId);

    /// <summary>An operator of a B2B company with one customer and one item.</summary>
    private async Task<Shop> ShopAsync()
    {
        // The operator account comes first because its CompanyId scopes both seed rows and the
        // customer's email address.
        var (browser, account) = await Accounts.OperatorAsync(app);
        var email = $"buyer{account.CompanyId}@test.example";
        var customerId = await app.ScalarAsync<long>(@"INSERT INTO Customers (CompanyId, CustomerCode, CustomerName, Email, PaymentTerms, Country, Currency)
VALUES (@CompanyId, 'CUS-T', 'Acme Buyer', @email, '30 Days', 'SG', 'SGD'); SELECT CAST(SCOPE_IDENTITY() AS BIGINT)", new { account.CompanyId, email });
        // The item's 12.50 default price is the unit price that OrderAsync and the order tests
        // reuse, so 4 boxes make the 50.00 totals asserted later.
        var itemId = await app.ScalarAsync<long>(@"INSERT INTO Items (CompanyId, SKU, ItemName, Description, UnitOfMeasure, DefaultPrice)
VALUES (@CompanyId, 'SKU-T', 'Steel Bolt', 'M8 bolt', 'BOX', 12.50); SELECT CAST(SCOPE_IDENTITY() AS BIGINT)", new { account.CompanyId });
        return new Shop(browser, account, customerId, email, itemId);
    }

    /// <summary>Posts a multipart form (with files) carrying the page's antiforgery token.</summary>
    private static async Task<HttpResponseMessage> PostMultipartAsync(Browser browser, string pageUrl, IDictionary<string, string> fields,
        (string Name, string FileName, string Text)[] files, string? postUrl = null)
    {
        // The form page is fetched first only to read a fresh antiforgery token that belongs to
        // this browser's session.
        var page = await browser.GetPageAsync(pageUrl);
        // The pattern expects the hidden input to render its name, type and value attributes in
        // exactly that order. Markup written in any other order will not match.
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        // The token travels as an ordinary multipart field, the same way the page's own form
        // submits it.
        var content = new MultipartFormDataContent { { new StringContent(token), "__RequestVerificationToken" } };
        foreach (var (key, value) in fields) content.Add(new StringContent(value), key);
        // Each file is sent as UTF-8 bytes of its text. Name is the form field that binds the
        // upload, such as Files or UploadFiles, and fileName is what the server sees as the
        // uploaded file's name.
        foreach (var (name, fileName, text) in files) content.Add(new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(text)), name, fileName);
        // When postUrl is given, the token comes from one page and the form is posted to a handler
        // URL. Otherwise the form goes back to the page itself.
        return await browser.Client.PostAsync(postUrl ?? pageUrl, content);
    }

    /// <summary>
    /// Creates an RFQ through the Create page with one line of 4 BOX of the shop's item and one
    /// text attachment, then returns its key.
    /// </summary>
    private async Task<long> RfqAsync(Shop shop)
    {
        // The indexed names Lines[0].ItemId and so on bind to the first element of the page's line
        // list. RFQDate uses the datetime-local shape, for example 2024-05-01T09:30, while the
        // expected delivery date is date-only.
        var response = await PostMultipartAsync(shop.Browser, "/RFQ/Create", Form(("CustomerId", shop.CustomerId.ToString()),
            ("RFQDate", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm")), ("ExpectedDeliveryDate", DateTime.UtcNow.AddDays(10).ToString("yyyy-MM-dd")),
            ("Remarks", "Urgent"), ("Lines[0].ItemId", shop.ItemId.ToString()), ("Lines[0].Quantity", "4"),
            ("Lines[0].Description", "Zinc plated"), ("Lines[0].Unit", "BOX")), [("Files", "spec.txt", "drawing")]);
        // A successful create redirects to the RFQ list, and Location holds the relative "/RFQ",
        // so OriginalString is compared rather than an absolute URI.
        Assert.Equal("/RFQ", response.Headers.Location!.OriginalString);
        // The new key is read as the company's highest RFQId, so it is the newest RFQ of this
        // shop's company.
        return await app.ScalarAsync<long>("SELECT MAX(RFQId) FROM RFQ WHERE CompanyId = @CompanyId", shop.Account);
    }

    /// <summary>
    /// Builds a draft quote from a fresh RFQ, with notes "Best price" that the review-from-quote
    /// test later looks for.
    /// </summary>
    private async Task<long> QuoteAsync(Shop shop)
    {
        var rfqId = await RfqAsync(shop);
        // The RFQ key goes both in the query string, for the page, and in the posted RFQId field,
        // for the bound model.
        var response = await shop.Browser.PostFormAsync($"/Quotes/Create?rfqId={rfqId}", Form(("RFQId", rfqId.ToString()),
            ("QuoteDate", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm")), ("ExpiryDate", DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-dd")),
            ("DeliveryTerms", "FOB"), ("Notes", "Best price")));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // Reading by RFQId assumes a single quote per RFQ. A second quote for the same RFQ would
        // make this pick an arbitrary row.
        return await app.ScalarAsync<long>("SELECT QuoteId FROM QuoteHeaders WHERE RFQId = @rfqId", new { rfqId });
    }

    /// <summary>An order of the shop's customer with one line (4 × 12.50), in the given status.</summary>
    private async Task<long> OrderAsync(Shop shop, string status = "CONFIRMED", long? quoteId = null)
    {
        // Seeds an order straight into the tables without the web pages, with totals fixed at 50
        // (4 × 12.50, no tax or delivery) and payment status UNPAID. Status and an optional
        // QuoteId come from the caller.
        var orderId = await app.ScalarAsync<long>(@"INSERT INTO OrderHeaders (OrderNumber, CompanyId, CustomerId, Status, QuoteId, Subtotal, TaxPercent, TaxAmount, DeliveryAmount, GrandTotal, Currency, PaymentStatus)
VALUES (@number, @CompanyId, @CustomerId, @status, @quoteId, 50, 0, 0, 0, 50, 'SGD', 'UNPAID'); SELECT CAST(SCOPE_IDENTITY() AS BIGINT)",
            new { number = $"ORD-T{Guid.NewGuid():N}"[..16], shop.Account.CompanyId, shop.CustomerId, status, quoteId });
        // The single line matches the header: quantity 4 at 12.50 with no discount gives the line
        // total 50 that the header's subtotal and grand total already state.
        await app.ExecuteAsync("INSERT INTO OrderLines (OrderId, ItemId, Quantity, UnitPrice, DiscountPercent, LineTotal) VALUES (@orderId, @ItemId, 4, 12.50, 0, 50)",
            new { orderId, shop.ItemId });
        return orderId;
    }

    /// <summary>Posts the Invoice button of an order's details page.</summary>
    private static Task<HttpResponseMessage> CreateInvoiceAsync(Shop shop, long orderId) =>
        shop.Browser.PostFormAsync($"/Orders/Details?id={orderId}", Form(), $"/Invoices/Create/{orderId}");

    /// <summary>Posts an invoice's button (Send, MarkPaid) from its details page.</summary>
    private static Task<HttpResponseMessage> InvoiceActionAsync(Shop shop, long invoiceId, string handler) =>
        shop.Browser.PostFormAsync($"/Invoices/Details?id={invoiceId}", Form(), $"/Invoices/Details?handler={handler}&id={invoiceId}");

    /// <summary>
    /// Seeds a CONFIRMED order, invoices it through the order's Invoice button and returns the new
    /// invoice's key. Every call creates a new order, so each call also makes a new invoice.
    /// </summary>
    private async Task<long> InvoiceAsync(Shop shop)
    {
        var orderId = await OrderAsync(shop);
        var response = await CreateInvoiceAsync(shop, orderId);
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // One invoice per order is expected here. The lookup is by OrderId, not by anything in the
        // redirect.
        return await app.ScalarAsync<long>("SELECT InvoiceId FROM InvoiceHeaders WHERE OrderId = @orderId", new { orderId });
    }

    /// <summary>
    /// Invoices a new order and pays it with the MarkPaid button, then returns the customer payment
    /// that MarkPaid is expected to have allocated to that invoice.
    /// </summary>
    private async Task<long> PaymentAsync(Shop shop)
    {
        var invoiceId = await InvoiceAsync(shop);
        Assert.Equal(HttpStatusCode.Redirect, (await InvoiceActionAsync(shop, invoiceId, "MarkPaid")).StatusCode);
        // The payment key is read through the allocation row, so the test fails here if MarkPaid
        // records no allocation.
        return await app.ScalarAsync<long>("SELECT CustomerPaymentId FROM CustomerPaymentAllocations WHERE InvoiceId = @invoiceId", new { invoiceId });
    }

    /// <summary>
    /// Checks a file download: status 200, the application/pdf media type, and the first four bytes
    /// reading "%PDF", the header every PDF file starts with.
    /// </summary>
    private static async Task AssertPdfAsync(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("application/pdf", response.Content.Headers.ContentType!.MediaType);
        var bytes = await response.Content.ReadAsByteArrayAsync();
        // Reading four bytes throws if the body is shorter than four bytes, which also fails the
        // test.
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
    }

    // ---------- RFQs ----------

    [Fact]
    public async Task An_RFQ_is_created_with_its_lines_and_an_attachment()
    {
        var shop = await ShopAsync();
        var rfqId = await RfqAsync(shop);

        // The fields are joined into one string so a single query checks the status, description,
        // unit and quantity. The quantity is expected to convert as 4.00.
        Assert.Equal("OPEN|Zinc plated|BOX|4.00", await app.ScalarAsync<string>(
            "SELECT r.Status + '|' + l.Description + '|' + l.Unit + '|' + CAST(l.Quantity AS NVARCHAR(20)) FROM RFQ r JOIN RFQItems l ON l.RFQId = r.RFQId WHERE r.RFQId = @rfqId", new { rfqId }));
        // The attachment is looked up by entity type and RFQ key, so it must be stored against the
        // RFQ and not against a line.
        Assert.Equal("spec.txt", await app.ScalarAsync<string>("SELECT FileName FROM Attachments WHERE EntityType = 'RFQ' AND EntityId = @rfqId", new { rfqId }));
        var list = await shop.Browser.GetPageAsync("/RFQ/Index");
        // The list page must link to the new RFQ's details.
        Assert.Contains($"/RFQ/Details?id={rfqId}", list);
    }

    [Fact]
    public async Task An_RFQ_with_a_file_of_a_refused_type_is_not_saved()
    {
        var shop = await ShopAsync();
        // Only the second file, a .csv, is of a refused type. The .txt file next to it is the same
        // kind RfqAsync uploads successfully.
        var response = await PostMultipartAsync(shop.Browser, "/RFQ/Create", Form(("CustomerId", shop.CustomerId.ToString()),
            ("RFQDate", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm")), ("Lines[0].ItemId", shop.ItemId.ToString()), ("Lines[0].Quantity", "4")),
            [("Files", "spec.txt", "drawing"), ("Files", "prices.csv", "a,b")]);

        // The form page is re-rendered with the error message instead of redirecting.
        Assert.Contains("is not allowed", await response.Content.ReadAsStringAsync());
        // Zero RFQs for the company shows that one refused file stops the whole RFQ, including the
        // allowed file and the line.
        Assert.Equal(0, await app.ScalarAsync<int>("SELECT COUNT(*) FROM RFQ WHERE CompanyId = @CompanyId", shop.Account));
    }

    [Fact]
    public async Task The_RFQ_form_gets_remarks_suggested_for_its_lines()
    {
        var shop = await ShopAsync();
        // The create page is loaded only to get an antiforgery token for the JSON call below.
        var page = await shop.Browser.GetPageAsync("/RFQ/Create");
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        // The endpoint takes a JSON array of item and quantity pairs, here one pair for 4 units of
        // the shop's item.
        var request = new HttpRequestMessage(HttpMethod.Post, "/AI/GenerateRFQRemarks")
        {
            Content = new StringContent($"[{{\"itemId\":{shop.ItemId},\"quantity\":4}}]", System.Text.Encoding.UTF8, "application/json"),
        };
        // A JSON post has no form field for the token, so it goes in the RequestVerificationToken
        // header instead.
        request.Headers.Add("RequestVerificationToken", token);

        var json = await (await shop.Browser.Client.SendAsync(request)).Content.ReadAsStringAsync();
        // The reply is checked as raw JSON text: a success flag set to true and some mention of
        // quantity in the suggested remarks.
        Assert.Contains("\"success\":true", json);
        Assert.Contains("quantity", json);
    }

    [Fact]
    public async Task An_RFQ_is_viewed_and_its_delivery_date_remarks_and_attachments_edited()
    {
        var shop = await ShopAsync();
        var rfqId = await RfqAsync(shop);
        var details = $"/RFQ/Details?id={rfqId}";
        Assert.Contains("Steel Bolt", await shop.Browser.GetPageAsync(details));

        var date = DateTime.UtcNow.AddDays(20).ToString("yyyy-MM-dd");
        // The update is posted to the Update handler from the details page. It changes the
        // delivery date and remarks and adds terms.pdf under the UploadFiles field.
        var response = await PostMultipartAsync(shop.Browser, details, Form(("ExpectedDeliveryDate", date), ("Remarks", "Deliver to dock 3")),
            [("UploadFiles", "terms.pdf", "terms")], $"/RFQ/Details?handler=Update&id={rfqId}");
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal("Deliver to dock 3", await app.ScalarAsync<string>("SELECT Remarks FROM RFQ WHERE RFQId = @rfqId", new { rfqId }));
        // Two attachments means the new file was added next to spec.txt from RfqAsync, not put in
        // its place.
        Assert.Equal(2, await app.ScalarAsync<int>("SELECT COUNT(*) FROM Attachments WHERE EntityType = 'RFQ' AND EntityId = @rfqId", new { rfqId }));
        Assert.Contains("terms.pdf", await shop.Browser.GetPageAsync(details));
    }

    [Fact]
    public async Task Lines_are_added_to_and_removed_from_an_RFQ()
    {
        var shop = await ShopAsync();
        var rfqId = await RfqAsync(shop);
        var details = $"/RFQ/Details?id={rfqId}";
        // A second item is inserted directly with only the columns the RFQ line needs.
        var nut = await app.ScalarAsync<long>(@"INSERT INTO Items (CompanyId, SKU, ItemName, DefaultPrice) VALUES (@CompanyId, 'SKU-N', 'Hex Nut', 1);
SELECT CAST(SCOPE_IDENTITY() AS BIGINT)", shop.Account);

        // AddItem takes the item key and quantity and adds them as a new RFQ line.
        await shop.Browser.PostFormAsync(details, Form(("ItemId", nut.ToString()), ("Quantity", "10")), $"/RFQ/Details?handler=AddItem&id={rfqId}");
        Assert.Contains("Hex Nut", await shop.Browser.GetPageAsync(details));

        // In the RFQ's DeleteItem handler, id is the RFQ key and itemId is the item's key, not a
        // line key. The order page's handler uses these names differently.
        var removed = await shop.Browser.PostFormAsync(details, Form(), $"/RFQ/Details?handler=DeleteItem&id={rfqId}&itemId={nut}");
        Assert.Equal(HttpStatusCode.Redirect, removed.StatusCode);
        // One line left means only the Hex Nut line went and the original Steel Bolt line from
        // RfqAsync stayed.
        Assert.Equal(1, await app.ScalarAsync<int>("SELECT COUNT(*) FROM RFQItems WHERE RFQId = @rfqId", new { rfqId }));
    }

    [Fact]
    public async Task An_RFQ_attachment_is_deleted()
    {
        var shop = await ShopAsync();
        var rfqId = await RfqAsync(shop);
        // The attachment key is the one spec.txt that RfqAsync uploaded.
        var attachmentId = await app.ScalarAsync<long>("SELECT AttachmentId FROM Attachments WHERE EntityId = @rfqId", new { rfqId });

        // DeleteAttachment takes the RFQ key as id and the attachment to remove as attachmentId.
        var response = await shop.Browser.PostFormAsync($"/RFQ/Details?id={rfqId}", Form(), $"/RFQ/Details?handler=DeleteAttachment&id={rfqId}&attachmentId={attachmentId}");
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal(0, await app.ScalarAsync<int>("SELECT COUNT(*) FROM Attachments WHERE EntityId = @rfqId", new { rfqId }));
    }

    [Fact]
    public async Task A_plain_link_to_an_RFQ_delete_removes_nothing()
    {
        var shop = await ShopAsync();
        var rfqId = await RfqAsync(shop);
        var attachmentId = await app.ScalarAsync<long>("SELECT AttachmentId FROM Attachments WHERE EntityId = @rfqId", new { rfqId });

        // Both handlers are hit with plain GET requests, the way a followed link or prefetch would
        // reach them. The test expects such requests to change no data.
        await shop.Browser.Client.GetAsync($"/RFQ/Details?handler=DeleteItem&id={rfqId}&itemId={shop.ItemId}");
        await shop.Browser.Client.GetAsync($"/RFQ/Details?handler=DeleteAttachment&id={rfqId}&attachmentId={attachmentId}");
        // "1|1" packs two counts into one value: the RFQ still has its one line and its one
        // attachment.
        Assert.Equal("1|1", await app.ScalarAsync<string>(@"SELECT CAST((SELECT COUNT(*) FROM RFQItems WHERE RFQId = @rfqId) AS NVARCHAR(5)) + '|'
+ CAST((SELECT COUNT(*) FROM Attachments WHERE EntityType = 'RFQ' AND EntityId = @rfqId) AS NVARCHAR(5))", new { rfqId }));
    }

    [Fact]
    public async Task The_RFQ_PDF_is_downloaded()
    {
        var shop = await ShopAsync();
        var rfqId = await RfqAsync(shop);
        // The RFQ PDF comes from the details page's Pdf handler through a plain GET.
        await AssertPdfAsync(await shop.Browser.Client.GetAsync($"/RFQ/Details?handler=Pdf&id={rfqId}"));
    }

    [Fact]
    public async Task The_RFQ_is_emailed_to_the_customer()
    {
        var shop = await ShopAsync();
        var rfqId = await RfqAsync(shop);
        // The RFQ number is read first because MailToAsync is given it along with the customer's
        // address to pick out the mail.
        var number = await app.ScalarAsync<string>("SELECT RFQNumber FROM RFQ WHERE RFQId = @rfqId", new { rfqId });

        // Emailing is a POST to the Email handler, which answers with a redirect.
        Assert.Equal(HttpStatusCode.Redirect, (await shop.Browser.PostFormAsync($"/RFQ/Details?id={rfqId}", Form(), $"/RFQ/Details?handler=Email&id={rfqId}")).StatusCode);
        var mail = await app.MailToAsync(shop.CustomerEmail, number!);
        // The RFQ mail must carry the document as a PDF attachment.
        Assert.Contains(mail.Attachments, a => a.ContentType.MimeType == "application/pdf");
    }

    // ---------- Quotes and the public quote ----------

    [Fact]
    public async Task A_draft_quote_is_created_from_an_RFQ()
    {
        var shop = await ShopAsync();
        var quoteId = await QuoteAsync(shop);

        // A quote made from an RFQ starts as DRAFT.
        Assert.Equal("DRAFT", await app.ScalarAsync<string>("SELECT Status FROM QuoteHeaders WHERE QuoteId = @quoteId", new { quoteId }));
        // One quote line shows that the RFQ's single line was copied over.
        Assert.Equal(1, await app.ScalarAsync<int>("SELECT COUNT(*) FROM QuoteLines WHERE QuoteId = @quoteId", new { quoteId }));
        Assert.Contains($"/Quotes/Details?id={quoteId}", await shop.Browser.GetPageAsync("/Quotes/Index"));
    }

    /// <summary>
    /// Saves prices on the quote's single line. With the defaults, 4 × 20 less 10% gives 80 − 8 =
    /// 72, the subtotal several tests expect.
    /// </summary>
    private async Task PriceAsync(Shop shop, long quoteId, string price = "20", string discount = "10")
    {
        var lineId = await app.ScalarAsync<long>("SELECT QuoteLineId FROM QuoteLines WHERE QuoteId = @quoteId", new { quoteId });
        // The form repeats the line's key, name and quantity with the new price and discount, and
        // posts them to the Save handler.
        var response = await shop.Browser.PostFormAsync($"/Quotes/Details?id={quoteId}", Form(("Lines[0].QuoteLineId", lineId.ToString()),
            ("Lines[0].ItemName", "Steel Bolt"), ("Lines[0].Quantity", "4"), ("Lines[0].UnitPrice", price), ("Lines[0].DiscountPercent", discount)),
            $"/Quotes/Details?handler=Save&id={quoteId}");
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
    }

    [Fact]
    public async Task Quote_line_prices_and_discounts_are_edited()
    {
        var shop = await ShopAsync();
        var quoteId = await QuoteAsync(shop);
        await PriceAsync(shop, quoteId);

        // 72 is the PriceAsync defaults traced through: 4 × 20 = 80, less 10% = 72.
        Assert.Equal(72m, await app.ScalarAsync<decimal>("SELECT Subtotal FROM QuoteHeaders WHERE QuoteId = @quoteId", new { quoteId }));
        // The details page shows the subtotal with two decimals.
        Assert.Contains("72.00", await shop.Browser.GetPageAsync($"/Quotes/Details?id={quoteId}"));
    }

    [Fact]
    public async Task Quote_totals_are_taken_from_the_saved_lines_not_the_posted_quantity()
    {
        var shop = await ShopAsync();
        var quoteId = await QuoteAsync(shop);
        var lineId = await app.ScalarAsync<long>("SELECT QuoteLineId FROM QuoteLines WHERE QuoteId = @quoteId", new { quoteId });
        // The posted quantity is 5, while the saved line holds 4.
        await shop.Browser.PostFormAsync($"/Quotes/Details?id={quoteId}", Form(("Lines[0].QuoteLineId", lineId.ToString()),
            ("Lines[0].ItemName", "Steel Bolt"), ("Lines[0].Quantity", "5"), ("Lines[0].UnitPrice", "20"), ("Lines[0].DiscountPercent", "10")),
            $"/Quotes/Details?handler=Save&id={quoteId}");

        // The subtotal is still 72, 4 × 20 less 10%. Had the posted 5 been used it would be 5 × 20
        // less 10% = 90, so totals must come from the stored quantity.
        Assert.Equal(72m, await app.ScalarAsync<decimal>("SELECT Subtotal FROM QuoteHeaders WHERE QuoteId = @quoteId", new { quoteId }));
    }

    [Fact]
    public async Task The_quote_PDF_is_downloaded()
    {
        var shop = await ShopAsync();
        var quoteId = await QuoteAsync(shop);
        // Pricing must happen first, since a line without a unit price makes the download refuse,
        // as a later test shows.
        await PriceAsync(shop, quoteId);
        await AssertPdfAsync(await shop.Browser.Client.GetAsync($"/Quotes/Details?handler=Download&id={quoteId}"));
    }

    /// <summary>Prices and sends the quote; returns the public link read from the mail.</summary>
    private async Task<string> SentQuoteLinkAsync(Shop shop, long quoteId)
    {
        // The quote is priced before sending so that SendQuote has no unpriced line in its way.
        await PriceAsync(shop, quoteId);
        var sent = await shop.Browser.PostFormAsync($"/Quotes/Details?id={quoteId}", Form(), $"/Quotes/Details?handler=SendQuote&id={quoteId}");
        Assert.Equal(HttpStatusCode.Redirect, sent.StatusCode);
        // The quote number lets MailToAsync find this quote's mail among the customer's.
        var number = await app.ScalarAsync<string>("SELECT QuoteNumber FROM QuoteHeaders WHERE QuoteId = @quoteId", new { quoteId });
        var mail = await app.MailToAsync(shop.CustomerEmail, number!);
        return new Uri(Regex.Match(mail.HtmlBody, @"https?://[^""'\s<]+/q/[0-9a-f]{32}").Value).PathAndQuery;
    }

    [Fact]
    public async Task The_quote_is_emailed_with_its_public_link()
    {
        var shop = await ShopAsync();
        var quoteId = await QuoteAsync(shop);
        var link = await SentQuoteLinkAsync(shop, quoteId);

        // Sending moves the quote from DRAFT to SENT.
        Assert.Equal("SENT", await app.ScalarAsync<string>("SELECT Status FROM QuoteHeaders WHERE QuoteId = @quoteId", new { quoteId }));
        // The link must end with the stored public token. The "-" fallback turns a null token into
        // a failed match instead of a null argument to EndsWith.
        Assert.EndsWith(await app.ScalarAsync<string>("SELECT PublicToken FROM QuoteHeaders WHERE QuoteId = @quoteId", new { quoteId }) ?? "-", link);
    }

    [Fact]
    public async Task The_customer_opens_the_public_quote_and_accepts_it()
    {
        var shop = await ShopAsync();
        var quoteId = await QuoteAsync(shop);
        var link = await SentQuoteLinkAsync(shop, quoteId);
        // A browser other than the operator's opens the public link, so the page is reached apart
        // from the operator's session.
        var visitor = app.NewBrowser();
        Assert.Contains("Acme Buyer", await visitor.GetPageAsync(link));

        // The customer's comment is posted with the Accept handler on the same public path.
        var accepted = await visitor.PostFormAsync(link, Form(("CustomerComment", "Go ahead")), $"{link}?handler=Accept");
        // After accepting, the customer is sent back to the same public quote link.
        Assert.Equal(link, accepted.Headers.Location!.OriginalString);
        // The status and the customer's comment are joined into one string and checked together.
        Assert.Equal("ACCEPTED|Go ahead", await app.ScalarAsync<string>("SELECT Status + '|' + CustomerRemarks FROM QuoteHeaders WHERE QuoteId = @quoteId", new { quoteId }));
    }

    [Fact]
    public async Task The_customer_asks_for_a_revision_of_the_public_quote()
    {
        var shop = await ShopAsync();
        var quoteId = await QuoteAsync(shop);
        var link = await SentQuoteLinkAsync(shop, quoteId);
        var visitor = app.NewBrowser();

        // Asking for a revision stores REVISION_REQUESTED, which the next line checks.
        await visitor.PostFormAsync(link, Form(("CustomerComment", "Lower the price")), $"{link}?handler=Revise");
        Assert.Equal("REVISION_REQUESTED", await app.ScalarAsync<string>("SELECT Status FROM QuoteHeaders WHERE QuoteId = @quoteId", new { quoteId }));
        // Rejecting after a revision request still answers with a redirect. The resulting status
        // is not checked here.
        var rejected = await visitor.PostFormAsync(link, Form(("CustomerComment", "No")), $"{link}?handler=Reject");
        Assert.Equal(HttpStatusCode.Redirect, rejected.StatusCode);
    }

    // ---------- Orders ----------

    /// <summary>Posts an order's status button (ConfirmOrder, MarkShipped, MarkCompleted) from its details page.</summary>
    private static Task<HttpResponseMessage> OrderActionAsync(Shop shop, long orderId, string handler) =>
        shop.Browser.PostFormAsync($"/Orders/Details?id={orderId}", Form(), $"/Orders/Details?handler={handler}&id={orderId}");

    [Fact]
    public async Task Orders_are_listed_and_searched()
    {
        var shop = await ShopAsync();
        var orderId = await OrderAsync(shop);
        // The generated order number is read back so it can be searched for.
        var number = await app.ScalarAsync<string>("SELECT OrderNumber FROM OrderHeaders WHERE OrderId = @orderId", new { orderId });

        var page = await shop.Browser.GetPageAsync($"/Orders/Index?SearchTerm={number}");
        Assert.Contains(number!, page);
        // A search term that matches nothing must leave this order off the list.
        Assert.DoesNotContain(number!, await shop.Browser.GetPageAsync("/Orders/Index?SearchTerm=nothing-like-it"));
    }

    [Fact]
    public async Task An_order_is_cancelled()
    {
        var shop = await ShopAsync();
        var orderId = await OrderAsync(shop);
        // Cancel is posted from the list page with the order key in the query string. A CONFIRMED
        // order with no invoice becomes CANCELLED.
        await shop.Browser.PostFormAsync("/Orders/Index", Form(), $"/Orders/Index?handler=Cancel&id={orderId}");
        Assert.Equal("CANCELLED", await app.ScalarAsync<string>("SELECT Status FROM OrderHeaders WHERE OrderId = @orderId", new { orderId }));
    }

    [Fact]
    public async Task A_manual_new_order_is_deleted()
    {
        var shop = await ShopAsync();
        var orderId = await OrderAsync(shop, "NEW");
        // An order still in NEW status is removed outright by the list's Delete handler, leaving
        // no header row.
        await shop.Browser.PostFormAsync("/Orders/Index", Form(), $"/Orders/Index?handler=Delete&id={orderId}");
        Assert.Equal(0, await app.ScalarAsync<int>("SELECT COUNT(*) FROM OrderHeaders WHERE OrderId = @orderId", new { orderId }));
    }

    [Fact]
    public async Task An_order_is_created_by_hand()
    {
        var shop = await ShopAsync();
        // A hand-made order carries a delivery charge of 15, the customer's PO and the terms. No
        // lines are posted, so lines are added later on the details page.
        var response = await shop.Browser.PostFormAsync("/Orders/Create", Form(("CustomerId", shop.CustomerId.ToString()), ("Currency", "SGD"),
            ("DeliveryDate", DateTime.UtcNow.AddDays(5).ToString("yyyy-MM-dd")), ("DeliveryAmount", "15"), ("CustomerPO", "PO-77"),
            ("DeliveryTerms", "EXW"), ("PaymentTerms", "30 Days"), ("ShippingAddress", "1 Dock Road"), ("SalesPerson", "Sam"), ("Notes", "")));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // The redirect leads to the new order's page, which must show the PO number.
        var page = await shop.Browser.FollowAsync(response);
        Assert.Contains("PO-77", page);
        // An order entered by hand starts as NEW. It is found by the PO that was just posted.
        Assert.Equal("NEW", await app.ScalarAsync<string>("SELECT Status FROM OrderHeaders WHERE CompanyId = @CompanyId AND CustomerPO = 'PO-77'", shop.Account));
    }

    [Fact]
    public async Task An_accepted_quote_becomes_an_order()
    {
        var shop = await ShopAsync();
        var quoteId = await QuoteAsync(shop);
        var link = await SentQuoteLinkAsync(shop, quoteId);
        // The quote must be ACCEPTED before it can become an order, so the customer accepts it
        // through the public link first, with an empty comment.
        await app.NewBrowser().PostFormAsync(link, Form(("CustomerComment", "")), $"{link}?handler=Accept");

        var review = $"/Orders/ReviewFromQuote?quoteId={quoteId}";
        // The review page shows the quote's notes before the order is created.
        Assert.Contains("Best price", await shop.Browser.GetPageAsync(review));
        var response = await shop.Browser.PostFormAsync(review, Form(("OrderDate", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm")),
            ("DeliveryDate", DateTime.UtcNow.AddDays(7).ToString("yyyy-MM-dd")), ("PaymentTerms", "30 Days"), ("DeliveryCharge", "0"), ("CustomerPO", ""), ("Notes", "")),
            $"/Orders/ReviewFromQuote?handler=CreateOrder&quoteId={quoteId}");
        // Creating the order redirects to the new order's details page. Only the path prefix is
        // checked, since the order key is not known here.
        Assert.StartsWith("/Orders/Details", response.Headers.Location!.OriginalString);
        // The order's subtotal carries the quote's priced total of 72 (4 × 20 less 10%).
        Assert.Equal(72m, await app.ScalarAsync<decimal>("SELECT Subtotal FROM OrderHeaders WHERE QuoteId = @quoteId", new { quoteId }));
    }

    [Fact]
    public async Task A_quote_not_yet_accepted_does_not_become_an_order()
    {
        var shop = await ShopAsync();
        var quoteId = await QuoteAsync(shop);
        await PriceAsync(shop, quoteId);
        // The quote is priced but never sent or accepted, so it is still DRAFT when CreateOrder is
        // posted.
        var response = await shop.Browser.PostFormAsync($"/Orders/ReviewFromQuote?quoteId={quoteId}", Form(("OrderDate", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm")),
            ("DeliveryDate", DateTime.UtcNow.AddDays(7).ToString("yyyy-MM-dd")), ("PaymentTerms", "30 Days"), ("DeliveryCharge", "0"), ("CustomerPO", ""), ("Notes", "")),
            $"/Orders/ReviewFromQuote?handler=CreateOrder&quoteId={quoteId}");
        // A quote that is not accepted sends the operator back to the quote's details page, and no
        // order row is written for it.
        Assert.Equal($"/Quotes/Details?id={quoteId}", response.Headers.Location!.OriginalString);
        Assert.Equal(0, await app.ScalarAsync<int>("SELECT COUNT(*) FROM OrderHeaders WHERE QuoteId = @quoteId", new { quoteId }));
    }

    [Fact]
    public async Task Lines_are_added_to_and_removed_from_an_order()
    {
        var shop = await ShopAsync();
        var orderId = await OrderAsync(shop, "NEW");
        var details = $"/Orders/Details?id={orderId}";

        // A second line of 2 × 10 is added to the seeded order, which already has one line.
        await shop.Browser.PostFormAsync(details, Form(("ItemId", shop.ItemId.ToString()), ("Quantity", "2"), ("UnitPrice", "10"), ("DiscountPercent", "0")),
            $"/Orders/Details?handler=AddItem&id={orderId}");
        Assert.Equal(2, await app.ScalarAsync<int>("SELECT COUNT(*) FROM OrderLines WHERE OrderId = @orderId", new { orderId }));
        Assert.Contains("Steel Bolt", await shop.Browser.GetPageAsync(details));

        var lineId = await app.ScalarAsync<long>("SELECT MAX(OrderLineId) FROM OrderLines WHERE OrderId = @orderId", new { orderId });
        // In the order page's DeleteItem handler, id is the order line key and orderId is the
        // order. The RFQ page's handler uses id differently.
        await shop.Browser.PostFormAsync(details, Form(), $"/Orders/Details?handler=DeleteItem&id={lineId}&orderId={orderId}");
        Assert.Equal(1, await app.ScalarAsync<int>("SELECT COUNT(*) FROM OrderLines WHERE OrderId = @orderId", new { orderId }));
    }

    [Fact]
    public async Task An_order_moves_through_its_statuses()
    {
        var shop = await ShopAsync();
        var orderId = await OrderAsync(shop, "NEW");
        const string status = "SELECT Status FROM OrderHeaders WHERE OrderId = @orderId";
        // 4 x 12.50 and 12 x 4.00 less 5%, 12% tax, delivery 10: 117.07 in all, stored at the column's two places
        await app.ExecuteAsync("UPDATE OrderHeaders SET TaxPercent = 12, DeliveryAmount = 10 WHERE OrderId = @orderId", new { orderId });
        // This added line is the 12 × 4.00 less 5% in the note above, 45.60. Together with the
        // seeded 50 it makes the 95.60 subtotal.
        await shop.Browser.PostFormAsync($"/Orders/Details?id={orderId}", Form(("ItemId", shop.ItemId.ToString()), ("Quantity", "12"), ("UnitPrice", "4"),
            ("DiscountPercent", "5")), $"/Orders/Details?handler=AddItem&id={orderId}");

        // Each status button is posted in turn and checked right away, so a broken step fails at
        // its own check.
        await OrderActionAsync(shop, orderId, "ConfirmOrder");
        Assert.Equal("CONFIRMED", await app.ScalarAsync<string>(status, new { orderId }));
        await OrderActionAsync(shop, orderId, "MarkShipped");
        Assert.Equal("SHIPPED", await app.ScalarAsync<string>(status, new { orderId }));
        // The invoice is raised from the SHIPPED order and then sent, which makes it open to a
        // payment.
        await CreateInvoiceAsync(shop, orderId);
        var invoiceId = await app.ScalarAsync<long>("SELECT InvoiceId FROM InvoiceHeaders WHERE OrderId = @orderId", new { orderId });
        await InvoiceActionAsync(shop, invoiceId, "Send");
        // The receipt pays the invoice's full 117.07 in cash, all of it allocated to this invoice,
        // before completion is tried.
        await shop.Browser.PostFormAsync($"/Payments/Receive?customerId={shop.CustomerId}", Form(("CustomerId", shop.CustomerId.ToString()),
            ("PaymentDate", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm")), ("PaymentMethod", "Cash"), ("ReferenceNumber", ""), ("Amount", "117.07"),
            ("Invoices[0].InvoiceId", invoiceId.ToString()), ("Invoices[0].IsSelected", "true"), ("Invoices[0].PayAmount", "117.07"), ("Invoices[0].Balance", "117.07")));
        // The order is expected to reach COMPLETED once it is shipped, invoiced and paid.
        await OrderActionAsync(shop, orderId, "MarkCompleted");
        Assert.Equal("COMPLETED", await app.ScalarAsync<string>(status, new { orderId }));
    }

    [Fact]
    public async Task A_plain_link_to_an_order_action_changes_nothing()
    {
        var shop = await ShopAsync();
        var orderId = await OrderAsync(shop, "NEW");
        var lineId = await app.ScalarAsync<long>("SELECT OrderLineId FROM OrderLines WHERE OrderId = @orderId", new { orderId });

        // Both actions are reached with plain GET requests, one deleting the only line and one
        // confirming the order.
        await shop.Browser.Client.GetAsync($"/Orders/Details?handler=DeleteItem&id={lineId}&orderId={orderId}");
        await shop.Browser.Client.GetAsync($"/Orders/Details?handler=ConfirmOrder&id={orderId}");
        // "NEW|1" shows the status did not change and the single line is still there.
        Assert.Equal("NEW|1", await app.ScalarAsync<string>(
            "SELECT Status + '|' + CAST((SELECT COUNT(*) FROM OrderLines WHERE OrderId = @orderId) AS NVARCHAR(5)) FROM OrderHeaders WHERE OrderId = @orderId", new { orderId }));
    }

    [Fact]
    public async Task An_order_line_is_edited()
    {
        var shop = await ShopAsync();
        // The order is created by hand, with a delivery charge of 10 and the PO-12 reference, so
        // that it can be found below.
        await shop.Browser.PostFormAsync("/Orders/Create", Form(("CustomerId", shop.CustomerId.ToString()), ("Currency", "SGD"),
            ("DeliveryDate", DateTime.UtcNow.AddDays(5).ToString("yyyy-MM-dd")), ("DeliveryAmount", "10"), ("CustomerPO", "PO-12"),
            ("DeliveryTerms", "EXW"), ("PaymentTerms", "30 Days"), ("ShippingAddress", "1 Dock Road"), ("SalesPerson", "Sam"), ("Notes", "")));
        var orderId = await app.ScalarAsync<long>("SELECT OrderId FROM OrderHeaders WHERE CompanyId = @CompanyId AND CustomerPO = 'PO-12'", shop.Account);
        // No tax rate is set up for the company's country; the order gets 12% as one would give it.
        await app.ExecuteAsync("UPDATE OrderHeaders SET TaxPercent = 12 WHERE OrderId = @orderId", new { orderId });
        // Two lines are added: 4 × 12.50 with no discount (50.00), then 10 × 4.00 less 5% (38.00).
        foreach (var (quantity, price, discount) in new[] { ("4", "12.50", "0"), ("10", "4.00", "5") })
            await shop.Browser.PostFormAsync($"/Orders/Details?id={orderId}", Form(("ItemId", shop.ItemId.ToString()), ("Quantity", quantity),
                ("UnitPrice", price), ("DiscountPercent", discount)), $"/Orders/Details?handler=AddItem&id={orderId}");
        // The highest line key is the second line just added, the 10 × 4.00 one.
        var lineId = await app.ScalarAsync<long>("SELECT MAX(OrderLineId) FROM OrderLines WHERE OrderId = @orderId", new { orderId });

        // EditItem raises the second line's quantity from 10 to 12 and keeps the 4.00 price and
        // the 5% discount.
        var response = await shop.Browser.PostFormAsync($"/Orders/EditItem?id={lineId}", Form(("Item.Id", lineId.ToString()), ("Item.OrderId", orderId.ToString()),
            ("Item.Quantity", "12"), ("Item.UnitPrice", "4.00"), ("Item.DiscountPercent", "5")));
        // Saving a line sends the operator back to the order's details page.
        Assert.Equal($"/Orders/Details?id={orderId}", response.Headers.Location!.OriginalString);
        // Subtotal 50.00 + 45.60 (12 × 4 = 48, less 5%) = 95.60. Tax at 12% is 11.472, kept as
        // 11.47. Adding delivery of 10 gives 117.07, so the header totals must be worked out again
        // after the edit.
        Assert.Equal("95.60|11.47|117.07", await app.ScalarAsync<string>(
            "SELECT CAST(Subtotal AS NVARCHAR(20)) + '|' + CAST(TaxAmount AS NVARCHAR(20)) + '|' + CAST(GrandTotal AS NVARCHAR(20)) FROM OrderHeaders WHERE OrderId = @orderId", new { orderId }));
    }

    [Fact]
    public async Task The_order_confirmation_PDF_is_downloaded()
    {
        var shop = await ShopAsync();
        var orderId = await OrderAsync(shop);
        // The order confirmation PDF is served from a separate Download page.
        await AssertPdfAsync(await shop.Browser.Client.GetAsync($"/Orders/Download?id={orderId}"));
    }

    [Fact]
    public async Task The_invoice_is_viewed_and_its_simple_PDF_downloaded_from_the_order_side()
    {
        var shop = await ShopAsync();
        var invoiceId = await InvoiceAsync(shop);
        var number = await app.ScalarAsync<string>("SELECT InvoiceNumber FROM InvoiceHeaders WHERE InvoiceId = @invoiceId", new { invoiceId });

        // The order side has its own invoice view, which must show the invoice number.
        Assert.Contains(number!, await shop.Browser.GetPageAsync($"/Orders/Invoice?id={invoiceId}"));
        await AssertPdfAsync(await shop.Browser.Client.GetAsync($"/Orders/Invoice?handler=Download&id={invoiceId}"));
    }

    // ---------- Invoices ----------

    [Fact]
    public async Task An_invoice_is_generated_from_an_order()
    {
        var shop = await ShopAsync();
        var orderId = await OrderAsync(shop);
        // The Invoice button on the order page posts to /Invoices/Create with the order key in the
        // path.
        var response = await CreateInvoiceAsync(shop, orderId);
        var invoiceId = await app.ScalarAsync<long>("SELECT InvoiceId FROM InvoiceHeaders WHERE OrderId = @orderId", new { orderId });

        // The button redirects to the new invoice's details page.
        Assert.Equal($"/Invoices/Details?id={invoiceId}", response.Headers.Location!.OriginalString);
        // Raising an invoice moves the order to INVOICED.
        Assert.Equal("INVOICED", await app.ScalarAsync<string>("SELECT Status FROM OrderHeaders WHERE OrderId = @orderId", new { orderId }));
        // The invoice's grand total is taken from the order, 50 for the seeded line.
        Assert.Equal(50m, await app.ScalarAsync<decimal>("SELECT GrandTotal FROM InvoiceHeaders WHERE InvoiceId = @invoiceId", new { invoiceId }));
    }

    [Fact]
    public async Task Invoices_are_listed_and_filtered()
    {
        var shop = await ShopAsync();
        var invoiceId = await InvoiceAsync(shop);
        var number = await app.ScalarAsync<string>("SELECT InvoiceNumber FROM InvoiceHeaders WHERE InvoiceId = @invoiceId", new { invoiceId });

        // A new invoice is UNPAID, so it shows under the UNPAID filter for its own customer.
        Assert.Contains(number!, await shop.Browser.GetPageAsync($"/Invoices/Index?PaymentFilter=UNPAID&CustomerId={shop.CustomerId}"));
        // It must be missing from the PAID filter.
        Assert.DoesNotContain(number!, await shop.Browser.GetPageAsync("/Invoices/Index?PaymentFilter=PAID"));
    }

    [Fact]
    public async Task Invoices_are_exported_to_Excel()
    {
        var shop = await ShopAsync();
        await InvoiceAsync(shop);
        var response = await shop.Browser.Client.GetAsync("/Invoices/Index?handler=ExportExcel");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The export is an Excel workbook served with the spreadsheetml media type.
        Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", response.Content.Headers.ContentType!.MediaType);
        // An .xlsx file is a ZIP package, and ZIP files begin with the bytes "PK".
        Assert.StartsWith("PK", System.Text.Encoding.ASCII.GetString(await response.Content.ReadAsByteArrayAsync(), 0, 2));
    }

    [Fact]
    public async Task Invoice_details_are_shown()
    {
        var shop = await ShopAsync();
        var invoiceId = await InvoiceAsync(shop);
        var page = await shop.Browser.GetPageAsync($"/Invoices/Details?id={invoiceId}");
        Assert.Contains("Steel Bolt", page);
        Assert.Contains("Acme Buyer", page);
    }

    [Fact]
    public async Task The_invoice_PDF_is_downloaded()
    {
        var shop = await ShopAsync();
        var invoiceId = await InvoiceAsync(shop);
        await AssertPdfAsync(await shop.Browser.Client.GetAsync($"/Invoices/Details?handler=Download&id={invoiceId}"));
    }

    [Fact]
    public async Task The_invoice_PDF_shows_the_company_logo()
    {
        var shop = await ShopAsync();
        // The company gets a logo path before the invoice is made, so the PDF can include the logo
        // image.
        await app.ExecuteAsync("UPDATE Companies SET LogoPath = 'images/sylevo-logo.png' WHERE CompanyId = @CompanyId", shop.Account);
        var invoiceId = await InvoiceAsync(shop);
        // The PDF is saved to a temp file because the external tool reads a path, not a stream.
        var pdf = Path.GetTempFileName();
        await File.WriteAllBytesAsync(pdf, await shop.Browser.Client.GetByteArrayAsync($"/Invoices/Details?handler=Download&id={invoiceId}"));

        // The pdfimages command-line tool must be on the PATH. Its -list option prints one row per
        // embedded image, with the page, number, type, width and height.
        using var images = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("pdfimages", ["-list", pdf]) { RedirectStandardOutput = true })!;
        // The listing must hold an image of 240 by 80 pixels.
        Assert.Matches(@"image\s+240\s+80\s", await images.StandardOutput.ReadToEndAsync());
    }

    [Fact]
    public async Task The_invoice_is_emailed()
    {
        var shop = await ShopAsync();
        var invoiceId = await InvoiceAsync(shop);
        var number = await app.ScalarAsync<string>("SELECT InvoiceNumber FROM InvoiceHeaders WHERE InvoiceId = @invoiceId", new { invoiceId });

        // Send posts from the invoice page, and the invoice's number then picks out the customer's
        // mail.
        await InvoiceActionAsync(shop, invoiceId, "Send");
        var mail = await app.MailToAsync(shop.CustomerEmail, number!);
        Assert.Contains(mail.Attachments, a => a.ContentType.MimeType == "application/pdf");
        // Sending attaches the invoice PDF and moves a DRAFT invoice to SENT.
        Assert.Equal("SENT", await app.ScalarAsync<string>("SELECT Status FROM InvoiceHeaders WHERE InvoiceId = @invoiceId", new { invoiceId }));
    }

    [Fact]
    public async Task A_paid_invoice_is_emailed_and_stays_paid()
    {
        var shop = await ShopAsync();
        await PaymentAsync(shop);
        // The highest invoice key for the company is the invoice PaymentAsync just paid.
        var invoiceId = await app.ScalarAsync<long>("SELECT MAX(InvoiceId) FROM InvoiceHeaders WHERE CompanyId = @CompanyId", shop.Account);
        var number = await app.ScalarAsync<string>("SELECT InvoiceNumber FROM InvoiceHeaders WHERE InvoiceId = @invoiceId", new { invoiceId });

        await InvoiceActionAsync(shop, invoiceId, "Send");
        // The mail must still be sent for a paid invoice, since MailToAsync is given this
        // invoice's number.
        await app.MailToAsync(shop.CustomerEmail, number!);
        // Sending a paid invoice keeps its PAID status and does not turn it to SENT.
        Assert.Equal("PAID", await app.ScalarAsync<string>("SELECT Status FROM InvoiceHeaders WHERE InvoiceId = @invoiceId", new { invoiceId }));
    }

    [Fact]
    public async Task A_plain_link_to_an_invoice_action_changes_nothing()
    {
        var shop = await ShopAsync();
        var invoiceId = await InvoiceAsync(shop);
        // A second order, never invoiced, is the target of the GET on Create below.
        var orderId = await OrderAsync(shop);

        // Send, MarkPaid and Create are all reached with plain GET requests.
        await shop.Browser.Client.GetAsync($"/Invoices/Details?handler=Send&id={invoiceId}");
        await shop.Browser.Client.GetAsync($"/Invoices/Details?handler=MarkPaid&id={invoiceId}");
        await shop.Browser.Client.GetAsync($"/Invoices/Create/{orderId}");
        // "DRAFT|UNPAID|0" packs three checks: the invoice's status and payment status did not
        // change, and the second order has no invoice.
        Assert.Equal("DRAFT|UNPAID|0", await app.ScalarAsync<string>(@"SELECT Status + '|' + PaymentStatus + '|'
+ CAST((SELECT COUNT(*) FROM InvoiceHeaders WHERE OrderId = @orderId) AS NVARCHAR(5)) FROM InvoiceHeaders WHERE InvoiceId = @invoiceId", new { invoiceId, orderId }));
    }

    [Fact]
    public async Task An_invoice_is_marked_fully_paid()
    {
        var shop = await ShopAsync();
        var invoiceId = await InvoiceAsync(shop);
        // PaymentAsync makes and pays its own new order and invoice, and leaves the invoice
        // created above unpaid.
        await PaymentAsync(shop);
        // The key is moved to the newest invoice, the paid one, which the checks below are about.
        invoiceId = await app.ScalarAsync<long>("SELECT MAX(InvoiceId) FROM InvoiceHeaders WHERE CompanyId = @CompanyId", shop.Account);

        // A fully paid invoice reads PAID with a balance of 0.00.
        Assert.Equal("PAID|0.00", await app.ScalarAsync<string>(
            "SELECT PaymentStatus + '|' + CAST(BalanceAmount AS NVARCHAR(20)) FROM InvoiceHeaders WHERE InvoiceId = @invoiceId", new { invoiceId }));
        // The full 50 of the invoice is allocated to it from the payment.
        Assert.Equal(50m, await app.ScalarAsync<decimal>("SELECT AllocatedAmount FROM CustomerPaymentAllocations WHERE InvoiceId = @invoiceId", new { invoiceId }));
    }

    // ---------- Customer payments ----------

    [Fact]
    public async Task Payments_are_listed_and_filtered()
    {
        var shop = await ShopAsync();
        var paymentId = await PaymentAsync(shop);
        // The payment's generated number is what the list pages are searched for.
        var number = await app.ScalarAsync<string>("SELECT PaymentNumber FROM CustomerPayments WHERE CustomerPaymentId = @paymentId", new { paymentId });

        // Filtered by the shop's customer, the list shows the payment. A search that matches
        // nothing does not.
        Assert.Contains(number!, await shop.Browser.GetPageAsync($"/Payments/Index?CustomerId={shop.CustomerId}"));
        Assert.DoesNotContain(number!, await shop.Browser.GetPageAsync("/Payments/Index?SearchTerm=nothing-like-it"));
    }

    [Fact]
    public async Task A_payment_receipt_is_shown()
    {
        var shop = await ShopAsync();
        var paymentId = await PaymentAsync(shop);
        var page = await shop.Browser.GetPageAsync($"/Payments/Details?id={paymentId}");
        Assert.Contains("Acme Buyer", page);
        // The receipt shows the 50 allocated by MarkPaid, written with two decimals.
        Assert.Contains("50.00", page);
    }

    [Fact]
    public async Task The_receipt_PDF_is_downloaded()
    {
        var shop = await ShopAsync();
        var paymentId = await PaymentAsync(shop);
        await AssertPdfAsync(await shop.Browser.Client.GetAsync($"/Payments/Details?handler=Download&id={paymentId}"));
    }

    [Fact]
    public async Task The_receipt_is_emailed()
    {
        var shop = await ShopAsync();
        var paymentId = await PaymentAsync(shop);
        var number = await app.ScalarAsync<string>("SELECT PaymentNumber FROM CustomerPayments WHERE CustomerPaymentId = @paymentId", new { paymentId });

        // The receipt is sent with a plain GET to the Send handler, not a POST.
        await shop.Browser.Client.GetAsync($"/Payments/Details?handler=Send&id={paymentId}");
        var mail = await app.MailToAsync(shop.CustomerEmail, number!);
        // The receipt mail must carry a PDF attachment.
        Assert.Contains(mail.Attachments, a => a.ContentType.MimeType == "application/pdf");
    }

    [Fact]
    public async Task A_payment_is_received_and_allocated_to_open_invoices()
    {
        var shop = await ShopAsync();
        var invoiceId = await InvoiceAsync(shop);
        // The invoice is sent first, so it counts as open and shows on the receive page.
        await InvoiceActionAsync(shop, invoiceId, "Send");
        var receive = $"/Payments/Receive?customerId={shop.CustomerId}";
        // The "-" fallback turns a null invoice number into a failed Contains instead of a null
        // argument.
        Assert.Contains(await app.ScalarAsync<string>("SELECT InvoiceNumber FROM InvoiceHeaders WHERE InvoiceId = @invoiceId", new { invoiceId }) ?? "-",
            await shop.Browser.GetPageAsync(receive));

        // The payment of 20 is set against an invoice whose balance is 50, with the amount on the
        // header and on the selected invoice row.
        var response = await shop.Browser.PostFormAsync(receive, Form(("CustomerId", shop.CustomerId.ToString()),
            ("PaymentDate", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm")), ("PaymentMethod", "Cash"), ("ReferenceNumber", ""), ("Amount", "20"),
            ("Invoices[0].InvoiceId", invoiceId.ToString()), ("Invoices[0].IsSelected", "true"), ("Invoices[0].PayAmount", "20"), ("Invoices[0].Balance", "50")));
        // Receiving a payment redirects to the payments list.
        Assert.Equal("/Payments", response.Headers.Location!.OriginalString);
        // 50 − 20 leaves 30.00 open, so the invoice is PARTIAL.
        Assert.Equal("PARTIAL|30.00", await app.ScalarAsync<string>(
            "SELECT PaymentStatus + '|' + CAST(BalanceAmount AS NVARCHAR(20)) FROM InvoiceHeaders WHERE InvoiceId = @invoiceId", new { invoiceId }));
    }

    // ---------- Sales returns ----------

    private async Task<long> ReturnAsync(Shop shop)
    {
        // Seeds a sales return directly in the tables: 1 × 12.50 of the shop's item against a
        // freshly invoiced order, numbered RET-T1.
        var invoiceId = await InvoiceAsync(shop);
        var returnId = await app.ScalarAsync<long>(@"INSERT INTO POSReturnHeaders (ReturnNumber, InvoiceId, CompanyId, GrandTotal)
VALUES ('RET-T1', @invoiceId, @CompanyId, 12.50); SELECT CAST(SCOPE_IDENTITY() AS BIGINT)", new { invoiceId, shop.Account.CompanyId });
        await app.ExecuteAsync("INSERT INTO POSReturnLines (ReturnId, ItemId, Qty, UnitPrice, LineTotal) VALUES (@returnId, @ItemId, 1, 12.50, 12.50)",
            new { returnId, shop.ItemId });
        return returnId;
    }

    [Fact]
    public async Task Sales_returns_are_listed()
    {
        var shop = await ShopAsync();
        var returnId = await ReturnAsync(shop);
        var page = await shop.Browser.GetPageAsync("/SalesReturns/Index");
        Assert.Contains("RET-T1", page);
        // The list links to each return's details with the key in the path, not in the query
        // string.
        Assert.Contains($"/SalesReturns/Details/{returnId}", page);
    }

    [Fact]
    public async Task A_sales_return_is_viewed()
    {
        var shop = await ShopAsync();
        var returnId = await ReturnAsync(shop);
        var page = await shop.Browser.GetPageAsync($"/SalesReturns/Details/{returnId}");
        Assert.Contains("RET-T1", page);
        // The details page names the item of the return line, which it can only get from the
        // seeded item's key.
        Assert.Contains("Steel Bolt", page);
    }

    // ---------- InvoiceService for the other modules ----------

    private async Task<T> WithInvoiceServiceAsync<T>(Func<InvoiceService, Task<T>> call)
    {
        // Each call gets its own DI scope, disposed after the awaited call, so scoped dependencies
        // of the services are not shared between calls.
        using var scope = app.Services.CreateScope();
        return await call(scope.ServiceProvider.GetRequiredService<InvoiceService>());
    }

    private async Task<(Accounts.Account Account, long CustomerId, long ItemId)> CompanyAsync(string businessType)
    {
        // Unlike ShopAsync, this seeds an active account of the given business type plus a
        // customer and a 40.00 service item. There is no browser, since these tests call the
        // services directly.
        var account = await Accounts.ActiveAsync(app, businessType);
        var customerId = await app.ScalarAsync<long>(@"INSERT INTO Customers (CompanyId, CustomerCode, CustomerName, PaymentTerms)
VALUES (@CompanyId, 'CUS-S', 'Service Customer', '7 Days'); SELECT CAST(SCOPE_IDENTITY() AS BIGINT)", account);
        var itemId = await app.ScalarAsync<long>(@"INSERT INTO Items (CompanyId, SKU, ItemName, DefaultPrice) VALUES (@CompanyId, 'SKU-S', 'Service Fee', 40);
SELECT CAST(SCOPE_IDENTITY() AS BIGINT)", account);
        return (account, customerId, itemId);
    }

    /// <summary>
    /// Returns "number|grand total|line count", for example "INV-…|120.00|2". Tests use EndsWith
    /// because the generated number is not known in advance.
    /// </summary>
    private Task<string?> InvoiceSummaryAsync(long invoiceId) => app.ScalarAsync<string>(
        "SELECT InvoiceNumber + '|' + CAST(GrandTotal AS NVARCHAR(20)) + '|' + CAST((SELECT COUNT(*) FROM InvoiceLines WHERE InvoiceId = @invoiceId) AS NVARCHAR(5)) FROM InvoiceHeaders WHERE InvoiceId = @invoiceId",
        new { invoiceId });

    [Fact]
    public async Task A_healthcare_charge_opens_a_patient_invoice_and_an_adjustment_changes_its_total()
    {
        var (account, customerId, itemId) = await CompanyAsync("HEALTHCARE");
        var patientId = await app.ScalarAsync<long>(@"INSERT INTO Patients (CompanyId, CustomerId, PatientCode, FirstName, LastName)
VALUES (@CompanyId, @customerId, 'PAT-1', 'Ann', 'Lee'); SELECT CAST(SCOPE_IDENTITY() AS BIGINT)", new { account.CompanyId, customerId });

        // The first charge is 2 × 40 = 80 for the patient, with no appointment passed.
        var invoiceId = await WithInvoiceServiceAsync(s => s.GenerateHealthcareInvoiceAsync(account.CompanyId, patientId, null, itemId, 2, 40m, account.UserId));
        // A second charge for the same patient must go on the same invoice, adding 1 × 40.
        Assert.Equal(invoiceId, await WithInvoiceServiceAsync(s => s.GenerateHealthcareInvoiceAsync(account.CompanyId, patientId, null, itemId, 1, 40m, account.UserId)));
        // 80 + 40 = 120.00, on two lines, one per charge.
        Assert.EndsWith("|120.00|2", await InvoiceSummaryAsync(invoiceId));

        // The adjustment is called with 40 and 10 and must report success. The check below expects
        // the grand total to go from 120 to 90.
        Assert.True(await WithInvoiceServiceAsync(s => s.AdjustHealthcareInvoiceAsync(account.CompanyId, patientId, 40m, 10m, account.UserId)));
        Assert.Equal(90m, await app.ScalarAsync<decimal>("SELECT GrandTotal FROM InvoiceHeaders WHERE InvoiceId = @invoiceId", new { invoiceId }));
    }

    [Fact]
    public async Task Each_healthcare_charge_keeps_the_tax_of_its_own_item()
    {
        var (account, customerId, itemId) = await CompanyAsync("HEALTHCARE");
        var patientId = await app.ScalarAsync<long>(@"INSERT INTO Patients (CompanyId, CustomerId, PatientCode, FirstName, LastName)
VALUES (@CompanyId, @customerId, 'PAT-2', 'Bo', 'Ng'); SELECT CAST(SCOPE_IDENTITY() AS BIGINT)", new { account.CompanyId, customerId });
        // The X-Ray item has a 10% tax, while the shop's service item has none set.
        var taxedId = await app.ScalarAsync<long>(@"INSERT INTO Items (CompanyId, SKU, ItemName, DefaultPrice, TaxPercent) VALUES (@CompanyId, 'SKU-X', 'X-Ray', 40, 10);
SELECT CAST(SCOPE_IDENTITY() AS BIGINT)", account);

        await WithInvoiceServiceAsync(s => s.GenerateHealthcareInvoiceAsync(account.CompanyId, patientId, null, taxedId, 1, 40m, account.UserId));
        var invoiceId = await WithInvoiceServiceAsync(s => s.GenerateHealthcareInvoiceAsync(account.CompanyId, patientId, null, itemId, 1, 40m, account.UserId));
        // 40 plus 10% tax is 44, and the untaxed 40 added to it gives 84.00 on two lines. So each
        // charge keeps its own item's tax instead of taking the rate of the other line.
        Assert.EndsWith("|84.00|2", await InvoiceSummaryAsync(invoiceId));
    }

    [Fact]
    public async Task Student_fees_of_a_period_become_one_invoice()
    {
        var (account, customerId, itemId) = await CompanyAsync("EDUCATION");
        var categoryId = await app.ScalarAsync<long>(@"INSERT INTO Categories (CompanyId, CategoryCode, CategoryName) VALUES (@CompanyId, 'CAT-F', 'Tuition');
SELECT CAST(SCOPE_IDENTITY() AS BIGINT)", account);
        // The fee's category is tied to the item, and the customer is marked PAYER. The invoice
        // line depends on both for the fee to be found and billed.
        await app.ExecuteAsync("UPDATE Items SET CategoryId = @categoryId WHERE ItemId = @itemId; UPDATE Customers SET CustomerCategory = 'PAYER' WHERE CustomerId = @customerId",
            new { categoryId, itemId, customerId });
        var admissionId = await app.ScalarAsync<long>(@"INSERT INTO Admissions (CompanyId, AdmissionNo, FirstName, LastName) VALUES (@CompanyId, 'ADM-1', 'Kim', 'Tan');
SELECT CAST(SCOPE_IDENTITY() AS BIGINT)", account);
        // A student needs an admission row, so the admission is inserted first and its key passed
        // in.
        var studentId = await app.ScalarAsync<long>(@"INSERT INTO Students (CompanyId, CustomerId, StudentNo, AdmissionId) VALUES (@CompanyId, @customerId, 'STU-1', @admissionId);
SELECT CAST(SCOPE_IDENTITY() AS BIGINT)", new { account.CompanyId, customerId, admissionId });
        // One unbilled fee of 300 in period 1, with a balance equal to the amount.
        await app.ExecuteAsync(@"INSERT INTO StudentFeeInvoices (CompanyId, StudentId, BusinessPeriodId, FeeCategoryId, Amount, DueDate, BalanceAmount)
VALUES (@CompanyId, @studentId, 1, @categoryId, 300, SYSUTCDATETIME(), 300)", new { account.CompanyId, studentId, categoryId });

        // Period 1 is the BusinessPeriodId of the seeded fee.
        var invoiceId = await WithInvoiceServiceAsync(s => s.GenerateInvoiceFromStudentFees(account.CompanyId, studentId, 1));
        // All the fees of the period, here a single one of 300, make one invoice with one line.
        Assert.EndsWith("|300.00|1", await InvoiceSummaryAsync(invoiceId));
        // The fee row is linked back to the invoice that billed it.
        Assert.Equal(invoiceId, await app.ScalarAsync<long>("SELECT InvoiceId FROM StudentFeeInvoices WHERE StudentId = @studentId", new { studentId }));
    }

    [Fact]
    public async Task A_student_fee_is_billed_once_when_its_category_has_two_items()
    {
        var (account, customerId, itemId) = await CompanyAsync("EDUCATION");
        var categoryId = await app.ScalarAsync<long>(@"INSERT INTO Categories (CompanyId, CategoryCode, CategoryName) VALUES (@CompanyId, 'CAT-F', 'Tuition');
SELECT CAST(SCOPE_IDENTITY() AS BIGINT)", account);
        // A second item in the same fee category is added, so a join from the fee to the
        // category's items could match two rows.
        await app.ExecuteAsync(@"UPDATE Items SET CategoryId = @categoryId WHERE ItemId = @itemId; UPDATE Customers SET CustomerCategory = 'PAYER' WHERE CustomerId = @customerId;
INSERT INTO Items (CompanyId, SKU, ItemName, DefaultPrice, CategoryId) VALUES (@CompanyId, 'SKU-T2', 'Tuition Term 2', 40, @categoryId)", new { account.CompanyId, categoryId, itemId, customerId });
        // The first SCOPE_IDENTITY gives the admission's key to the student row. The closing
        // SELECT then returns the student's key, the latest identity in the batch.
        var studentId = await app.ScalarAsync<long>(@"INSERT INTO Admissions (CompanyId, AdmissionNo, FirstName, LastName) VALUES (@CompanyId, 'ADM-2', 'Lin', 'Ho');
INSERT INTO Students (CompanyId, CustomerId, StudentNo, AdmissionId) VALUES (@CompanyId, @customerId, 'STU-2', SCOPE_IDENTITY());
SELECT CAST(SCOPE_IDENTITY() AS BIGINT)", new { account.CompanyId, customerId });
        await app.ExecuteAsync(@"INSERT INTO StudentFeeInvoices (CompanyId, StudentId, BusinessPeriodId, FeeCategoryId, Amount, DueDate, BalanceAmount)
VALUES (@CompanyId, @studentId, 1, @categoryId, 300, SYSUTCDATETIME(), 300)", new { account.CompanyId, studentId, categoryId });

        var invoiceId = await WithInvoiceServiceAsync(s => s.GenerateInvoiceFromStudentFees(account.CompanyId, studentId, 1));
        // A single 300.00 line shows the fee was billed once, not once per item in its category.
        Assert.EndsWith("|300.00|1", await InvoiceSummaryAsync(invoiceId));
    }

    [Fact]
    public async Task A_completed_job_schedule_becomes_an_invoice()
    {
        var (account, customerId, itemId) = await CompanyAsync("SERVICES");
        var workOrderId = await app.ScalarAsync<long>(@"INSERT INTO WorkOrders (CompanyId, WorkOrderCode) VALUES (@CompanyId, 'WO-1');
SELECT CAST(SCOPE_IDENTITY() AS BIGINT)", account);
        // A job schedule already COMPLETED, for the 40.00 service item, under a work order.
        var jobId = await app.ScalarAsync<long>(@"INSERT INTO JobSchedules (CompanyId, JobScheduleCode, WorkOrderId, CustomerId, ItemId, Status)
VALUES (@CompanyId, 'JS-1', @workOrderId, @customerId, @itemId, 'COMPLETED'); SELECT CAST(SCOPE_IDENTITY() AS BIGINT)", new { account.CompanyId, workOrderId, customerId, itemId });

        var invoiceId = await WithInvoiceServiceAsync(s => s.GenerateInvoiceFromJobScheduleAsync(account.CompanyId, jobId));
        // The invoice has one line at the item's default price of 40.00.
        Assert.EndsWith("|40.00|1", await InvoiceSummaryAsync(invoiceId));
        // The job schedule is linked back to its invoice.
        Assert.Equal(invoiceId, await app.ScalarAsync<long>("SELECT InvoiceId FROM JobSchedules WHERE JobScheduleId = @jobId", new { jobId }));
    }

    [Fact]
    public async Task A_payment_for_one_invoice_is_recorded_in_the_callers_transaction()
    {
        var shop = await ShopAsync();
        var invoiceId = await InvoiceAsync(shop);
        using var scope = app.Services.CreateScope();
        var payments = scope.ServiceProvider.GetRequiredService<CustomerPaymentService>();
        // The test opens its own connection and transaction and hands both to the service, so the
        // payment is written inside the caller's transaction.
        await using var con = new Microsoft.Data.SqlClient.SqlConnection(app.ConnectionString);
        await con.OpenAsync();
        await using var tran = con.BeginTransaction();

        // A cash payment of the full 50 for the single invoice, with reference R-1.
        var paymentId = await payments.CreatePaymentForInvoice(con, tran, shop.Account.CompanyId, shop.CustomerId, invoiceId, 50m, "CASH", "R-1", shop.Account.UserId);
        // Committing before the checks is needed because app.ScalarAsync is not given this
        // transaction.
        tran.Commit();

        Assert.Equal(invoiceId, await app.ScalarAsync<long>("SELECT InvoiceId FROM CustomerPaymentAllocations WHERE CustomerPaymentId = @paymentId", new { paymentId }));
        // Paying the full 50 turns the invoice to PAID.
        Assert.Equal("PAID", await app.ScalarAsync<string>("SELECT PaymentStatus FROM InvoiceHeaders WHERE InvoiceId = @invoiceId", new { invoiceId }));
    }

    // ---------- Rules the jobs rest on ----------

    [Fact]
    public async Task The_quote_PDF_is_refused_while_a_line_has_no_price()
    {
        var shop = await ShopAsync();
        var quoteId = await QuoteAsync(shop);
        // The quote is never priced, so its line has no unit price when the download is asked for.
        var response = await shop.Browser.Client.GetAsync($"/Quotes/Details?handler=Download&id={quoteId}");
        // The download is refused by redirecting, and the page reached shows the message asking
        // for a unit price.
        Assert.Contains("Please enter unit price", await shop.Browser.FollowAsync(response));
    }

    [Fact]
    public async Task An_unknown_public_quote_link_is_not_found()
    {
        // A random 32-hex token has the same shape as a real public link but matches no quote, so
        // the answer must be 404.
        var response = await app.NewBrowser().Client.GetAsync($"/q/{Guid.NewGuid():N}");
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Fact]
    public async Task An_order_with_a_paid_invoice_is_not_cancelled()
    {
        var shop = await ShopAsync();
        await PaymentAsync(shop);
        // PaymentAsync's order is the newest for the company.
        var orderId = await app.ScalarAsync<long>("SELECT MAX(OrderId) FROM OrderHeaders WHERE CompanyId = @CompanyId", shop.Account);
        // Invoicing moved that order to INVOICED, so it is set back to CONFIRMED. That way only
        // the paid invoice, not the status, can be what stops the cancel.
        await app.ExecuteAsync("UPDATE OrderHeaders SET Status = 'CONFIRMED' WHERE OrderId = @orderId", new { orderId });

        await shop.Browser.PostFormAsync("/Orders/Index", Form(), $"/Orders/Index?handler=Cancel&id={orderId}");
        // The order is still CONFIRMED after Cancel is posted.
        Assert.Equal("CONFIRMED", await app.ScalarAsync<string>("SELECT Status FROM OrderHeaders WHERE OrderId = @orderId", new { orderId }));
    }

    [Fact]
    public async Task An_order_with_a_zero_price_line_is_not_confirmed()
    {
        var shop = await ShopAsync();
        var orderId = await OrderAsync(shop, "NEW");
        // The seeded line's price is set to zero straight in the table, with the order left in
        // NEW.
        await app.ExecuteAsync("UPDATE OrderLines SET UnitPrice = 0 WHERE OrderId = @orderId", new { orderId });

        var response = await OrderActionAsync(shop, orderId, "ConfirmOrder");
        // Confirming is refused with an error alert on the page reached after the redirect, and
        // the status stays NEW.
        Assert.Contains("alert-danger", await shop.Browser.FollowAsync(response));
        Assert.Equal("NEW", await app.ScalarAsync<string>("SELECT Status FROM OrderHeaders WHERE OrderId = @orderId", new { orderId }));
    }

    [Fact]
    public async Task An_order_is_shipped_only_once_confirmed_and_is_not_confirmed_again()
    {
        var shop = await ShopAsync();
        var orderId = await OrderAsync(shop, "NEW");
        const string status = "SELECT Status FROM OrderHeaders WHERE OrderId = @orderId";
        // Shipping a NEW order is refused, leaving it NEW.
        await OrderActionAsync(shop, orderId, "MarkShipped");
        Assert.Equal("NEW", await app.ScalarAsync<string>(status, new { orderId }));

        await OrderActionAsync(shop, orderId, "ConfirmOrder");
        // After confirming, the invoice button moves the order on to INVOICED.
        await CreateInvoiceAsync(shop, orderId);
        Assert.Equal("INVOICED", await app.ScalarAsync<string>(status, new { orderId }));
        await OrderActionAsync(shop, orderId, "MarkShipped");
        // Shipping from INVOICED is allowed. A repeated ConfirmOrder must not take a SHIPPED order
        // back to CONFIRMED.
        await OrderActionAsync(shop, orderId, "ConfirmOrder");
        Assert.Equal("SHIPPED", await app.ScalarAsync<string>(status, new { orderId }));
    }

    [Fact]
    public async Task A_bank_transfer_without_a_reference_is_not_received()
    {
        var shop = await ShopAsync();
        var invoiceId = await InvoiceAsync(shop);
        await InvoiceActionAsync(shop, invoiceId, "Send");
        var receive = $"/Payments/Receive?customerId={shop.CustomerId}";

        // Bank Transfer is posted with an empty reference. The form has no header Amount field,
        // only the selected invoice's pay amount of 20.
        var response = await shop.Browser.PostFormAsync(receive, Form(("CustomerId", shop.CustomerId.ToString()),
            ("PaymentDate", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm")), ("PaymentMethod", "Bank Transfer"), ("ReferenceNumber", ""),
            ("Invoices[0].InvoiceId", invoiceId.ToString()), ("Invoices[0].IsSelected", "true"), ("Invoices[0].PayAmount", "20"), ("Invoices[0].Balance", "50")));
        // The page is shown again with the message instead of redirecting.
        Assert.Contains("Reference number is required", await response.Content.ReadAsStringAsync());
        // No allocation shows that nothing was recorded.
        Assert.Equal(0, await app.ScalarAsync<int>("SELECT COUNT(*) FROM CustomerPaymentAllocations WHERE InvoiceId = @invoiceId", new { invoiceId }));
    }

    [Fact]
    public async Task A_reference_number_over_50_characters_is_not_received()
    {
        var shop = await ShopAsync();
        var invoiceId = await InvoiceAsync(shop);
        await InvoiceActionAsync(shop, invoiceId, "Send");
        // A Cheque payment with a 51-character reference, one over the 50 the message allows.
        var response = await shop.Browser.PostFormAsync($"/Payments/Receive?customerId={shop.CustomerId}", Form(("CustomerId", shop.CustomerId.ToString()),
            ("PaymentDate", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm")), ("PaymentMethod", "Cheque"), ("ReferenceNumber", new string('7', 51)), ("Amount", "20"),
            ("Invoices[0].InvoiceId", invoiceId.ToString()), ("Invoices[0].IsSelected", "true"), ("Invoices[0].PayAmount", "20"), ("Invoices[0].Balance", "50")));
        Assert.Contains("Reference number cannot exceed 50 characters.", await response.Content.ReadAsStringAsync());
        // Going over the length limit records no allocation either.
        Assert.Equal(0, await app.ScalarAsync<int>("SELECT COUNT(*) FROM CustomerPaymentAllocations WHERE InvoiceId = @invoiceId", new { invoiceId }));
    }
}
