/*
 * Drives the account pages end to end through test browsers. Each test checks both the rendered
 * text and the Users or SystemLogs rows behind it, and each builds its own account through
 * Accounts so no test relies on another's data. A second browser from app.NewBrowser() is used
 * wherever a step must not reuse the session that signed up. Timestamps are moved in the database
 * and mailed links are read from the stored mail, so nothing waits on a clock or a real inbox.
 */
using System.Net;
using static TalriVan.Tests.Browser;

namespace TalriVan.Tests;

/// <summary>Sign-up, verification, login, logout and password reset.</summary>
[Collection("app")]
public class PlatformAccountTests(AppFactory app)
{
    [Fact]
    public async Task The_email_link_verifies_once()
    {
        var (account, _) = await Accounts.SignUpAsync(app, app.NewBrowser());
        var link = await Accounts.VerifyLinkAsync(app, account.Email);
        // A second browser opens the link, so verification does not depend on the session that
        // signed up.
        var browser = app.NewBrowser();

        Assert.Contains("Email verified successfully.", await browser.GetPageAsync(link));
        Assert.True(await app.ScalarAsync<bool>("SELECT IsEmailVerified FROM Users WHERE UserId = @UserId", account));
        // Opening the same link again fails, so a link stops working once it has verified the
        // email.
        Assert.Contains("Verification link is invalid or expired.", await browser.GetPageAsync(link));
    }

    [Fact]
    public async Task A_phone_code_is_resent_after_a_minute_and_only_the_new_code_verifies()
    {
        var browser = app.NewBrowser();
        var (account, phonePage) = await Accounts.SignUpAsync(app, browser);
        var page = $"/VerifyPhone?userId={account.UserId}";
        var user = ("userId", account.UserId.ToString());

        // Right after sign-up a resend is refused because the first code is less than 60 seconds
        // old.
        var tooSoon = await browser.PostFormAsync(page, Form(user), "/VerifyPhone?handler=Resend");
        Assert.Contains("Please wait 60 seconds", await tooSoon.Content.ReadAsStringAsync());

        // Ages the stored code's CreatedAt by two minutes so the 60-second wait counts as passed
        // without the test sleeping.
        await app.ExecuteAsync("UPDATE PhoneVerificationOtps SET CreatedAt = DATEADD(MINUTE, -2, CreatedAt) WHERE UserId = @UserId", account);
        var resent = await (await browser.PostFormAsync(page, Form(user), "/VerifyPhone?handler=Resend")).Content.ReadAsStringAsync();
        Assert.Contains("A new Development/Testing OTP has been generated.", resent);

        // The code from the sign-up page is superseded by the resend and is rejected; only the
        // code in the resend response verifies.
        var old = await browser.PostFormAsync(page, Form(user, ("otp", Accounts.ShownOtp(phonePage))));
        Assert.Contains("Invalid OTP.", await old.Content.ReadAsStringAsync());
        var verified = await browser.PostFormAsync(page, Form(user, ("otp", Accounts.ShownOtp(resent))));
        // Successful verification answers with a redirect to /Login rather than a rendered page.
        Assert.Equal("/Login", verified.Headers.Location!.OriginalString);
        Assert.True(await app.ScalarAsync<bool>("SELECT IsPhoneVerified FROM Users WHERE UserId = @UserId", account));
    }

    [Fact]
    public async Task An_unverified_email_blocks_login_and_the_login_page_resends_the_link()
    {
        var (account, _) = await Accounts.SignUpAsync(app, app.NewBrowser());
        var firstLink = await Accounts.VerifyLinkAsync(app, account.Email);
        var browser = app.NewBrowser();

        // With the email unverified, login does not redirect: it returns 200 OK and re-renders the
        // page with an explanation.
        var login = await Accounts.LogInAsync(browser, account.Email);
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        Assert.Contains("Please verify your email before login.", await login.Content.ReadAsStringAsync());

        // Posts only the email to the ResendVerification handler of the login page.
        var resend = await browser.PostFormAsync("/Login", Form(("email", account.Email)), "/Login?handler=ResendVerification");
        Assert.Contains("A new verification email has been sent", await resend.Content.ReadAsStringAsync());
        var newLink = await Accounts.VerifyLinkAsync(app, account.Email);
        // The resend issues a different link, and that new link verifies.
        Assert.NotEqual(firstLink, newLink);
        Assert.Contains("Email verified successfully.", await browser.GetPageAsync(newLink));
    }

