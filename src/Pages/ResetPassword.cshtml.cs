/*
 * Lets an anonymous visitor set a new password from a reset link whose token is a time-limited
 * data-protection payload holding the account email. OnGet decodes the token for display, and
 * OnPostAsync decodes it again instead of using the posted Email. The post then validates the new
 * password, confirms a user row exists, stores a PasswordHasher hash and redirects to the login
 * page.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Text.RegularExpressions;

namespace TalriVan.Pages;

[AllowAnonymous]
public class ResetPasswordModel : PageModel
{
    private readonly IConfiguration _config;
    private readonly PasswordHasher<object> _passwordHasher;
    private readonly ITimeLimitedDataProtector _protector;

    [BindProperty]
    public string Email { get; set; } = "";

    [BindProperty]
    public string Token { get; set; } = "";

    [BindProperty]
    public string NewPassword { get; set; } = "";

    [BindProperty]
    public string ConfirmPassword { get; set; } = "";

    public ResetPasswordModel(IConfiguration config, IDataProtectionProvider dataProtectionProvider)
    {
        _config = config;
        _passwordHasher = new PasswordHasher<object>();
        // Unprotect succeeds only for payloads protected under this same "ResetPassword" purpose
        // whose lifetime has not run out; otherwise it throws.
        _protector = dataProtectionProvider.CreateProtector("ResetPassword").ToTimeLimitedDataProtector();
    }

    public void OnGet(string token)
    {
        Token = token;
        Email = EmailOfToken();
    }

    private string? EmailOfToken()
    {
        // Tampered, expired or wrong-purpose tokens throw CryptographicException, which becomes
        // null so callers treat the link as invalid.
        try { return _protector.Unprotect(Token ?? ""); }
        catch (System.Security.Cryptography.CryptographicException) { return null; }
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // Taking the email from the token means a posted Email field cannot point the reset at a
        // different account.
        Email = EmailOfToken();

        if (Email == null)
        {
            TempData["Error"] = "The reset link is invalid or expired.";
            return Page();
        }

        // Trimming comes before the length checks, so "  Abcdef1!  " is measured as 9 characters.
        NewPassword = NewPassword?.Trim();
        ConfirmPassword = ConfirmPassword?.Trim();

        if (string.IsNullOrWhiteSpace(NewPassword))
        {
            TempData["Error"] = "Password is required";
            return Page();
        }

        if (NewPassword.Length < 8)
        {
            TempData["Error"] = "Password must be at least 8 characters";
            return Page();
        }

        if (NewPassword.Length > 100)
        {
            TempData["Error"] = "Password cannot exceed 100 characters";
            return Page();
        }

        // The lookaheads each need one lowercase letter, uppercase letter, digit, and non-word
        // character or underscore; "Password1" fails for lack of the last.
        if (!Regex.IsMatch(NewPassword, @"^(?=.*[a-z])(?=.*[A-Z])(?=.*\d)(?=.*[\W_]).{8,}$"))
        {
            TempData["Error"] = "Password must contain uppercase, lowercase, number and special character";
            return Page();
        }

        if (NewPassword != ConfirmPassword)
        {
            TempData["Error"] = "Passwords do not match";
            return Page();
        }

        using var con = new SqlConnection(
            _config.GetConnectionString("B2BDB")
        );

        // The count check turns a token for an email with no matching row into an error rather
        // than an update that changes nothing.
        var exists = await con.ExecuteScalarAsync<int>(
            @"
SELECT COUNT(*)
FROM Users
WHERE Email = @Email",
            new { Email }
        );

        if (exists == 0)
        {
            TempData["Error"] = "Invalid email";
            return Page();
        }

        var hash = _passwordHasher.HashPassword(null, NewPassword);

        await con.ExecuteAsync(@"
UPDATE Users
SET PasswordHash = @PasswordHash,
  UpdatedAt = GETUTCDATE()
WHERE Email = @Email",
        new
        {
            PasswordHash = hash,
            Email

        });

        TempData["Message"] = "Password updated successfully.";

        // The redirect discards the bound fields, and TempData carries the success message to the
        // login page.
        return RedirectToPage("/Login");
    }
}
