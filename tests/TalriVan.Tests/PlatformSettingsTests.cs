/*
 * Tests the /Settings pages as the operator: company details and ERP options, changing one's own
 * password, and managing the company's users. OperatorWithUserAsync builds the common starting
 * point for the user tests, a trial subscription plus a SALES user created through the form.
 * Assertions read both the rendered page and the rows in Companies, CompanyERPSettings and Users.
 */
using System.Net;
using static TalriVan.Tests.Browser;

namespace TalriVan.Tests;

/// <summary>Company settings, own password, and the company's users; as an operator (an ADMIN whom the licence gate lets pass).</summary>
[Collection("app")]
public class PlatformSettingsTests(AppFactory app)
{
    /// <summary>
    /// A shared counter; Interlocked keeps each value distinct should calls overlap, and the value
    /// makes each created user's email and phone unique.
    /// </summary>
    private static int _count;

    /// <summary>The operator's company on the free trial, and a user created on /Settings/Users/Create (INACTIVE).</summary>
    private async Task<(Browser Browser, Accounts.Account Operator, string Email, long UserId)> OperatorWithUserAsync()
    {
        var (browser, account) = await Accounts.OperatorAsync(app);
        await Accounts.SubscribeTrialAsync(app, browser);
        var n = Interlocked.Increment(ref _count);
        var email = $"staff{n}.{account.UserId}@test.example";
        // The phone is 8100 followed by n as four digits, so n = 3 gives 81000003.
        var created = await browser.PostFormAsync("/Settings/Users/Create", Form(
            ("Input.FullName", $"Staff {n}"), ("Input.Email", email), ("Input.PhoneCountryCode", "+65"), ("Input.Phone", $"8100{n:D4}"),
            ("Input.Designation", "Clerk"), ("Input.Role", "SALES"), ("Input.Password", Accounts.Password), ("Input.ConfirmPassword", Accounts.Password)));
        // A successful create redirects to the user list; the new UserId is then found by the
        // unique email.
        Assert.Equal("/Settings/Users", created.Headers.Location!.OriginalString);
        var userId = await app.ScalarAsync<long>("SELECT UserId FROM Users WHERE Email = @email", new { email });
        return (browser, account, email, userId);
    }

    [Fact]
    public async Task Company_settings_save_the_address_phone_and_ERP_options()
    {
        var (browser, account) = await Accounts.OperatorAsync(app);
        Assert.Contains("Test Company", await browser.GetPageAsync("/Settings"));

        // The ERP switches are posted as "true"/"false" strings, together with a low-stock level
        // of 25.
        var saved = await browser.PostFormAsync("/Settings", Form(("AddressLine1", "1 Harbour Road"), ("AddressLine2", "#02-01"),
            ("Pincode", "098765"), ("PhoneCountryCode", "+65"), ("Phone", "61234567"), ("Website", "example.com"),
            ("EnableWarehouse", "true"), ("EnableLowStockAlerts", "false"), ("DefaultLowStockLevel", "25"), ("EnableBulkPricing", "false")));
        Assert.Contains("Company settings saved successfully.", await browser.FollowAsync(saved));

        // The country code and the number are stored together in Phone, joined by a space.
        Assert.Equal("1 Harbour Road|+65 61234567", await app.ScalarAsync<string>(
            "SELECT AddressLine1 + '|' + Phone FROM Companies WHERE CompanyId = @CompanyId", account));
        Assert.Equal(25, await app.ScalarAsync<int>("SELECT DefaultLowStockLevel FROM CompanyERPSettings WHERE CompanyId = @CompanyId", account));
    }

    [Fact]
    public async Task Company_settings_show_the_whole_stored_phone_number()
    {
        var (browser, account) = await Accounts.OperatorAsync(app);
        await app.ExecuteAsync("UPDATE Companies SET Phone = '+65 6123 4567' WHERE CompanyId = @CompanyId", account);
        // Only the "+65 " prefix is split off for display, so the inner space stays and the field
        // shows "6123 4567".
        Assert.Contains("value=\"6123 4567\"", await browser.GetPageAsync("/Settings"));
    }

