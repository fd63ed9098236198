/*
 * Drives the subscription, checkout, invoice-payment and licence pages through a cookie-carrying
 * Browser, then reads back the subscription, invoice and payment rows those pages write. Each test
 * starts from a newly activated company (or an operator account), subscribes it to the free trial
 * through Accounts, and then walks one further flow. The tests assert on redirect targets as well
 * as rows. PlanAsync resolves a plan id by its display name, and Card supplies the card fields
 * that both payment handlers accept.
 */
using System.Net;
using static TalriVan.Tests.Browser;

namespace TalriVan.Tests;

/// <summary>Subscription, checkout, billing invoices and the licence gate.</summary>
[Collection("app")]
public class PlatformSubscriptionTests(AppFactory app)
{
    /// <summary>
    /// Filtered to the B2B business type, so the name is matched only among B2B plans. The lookup
    /// yields the plan id that the Subscribe and Checkout forms expect.
    /// </summary>
    private Task<long> PlanAsync(string name) =>
        app.ScalarAsync<long>("SELECT PlanId FROM SubscriptionPlans WHERE BusinessType = 'B2B' AND PlanName = @name", new { name });

    /// <summary>
    /// Field pairs that are spread after the plan or invoice id with `..`, so both Pay handlers
    /// receive the same card. The checkout test shows that this card number is accepted where
    /// "1234" is refused.
    /// </summary>
    private static readonly (string, string)[] Card = [("PaymentMethod", "CARD"), ("CardNumber", "4111 1111 1111 1111"), ("Expiry", "12/30"), ("CVV", "123")];

    /// <summary>A company admin, signed in (sent to /Subscription, which the licence gate lets through).</summary>
    private async Task<(Browser Browser, Accounts.Account Account)> CompanyAdminAsync()
    {
        var account = await Accounts.ActiveAsync(app);
        var browser = app.NewBrowser();
        // A freshly activated company has no subscription, so its login redirects to
        // /Subscription. Asserting this here makes a test fail at once if the account does not
        // start in that state.
        Assert.Equal("/Subscription", (await Accounts.LogInAsync(browser, account.Email)).Headers.Location!.OriginalString);
        return (browser, account);
    }

    [Fact]
    public async Task A_new_company_subscribes_to_the_free_trial_for_60_days_and_sees_it()
    {
        var (browser, account) = await CompanyAdminAsync();
        Assert.Contains("Free for 60 Days", await browser.GetPageAsync("/Subscription"));

        // Subscribing to the trial sends the user to /Dashboard.
        var subscribed = await Accounts.SubscribeTrialAsync(app, browser);
        Assert.Equal("/Dashboard", subscribed.Headers.Location!.OriginalString);
        // The trial must run exactly 60 days between StartDate and EndDate. The account object
        // fills @CompanyId. A zero-amount invoice is recorded as already PAID.
        Assert.Equal(60, await app.ScalarAsync<int>(
            "SELECT DATEDIFF(DAY, StartDate, EndDate) FROM CompanySubscriptions WHERE CompanyId = @CompanyId AND SubscriptionStatus = 'ACTIVE'", account));
        Assert.Equal("PAID", await app.ScalarAsync<string>("SELECT Status FROM BillingInvoices WHERE CompanyId = @CompanyId AND Amount = 0", account));

        var page = await browser.GetPageAsync("/Subscription");
        Assert.Contains("Free Trial", page);
        Assert.Contains("Standard Monthly", page);
        // A second subscribe to the same plan is refused. FollowAsync loads the redirect target,
        // which carries the refusal message.
        var again = await Accounts.SubscribeTrialAsync(app, browser);
        Assert.Contains("You are already subscribed to this plan.", await browser.FollowAsync(again));
    }

