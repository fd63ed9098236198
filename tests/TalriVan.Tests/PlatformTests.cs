/*
 * Checks the public pages, sign-up, verification, login redirects and request logging. Each test
 * uses a new Browser, or an operator signed in through Accounts, and reads resulting states back
 * from the Companies, Users and SystemLogs tables.
 */
using System.Net;

namespace TalriVan.Tests;

[Collection("app")]
public class PlatformTests(AppFactory app)
{
    [Fact]
    public async Task Privacy_shows_the_platform_of_the_default_business_type()
    {
        var page = await app.NewBrowser().GetPageAsync("/Privacy");
        // With no business type chosen, the privacy page names the B2B platform.
        Assert.Contains("<strong>Sylevo B2B</strong>", page);
    }

    [Fact]
    public async Task Sign_up_makes_an_active_company_and_a_pending_admin_and_shows_the_phone_code()
    {
        var (account, phonePage) = await Accounts.SignUpAsync(app, app.NewBrowser());
        // Sign-up shows the phone code on the page itself, and it must be exactly six digits. The
        // company starts ACTIVE while its admin stays PENDING until verified.
        Assert.Matches(@"^\d{6}$", Accounts.ShownOtp(phonePage));
        Assert.Equal("ACTIVE", await app.ScalarAsync<string>("SELECT Status FROM Companies WHERE CompanyId = @CompanyId", account));
        Assert.Equal("PENDING", await app.ScalarAsync<string>("SELECT Status FROM Users WHERE UserId = @UserId", account));
    }

    [Fact]
    public async Task Email_and_phone_verification_make_the_user_active()
    {
        var account = await Accounts.ActiveAsync(app);
        Assert.Equal("ACTIVE", await app.ScalarAsync<string>("SELECT Status FROM Users WHERE UserId = @UserId", account));
    }

    [Fact]
    public async Task A_new_company_logs_in_and_is_sent_to_choose_a_subscription()
    {
        var account = await Accounts.ActiveAsync(app);
        var response = await Accounts.LogInAsync(app.NewBrowser(), account.Email);
        // An active company without a subscription is redirected to /Subscription after login.
        Assert.Equal("/Subscription", response.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task Operator_logs_in_to_the_operator_dashboard()
    {
        var (browser, _) = await Accounts.OperatorAsync(app);
        var page = await browser.GetPageAsync("/SuperAdmin/Dashboard");
        Assert.Contains("Companies", page);
    }

    [Fact]
    public async Task Home_access_denied_and_error_pages_show()
    {
        var browser = app.NewBrowser();
        Assert.Contains("href=\"/Signup\"", await browser.GetPageAsync("/"));
        Assert.Contains("You do not have permission to view this page.", await browser.GetPageAsync("/AccessDenied"));
        Assert.Contains("Request ID:", await browser.GetPageAsync("/Error"));
    }

    [Fact]
    public async Task Every_request_is_logged_with_its_path_and_user()
    {
        var (browser, account) = await Accounts.OperatorAsync(app);
        // A hyphen-free GUID makes both request paths unique, so the log queries find only this
        // test's rows in the shared database.
        var mark = Guid.NewGuid().ToString("N");
        await browser.GetPageAsync($"/Privacy?mark={mark}");
        await browser.Client.GetAsync($"/NoSuchPage{mark}");

        // The INFO row keeps the query string inside RequestPath and records the signed-in user's
        // id. The unknown page yields a WARN row whose message is "Client error 404".
        Assert.Equal(account.UserId, await app.ScalarAsync<long>(
            "SELECT UserId FROM SystemLogs WHERE LogLevel = 'INFO' AND RequestPath = @path", new { path = $"/Privacy?mark={mark}" }));
        Assert.Equal("Client error 404", await app.ScalarAsync<string>(
            "SELECT Message FROM SystemLogs WHERE LogLevel = 'WARN' AND RequestPath = @path", new { path = $"/NoSuchPage{mark}" }));
    }

    [Fact]
    public async Task The_B2B_dashboard_shows_the_company_figures()
    {
        var (browser, _) = await Accounts.OperatorAsync(app);
        var page = await browser.GetPageAsync("/Dashboard?type=Monthly");
        // The monthly dashboard view shows amounts in SGD.
        Assert.Contains("SGD", page);
    }
}
