/*
 * Runs the administrator sign-in page, admitting only accounts whose IsSystemAdmin value is 1 or
 * 2. OnGet sends an already signed-in visitor onward using values a previous OnPostAsync stored in
 * the session. OnPostAsync normalises the email and checks for a lockout before checking the
 * password. It then applies the admin, verification and status checks, looks up the latest company
 * subscription, and issues an eight-hour persistent cookie. Finally it fills the session, writes a
 * best-effort login log row and redirects by role, subscription and business type.
 */
using TalriVan.Services;
using TalriVan.ViewModels;
using Dapper;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

public class AdminLoginModel : PageModel
{
    /// <summary>
    /// Provides lookup, authentication and failed-attempt counting for users.
    /// </summary>
    private readonly UserService _userService;
    /// <summary>
    /// Supplies the "B2BDB" connection string used for the subscription query and the log insert.
    /// </summary>
    private readonly IConfiguration _config;
    
    /// <summary>
    /// Bound from the posted form on POST only, since BindProperty does not bind on GET by default.
    /// </summary>
    [BindProperty]
    public LoginVM Login { get; set; } = new();

    /// <summary>
    /// Set to the reason for a rejected attempt just before Page() is returned.
    /// </summary>
    public string ErrorMessage { get; set; } = "";

    public AdminLoginModel(
    UserService userService,
    IConfiguration config)
    {
        _userService = userService;
        _config = config;
    }