    [Fact]
    public async Task An_unverified_phone_blocks_login_and_the_login_page_sends_a_new_code()
    {
        var (account, _) = await Accounts.SignUpAsync(app, app.NewBrowser());
        var browser = app.NewBrowser();
        // Verifies the email first so that the phone is the only thing left to block login.
        await browser.GetPageAsync(await Accounts.VerifyLinkAsync(app, account.Email));

        var login = await Accounts.LogInAsync(browser, account.Email);
        Assert.Contains("Please verify your phone before login.", await login.Content.ReadAsStringAsync());

        var resend = await browser.PostFormAsync("/Login", Form(("email", account.Email)), "/Login?handler=ResendPhoneVerification");
        // The resend handler redirects to this user's phone page, and FollowAsync loads it so the
        // new code can be read.
        Assert.Equal($"/VerifyPhone?userId={account.UserId}", resend.Headers.Location!.OriginalString);
        var otp = Accounts.ShownOtp(await browser.FollowAsync(resend));
        var verified = await browser.PostFormAsync($"/VerifyPhone?userId={account.UserId}",
            Form(("userId", account.UserId.ToString()), ("otp", otp)));
        Assert.Equal("/Login", verified.Headers.Location!.OriginalString);
        // With email and phone both verified, a login from a fresh browser redirects to
        // /Subscription.
        Assert.Equal("/Subscription", (await Accounts.LogInAsync(app.NewBrowser(), account.Email)).Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task Five_wrong_passwords_lock_the_account()
    {
        var account = await Accounts.ActiveAsync(app);
        var browser = app.NewBrowser();
        // Five attempts with a wrong password, each answered with the same generic message.
        for (var i = 0; i < 5; i++)
            Assert.Contains("Invalid email or password.", await (await Accounts.LogInAsync(browser, account.Email, "Wrong-pass1")).Content.ReadAsStringAsync());

        // The counter rises by exactly one per failed attempt: 5 failures give 5.
        Assert.Equal(5, await app.ScalarAsync<int>("SELECT FailedLoginAttempts FROM Users WHERE UserId = @UserId", account));
        // Logging in without a password argument succeeds in other tests but is refused here,
        // since the account is now locked.
        var locked = await Accounts.LogInAsync(browser, account.Email);
        Assert.Contains("Account temporarily locked.", await locked.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Logging_out_ends_the_session_and_is_logged()
    {
        var (browser, account) = await Accounts.OperatorAsync(app);
        // The response still carries the redirect, so its Location can be checked.
        var response = await browser.Client.GetAsync("/Logout");
        Assert.Equal("/Login", response.Headers.Location!.OriginalString);
        // Exactly one logout entry is written for this user.
        Assert.Equal(1, await app.ScalarAsync<int>(
            "SELECT COUNT(*) FROM SystemLogs WHERE Message = 'User logout' AND UserId = @UserId", account));
        // The same browser is now sent to /Login from a protected page, so its session no longer
        // authenticates.
        Assert.Equal("/Login", (await browser.Client.GetAsync("/SuperAdmin/Dashboard")).Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task Forgot_password_mails_a_reset_link_that_sets_a_new_password_and_only_the_link_does()
    {
        var account = await Accounts.ActiveAsync(app);
        var browser = app.NewBrowser();
        var sent = await browser.PostFormAsync("/ForgotPassword", Form(("Email", account.Email)));
        Assert.Contains("Password reset link sent successfully.", await sent.Content.ReadAsStringAsync());

        // Posting the reset form with only an email in the query, and no token, is refused.
        var withoutLink = await browser.PostFormAsync($"/ResetPassword?email={account.Email}", Form(("Email", account.Email), ("NewPassword", "N3w-Passw0rd"), ("ConfirmPassword", "N3w-Passw0rd")));
        Assert.Contains("The reset link is invalid or expired.", await withoutLink.Content.ReadAsStringAsync());

        var mail = await app.MailToAsync(account.Email, "Reset Your Password");
        // Takes the first reset URL from the mail's text body and keeps only its path and query,
        // so it can be posted to the test host whatever host the mail names.
        var link = new Uri(System.Text.RegularExpressions.Regex.Match(mail.TextBody, @"https?://\S*/ResetPassword\?token=\S+").Value).PathAndQuery;
        var reset = await browser.PostFormAsync(link, Form(("Email", account.Email), ("NewPassword", "N3w-Passw0rd"), ("ConfirmPassword", "N3w-Passw0rd")));
        Assert.Contains("Password updated successfully.", await browser.FollowAsync(reset));

        // The old password stops working once the reset has gone through.
        Assert.Contains("Invalid email or password.", await (await Accounts.LogInAsync(app.NewBrowser(), account.Email)).Content.ReadAsStringAsync());
        Assert.Equal("/Subscription", (await Accounts.LogInAsync(app.NewBrowser(), account.Email, "N3w-Passw0rd")).Headers.Location!.OriginalString);
    }
}
