/*
 * Confirms an email address from a verification link. The token from the query string must match a
 * user whose verification expiry is still in the future. The update then marks the email verified
 * and clears the token and expiry, so each link works only once. Status becomes ACTIVE only if the
 * phone is already verified. Every outcome, success or failure, is shown as a message on this same
 * page.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages;

[AllowAnonymous]
public class VerifyEmailModel : PageModel
{
    private readonly IConfiguration _config;

    public string Message { get; set; } = "";


    public VerifyEmailModel(
    IConfiguration config)
    {
        _config = config;
    }

    public async Task<IActionResult> OnGetAsync(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            Message = "Invalid verification link.";
            return Page();
        }

        using var con = new SqlConnection(
    _config.GetConnectionString("B2BDB")
);

        var user = await con.QueryFirstOrDefaultAsync(@"
SELECT UserId
FROM Users
WHERE EmailVerificationToken = @Token
  AND EmailVerificationExpiry IS NOT NULL
  AND EmailVerificationExpiry > GETUTCDATE()",
            new { Token = token });

        if (user == null)
        {
            Message = "Verification link is invalid or expired.";
            return Page();
        }

        // The UPDATE repeats the token and expiry conditions. If the token was used or expired
        // between the two queries, no rows change and the failure message is shown instead of
        // success.
        var rows = await con.ExecuteAsync(@"
UPDATE Users
SET
    IsEmailVerified = 1,
    EmailVerifiedAt = GETUTCDATE(),

    Status =
        CASE
            WHEN IsPhoneVerified = 1
            THEN 'ACTIVE'
            ELSE 'PENDING'
        END,

    EmailVerificationToken = NULL,
    EmailVerificationExpiry = NULL,
    UpdatedAt = GETUTCDATE()

WHERE EmailVerificationToken = @Token
  AND EmailVerificationExpiry IS NOT NULL
  AND EmailVerificationExpiry > GETUTCDATE();",
    new { Token = token });

        if (rows == 0)
        {
            Message = "Verification link is invalid or expired.";
            return Page();
        }

        Message = "Email verified successfully. You can now login.";

        return Page();
    }
}
