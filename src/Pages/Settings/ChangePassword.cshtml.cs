/*
 * Lets a signed-in user change their own password. The handler trims the three posted fields and
 * requires a UserId in the session. It then checks the new password against rules that cost
 * nothing to test: a match with the confirmation, non-empty, 8–100 characters, and required
 * character classes. Only after that does it load the stored hash, verify the current password,
 * and refuse a new password that verifies against that same hash. The last step writes a fresh
 * hash and redirects. Each failure sets ErrorMessage and re-renders the page.
 */
using Dapper;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using System.Text.RegularExpressions;

namespace TalriVan.Pages.Settings
{
    public class ChangePasswordModel : PageModel
    {
        private readonly IConfiguration _config;
        /// <summary>
        /// Created per page instance instead of injected; every call below passes null for the user
        /// argument, so the generic type only fixes the method signatures.
        /// </summary>
        private readonly PasswordHasher<object> _passwordHasher;

        [BindProperty]
        public string CurrentPassword { get; set; } = "";

        [BindProperty]
        public string NewPassword { get; set; } = "";

        [BindProperty]
        public string ConfirmPassword { get; set; } = "";

        /// <summary>
        /// Not a bound property; each failing check sets it before returning Page() so the view can
        /// show the reason.
        /// </summary>
        public string ErrorMessage = "";

        public ChangePasswordModel(IConfiguration config)
        {
            _config = config;
            _passwordHasher = new PasswordHasher<object>();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            // Trimming makes outer spaces not part of the password, and a null binding becomes ""
            // so the later Length and regex calls cannot throw.
            CurrentPassword = CurrentPassword?.Trim() ?? "";
            NewPassword = NewPassword?.Trim() ?? "";
            ConfirmPassword = ConfirmPassword?.Trim() ?? "";

            var userId = HttpContext.Session.GetInt32("UserId");
            if (userId == null)
                return RedirectToPage("/Login");

            // Runs before the emptiness check, so two empty fields pass here and are rejected by
            // the next test instead.
            if (NewPassword != ConfirmPassword)
            {
                ErrorMessage = "New passwords do not match";
                return Page();
            }

            if (string.IsNullOrWhiteSpace(NewPassword))
            {
                ErrorMessage = "New password is required";
                return Page();
            }

            if (NewPassword.Length < 8)
            {
                ErrorMessage = "Password must be at least 8 characters";
                return Page();
            }
            if (NewPassword.Length > 100)
            {
                ErrorMessage = "Password cannot exceed 100 characters";
                return Page();
            }
            if (ConfirmPassword.Length > 100)
            {
                ErrorMessage = "Confirm Password cannot exceed 100 characters";
                return Page();
            }
            // Lookaheads demand at least one lowercase letter, uppercase letter, digit, and
            // non-word character or underscore. For example "Passw0rd!" passes, while "password1!"
            // fails for lack of an uppercase letter.
            if (!Regex.IsMatch(NewPassword, @"^(?=.*[a-z])(?=.*[A-Z])(?=.*\d)(?=.*[\W_]).{8,}$"))
            {
                ErrorMessage = "Password must contain uppercase, lowercase, number and special character";
                return Page();
            }

            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            // ExecuteScalarAsync yields null when no row matches the UserId, which the next check
            // turns into an error.
            var existingHash =
                await con.ExecuteScalarAsync<string>(
                @"SELECT PasswordHash
      FROM Users
      WHERE UserId = @UserId",
                new { UserId = userId });

            if (string.IsNullOrWhiteSpace(existingHash))
            {
                ErrorMessage = "User password not found";
                return Page();
            }

            var result =
                _passwordHasher.VerifyHashedPassword(null, existingHash, CurrentPassword);

            // Only Failed is rejected, so SuccessRehashNeeded also counts as a correct current
            // password.
            if (result == PasswordVerificationResult.Failed)
            {
                ErrorMessage = "Current password is incorrect";
                return Page();
            }

            // Verifying the new password against the stored hash detects reuse of the current one
            // without storing plain text. Any result other than Failed blocks the change.
            var samePasswordResult =
           _passwordHasher.VerifyHashedPassword(null, existingHash, NewPassword);

            if (samePasswordResult != PasswordVerificationResult.Failed)
            {
                ErrorMessage = "New password cannot be same as current password";
                return Page();
            }

            var newHash = _passwordHasher.HashPassword(null, NewPassword);

            await con.ExecuteAsync(
                @"UPDATE Users
      SET PasswordHash = @PasswordHash,
       UpdatedAt = GETUTCDATE()
      WHERE UserId = @UserId",
                new { PasswordHash = newHash, UserId = userId });

            // TempData outlives the redirect, so the message appears on the GET that follows.
            TempData["Message"] = "Password updated successfully";

            return RedirectToPage();
        }
    }
}
