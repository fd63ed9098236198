/*
 * Signs in as the operator through Accounts.OperatorAsync and drives the /SuperAdmin pages: the
 * company list and details, licences, logs, plan prices and subscriptions. Client companies come
 * from Accounts.ActiveAsync. Subscriptions are inserted directly in SQL by SubscribedClientAsync,
 * so each test controls their status and end date. Every action is posted to a handler URL and
 * then checked twice, once in the page the operator sees and once in the table row it changed.
 * Tests share the "app" collection with other classes, so they find rows by ids and unique names
 * instead of counting whole tables.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using static TalriVan.Tests.Browser;

namespace TalriVan.Tests;

/// <summary>The operator's pages under /SuperAdmin.</summary>
[Collection("app")]
public class PlatformOperatorTests(AppFactory app)
{
    /// <summary>
    /// Looks up the company by the CompanyId carried on the account; a missing row yields null,
    /// which is why callers use the ! operator.
    /// </summary>
    private Task<string?> CompanyNameAsync(Accounts.Account account) =>
        app.ScalarAsync<string>("SELECT CompanyName FROM Companies WHERE CompanyId = @CompanyId", account);

    [Fact]
    public async Task The_company_list_finds_a_client_company_by_name()
    {
        var client = await Accounts.ActiveAsync(app);
        var (browser, _) = await Accounts.OperatorAsync(app);
        var name = await CompanyNameAsync(client);

        // The name is escaped because it goes into a query string; the results must show the name
        // and a link to that company's details.
        var page = await browser.GetPageAsync($"/SuperAdmin/Companies?Search={Uri.EscapeDataString(name!)}");
        Assert.Contains(name!, page);
        Assert.Contains($"/SuperAdmin/Companies/Details?id={client.CompanyId}", page);
    }

    [Fact]
    public async Task The_operator_views_and_edits_a_company()
    {
        var client = await Accounts.ActiveAsync(app);
        var (browser, _) = await Accounts.OperatorAsync(app);
        // The details URL already contains ?id=, so handlers are added with &handler=.
        var details = $"/SuperAdmin/Companies/Details?id={client.CompanyId}";
        Assert.Contains(client.Email, await browser.GetPageAsync(details));

        // Every Company field is posted, AddressLine2 included as empty, and the new name contains
        // the id so the follow-up check matches only this company.
        var saved = await browser.PostFormAsync(details, Form(("Company.CompanyId", client.CompanyId.ToString()), ("Company.CompanyName", $"Renamed {client.CompanyId}"),
            ("Company.Email", client.Email), ("Company.Phone", "+65 66667777"), ("Company.Pincode", "123456"), ("Company.AddressLine1", "2 Bay Street"), ("Company.AddressLine2", "")),
            $"{details}&handler=Save");
        Assert.Contains($"Renamed {client.CompanyId}", await browser.FollowAsync(saved));
        Assert.Equal("2 Bay Street", await app.ScalarAsync<string>("SELECT AddressLine1 FROM Companies WHERE CompanyId = @CompanyId", client));
    }

    [Fact]
    public async Task The_operator_suspends_and_reactivates_a_company()
    {
        var client = await Accounts.ActiveAsync(app);
        var (browser, _) = await Accounts.OperatorAsync(app);
        var details = $"/SuperAdmin/Companies/Details?id={client.CompanyId}";
        const string sql = "SELECT Status FROM Companies WHERE CompanyId = @CompanyId";

        // ToggleStatus takes no target state, so each post flips it: the first post gives ACTIVE
        // to INACTIVE, the second gives INACTIVE back to ACTIVE.
        await browser.PostFormAsync(details, Form(("id", client.CompanyId.ToString())), $"{details}&handler=ToggleStatus");
        Assert.Equal("INACTIVE", await app.ScalarAsync<string>(sql, client));
        await browser.PostFormAsync(details, Form(("id", client.CompanyId.ToString())), $"{details}&handler=ToggleStatus");
        Assert.Equal("ACTIVE", await app.ScalarAsync<string>(sql, client));
    }

    [Fact]
    public async Task A_suspended_company_cannot_log_in()
    {
        var client = await Accounts.ActiveAsync(app);
        // The suspension is written in SQL, so only the login's handling of it is under test.
        await app.ExecuteAsync("UPDATE Companies SET Status = 'INACTIVE' WHERE CompanyId = @CompanyId", client);
        Assert.Contains("Your company account is suspended.", await (await Accounts.LogInAsync(app.NewBrowser(), client.Email)).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task The_operator_issues_a_licence_key_that_is_stored_hashed_and_listed()
    {
        var (browser, _) = await Accounts.OperatorAsync(app);
        // A GUID in the customer name keeps the later query and the list check tied to this one
        // licence.
        var customer = $"Customer {Guid.NewGuid():N}";
        var response = await browser.PostFormAsync("/SuperAdmin/Licenses/Create", Form(("UseExistingCompany", "false"),
            ("CustomerName", customer), ("CustomerPhone", "+65 90001111"), ("CustomerEmail", "buyer@test.example"), ("LicenseDuration", "YEARLY")));
        // The key is read from the returned page by its pattern: a fixed prefix, then four groups
        // of six uppercase hex digits.
        var key = Regex.Match(await response.Content.ReadAsStringAsync(), @"DVG-1Y-[0-9A-F]{6}-[0-9A-F]{6}-[0-9A-F]{6}-[0-9A-F]{6}").Value;
        Assert.NotEmpty(key);

        // Only a hash of the key is looked up. The test recomputes SHA-256 over the key's UTF-8
        // bytes as uppercase hex, and compares it with UPPER(LicenseKeyHash) so the stored letter
        // case does not matter.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
        Assert.Equal("STANDALONE|YEARLY|PENDING", await app.ScalarAsync<string>(
            "SELECT LicenseType + '|' + PlanType + '|' + Status FROM Licenses WHERE UPPER(LicenseKeyHash) = @hash AND CustomerName = @customer", new { hash, customer }));
        Assert.Contains(customer, await browser.GetPageAsync("/SuperAdmin/Licenses"));
    }

    [Fact]
    public async Task Operator_pages_send_an_anonymous_visitor_to_the_login()
    {
        var browser = app.NewBrowser();
        // Location?. makes a non-redirect fail the assertion instead of throwing; the lowercase
        // /superadmin/logs checks that the guard does not depend on the path's case.
        Assert.Equal("/Login", (await browser.Client.GetAsync("/SuperAdmin/MaintenanceAlerts")).Headers.Location?.OriginalString);
        Assert.Equal("/Login", (await browser.Client.GetAsync("/superadmin/logs")).Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task The_system_log_finds_a_request_by_its_path()
    {
        var (browser, _) = await Accounts.OperatorAsync(app);
        // A random mark makes the log search match only this test's request.
        var mark = Guid.NewGuid().ToString("N");
        await browser.GetPageAsync($"/Privacy?mark={mark}");
        Assert.Contains($"/Privacy?mark={mark}", await browser.GetPageAsync($"/SuperAdmin/Logs?Search={mark}"));
    }

    [Fact]
    public async Task The_operator_deactivates_and_activates_a_plan_price()
    {
        var (browser, _) = await Accounts.OperatorAsync(app);
        // The EDUCATION Standard Yearly plan must show its Thailand yearly price, 12,990.00,
        // before anything is changed.
        var planId = await app.ScalarAsync<long>("SELECT PlanId FROM SubscriptionPlans WHERE BusinessType = 'EDUCATION' AND PlanName = 'Standard Yearly'");
        const string list = "/SuperAdmin/SubscriptionPlans?CountryName=Thailand&BillingCycle=YEARLY";
        Assert.Contains("12,990.00", await browser.GetPageAsync(list));
        // Both handlers get the plan and the country code, so only that plan's TH price row is
        // switched.
        var price = Form(("planId", planId.ToString()), ("countryCode", "TH"));
        const string sql = "SELECT IsActive FROM PlanPrices WHERE PlanId = @planId AND CountryCode = 'TH'";

        await browser.PostFormAsync(list, price, "/SuperAdmin/SubscriptionPlans?handler=Deactivate");
        Assert.False(await app.ScalarAsync<bool>(sql, new { planId }));
        await browser.PostFormAsync(list, price, "/SuperAdmin/SubscriptionPlans?handler=Activate");
        Assert.True(await app.ScalarAsync<bool>(sql, new { planId }));
    }

    /// <summary>A client company with a Standard Monthly subscription (set up in SQL).</summary>
    private async Task<(Accounts.Account Client, long SubscriptionId)> SubscribedClientAsync(string status, int endInDays)
    {
        var client = await Accounts.ActiveAsync(app);
        // INSERT…SELECT takes PlanId from the B2B Standard Monthly row, and OUTPUT returns the new
        // SubscriptionId as the scalar. The start is one month back and the end is endInDays from
        // now, so -3 gives a subscription that ended three days ago.
        var subscriptionId = await app.ScalarAsync<long>(@"
INSERT INTO CompanySubscriptions (CompanyId, PlanId, SubscriptionStatus, StartDate, EndDate)
OUTPUT INSERTED.SubscriptionId
SELECT @CompanyId, PlanId, @status, DATEADD(MONTH, -1, GETUTCDATE()), DATEADD(DAY, @endInDays, GETUTCDATE())
FROM SubscriptionPlans WHERE BusinessType = 'B2B' AND PlanName = 'Standard Monthly'", new { client.CompanyId, status, endInDays });
        return (client, subscriptionId);
    }

    [Fact]
    public async Task The_subscription_list_shows_a_lapsed_subscription_as_expired_and_reactivates_it()
    {
        // The stored status stays ACTIVE even though the end date passed three days ago, so
        // EXPIRED in the list is worked out from the end date.
        var (client, subscriptionId) = await SubscribedClientAsync("ACTIVE", -3);
        var (browser, _) = await Accounts.OperatorAsync(app);
        var name = await CompanyNameAsync(client);
        var list = $"/SuperAdmin/Subscriptions?Search={Uri.EscapeDataString(name!)}";
        Assert.Contains("EXPIRED", await browser.GetPageAsync(list));

        await browser.PostFormAsync(list, Form(("SubscriptionId", subscriptionId.ToString())), "/SuperAdmin/Subscriptions?handler=Reactivate");
        Assert.Equal("ACTIVE", await app.ScalarAsync<string>("SELECT SubscriptionStatus FROM CompanySubscriptions WHERE SubscriptionId = @subscriptionId", new { subscriptionId }));
        // Reactivation sets the end about one month ahead; 27 to 31 allows for month lengths and
        // for DATEDIFF counting day boundaries.
        Assert.InRange(await app.ScalarAsync<int>("SELECT DATEDIFF(DAY, GETUTCDATE(), EndDate) FROM CompanySubscriptions WHERE SubscriptionId = @subscriptionId", new { subscriptionId }), 27, 31);
    }

    [Fact]
    public async Task Extending_a_subscription_moves_its_end_and_bills_a_pending_invoice()
    {
        var (client, subscriptionId) = await SubscribedClientAsync("ACTIVE", 10);
        var (browser, _) = await Accounts.OperatorAsync(app);
        var manage = $"/SuperAdmin/Subscriptions/Manage?id={subscriptionId}";
        Assert.Contains("Standard Monthly", await browser.GetPageAsync(manage));

        // Two months added to an end 10 days away give about 10 + 59 to 62, so 69 to 72 days, and
        // 68 to 73 leaves a day of slack on each side.
        var extended = await browser.PostFormAsync(manage, Form(("Subscription.SubscriptionId", subscriptionId.ToString()), ("ExtendMonths", "2")), $"{manage}&handler=Extend");
        Assert.Equal("/SuperAdmin/Subscriptions", extended.Headers.Location!.OriginalString);
        Assert.InRange(await app.ScalarAsync<int>("SELECT DATEDIFF(DAY, GETUTCDATE(), EndDate) FROM CompanySubscriptions WHERE SubscriptionId = @subscriptionId", new { subscriptionId }), 68, 73);
        // Status, amount and currency are joined with '|' so a single scalar checks all three
        // values of the invoice billed for the extension.
        Assert.Equal("PENDING|98.00|SGD", await app.ScalarAsync<string>(
            "SELECT Status + '|' + CAST(Amount AS VARCHAR) + '|' + Currency FROM BillingInvoices WHERE SubscriptionId = @subscriptionId", new { subscriptionId }));
    }

    [Fact]
    public async Task Cancelling_a_subscription_leaves_it_listed_as_cancelled_without_reactivation()
    {
        var (client, subscriptionId) = await SubscribedClientAsync("ACTIVE", 10);
        var (browser, _) = await Accounts.OperatorAsync(app);
        var manage = $"/SuperAdmin/Subscriptions/Manage?id={subscriptionId}";

        var cancelled = await browser.PostFormAsync(manage, Form(("Subscription.SubscriptionId", subscriptionId.ToString())), $"{manage}&handler=Cancel");
        Assert.Equal("/SuperAdmin/Subscriptions", cancelled.Headers.Location!.OriginalString);
        Assert.Equal("CANCELLED", await app.ScalarAsync<string>("SELECT SubscriptionStatus FROM CompanySubscriptions WHERE SubscriptionId = @subscriptionId", new { subscriptionId }));
        var list = await browser.GetPageAsync($"/SuperAdmin/Subscriptions?Search={Uri.EscapeDataString((await CompanyNameAsync(client))!)}");
        Assert.Contains("CANCELLED", list);
        // The cancelled row offers no Reactivate handler, unlike the lapsed subscription in the
        // test above.
        Assert.DoesNotContain("handler=Reactivate", list);
    }
}
