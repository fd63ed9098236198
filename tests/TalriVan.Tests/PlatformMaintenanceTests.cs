/*
 * Exercises the global maintenance mode end to end. The operator schedules, starts and completes
 * it on /SuperAdmin/MaintenanceAlerts, and the tests check the SystemSettings rows, the mails sent
 * to users, and where anonymous visitors are redirected. Times are built on the Singapore clock
 * because the operator's company is in Singapore and the assertions compare against that clock.
 */
using static TalriVan.Tests.Browser;

namespace TalriVan.Tests;

/// <summary>Maintenance mode is global (SystemSettings): these tests have an app and a database of their own,
/// and put the mode back to 0 when they end.</summary>
[CollectionDefinition("maintenance")]
public sealed class MaintenanceCollection : ICollectionFixture<AppFactory> { }

[Collection("maintenance")]
public class PlatformMaintenanceTests(AppFactory app) : IAsyncLifetime
{
    /// <summary>
    /// Singapore has no daylight saving, so UTC plus a fixed eight hours gives its clock time.
    /// </summary>
    private static DateTime Singapore => DateTime.UtcNow.AddHours(8);

    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// xUnit builds a new instance for each test, so this runs after every test and turns the mode
    /// off even when an assertion failed partway.
    /// </summary>
    public async Task DisposeAsync() =>
        await app.ExecuteAsync("UPDATE SystemSettings SET SettingValue = '0' WHERE SettingKey = 'MaintenanceMode'");

    [Fact]
    public async Task The_operator_schedules_starts_and_completes_maintenance_and_users_are_mailed()
    {
        var user = await Accounts.ActiveAsync(app);
        var (browser, _) = await Accounts.OperatorAsync(app);
        const string page = "/SuperAdmin/MaintenanceAlerts";

        // The values use the datetime-local input format: start two hours ahead, end one hour
        // after the start.
        var start = Singapore.AddHours(2);
        var scheduled = await browser.PostFormAsync(page, Form(("MaintenanceStart", $"{start:yyyy-MM-ddTHH:mm}"),
            ("MaintenanceEnd", $"{start.AddHours(1):yyyy-MM-ddTHH:mm}"), ("Notes", "Database upgrade")), $"{page}?handler=Schedule");
        Assert.Contains("Maintenance notification sent to all users.", await browser.FollowAsync(scheduled));
        // The stored start uses a space instead of T and adds ':00' seconds, so an entry of T14:30
        // is stored as ' 14:30:00'.
        Assert.Equal($"{start:yyyy-MM-dd HH:mm}:00", await app.ScalarAsync<string>("SELECT SettingValue FROM SystemSettings WHERE SettingKey = 'MaintenanceStart'"));
        Assert.Contains("Database upgrade", (await app.MailToAsync(user.Email, "Scheduled Maintenance Notification")).HtmlBody);

        var end = Singapore.AddHours(1);
        // Start takes only an end time, one hour ahead, and sends the operator to /Maintenance as
        // well.
        var started = await browser.PostFormAsync(page, Form(("MaintenanceEnd", $"{end:yyyy-MM-ddTHH:mm}")), $"{page}?handler=Start");
        Assert.Equal("/Maintenance", started.Headers.Location!.OriginalString);
        // The notice shows the end in the viewer's time zone: the operator's company is in Singapore.
        Assert.Contains($"{end:dd MMM yyyy hh:mm tt}", await browser.GetPageAsync("/Maintenance"));
        // While the mode is on, an anonymous visitor asking for /Login is redirected to
        // /Maintenance.
        Assert.Equal("/Maintenance", (await app.NewBrowser().Client.GetAsync("/Login")).Headers.Location!.OriginalString);

        var completed = await browser.PostFormAsync(page, Form(), $"{page}?handler=Complete");
        Assert.Contains("Maintenance completed and notifications sent.", await browser.FollowAsync(completed));
        Assert.Equal("0", await app.ScalarAsync<string>("SELECT SettingValue FROM SystemSettings WHERE SettingKey = 'MaintenanceMode'"));
        // The completion mail is only awaited; the test just needs it to have been sent.
        await app.MailToAsync(user.Email, "Maintenance Completed Successfully");
        // After completion, an anonymous browser loads the login page again.
        await app.NewBrowser().GetPageAsync("/Login");
    }

    [Fact]
    public async Task In_operator_only_maintenance_operators_log_in_on_the_operator_login_and_others_wait()
    {
        var (_, op) = await Accounts.OperatorAsync(app);
        // Before this test sets any mode, an anonymous request for the operator login page is also
        // sent to /Maintenance.
        Assert.Equal("/Maintenance", (await app.NewBrowser().Client.GetAsync("/SuperAdmin/AdminLogin")).Headers.Location!.OriginalString);

        // A single UPDATE writes three keys through CASE: mode '2', start one hour ago and end one
        // hour ahead, so the operator-only window is open right now.
        await app.ExecuteAsync(@"
UPDATE SystemSettings SET SettingValue = CASE SettingKey WHEN 'MaintenanceMode' THEN '2' WHEN 'MaintenanceStart' THEN @from ELSE @to END
WHERE SettingKey IN ('MaintenanceMode', 'MaintenanceStart', 'MaintenanceEnd')",
            new { from = $"{Singapore.AddHours(-1):yyyy-MM-dd HH:mm:ss}", to = $"{Singapore.AddHours(1):yyyy-MM-dd HH:mm:ss}" });

        Assert.Equal("/Maintenance", (await app.NewBrowser().Client.GetAsync("/Login")).Headers.Location!.OriginalString);
        var browser = app.NewBrowser();
        var login = await browser.PostFormAsync("/SuperAdmin/AdminLogin", Form(("Login.Email", op.Email), ("Login.Password", Accounts.Password)));
        // During mode 2 the operator still signs in and reaches the dashboard, whose content lists
        // Companies.
        Assert.Equal("/SuperAdmin/Dashboard", login.Headers.Location!.OriginalString);
        Assert.Contains("Companies", await browser.FollowAsync(login));
    }
}