    [Fact]
    public async Task A_subscribed_company_user_is_stopped_at_licence_activation_and_kept_off_operator_pages()
    {
        var (browser, account) = await CompanyAdminAsync();
        await Accounts.SubscribeTrialAsync(app, browser);

        // A fresh browser logs in again. Once subscribed, login goes to /Dashboard rather than
        // /Subscription, but the licence gate then redirects each company page to
        // /License/Activate. StartsWith allows anything appended to that path.
        var login = await Accounts.LogInAsync(browser = app.NewBrowser(), account.Email);
        Assert.Equal("/Dashboard", login.Headers.Location!.OriginalString);
        foreach (var page in new[] { "/Dashboard", "/Settings", "/Settings/Users", "/Billing/Checkout?planId=2" })
            Assert.StartsWith("/License/Activate", (await browser.Client.GetAsync(page)).Headers.Location!.OriginalString);
        // /Subscription stays reachable behind the gate with a 200, and an operator page sends a
        // company user back to /Dashboard.
        Assert.Equal(HttpStatusCode.OK, (await browser.Client.GetAsync("/Subscription")).StatusCode);
        Assert.Equal("/Dashboard", (await browser.Client.GetAsync("/SuperAdmin/Companies")).Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task The_licence_page_sends_the_key_to_the_licence_server_and_shows_its_refusal()
    {
        var (browser, _) = await CompanyAdminAsync();
        await Accounts.SubscribeTrialAsync(app, browser);

        // The refused key returns the page with its error text instead of redirecting. The later
        // /Dashboard check shows that the gate still holds, so a refused key activates nothing.
        var response = await browser.PostFormAsync("/License/Activate", Form(("LicenseKey", "dvg-1y-0000-0000")));
        Assert.Contains("This licence key is not valid.", await response.Content.ReadAsStringAsync());
        Assert.StartsWith("/License/Activate", (await browser.Client.GetAsync("/Dashboard")).Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task A_paid_plan_is_checked_out_and_paid_by_card()
    {
        var (browser, account) = await Accounts.OperatorAsync(app);
        await Accounts.SubscribeTrialAsync(app, browser);
        var monthly = await PlanAsync("Standard Monthly");

        // Choosing a paid plan on the Subscribe handler does not subscribe at once. It redirects
        // to checkout for that plan id.
        var toCheckout = await browser.PostFormAsync("/Subscription", Form(("planId", monthly.ToString())), "/Subscription?handler=Subscribe");
        Assert.Equal($"/Billing/Checkout?planId={monthly}", toCheckout.Headers.Location!.OriginalString);
        var checkout = $"/Billing/Checkout?planId={monthly}";
        Assert.Contains("49.00", await browser.GetPageAsync(checkout));

        // A malformed card number re-renders the checkout page with an error instead of
        // redirecting.
        var badCard = await browser.PostFormAsync(checkout, Form([("PlanId", monthly.ToString()), ("PaymentMethod", "CARD"), ("CardNumber", "1234"), ("Expiry", "12/30"), ("CVV", "123")]), $"{checkout}&handler=Pay");
        Assert.Contains("Invalid card details", await badCard.Content.ReadAsStringAsync());

        var paid = await browser.PostFormAsync(checkout, Form([("PlanId", monthly.ToString()), .. Card]), $"{checkout}&handler=Pay");
        Assert.Equal("/Subscription", paid.Headers.Location!.OriginalString);
        Assert.Equal(monthly, await app.ScalarAsync<long>("SELECT PlanId FROM CompanySubscriptions WHERE CompanyId = @CompanyId AND SubscriptionStatus = 'ACTIVE'", account));
        // Status, method, amount and currency are joined into one string so that a single query
        // checks all four. CAST of the 49.00 amount keeps two decimals.
        Assert.Equal("SUCCESS|CARD|49.00|SGD", await app.ScalarAsync<string>(
            "SELECT PaymentStatus + '|' + PaymentMethod + '|' + CAST(Amount AS VARCHAR) + '|' + Currency FROM Payments WHERE CompanyId = @CompanyId", account));
        // Only the 49 invoice is counted. The trial's zero-amount PAID invoice is excluded by the
        // amount filter.
        Assert.Equal(1, await app.ScalarAsync<int>("SELECT COUNT(*) FROM BillingInvoices WHERE CompanyId = @CompanyId AND Status = 'PAID' AND Amount = 49", account));
    }

    [Fact]
    public async Task A_pending_billing_invoice_is_paid_from_the_subscription_page()
    {
        var (browser, account) = await Accounts.OperatorAsync(app);
        await Accounts.SubscribeTrialAsync(app, browser);
        // Inserts a PENDING invoice of 98 due in 7 days, copying CompanyId and SubscriptionId from
        // the company's subscription row. OUTPUT returns the new BillingInvoiceId, and the invoice
        // number carries the company id.
        var invoiceId = await app.ScalarAsync<long>(@"
INSERT INTO BillingInvoices (CompanyId, SubscriptionId, InvoiceNumber, Amount, Currency, Status, InvoiceDate, DueDate)
OUTPUT INSERTED.BillingInvoiceId
SELECT CompanyId, SubscriptionId, 'INV-PENDING-' + CAST(CompanyId AS VARCHAR), 98, 'SGD', 'PENDING', GETUTCDATE(), DATEADD(DAY, 7, GETUTCDATE())
FROM CompanySubscriptions WHERE CompanyId = @CompanyId", account);

        // The subscription page must link to the pay page of the pending invoice.
        Assert.Contains($"/Billing/PayInvoice/{invoiceId}", await browser.GetPageAsync("/Subscription"));
        var page = $"/Billing/PayInvoice/{invoiceId}";
        Assert.Contains($"INV-PENDING-{account.CompanyId}", await browser.GetPageAsync(page));
        var paid = await browser.PostFormAsync(page, Form([("BillingInvoiceId", invoiceId.ToString()), .. Card]), $"{page}?handler=Pay");

        Assert.Equal("/Subscription", paid.Headers.Location!.OriginalString);
        Assert.Equal("PAID", await app.ScalarAsync<string>("SELECT Status FROM BillingInvoices WHERE BillingInvoiceId = @invoiceId", new { invoiceId }));
        // The successful payment carries the invoice amount of 98, and the invoice moves from
        // PENDING to PAID.
        Assert.Equal(98m, await app.ScalarAsync<decimal>("SELECT Amount FROM Payments WHERE CompanyId = @CompanyId AND PaymentStatus = 'SUCCESS'", account));
    }
}