    [Fact]
    public async Task Changing_the_own_password_needs_the_current_one()
    {
        var (browser, account) = await Accounts.OperatorAsync(app);
        var wrong = await browser.PostFormAsync("/Settings/ChangePassword",
            Form(("CurrentPassword", "Not-the-0ne"), ("NewPassword", "Chang3d-Pass"), ("ConfirmPassword", "Chang3d-Pass")));
        // A wrong current password returns the page with an error instead of a redirect.
        Assert.Contains("Current password is incorrect", await wrong.Content.ReadAsStringAsync());

        var changed = await browser.PostFormAsync("/Settings/ChangePassword",
            Form(("CurrentPassword", Accounts.Password), ("NewPassword", "Chang3d-Pass"), ("ConfirmPassword", "Chang3d-Pass")));
        Assert.Contains("Password updated successfully", await browser.FollowAsync(changed));
        // A fresh browser signs in with the new password, and as operator lands on the dashboard.
        Assert.Equal("/SuperAdmin/Dashboard", (await Accounts.LogInAsync(app.NewBrowser(), account.Email, "Chang3d-Pass")).Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task An_admin_creates_a_user_who_is_listed_inactive_and_verifies_by_the_mailed_link()
    {
        var (browser, _, email, userId) = await OperatorWithUserAsync();
        // A user created by an admin starts INACTIVE and keeps the role chosen in the form.
        Assert.Equal("INACTIVE|SALES", await app.ScalarAsync<string>("SELECT Status + '|' + Role FROM Users WHERE UserId = @userId", new { userId }));
        Assert.Contains(email, await browser.GetPageAsync("/Settings/Users"));
        Assert.Contains("Email verified successfully.", await app.NewBrowser().GetPageAsync(await Accounts.VerifyLinkAsync(app, email)));
        Assert.True(await app.ScalarAsync<bool>("SELECT IsEmailVerified FROM Users WHERE UserId = @userId", new { userId }));
    }

    [Fact]
    public async Task An_admin_activates_and_deactivates_a_user_but_not_themself()
    {
        var (browser, account, _, userId) = await OperatorWithUserAsync();
        var id = ("id", userId.ToString());

        // Each handler is posted with the user's id, and the redirect is followed to read the
        // message it shows.
        Assert.Contains("User activated successfully.", await browser.FollowAsync(await browser.PostFormAsync("/Settings/Users", Form(id), "/Settings/Users?handler=Activate")));
        Assert.Equal("ACTIVE", await app.ScalarAsync<string>("SELECT Status FROM Users WHERE UserId = @userId", new { userId }));

        Assert.Contains("User deactivated successfully.", await browser.FollowAsync(await browser.PostFormAsync("/Settings/Users", Form(id), "/Settings/Users?handler=Deactivate")));
        Assert.Equal("INACTIVE", await app.ScalarAsync<string>("SELECT Status FROM Users WHERE UserId = @userId", new { userId }));

        // Posting the admin's own id to Deactivate is refused with a message.
        var self = await browser.PostFormAsync("/Settings/Users", Form(("id", account.UserId.ToString())), "/Settings/Users?handler=Deactivate");
        Assert.Contains("You cannot deactivate your own account.", await browser.FollowAsync(self));
    }

    [Fact]
    public async Task An_admin_edits_an_active_user_and_resets_their_password()
    {
        var (browser, _, email, userId) = await OperatorWithUserAsync();
        var edit = $"/Settings/Users/Edit?id={userId}";
        // The new user is still INACTIVE from creation, so this first edit is refused.
        Assert.Contains("Inactive users cannot be modified.", await browser.FollowAsync(await browser.PostFormAsync(edit,
            Form(("Input.UserId", userId.ToString()), ("Input.FullName", "Renamed"), ("Input.PhoneCountryCode", "+65"), ("Input.Phone", "91112222"), ("Input.Role", "FINANCE")))));

        // The user is activated in SQL so this test does not depend on the Activate handler.
        await app.ExecuteAsync("UPDATE Users SET Status = 'ACTIVE' WHERE UserId = @userId", new { userId });
        // The phone is built from the UserId: 123 gives 90000123, distinct for every UserId below
        // ten million.
        var edited = await browser.PostFormAsync(edit, Form(("Input.UserId", userId.ToString()), ("Input.FullName", $"Renamed {userId}"),
            ("Input.Designation", "Accountant"), ("Input.PhoneCountryCode", "+65"), ("Input.Phone", $"9{userId % 10_000_000:D7}"), ("Input.Role", "FINANCE")));
        // The page only reports a redirect; the row read below proves the edit was saved.
        Assert.Equal(HttpStatusCode.Redirect, edited.StatusCode);
        Assert.Equal($"Renamed {userId}|Accountant|FINANCE", await app.ScalarAsync<string>(
            "SELECT FullName + '|' + Designation + '|' + Role FROM Users WHERE UserId = @userId", new { userId }));

        // The ResetPassword handler takes lower-case userId and newPassword fields, unlike the
        // Input.* fields of the edit form.
        var reset = await browser.PostFormAsync(edit, Form(("userId", userId.ToString()), ("newPassword", "Res3t-Pass")), $"/Settings/Users/Edit?id={userId}&handler=ResetPassword");
        Assert.Contains("Password reset successfully.", await browser.FollowAsync(reset));
        // The new password is accepted: the login stops only at the unverified email.
        Assert.Contains("Please verify your email before login.", await (await Accounts.LogInAsync(app.NewBrowser(), email, "Res3t-Pass")).Content.ReadAsStringAsync());
    }
}
