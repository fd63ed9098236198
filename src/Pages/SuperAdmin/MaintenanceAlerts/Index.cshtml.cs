/*
 * Razor page model for scheduling, starting and completing platform maintenance. The window is
 * stored in SystemSettings rows keyed MaintenanceStart, MaintenanceEnd and MaintenanceMode, as
 * "yyyy-MM-dd HH:mm:ss" strings in Singapore time. The schedule and complete handlers then load
 * active, email-verified users, build an HTML message for each, insert a Notifications row and try
 * to email it. OnGet prefills the bound form fields, which carry the admin's input into the post
 * handlers.
 */
using Dapper;
using TalriVan.Models;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using System.Net;

namespace TalriVan.Pages.SuperAdmin.MaintenanceAlerts;

public class IndexModel : PageModel
{

    /// <summary>
    /// Read by every handler for the "B2BDB" connection string; each handler opens its own
    /// connection.
    /// </summary>
    private readonly IConfiguration _config;

    private readonly EmailService _emailService;

    /// <summary>
    /// Compared directly against Singapore time with no conversion, so the form value is treated as
    /// Singapore local time.
    /// </summary>
    [BindProperty]
    public DateTime MaintenanceStart { get; set; }

    [BindProperty]
    public DateTime MaintenanceEnd { get; set; }

    /// <summary>
    /// Only the schedule handler uses this; it is required there and limited to 1000 characters.
    /// </summary>
    [BindProperty]
    public string Notes { get; set; } = "";

    public IndexModel(
        IConfiguration config,
        EmailService emailService)
    {
        _config = config;
        _emailService = emailService;
    }


    /// <summary>
    /// Converts the current UTC time through the "Singapore Standard Time" zone id;
    /// FindSystemTimeZoneById throws if the host does not know that id.
    /// </summary>
    private DateTime GetSingaporeTime()
    {
        return TimeZoneInfo.ConvertTimeFromUtc(
            DateTime.UtcNow,
            TimeZoneInfo.FindSystemTimeZoneById(
                "Singapore Standard Time"));
    }
    /// <summary>
    /// At 09:30 Singapore time this gives start 09:30 and end 10:30. The schedule handler re-reads
    /// the clock on post, so a start left unchanged will usually be earlier than that reading and
    /// be rejected.
    /// </summary>
    public void OnGet()
    {
        var sgt = GetSingaporeTime();

        MaintenanceStart = sgt;

        // 1 hour later
        MaintenanceEnd = sgt.AddHours(1);
    }