    public IActionResult OnGet()
    {
        // The checks below read session strings written by OnPostAsync, so a cookie that outlives
        // its session reads null and lands on the subscription page.
        if (User.Identity != null && User.Identity.IsAuthenticated)
        {
            var isAdmin = HttpContext.Session.GetString("IsSystemAdmin");

            // Stored as a string, so "1" and "2" match the admin values written at sign-in.
            if (isAdmin == "1" || isAdmin == "2")
            {
                return RedirectToPage("/SuperAdmin/Dashboard");
            }

            var hasSubscription =
                HttpContext.Session.GetString("HasSubscription") == "1";

            if (!hasSubscription)
            {
                return RedirectToPage("/Subscription/Index");
            }

            var businessType = User.FindFirst("BusinessType")?.Value;

            if (businessType == "WHOLESALER")
            {
                return RedirectToPage("/Wholesale/Dashboard");
            }

            return RedirectToPage("/Dashboard");
        }

        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        if (!ModelState.IsValid)
        {
            return Page();
        }

        string email =
            Login.Email?.Trim().ToLower() ?? "";

        // ⭐ Get user before login
        var existingUser =
            await _userService.GetByEmail(email);

        // The lock is checked before the password, so a locked account is refused even with
        // correct credentials and the attempt is not counted.
        if (existingUser != null &&
            existingUser.LockedUntil != null &&
            existingUser.LockedUntil > DateTime.UtcNow)
        {
            ErrorMessage =
                "Account temporarily locked. Try again later.";

            return Page();
        }

        var user =
            await _userService.Authenticate(
                email,
                Login.Password);

        // Only a failed password match increments the failure record; the later rejections below
        // neither record nor reset failures.
        if (user == null)
        {
            await _userService.RecordFailedLogin(
                email);

            ErrorMessage =
                "Invalid email or password.";

            return Page();
        }
        // ONLY ADMIN*
        if (user.IsSystemAdmin != 1 &&
            user.IsSystemAdmin != 2)
        {
            ErrorMessage =
                "Access denied.";

            return Page();
        }

        if (!user.IsEmailVerified)
        {
            ErrorMessage =
                "Please verify your email before login.";

            return Page();
        }

        // Status values are compared exactly, so "active" in lower case is rejected.
        if (user.Status != "ACTIVE")
        {
            ErrorMessage =
                "Your account is inactive.";

            return Page();
        }

        if (user.CompanyStatus != "ACTIVE")
        {
            ErrorMessage =
                "Your company account is suspended. Please contact administrator.";

            return Page();
        }
        bool subscriptionExpired = false;
        bool hasSubscription = false;

        // Non-admins (0) and type-2 admins get a subscription lookup; type 1 skips it and keeps
        // both flags false.
        if (user.IsSystemAdmin == 0 ||
            user.IsSystemAdmin == 2)
        {
            using var conn =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

            // Takes the newest subscription row by highest SubscriptionId; no row yields null,
            // leaving both flags false.
            var subStatus =
                await conn.ExecuteScalarAsync<string>(
                @"
SELECT TOP 1 SubscriptionStatus
FROM CompanySubscriptions
WHERE CompanyId = @CompanyId
ORDER BY SubscriptionId DESC",
                new { CompanyId = user.CompanyId });

            // Normalises casing, so " trial " becomes "TRIAL" and counts as a subscription.
            subStatus =
                subStatus?.Trim().ToUpper();

            if (subStatus == "CANCELLED" ||
                subStatus == "EXPIRED")
            {
                subscriptionExpired = true;
            }

            if (subStatus == "ACTIVE" ||
                subStatus == "TRIAL")
            {
                hasSubscription = true;
            }
        }
        // Failures are cleared only after every check has passed.
        await _userService.ResetFailedLogin(user.UserId);

        // A null role becomes "USER" and "admin" becomes "ADMIN", keeping the claim and session
        // value upper case.
        string role =
            (user.Role ?? "USER").ToUpper();

        var claims = new List<Claim>
{
    new Claim(
        System.Security.Claims.ClaimTypes.NameIdentifier,
        user.UserId.ToString()),

    new Claim(
        System.Security.Claims.ClaimTypes.Name,
        user.Email ?? ""),

    new Claim(
        System.Security.Claims.ClaimTypes.Role,
        role),

    new Claim("FullName", user.FullName ?? ""),
    new Claim("CompanyId",
         user.CompanyId.ToString()),

    new Claim("IsSystemAdmin",
         user.IsSystemAdmin.ToString()),
    new Claim("BusinessType", user.BusinessType ?? "B2B")
};

        var identity =
            new ClaimsIdentity(
                claims,
                CookieAuthenticationDefaults.AuthenticationScheme);

        var principal = new ClaimsPrincipal(
            identity);

        // The cookie survives browser restarts but expires eight hours after sign-in.
        var authProperties =
            new AuthenticationProperties
            {
                IsPersistent = true,
                ExpiresUtc =
                    DateTimeOffset.UtcNow.AddHours(8)
            };
        // Signing out and clearing the session first drops any earlier user's cookie and session
        // values, so nothing from a prior login mixes with this one.
        await HttpContext.SignOutAsync();

HttpContext.Session.Clear();

        await HttpContext.SignInAsync(
            CookieAuthenticationDefaults.AuthenticationScheme,
            principal,
            authProperties);

        // The session is filled after sign-in; OnGet relies on "IsSystemAdmin" and
        // "HasSubscription" written here.
        HttpContext.Session.SetInt32(
    "UserId",
    (int)user.UserId);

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

        // Written as "1" or "0", the form OnGet compares against.
        HttpContext.Session.SetString(
    "HasSubscription",
    hasSubscription ? "1" : "0");


// Resolves to a TalriVan\installation.id file under the machine-wide application data folder.
var installationPath =
Path.Combine(
Environment.GetFolderPath(
 Environment.SpecialFolder.CommonApplicationData),
"TalriVan",
"installation.id");

if(System.IO.File.Exists(installationPath))
{
 var installId=
 System.IO.File.ReadAllText(installationPath).Trim();

 // A missing, empty or whitespace-only file leaves InstallationId unset.
 if(!string.IsNullOrWhiteSpace(installId))
 {
  HttpContext.Session.SetString(
      "InstallationId",
      installId);
 }
}

        // Any exception from the connection or insert is caught and ignored, so a failed log write
        // still lets the redirect happen.
        try
        {
            using var conn =
                new Microsoft.Data.SqlClient.SqlConnection(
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
                    Ip = HttpContext.Connection.RemoteIpAddress?.ToString(),
                    Agent = Request.Headers["User-Agent"].ToString()
                });
        }
        catch
        {
        }

        // The checks run in order and the first match wins: admins go to the admin dashboard
        // before any subscription or business-type rule applies.
        if (user.IsSystemAdmin == 1 || user.IsSystemAdmin == 2)
        {
            return RedirectToPage("/SuperAdmin/Dashboard");
        }

        if (!hasSubscription)
        {
            return RedirectToPage("/Subscription/Index");
        }

        if (subscriptionExpired)
        {
            return RedirectToPage("/Subscription/Index");
        }
        // ⭐ Wholesale Redirect
        if (user.BusinessType == "WHOLESALER")
        {
            return RedirectToPage("/Wholesale/Dashboard");
        }

        return RedirectToPage("/Dashboard");

    }
}
