using System.Net;

namespace TalriVan.Tests;

[Collection("app")]
public class PlatformTests(AppFactory app)
{
    private static Dictionary<string, string> Form(params (string Key, string Value)[] fields) =>
        fields.ToDictionary(f => f.Key, f => f.Value);

    [Fact]
    public async Task Privacy_shows_the_platform_of_the_default_business_type()
    {
        var page = await app.NewBrowser().GetPageAsync("/Privacy");
        Assert.Contains("<strong>Sylevo B2B</strong>", page);
    }

    [Fact]
    public async Task Sign_up_makes_an_active_company_and_a_pending_admin_and_shows_the_phone_code()
    {
        var (account, phonePage) = await Accounts.SignUpAsync(app, app.NewBrowser());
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
        Assert.Equal("/Subscription", response.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task Operator_logs_in_to_the_operator_dashboard()
    {
        var (browser, _) = await Accounts.OperatorAsync(app);
        var page = await browser.GetPageAsync("/SuperAdmin/Dashboard");
        Assert.Contains("Companies", page);
    }
}
