/*
 * Signs users in with cookie authentication and sends them to a dashboard. OnGet redirects a
 * caller who is already signed in, using the HasSubscription session flag that OnPostAsync writes.
 * OnPostAsync runs a chain of checks: lock, password, email and phone verification, user and
 * company status, and the latest subscription. It then drops any old sign-in and session, issues
 * claims in a seven-day cookie, fills session keys, logs the login and picks a page by
 * IsSystemAdmin, subscription, BusinessType and role. The two resend handlers find an account by
 * email and issue a new email token or phone code.
 */
using TalriVan.Models;
using TalriVan.Services;
using TalriVan.ViewModels;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Dapper;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Security.Claims;
using Microsoft.Extensions.Primitives;

namespace TalriVan.Pages
{
    public class LoginModel : PageModel
    {
        /// <summary>
        /// Used for lookup by normalized email, the password check and the failed-login counter
        /// calls.
        /// </summary>
        private readonly UserService _userService;
        private readonly IConfiguration _config;
        private readonly EmailService _emailService;

        /// <summary>
        /// BindProperty fills Login from the posted form on POST handlers only, so OnGet sees the
        /// empty default.
        /// </summary>
        [BindProperty]
        public LoginVM Login { get; set; } = new();

        /// <summary>
        /// The single message slot on the page, used for failures and also for the success notice
        /// after an email resend.
        /// </summary>
        public string ErrorMessage { get; set; } = "";

        public LoginModel(
    UserService userService,
    IConfiguration config,
    EmailService emailService)
        {
            _userService = userService;
            _config = config;
            _emailService = emailService;
        }
        /// <summary>
        /// These flags tell the page which resend action to offer. They are set to true only when
        /// login stops on that unverified channel.
        /// </summary>
        public bool ShowResendEmail { get; set; }
        public bool ShowResendPhone { get; set; }

        // IF ALREADY LOGGED IN
        public IActionResult OnGet()
        {
            // Only a signed-in caller is redirected; anyone else falls through to the login page
            // at the end.
            if (User.Identity != null &&
    User.Identity.IsAuthenticated)
            {
                // Reads the value that OnPostAsync stored as "1" or "0". A missing key, such as a
                // session that has ended while the seven-day cookie is still valid, is not "1" and
                // also sends the user to the subscription page.
                bool hasSub = HttpContext.Session.GetString("HasSubscription") == "1";

                if (!hasSub)
                    return RedirectToPage("/Subscription/Index");

                var businessType = User.FindFirst("BusinessType")?.Value;

                if (businessType == "RESTAURANT")
                {
                    // The role comes from the claim issued at sign-in. ToUpper makes the match
                    // case-insensitive, and a missing role claim gives null, which falls to the
                    // default case.
                    var restaurantRole = User.FindFirst(ClaimTypes.Role)?.Value?.ToUpper();

                    // Every restaurant role, listed or not, lands on the same dashboard.
                    switch (restaurantRole)
                    {
                        case "ADMIN":
                        case "MANAGER":
                            return RedirectToPage("/Restaurant/Dashboard");

                        case "WAITER":
                            return RedirectToPage("/Restaurant/Dashboard");

                        case "CHEF":
                            return RedirectToPage("/Restaurant/Dashboard");

                        case "CASHIER":
                            return RedirectToPage("/Restaurant/Dashboard");

                        default:
                            return RedirectToPage("/Restaurant/Dashboard");
                    }
                }

                if (businessType == "WHOLESALER")
                {
                    var wholesaleRole = User.FindFirst(ClaimTypes.Role)?.Value?.ToUpper();

                    switch (wholesaleRole)
                    {
                        case "ADMIN":
                            return RedirectToPage("/Wholesale/Dashboard");
                        case "SALES":
                            return RedirectToPage("/Wholesale/SalesDashboard");
                        case "PURCHASE":
                            return RedirectToPage("/Wholesale/PurchaseDashboard");
                        case "INVENTORY":
                            return RedirectToPage("/Wholesale/InventoryDashboard");
                        case "FINANCE":
                            return RedirectToPage("/Wholesale/FinanceDashboard");
                        case "CASHIER":
                            return RedirectToPage("/Wholesale/CashierDashboard");
                        default:
                            return RedirectToPage("/Wholesale/Dashboard");
                    }
                }

                // Retail cashiers go to the point-of-sale page instead of a dashboard.
                if (businessType == "RETAIL")
                {
                    var retailRole = User.FindFirst(ClaimTypes.Role)?.Value?.ToUpper();

                    switch (retailRole)
                    {
                        case "ADMIN":
                            return RedirectToPage("/Retail/Dashboard");
                        case "SALES":
                            return RedirectToPage("/Retail/SalesDashboard");
                        case "INVENTORY":
                            return RedirectToPage("/Retail/InventoryDashboard");
                        case "FINANCE":
                            return RedirectToPage("/Retail/FinanceDashboard");
                        case "CASHIER":
                            return RedirectToPage("/Retail/POS/Index");
                        default:
                            return RedirectToPage("/Retail/Dashboard");
                    }
                }
                // Business types other than the three above go to the generic dashboard in this
                // handler.
                return RedirectToPage("/Dashboard");
            }

            return Page();
        }

