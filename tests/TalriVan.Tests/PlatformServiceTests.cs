/*
 * Calls platform services straight from the app's dependency injection container, with no page in
 * between. It then checks their effects: mails and ReminderLogs rows, PDF contents, a refusal
 * result, and console output. WithServiceAsync opens one scope per call, so scoped services are
 * resolved and disposed the same way as for a request.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using TalriVan.Services;

namespace TalriVan.Tests;

/// <summary>The platform services that no page calls, called through the app's own services.</summary>
[Collection("app")]
public class PlatformServiceTests(AppFactory app)
{
    private async Task<T> WithServiceAsync<TService, T>(Func<TService, Task<T>> call) where TService : notnull
    {
        // The scope is disposed only after the awaited call has finished, because the method
        // returns an awaited result.
        using var scope = app.Services.CreateScope();
        return await call(scope.ServiceProvider.GetRequiredService<TService>());
    }

    [Fact]
    public async Task The_reminder_batch_mails_a_subscription_due_in_7_days_once()
    {
        var client = await Accounts.ActiveAsync(app);
        // The end is midnight UTC seven days from today, so the subscription is due in exactly 7
        // days whatever time the test runs.
        var subscriptionId = await app.ScalarAsync<long>(@"
INSERT INTO CompanySubscriptions (CompanyId, PlanId, SubscriptionStatus, StartDate, EndDate)
OUTPUT INSERTED.SubscriptionId
SELECT @CompanyId, PlanId, 'ACTIVE', GETUTCDATE(), DATEADD(DAY, 7, CAST(CAST(GETUTCDATE() AS DATE) AS DATETIME2))
FROM SubscriptionPlans WHERE BusinessType = 'B2B' AND PlanName = 'Standard Monthly'", client);

        // The batch runs twice; a single EXPIRY_7 success row shows that the second run skips what
        // the first run already sent.
        for (var run = 0; run < 2; run++)
            await WithServiceAsync<SubscriptionReminderService, bool>(async s => { await s.ProcessSubscriptionRemindersAsync(); return true; });

        var mail = await app.MailToAsync(client.Email, "Your Subscription Expires in 7 Day(s)");
        Assert.Contains("Standard Monthly", mail.HtmlBody);
        Assert.Equal(1, await app.ScalarAsync<int>(
            "SELECT COUNT(*) FROM ReminderLogs WHERE EntityId = @subscriptionId AND ReminderType = 'EXPIRY_7' AND IsSuccess = 1", new { subscriptionId }));
    }

    [Fact]
    public async Task The_billing_invoice_PDF_holds_the_invoice()
    {
        var (browser, account) = await Accounts.OperatorAsync(app);
        // Taking the trial subscription creates a billing invoice for the operator's company,
        // which the queries below look up.
        await Accounts.SubscribeTrialAsync(app, browser);
        var invoiceId = await app.ScalarAsync<long>("SELECT BillingInvoiceId FROM BillingInvoices WHERE CompanyId = @CompanyId", account);
        var number = await app.ScalarAsync<string>("SELECT InvoiceNumber FROM BillingInvoices WHERE BillingInvoiceId = @invoiceId", new { invoiceId });

        var pdf = await WithServiceAsync<BillingPdfService, byte[]>(s => s.GeneratePdf(invoiceId));
        // Every PDF begins with the ASCII bytes "%PDF".
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        var text = PdfText(pdf);
        Assert.Contains(number!, text);
        Assert.Contains((await app.ScalarAsync<string>("SELECT CompanyName FROM Companies WHERE CompanyId = @CompanyId", account))!, text);
        Assert.Contains("Free Trial", text);
        Assert.Contains("SGD", text);
    }

    /// <summary>The PDF's text by pdftotext (poppler-utils).</summary>
    private static string PdfText(byte[] pdf)
    {
        var file = Path.GetTempFileName();
        File.WriteAllBytes(file, pdf);
        // The "-" argument sends the text to standard output, which is read to the end before
        // WaitForExit so a full pipe cannot stall the child process.
        using var process = Process.Start(new ProcessStartInfo("pdftotext", [file, "-"]) { RedirectStandardOutput = true })!;
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        File.Delete(file);
        return text;
    }

    [Fact]
    public async Task The_authorization_service_reports_the_servers_refusal()
    {
        // The result must report failure and carry the refusal message.
        var result = await WithServiceAsync<AuthorizationService, AuthorizationService.AuthorizationResult>(s => s.ValidateAsync(1, "installation"));
        Assert.False(result.Success);
        Assert.Equal("This installation is not authorized.", result.Message);
    }

    [Fact]
    public async Task The_SMS_service_writes_the_message_to_the_console()
    {
        // Console.SetOut changes the whole process, so the original writer is kept and restored in
        // finally even if the send throws.
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            await WithServiceAsync<ISmsService, bool>(async s => { await s.SendSmsAsync("+65 91234567", "Your code is 123456"); return true; });
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Contains("SMS TO: +65 91234567", output.ToString());
        Assert.Contains("MESSAGE: Your code is 123456", output.ToString());
    }
}