    // ✅ SCHEDULE MAINTENANCE
    public async Task<IActionResult> OnPostScheduleAsync()
    {

        // The length check runs first; whitespace-only notes fall through to the required check
        // below.
        if (!string.IsNullOrWhiteSpace(Notes) &&
      Notes.Length > 1000)
        {
            TempData["Error"] =
                "Notes cannot exceed 1000 characters.";

            return Page();
        }
        if (string.IsNullOrWhiteSpace(Notes))
        {
            TempData["Error"] =
                "Notes field is required.";

            return Page();
        }

        DateTime sgt = GetSingaporeTime();

        // A start equal to the current Singapore time passes; only strictly earlier times are
        // rejected.
        if (MaintenanceStart < sgt)
        {
            TempData["Error"] =
                "Maintenance start time cannot be in the past.";

            return Page();
        }

        // End must be strictly after start: start 10:00 with end 10:00 is rejected.
        if (MaintenanceEnd <= MaintenanceStart)
        {
            TempData["Error"] =
                "Maintenance end time must be greater than start time.";

            return Page();
        }

        using SqlConnection con =
            new SqlConnection(
                _config.GetConnectionString("B2BDB"));

        // Both UPDATEs run as one batch and only change existing rows; if a setting key has no
        // row, nothing is written for it.
        await con.ExecuteAsync(@"
                UPDATE SystemSettings
                SET SettingValue = @Value
                WHERE SettingKey = 'MaintenanceStart'

                UPDATE SystemSettings
                SET SettingValue = @EndValue
                WHERE SettingKey = 'MaintenanceEnd'
            ",
            new
            {
                Value = MaintenanceStart.ToString(
                    "yyyy-MM-dd HH:mm:ss"),

                EndValue = MaintenanceEnd.ToString(
                    "yyyy-MM-dd HH:mm:ss")
            });
        // Rows come back as dynamic, so UserId, CompanyId, Email and FullName are resolved at
        // runtime and a misspelt column fails only when used.
        var users = await con.QueryAsync<dynamic>(@"
               SELECT
    UserId,
    CompanyId,
    Email,
    FullName
FROM Users
                WHERE Status = 'ACTIVE'
                AND IsEmailVerified = 1");
        var subject =
            "Scheduled Maintenance Notification";

        // The notes are the same for every recipient, so they are encoded once before the loop.
        string encodedNotes = WebUtility.HtmlEncode(Notes);

        foreach (var user in users)
        {
            // The cast to string? makes the compiler pick the string overload instead of
            // dispatching on a dynamic argument.
            string encodedFullName =
                WebUtility.HtmlEncode((string?)user.FullName);

            // Dates use a 12-hour format, so 14:30 appears as "02:30 PM"; the name and notes are
            // HTML-encoded before they are inserted.
            var body = $@"

<div style='font-family:Segoe UI,Arial,sans-serif;
            max-width:700px;
            margin:auto;
            border:1px solid #e5e7eb;
            border-radius:10px;
            overflow:hidden'>

    <div style='background:#0d6efd;
                color:white;
                padding:20px;
                text-align:center'>

        <h2 style='margin:0'>
            Scheduled Maintenance Notification
        </h2>

    </div>

    <div style='padding:30px;
                background:#ffffff'>

        <p>Dear <b>{encodedFullName}</b>,</p>

        <p>
            Sylevo platform maintenance has been scheduled.
        </p>

        <table style='width:100%;
                      border-collapse:collapse;
                      margin-top:20px;
                      margin-bottom:20px'>

            <tr>
                <td style='padding:12px;
                           border:1px solid #dee2e6;
                           font-weight:bold'>
                    Maintenance Start
                </td>

                <td style='padding:12px;
                           border:1px solid #dee2e6'>
                  {MaintenanceStart:dd MMM yyyy hh:mm tt}
                </td>
            </tr>

            <tr>
                <td style='padding:12px;
                           border:1px solid #dee2e6;
                           font-weight:bold'>
                    Maintenance End
                </td>

                <td style='padding:12px;
                           border:1px solid #dee2e6'>
                    {MaintenanceEnd:dd MMM yyyy hh:mm tt}
                </td>
            </tr>

        </table>

        <div style='background:#fff3cd;
                    border:1px solid #ffe69c;
                    padding:15px;
                    border-radius:8px;
                    margin-bottom:20px'>

            <b>Notes:</b><br/>
            {encodedNotes}

        </div>

        <p>
            Some services may be temporarily unavailable during this period.
        </p>

        <p>
            Thank you for your patience and support.
        </p>

        <br/>

        <p>
            Regards,<br/>
            <b>Sylevo Team</b>
        </p>

    </div>

</div>";

            // The row is written as SENT before the send below is attempted and is not updated
            // afterwards. Its UTC timestamps come from the database clock, not the Singapore time
            // used for the settings.
            await con.ExecuteAsync(@"

INSERT INTO Notifications
(
    CompanyId,
    UserId,
    Channel,
    Title,
    Message,
    Status,
    CreatedAt,
    SentAt
)
VALUES
(
    @CompanyId,
    @UserId,
    @Channel,
    @Title,
    @Message,
    @Status,
    GETUTCDATE(),
    GETUTCDATE()
)

",
new
{
    CompanyId = user.CompanyId,
    UserId = user.UserId,

    Channel = "EMAIL",
    Title = subject,
    Message = body,
    Status = "SENT"
});

            // Catching per user lets the loop continue after a failed send; the failure is only
            // written to the console.
            try
            {
                await _emailService.SendEmailAsync(
                    user.Email,
                    subject,
                    body);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        // Set even when some sends failed. The redirect runs OnGet again, which resets the form
        // fields.
        TempData["Success"] =
            "Maintenance notification sent to all users.";

        return RedirectToPage();
    }

    // ✅ START MAINTENANCE
    public async Task<IActionResult> OnPostStartAsync()
    {
        // Any exception, including connection or SQL errors, is caught below and its message shown
        // to the admin.
        try
        {
            using SqlConnection con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

            DateTime sgt =
                GetSingaporeTime();

            // Only the bound end time is checked: if it is now 09:30, an end of 09:00 is rejected.
            // The submitted start is ignored.
            if (MaintenanceEnd <= sgt)
            {
                TempData["Error"] =
                    "Maintenance end time must be greater than current time.";

                return RedirectToPage();
            }

            // Turns maintenance mode on and records the current Singapore time as the start,
            // overwriting any scheduled start.
            await con.ExecuteAsync(@"

UPDATE SystemSettings
SET SettingValue = '1'
WHERE SettingKey = 'MaintenanceMode'

UPDATE SystemSettings
SET SettingValue = @Start
WHERE SettingKey = 'MaintenanceStart'

UPDATE SystemSettings
SET SettingValue = @End
WHERE SettingKey = 'MaintenanceEnd'

",
            new
            {
                Start =
                    sgt.ToString(
                        "yyyy-MM-dd HH:mm:ss"),

                End =
                    MaintenanceEnd.ToString(
                        "yyyy-MM-dd HH:mm:ss")
            });

            // Goes to the maintenance page instead of back to this one.
            return Redirect("/Maintenance");

        }
        catch (Exception ex)
        {
            TempData["Error"] = ex.Message;

            return RedirectToPage();
        }
    }


    // ✅ COMPLETE MAINTENANCE
    public async Task<IActionResult> OnPostCompleteAsync()
    {
        // Unlike the start handler, this one checks none of the bound fields.
        try
        {
            using SqlConnection con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

            DateTime sgt = GetSingaporeTime();

            // Clears maintenance mode and overwrites the end with the current time;
            // MaintenanceStart is left unchanged.
            await con.ExecuteAsync(@"

UPDATE SystemSettings
SET SettingValue = '0'
WHERE SettingKey = 'MaintenanceMode'

UPDATE SystemSettings
SET SettingValue = @End
WHERE SettingKey = 'MaintenanceEnd'

",
            new
            {
                End =
                    sgt.ToString("yyyy-MM-dd HH:mm:ss")
            });

            // ✅ USERS
            var users = await con.QueryAsync<dynamic>(@"
               SELECT
    UserId,
    CompanyId,
    Email,
    FullName
FROM Users
                WHERE Status = 'ACTIVE'
                AND IsEmailVerified = 1");

            // Each user's body is built from a fixed message; only the encoded name varies.
            string subject =
                "Maintenance Completed Successfully";

            // If an insert throws partway through, the outer catch ends the loop, and users
            // already processed have their row and email.
            foreach (var user in users)
            {
                string encodedFullName =
                    WebUtility.HtmlEncode((string?)user.FullName);

                var body = $@"

<div style='font-family:Segoe UI,Arial,sans-serif;
            max-width:700px;
            margin:auto;
            border:1px solid #e5e7eb;
            border-radius:10px;
            overflow:hidden'>

    <div style='background:#198754;
                color:white;
                padding:20px;
                text-align:center'>

        <h2 style='margin:0'>
            Maintenance Completed Successfully
        </h2>

    </div>

    <div style='padding:30px;
                background:#ffffff'>

        <p>Dear <b>{encodedFullName}</b>,</p>

        <p>
            Scheduled maintenance has been completed successfully.
        </p>

        <div style='background:#d1e7dd;
                    border:1px solid #badbcc;
                    padding:15px;
                    border-radius:8px;
                    margin-top:20px;
                    margin-bottom:20px'>

            All Sylevo services are now fully available.

        </div>

        <p>
            Thank you for your patience and support.
        </p>

        <br/>

        <p>
            Regards,<br/>
            <b>Sylevo Team</b>
        </p>

    </div>

</div>";

                // Same insert as in the schedule handler: written as SENT before the send is
                // attempted.
                await con.ExecuteAsync(@"

INSERT INTO Notifications
(
    CompanyId,
    UserId,
    Channel,
    Title,
    Message,
    Status,
    CreatedAt,
    SentAt
)
VALUES
(
    @CompanyId,
    @UserId,
    @Channel,
    @Title,
    @Message,
    @Status,
    GETUTCDATE(),
   GETUTCDATE()
)

",
new
{
    CompanyId = user.CompanyId,
    UserId = user.UserId,

    Channel = "EMAIL",
    Title = subject,
    Message = body,
    Status = "SENT"
});

                // A failed send is logged to the console and the loop moves on to the next user.
                try
                {
                    await _emailService.SendEmailAsync(
                        user.Email,
                        subject,
                        body);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }

            // Shown even if individual emails failed, because those failures are caught inside the
            // loop.
            TempData["Success"] =
                "Maintenance completed and notifications sent.";

            return RedirectToPage();
        }
        catch (Exception ex)
        {
            // Shows the exception's raw message to the admin. The settings update may already have
            // been committed by then.
            TempData["Error"] = ex.Message;

            return RedirectToPage();
        }
    }
}