        // LOGIN POST
        public async Task<IActionResult> OnPostAsync()
        {
            // Stops on binding or validation errors before any database work.
            if (!ModelState.IsValid)
                return Page();

            // Trimming and lower-casing give one key for the lookup, the password check and the
            // failure record. A null email becomes an empty string rather than throwing.
            var email = Login.Email?.Trim().ToLower() ?? "";

            var existingUser = await _userService.GetByEmail(email);

            // The lock is compared with UtcNow, so LockedUntil is read as UTC. A lock still in the
            // future stops login before the password is tried; a null or past lock lets it go on,
            // and an unknown email skips this check.
            if (existingUser != null &&
                existingUser.LockedUntil != null &&
                existingUser.LockedUntil.Value > DateTime.UtcNow)
            {
                ErrorMessage = "Account temporarily locked. Try again later.";
                return Page();
            }

            var user = await _userService.Authenticate(email, Login.Password);

            if (user == null)
            {
                // The normalized email is recorded even when no account matches it.
                await _userService.RecordFailedLogin(email);
                ErrorMessage = "Invalid email or password.";
                return Page();
            }

            // The checks run in a fixed order, so the user sees only the first one that fails:
            // email verified, phone verified, user Status (ACTIVE in any case), then CompanyStatus
            // (exactly upper-case ACTIVE).
            if (!user.IsEmailVerified)
            {
                ErrorMessage = "Please verify your email before login.";
                ShowResendEmail = true;
                return Page();
            }

            if (!user.IsPhoneVerified)
            {
                ErrorMessage = "Please verify your phone before login.";
                ShowResendPhone = true;
                return Page();
            }

            if (!string.Equals(user.Status, "ACTIVE", StringComparison.OrdinalIgnoreCase))
            {
                ErrorMessage = "Your account is inactive.";
                return Page();
            }

            if (user.CompanyStatus != "ACTIVE")
            {
                ErrorMessage =
                    "Your company account is suspended. Please contact administrator.";
                return Page();
            }

            // Both flags stay false unless the query below runs and returns a matching status.
            bool subscriptionExpired =
    false;

            bool hasSubscription =
    false;

            // CHECK SUBSCRIPTION
            if (user.IsSystemAdmin ==
    0 ||
    user.IsSystemAdmin ==
    2)
            {
                // Only IsSystemAdmin values 0 and 2 run this query, and for any other value both
                // flags stay false. Value 1 is redirected to the SuperAdmin page before the flags
                // are read. Dapper opens the closed connection for the call.
                var conn =
        new SqlConnection(
            _config.GetConnectionString(
                "B2BDB"));

                try
                {
                    // Only the newest row by SubscriptionId is read. With no rows the result is
                    // null, which matches neither list, so hasSubscription stays false. All
                    // comparisons are case-sensitive.
                    var status =
    await conn.ExecuteScalarAsync<string>(
        @"
            SELECT TOP 1 SubscriptionStatus
            FROM CompanySubscriptions
            WHERE CompanyId = @CompanyId
            ORDER BY SubscriptionId DESC",
        new
        {
            CompanyId =
                user.CompanyId
        });

                    if (status ==
            "CANCELLED" ||
            status ==
            "EXPIRED")
                    {
                        subscriptionExpired =
                            true;
                    }

                    if (status ==
                        "ACTIVE"
                    ||
                        status ==
                        "TRIAL")
                    {
                        hasSubscription =
                            true;
                    }
                }
                finally
                {
                    // Disposing in finally releases the connection even when the query throws; the
                    // exception still propagates and the request fails.
                    if (conn !=
                        null)
                    {
                        conn.Dispose();
                    }
                }
            }

            // The failure count is reset only here, after every check has passed. A correct
            // password on an unverified or inactive account therefore leaves the count as it was.
            await _userService.ResetFailedLogin(user.UserId);

            // ROLE
            var role = (user.Role ?? "USER").ToUpper();

            // CLAIMS
            var claims = new List<Claim>
{
    new Claim(
        ClaimTypes.NameIdentifier,
        user.UserId.ToString()),

    new Claim(
        ClaimTypes.Name,
        user.Email ?? ""),

    new Claim(
        ClaimTypes.Role,
        role),

    new Claim(
        "FullName",
        user.FullName ?? ""),

    new Claim(
        "CompanyId",
        user.CompanyId.ToString()),

    new Claim(
        "IsSystemAdmin",
        user.IsSystemAdmin.ToString()),

    new Claim(
        "BusinessType",
        user.BusinessType ?? "B2B"),

    new Claim(
        "TimeZoneId",
        string.IsNullOrWhiteSpace(
            user.TimeZoneId)
            ? "UTC"
            : user.TimeZoneId)
};

            // The claims carry the user id, the email as Name, the upper-cased role (USER when
            // null), FullName, CompanyId, IsSystemAdmin, BusinessType (B2B when null) and
            // TimeZoneId (UTC when blank). OnGet later routes on the BusinessType and Role claims.
            var identity =
    new ClaimsIdentity(
        claims,
        CookieAuthenticationDefaults
            .AuthenticationScheme);

            var principal =
    new ClaimsPrincipal(identity);

            // A persistent cookie with an absolute expiry seven days from now survives browser
            // restarts until that time.
            var authProperties =
    new AuthenticationProperties
    {
        IsPersistent = true,

        ExpiresUtc =
            DateTimeOffset.UtcNow
                .AddDays(7)
    };

            // Signing out the earlier principal and clearing the session first means no claim or
            // session value from a previous login in this browser carries over. The keys below are
            // then written fresh.
            await HttpContext.SignOutAsync();

            HttpContext.Session.Clear();

            // SIGN IN
            await HttpContext.SignInAsync(
    CookieAuthenticationDefaults
        .AuthenticationScheme,

    principal,

    authProperties);

            // SESSION
            HttpContext.Session.SetInt32(
    "UserId",
    (int)user.UserId);

            // The session mirrors the claims for code that reads session keys. UserType defaults
            // to BUYER, BusinessType to B2B and TimeZoneId to UTC, the same defaults the claims
            // use.
            HttpContext.Session.SetInt32(
    "CompanyId",
    (int)user.CompanyId);

            HttpContext.Session.SetString(
    "UserName",
    user.FullName ?? "");

            HttpContext.Session.SetString(
    "CompanyName",
    user.CompanyName ?? "");

            HttpContext.Session.SetString(
    "Role",
    role);

            HttpContext.Session.SetString(
    "IsSystemAdmin",
    user.IsSystemAdmin.ToString());

            HttpContext.Session.SetString(
    "UserType",
    user.UserType ?? "BUYER");

            HttpContext.Session.SetString(
    "BusinessType",
    user.BusinessType ?? "B2B");

            HttpContext.Session.SetString(
    "TimeZoneId",
    string.IsNullOrWhiteSpace(
        user.TimeZoneId)
        ? "UTC"
        : user.TimeZoneId);

            // Stored as "1" or "0"; OnGet treats anything other than "1" as having no
            // subscription.
            HttpContext.Session.SetString(
    "HasSubscription",
    hasSubscription
        ? "1"
        : "0");

            // LOG
            try
            {
                // The empty catch below swallows any failure while writing the SystemLogs row, so
                // a logging error never blocks a sign-in that has already completed. The row
                // stores the client IP (null when unknown) and the User-Agent header, which is
                // empty when the header is absent.
                var conn =
    new SqlConnection(
        _config.GetConnectionString(
            "B2BDB"));

                try
                {
                    await conn.ExecuteAsync(
        @"
            INSERT INTO SystemLogs
            (
                LogLevel,
                Message,
                RequestPath,
                CompanyId,
                UserId,
                IpAddress,
                UserAgent,
                DurationMs,
    CreatedAt
            )
            VALUES
            (
                'INFO',
                'User login successful',
                '/Login',
                @CompanyId,
                @UserId,
                @Ip,
                @Agent,
                0,
    GETUTCDATE()
            )",
        new
        {
            CompanyId = user.CompanyId,
            UserId = user.UserId,
            Ip =
        HttpContext.Connection
            .RemoteIpAddress?.ToString(),

            Agent =
        Request.Headers["User-Agent"]
            .ToString()
        });
                }
                finally
                {
                    if (conn != null)
                        conn.Dispose();
                }
            }
            catch
            {
            }

            // SYSTEM ADMIN BYPASS
            if (user.IsSystemAdmin == 1)
            {
                // IsSystemAdmin 1 goes to the SuperAdmin dashboard before any subscription
                // redirect.
                return RedirectToPage(
                    "/SuperAdmin/Dashboard");
            }

            // A latest status other than ACTIVE or TRIAL, including no row at all, sends the user
            // to the subscription page.
            if (!hasSubscription)
            {
                return RedirectToPage(
                    "/Subscription/Index");
            }

            if (subscriptionExpired)
            {
                return RedirectToPage(
                    "/Subscription/Index");
            }

            // BusinessType is compared with exact case, and role was upper-cased earlier; every
            // restaurant role ends on the same page.
            if (user.BusinessType == "RESTAURANT")
            {
                switch (role)
                {
                    case "ADMIN":
                    case "MANAGER":
                        return RedirectToPage(
                            "/Restaurant/Dashboard");
                    case "WAITER":
                        return RedirectToPage(
                            "/Restaurant/Dashboard");

                    case "CHEF":
                        return RedirectToPage(
                            "/Restaurant/Dashboard");

                    case "CASHIER":
                        return RedirectToPage(
                            "/Restaurant/Dashboard");

                    default:
                        return RedirectToPage(
                            "/Restaurant/Dashboard");
                }
            }

            if (user.BusinessType == "WHOLESALER")
            {
                switch (role)
                {
                    case "ADMIN":
                        return RedirectToPage(
                            "/Wholesale/Dashboard");
                    case "SALES":
                        return RedirectToPage(
                            "/Wholesale/SalesDashboard");
                    case "PURCHASE":
                        return RedirectToPage(
                            "/Wholesale/PurchaseDashboard");
                    case "INVENTORY":
                        return RedirectToPage(
                            "/Wholesale/InventoryDashboard");
                    case "FINANCE":
                        return RedirectToPage(
                            "/Wholesale/FinanceDashboard");
                    case "CASHIER":
                        return RedirectToPage(
                            "/Wholesale/CashierDashboard");
                    default:
                        return RedirectToPage(
                            "/Wholesale/Dashboard");
                }
            }

            if (user.BusinessType == "RETAIL")
            {
                switch (role)
                {
                    case "ADMIN":
                        return RedirectToPage(
                            "/Retail/Dashboard");

                    case "SALES":
                        return RedirectToPage(
                            "/Retail/SalesDashboard");

                    case "INVENTORY":
                        return RedirectToPage(
                            "/Retail/InventoryDashboard");

                    case "FINANCE":
                        return RedirectToPage(
                            "/Retail/FinanceDashboard");

                    // Retail cashiers go to the point-of-sale page, the same as in OnGet.
                    case "CASHIER":
                        return RedirectToPage(
                            "/Retail/POS/Index");

                    default:
                        return RedirectToPage(
                            "/Retail/Dashboard");
                }
            }

            // TRADING, SERVICES, CONSTRUCTION, HEALTHCARE and EDUCATION each have one dashboard
            // whatever the role.
            if (user.BusinessType == "TRADING")
            {
                return RedirectToPage(
                    "/Trading/Dashboard");
            }

            if (user.BusinessType == "SERVICES")
            {
                return RedirectToPage(
                    "/Services/Dashboard");
            }

            if (user.BusinessType == "MANUFACTURING")
            {
                switch (role)
                {
                    case "ADMIN":
                        return RedirectToPage(
                            "/Manufacturing/Dashboard");

                    // Manufacturing roles contain spaces and must match these exact strings after
                    // upper-casing. For example, a stored role of "Store Keeper" becomes "STORE
                    // KEEPER" and goes to the inventory dashboard.
                    case "PRODUCTION MANAGER":
                        return RedirectToPage(
                            "/Manufacturing/ProductionDashboard");

                    case "STORE KEEPER":
                        return RedirectToPage(
                            "/Manufacturing/InventoryDashboard");

                    case "PURCHASE":
                        return RedirectToPage(
                            "/Manufacturing/PurchaseDashboard");

                    case "QUALITY CONTROL":
                        return RedirectToPage(
                            "/Manufacturing/QCDashboard");

                    case "FINANCE":
                        return RedirectToPage(
                            "/Manufacturing/FinanceDashboard");

                    default:
                        return RedirectToPage(
                            "/Manufacturing/Dashboard");
                }
            }

            if (user.BusinessType == "CONSTRUCTION")
            {
                return RedirectToPage(
                    "/Construction/Dashboard");
            }

            if (user.BusinessType == "HEALTHCARE")
            {
                return RedirectToPage(
                    "/Healthcare/Dashboard");
            }

            if (user.BusinessType == "EDUCATION")
            {
                return RedirectToPage(
                    "/Education/Dashboard");
            }

            // Any other BusinessType, including null, ends on the generic dashboard.
            return RedirectToPage("/Dashboard");
        }
        /// <summary>
        /// Issues a new email verification token for the account that has this email and mails a
        /// link to it; sign-in state is not touched.
        /// </summary>
        public async Task<IActionResult> OnPostResendVerificationAsync(string email)
        {
            // Normalized the same way as in login, so the lookup finds the same account.
            email = email?.Trim().ToLower() ?? "";

            // VALIDATE EMAIL
            if (string.IsNullOrWhiteSpace(email))
            {
                ErrorMessage = "Please enter your email address.";
                return Page();
            }

            // CHECK USER
            var user = await _userService.GetByEmail(email);

            if (user == null)
            {
                ErrorMessage = "Account not found.";
                return Page();
            }

            // An email that is already verified stops here, and the stored token is left as it
            // was.
            if (user.IsEmailVerified)
            {
                ErrorMessage = "Your email is already verified.";
                return Page();
            }

            // NEW TOKEN
            var verifyToken = Guid.NewGuid().ToString();

            // The new GUID token and its expiry overwrite any earlier pair in Users. The expiry is
            // set 24 hours after the database's UTC clock.
            var connectionString =
                _config.GetConnectionString("B2BDB");

            // await using disposes the connection when the handler returns, including when one of
            // the throws below fires.
            await using var con = new SqlConnection(connectionString);

            await con.OpenAsync();

            // UPDATE TOKEN
            await con.ExecuteAsync(
                @"
UPDATE Users
SET
    EmailVerificationToken = @Token,
    EmailVerificationExpiry = DATEADD(HOUR, 24, GETUTCDATE()),
    UpdatedAt = GETUTCDATE()
WHERE UserId = @UserId",
                new
                {
                    Token = verifyToken,
                    UserId = user.UserId
                });

            // DeploymentMode picks the base URL: Local reads LocalAppUrl and Cloud reads
            // AppSettings:BaseUrl, both matched case-insensitively. Any other or missing mode
            // throws, after the token has already been saved.
            var mode = _config["DeploymentMode"];

            string baseUrl;

            if (string.Equals(mode, "Local", StringComparison.OrdinalIgnoreCase))
            {
                baseUrl = _config["LocalAppUrl"] ?? "";
            }
            else if (string.Equals(mode, "Cloud", StringComparison.OrdinalIgnoreCase))
            {
                baseUrl = _config["AppSettings:BaseUrl"] ?? "";
            }
            else
            {
                throw new InvalidOperationException("Invalid DeploymentMode configuration.");
            }

            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                throw new InvalidOperationException("Verification URL is not configured.");
            }

