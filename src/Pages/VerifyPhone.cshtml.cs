/*
 * Anonymous Razor page that confirms a user's phone with a six-digit one-time code. GET shows the
 * form and carries forward any code held in TempData. The default POST loads the user's newest
 * unused code row and checks its expiry, attempt count and SHA-256 hex hash. On a match, one
 * transaction marks the row used and the user phone-verified, then the page redirects to login.
 * The resend handler allows one code per 60 seconds, retires every unused row for the user, stores
 * a new hash with a five-minute expiry, and puts the plain code in TempData and on the page.
 */
using TalriVan.Models;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages
{
    [AllowAnonymous]
    public class VerifyPhoneModel : PageModel
    {
        private readonly IConfiguration _configuration;

        public long UserId { get; set; }

        public string Message { get; set; } = "";

        /// <summary>
        /// Plain code shown on the page; the resend handler sets it, and GET reads it back from
        /// TempData.
        /// </summary>
        public string DevPhoneOtp { get; set; } = "";

        public VerifyPhoneModel(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public async Task<IActionResult> OnGetAsync(long userId)
        {
            // Zero or a negative id renders the page with only the message, leaving UserId at 0.
            if (userId <= 0)
            {
                Message = "Invalid verification request.";
                return Page();
            }

            UserId = userId;

            DevPhoneOtp =
                TempData["DevPhoneOtp"]?.ToString() ?? "";

            // Reading TempData would otherwise mark the entry for removal; Keep lets the code
            // survive into the next request, such as a reload.
            TempData.Keep("DevPhoneOtp");

            return Page();
        }

        public async Task<IActionResult> OnPostAsync(
            long userId,
            string otp)
        {
            UserId = userId;

            // Only the length is checked here, so six non-digit characters still reach the hash
            // comparison and count as a wrong attempt.
            if (userId <= 0 ||
                string.IsNullOrWhiteSpace(otp) ||
                otp.Length != 6)
            {
                Message = "Please enter a valid 6-digit OTP.";
                return Page();
            }

            var connString =
                _configuration.GetConnectionString("B2BDB");

            await using var con =
                new SqlConnection(connString);

            await con.OpenAsync();

            // Only the newest unused row is considered, and resend retires older ones, so at most
            // one code is live per user.
            var record =
                await con.QueryFirstOrDefaultAsync(
                    @"
SELECT TOP 1
    PhoneVerificationOtpId,
    UserId,
    OtpHash,
    ExpiresAt,
    Attempts,
    IsUsed
FROM PhoneVerificationOtps
WHERE UserId = @UserId
  AND IsUsed = 0
ORDER BY CreatedAt DESC",
                    new { UserId = userId });

            if (record == null)
            {
                Message =
                    "No active OTP found. Please request a new OTP.";

                return Page();
            }

            // ExpiresAt is written with GETUTCDATE, so it is compared against UtcNow rather than
            // local time.
            if (record.ExpiresAt <= DateTime.UtcNow)
            {
                Message =
                    "OTP has expired. Please request a new OTP.";

                return Page();
            }

            // This check runs before hashing, so once Attempts reaches 5 even the correct code is
            // refused until a new one is requested.
            if (record.Attempts >= 5)
            {
                Message =
                    "Too many incorrect attempts. Please request a new OTP.";

                return Page();
            }

            // Must match the hashing in resend exactly: UTF-8 bytes, SHA-256, uppercase hex. The
            // case-insensitive compare also accepts a lowercase stored hash.
            var hash =
                Convert.ToHexString(
                    SHA256.HashData(
                        Encoding.UTF8.GetBytes(otp)));

            if (!string.Equals(
                hash,
                (string)record.OtpHash,
                StringComparison.OrdinalIgnoreCase))
            {
                // This runs outside any transaction, so the increment persists even though the
                // handler only redisplays the page.
                await con.ExecuteAsync(
                    @"
UPDATE PhoneVerificationOtps
SET Attempts = Attempts + 1
WHERE PhoneVerificationOtpId = @Id",
                    new
                    {
                        Id =
                            (long)record.PhoneVerificationOtpId
                    });

                Message = "Invalid OTP.";

                return Page();
            }

            // Both updates commit or roll back together, so a code is never consumed without the
            // user being flagged, or the reverse.
            await using var transaction =
                await con.BeginTransactionAsync();

            try
            {
                await con.ExecuteAsync(
                    @"
UPDATE PhoneVerificationOtps
SET
    IsUsed = 1,
    VerifiedAt = GETUTCDATE()
WHERE PhoneVerificationOtpId = @Id",
                    new
                    {
                        Id =
                            (long)record.PhoneVerificationOtpId
                    },
                    transaction);

                // Status becomes ACTIVE only if email was already verified; otherwise it is
                // PENDING.
                await con.ExecuteAsync(
                    @"
UPDATE Users
SET
    IsPhoneVerified = 1,
    Status =
        CASE
            WHEN IsEmailVerified = 1
            THEN 'ACTIVE'
            ELSE 'PENDING'
        END,
    UpdatedAt = GETUTCDATE()
WHERE UserId = @UserId",
                    new { UserId = userId },
                    transaction);

                await transaction.CommitAsync();
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }

            // This is read after the commit so the login page gets the right success message
            // through TempData.
            var emailVerified =
                await con.ExecuteScalarAsync<bool>(
                    @"
SELECT IsEmailVerified
FROM Users
WHERE UserId = @UserId",
                    new { UserId = userId });

            if (emailVerified)
            {
                TempData["SuccessMessage"] =
                    "Phone and email verified successfully. You can now login.";
            }
            else
            {
                TempData["SuccessMessage"] =
                    "Phone verified successfully. Please verify your email using the verification link sent to your email.";
            }

            return RedirectToPage("/Login");
        }

        public async Task<IActionResult> OnPostResendAsync(
            long userId)
        {
            if (userId <= 0)
            {
                Message = "Invalid verification request.";
                return Page();
            }

            UserId = userId;

            var connString =
                _configuration.GetConnectionString("B2BDB");

            await using var con =
                new SqlConnection(connString);

            await con.OpenAsync();

            var user =
                await con.QueryFirstOrDefaultAsync(
                    @"
SELECT
    UserId,
    Phone
FROM Users
WHERE UserId = @UserId",
                    new { UserId = userId });

            if (user == null)
            {
                Message = "User not found.";
                return Page();
            }

            // Takes the newest row whatever its IsUsed value, so a used code still starts the
            // cooldown. For example, a code created at 10:00:30 UTC blocks requests until
            // 10:01:30.
            var lastOtpTime =
                await con.QueryFirstOrDefaultAsync<DateTime?>(
                    @"
SELECT TOP 1 CreatedAt
FROM PhoneVerificationOtps
WHERE UserId = @UserId
ORDER BY CreatedAt DESC",
                    new { UserId = userId });

            if (lastOtpTime != null &&
                lastOtpTime.Value >
                    DateTime.UtcNow.AddSeconds(-60))
            {
                Message =
                    "Please wait 60 seconds before requesting another OTP.";

                return Page();
            }

            // The upper bound is exclusive, so codes run from 100000 to 999999 and always have six
            // digits, matching the POST length check.
            var otp =
                RandomNumberGenerator
                    .GetInt32(100000, 1000000)
                    .ToString();

            var otpHash =
                Convert.ToHexString(
                    SHA256.HashData(
                        Encoding.UTF8.GetBytes(otp)));

            // Retiring earlier unused rows first leaves the new row as the only one the POST can
            // match.
            await con.ExecuteAsync(
                @"
UPDATE PhoneVerificationOtps
SET IsUsed = 1
WHERE UserId = @UserId
  AND IsUsed = 0",
                new { UserId = userId });

            await con.ExecuteAsync(
                @"
INSERT INTO PhoneVerificationOtps
(
    UserId,
    OtpHash,
    ExpiresAt,
    Attempts,
    IsUsed,
    CreatedAt
)
VALUES
(
    @UserId,
    @OtpHash,
    DATEADD(MINUTE, 5, GETUTCDATE()),
    0,
    0,
    GETUTCDATE()
)",
                new
                {
                    UserId = userId,
                    OtpHash = otpHash
                });

            // Stored in TempData so a later GET can show it again, and set on the model for this
            // render.
            TempData["DevPhoneOtp"] = otp;
            DevPhoneOtp = otp;

            Message =
                "A new Development/Testing OTP has been generated.";

            return Page();
        }
    }
}
