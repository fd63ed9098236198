/*
 * Logs the user out. It writes an INFO row to SystemLogs with the session's company and user ids,
 * the client IP and the user agent, then clears the session, signs out of the Cookies scheme and
 * redirects to Login.
 */
#nullable disable
using Dapper;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages;

public class LogoutModel : PageModel
{
    private readonly IConfiguration _config;

    public LogoutModel(IConfiguration config)
    {
        _config = config;
    }

    public async Task<IActionResult> OnGet()
    {
        var userId =
            HttpContext.Session.GetInt32("UserId");

        var companyId =
            HttpContext.Session.GetInt32("CompanyId");

        // Logging errors are swallowed so a database failure cannot stop the logout. The ids may
        // be null when the session has already expired.
        try
        {
            using var conn =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

            await conn.ExecuteAsync(@"
INSERT INTO SystemLogs
(
    LogLevel,
    Message,
    RequestPath,
    CompanyId,
    UserId,
    IpAddress,
    UserAgent,
    CreatedAt
)
VALUES
(
    'INFO',
    'User logout',
    '/Logout',
    @CompanyId,
    @UserId,
    @Ip,
    @Agent,
    GETUTCDATE()
)",
            new
            {
                CompanyId = companyId,
                UserId = userId,
                Ip =
                    HttpContext.Connection.RemoteIpAddress?.ToString(),
                Agent =
                    Request.Headers["User-Agent"].ToString()
            });
        }
        catch { }

        // The session values are read above, before this clear, because the log insert needs them.
        HttpContext.Session.Clear();

        await HttpContext.SignOutAsync("Cookies");

        return RedirectToPage("/Login");
    }
}