            // TrimEnd removes trailing slashes from the base so the path joins with a single
            // slash, and the token is percent-escaped for the query string.
            var verifyUrl =
      baseUrl.TrimEnd('/')
      + "/VerifyEmail?token="
      + Uri.EscapeDataString(verifyToken);

            // SEND EMAIL
            await _emailService.SendVerificationEmailAsync(
                user.Email,
                verifyUrl);

            // Success is reported through the same message slot used for errors, and
            // ShowResendEmail is set false so the returned page no longer offers the resend
            // option.
            ErrorMessage =
                "A new verification email has been sent to your registered email address.";

            ShowResendEmail = false;

            return Page();
        }
        /// <summary>
        /// Issues a new six-digit phone code for the account that has this email, stores only its
        /// hash, and redirects to the phone verification page.
        /// </summary>
        public async Task<IActionResult> OnPostResendPhoneVerificationAsync(
    string email)
        {
            email = email?.Trim().ToLower() ?? "";

            if (string.IsNullOrWhiteSpace(email))
            {
                ErrorMessage = "Please enter your email address.";
                return Page();
            }

            var user = await _userService.GetByEmail(email);

            if (user == null)
            {
                ErrorMessage = "Account not found.";
                return Page();
            }

            if (user.IsPhoneVerified)
            {
                ErrorMessage = "Your phone is already verified.";
                return Page();
            }

            // GetInt32 excludes its upper bound, so the code runs from 100000 to 999999 and always
            // has six digits with no leading zero.
            var otp =
        System.Security.Cryptography.RandomNumberGenerator.GetInt32(
            100000,
            1000000)
    .ToString();

            // The code is stored as the SHA-256 of its UTF-8 digits in upper-case hex, which is 64
            // characters; the plain digits are not written to the table.
            var otpHash =
                Convert.ToHexString(
                    System.Security.Cryptography.SHA256.HashData(
                        System.Text.Encoding.UTF8.GetBytes(otp)));

            var connectionString =
                _config.GetConnectionString(
                    "B2BDB");

            await using var con =
                new SqlConnection(
                    connectionString);

            await con.OpenAsync();

            // Every still-open code is marked used first, so after the insert below the new code
            // is this user's only unused row.
            await con.ExecuteAsync(
    @"
UPDATE PhoneVerificationOtps
SET IsUsed = 1
WHERE UserId = @UserId
  AND IsUsed = 0",
    new
    {
        user.UserId
    });

            // The new row expires five minutes after the database's UTC time and starts with zero
            // attempts.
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
        UserId =
            user.UserId,

        OtpHash =
            otpHash
    });

            TempData["DevPhoneOtp"] = otp;
            // userId is passed to /VerifyPhone as a route value.
            return RedirectToPage(
    "/VerifyPhone",
    new
    {
        userId =
            user.UserId
    });
        }

    }
}
