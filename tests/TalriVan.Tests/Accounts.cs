using System.Net;
using System.Text.RegularExpressions;

namespace TalriVan.Tests;

/// <summary>Accounts made the way a person makes them: sign-up, the mailed link, the phone code.</summary>
public static class Accounts
{
    public const string Password = "Passw0rd!";
    private static int _count = Random.Shared.Next(1_000_000);

    public sealed record Account(string Email, long UserId, long CompanyId);

    /// <summary>Signs a company and its first admin up; leaves the browser on the phone verification page.</summary>
    public static async Task<(Account Account, string PhonePage)> SignUpAsync(AppFactory app, Browser browser, string businessType = "B2B")
    {
        var n = Interlocked.Increment(ref _count);
        var email = $"admin{n}@test{n}.example";
        var response = await browser.PostFormAsync("/Signup", new Dictionary<string, string>
        {
            ["Input.CustomerType"] = "COMPANY", ["Input.CompanyName"] = $"Test Company {n}", ["Input.UEN"] = $"UEN{n}",
            ["Input.Country"] = "SG", ["Input.FullName"] = $"Admin {n}", ["Input.Email"] = email, ["Input.Industry"] = "IT",
            ["Input.BusinessType"] = businessType, ["Input.Phone"] = $"9{n % 9}{n % 1_000_000:D6}", ["Input.PhoneCountryCode"] = "+65",
            ["Input.Password"] = Password, ["Input.ConfirmPassword"] = Password, ["Input.Designation"] = "Director",
        });
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var phonePage = await browser.GetPageAsync(response.Headers.Location!.OriginalString);
        var user = await app.ScalarAsync<long>("SELECT UserId FROM Users WHERE Email = @email", new { email });
        var company = await app.ScalarAsync<long>("SELECT CompanyId FROM Users WHERE UserId = @user", new { user });
        return (new Account(email, user, company), phonePage);
    }

    public static string ShownOtp(string phonePage) =>
        Regex.Match(phonePage, @"<span class=""fs-5 fw-bold ms-1"">(\d{6})</span>").Groups[1].Value;

    /// <summary>The link of the newest verification mail to <paramref name="email"/>.</summary>
    public static async Task<string> VerifyLinkAsync(AppFactory app, string email)
    {
        var mail = await app.MailToAsync(email);
        return new Uri(Regex.Match(mail.HtmlBody ?? mail.TextBody, @"https?://[^""'\s<]*VerifyEmail\?token=[^""'\s<]+").Value).PathAndQuery;
    }

    /// <summary>A signed-up company whose admin verified email and phone (status ACTIVE).</summary>
    public static async Task<Account> ActiveAsync(AppFactory app, string businessType = "B2B")
    {
        var browser = app.NewBrowser();
        var (account, phonePage) = await SignUpAsync(app, browser, businessType);
        await browser.GetPageAsync(await VerifyLinkAsync(app, account.Email));
        var verified = await browser.PostFormAsync($"/VerifyPhone?userId={account.UserId}",
            new Dictionary<string, string> { ["userId"] = account.UserId.ToString(), ["otp"] = ShownOtp(phonePage) });
        Assert.Equal("/Login", verified.Headers.Location!.OriginalString);
        return account;
    }

    public static async Task<HttpResponseMessage> LogInAsync(Browser browser, string email, string password = Password) =>
        await browser.PostFormAsync("/Login", new Dictionary<string, string> { ["Login.Email"] = email, ["Login.Password"] = password });

    /// <summary>Subscribes the signed-in admin's company to its business type's free trial.</summary>
    public static async Task<HttpResponseMessage> SubscribeTrialAsync(AppFactory app, Browser browser, string businessType = "B2B")
    {
        var planId = await app.ScalarAsync<long>(
            "SELECT PlanId FROM SubscriptionPlans WHERE BusinessType = @businessType AND PlanLevel = 1", new { businessType });
        return await browser.PostFormAsync("/Subscription", new Dictionary<string, string> { ["planId"] = planId.ToString() },
            "/Subscription?handler=Subscribe");
    }

    /// <summary>An operator (IsSystemAdmin = 1, role ADMIN) of a company of <paramref name="businessType"/>,
    /// signed in; the code lets the operator past the licence and subscription checks.</summary>
    public static async Task<(Browser Browser, Account Account)> OperatorAsync(AppFactory app, string businessType = "B2B")
    {
        var account = await ActiveAsync(app, businessType);
        await app.ExecuteAsync("UPDATE Users SET IsSystemAdmin = 1 WHERE UserId = @UserId", new { account.UserId });
        var browser = app.NewBrowser();
        var response = await LogInAsync(browser, account.Email);
        Assert.Equal("/SuperAdmin/Dashboard", response.Headers.Location!.OriginalString);
        return (browser, account);
    }
}
