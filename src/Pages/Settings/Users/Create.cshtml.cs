/*
 * Razor page handlers that let a user with the USERS_MANAGE permission add another user to the
 * company stored in session. GET checks the session and permission, loads the role list for the
 * session's business type and pre-fills the phone country code from the company's country. POST
 * normalizes and validates the form, repeats the session and permission checks, then runs
 * subscription, user-limit, role, admin and duplicate checks in turn, each returning the page with
 * an error when it fails. On success it inserts an INACTIVE, unverified user with a hashed
 * password and a 24-hour verification token, then emails a verification link whose failure does
 * not undo the insert.
 */
using System.ComponentModel.DataAnnotations;
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System.Text.RegularExpressions;

namespace TalriVan.Pages.Settings.Users
{
    public class CreateModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly EmailService _emailService;
        private readonly PermissionService _permissionService;
        private readonly PasswordHasher<object> _passwordHasher;

        /// <summary>
        /// Filled by LoadRolesAsync, which both handlers call before any Page() return, so the
        /// form's role list is populated on first display and on redisplay after errors.
        /// </summary>
        public List<string> AvailableRoles { get; set; } = new();
        [BindProperty]
        public CreateUserVM Input { get; set; } = new();
        /// <summary>
        /// Stays empty when the company has no matching phone code.
        /// </summary>
        public string PhoneCountryCode { get; set; } = "";

        public CreateModel(IConfiguration config, EmailService emailService, PermissionService permissionService)
        {
            _config = config;
            _emailService = emailService;
            _permissionService = permissionService;
            _passwordHasher = new PasswordHasher<object>();
        }

        /// <summary>
        /// Reads BusinessType from session, defaulting to "B2B" when absent, and lists that type's
        /// role names alphabetically; the POST role check uses the same default, so the offered
        /// list and the accepted roles agree.
        /// </summary>
        private async Task LoadRolesAsync(SqlConnection con)
        {
            var businessType = HttpContext.Session.GetString("BusinessType") ?? "B2B";

            var roles = await con.QueryAsync<string>(@"
            SELECT RoleName
            FROM Roles
            WHERE BusinessType = @BusinessType
            ORDER BY RoleName", new { BusinessType = businessType });

            AvailableRoles = roles.ToList();
        }

        public async Task<IActionResult> OnGetAsync()
        {
            // A missing CompanyId in session is treated as not logged in.
            var companyId = HttpContext.Session.GetInt32("CompanyId");
            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }
            var canManage = await _permissionService.HasPermission(HttpContext, "USERS_MANAGE");

            if (!canManage)
                return RedirectToPage("/AccessDenied");

            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            await LoadRolesAsync(con);

            // The LEFT JOIN returns the company row with a null PhoneCode when its country has no
            // Countries match; if the company row itself is missing, the default tuple comes back
            // with both fields null.
            var company = await con.QueryFirstOrDefaultAsync<(string Country, string PhoneCode)>(@"
                SELECT c.Country, ct.PhoneCode
                FROM Companies c
                LEFT JOIN Countries ct ON c.Country = ct.CountryCode
                WHERE c.CompanyId = @CompanyId", new { CompanyId = companyId });
            if (company.PhoneCode != null)
            {
                PhoneCountryCode = company.PhoneCode;
                Input.PhoneCountryCode = company.PhoneCode;
            }

            // ✅ ALWAYS SET
            Input.PhoneCountryCode = company.PhoneCode;

            return Page();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            
            Input.Email = Input.Email?.Trim().ToLower();
            Input.FullName = Input.FullName?.Trim();
            Input.Phone = Input.Phone?.Trim();
            Input.Designation = Input.Designation?.Trim();
            // These checks only add errors and do not return, so every field problem is collected
            // and shown together.
            if (Input.FullName?.Length > 100)
                ModelState.AddModelError("Input.FullName", "Full Name cannot exceed 100 characters.");
            if (Input.Email?.Length > 100)
                ModelState.AddModelError("Input.Email", "Email cannot exceed 100 characters.");
            if (Input.Designation?.Length > 100)
                ModelState.AddModelError("Input.Designation", "Designation cannot exceed 100 characters.");

            // ---------------------------
            // EMAIL VALIDATION
            // ---------------------------
            if (string.IsNullOrWhiteSpace(Input.Email))
                ModelState.AddModelError("Input.Email", "Email is required");
            else if (!Regex.IsMatch(Input.Email, @"^[^\s@]+@[^\s@]+\.[^\s@]{2,}$"))
                ModelState.AddModelError("Input.Email", "Enter valid email address");

            // ---------------------------
            // PASSWORD VALIDATION
            // ---------------------------
            if (string.IsNullOrWhiteSpace(Input.Password))
                ModelState.AddModelError("Input.Password", "Password is required");
            else if (Input.Password.Length < 8)
                ModelState.AddModelError("Input.Password", "Password must be at least 8 characters");
            else if (!Regex.IsMatch(Input.Password,
                @"^(?=.*[a-z])(?=.*[A-Z])(?=.*\d)(?=.*[\W_]).{8,}$"))
                ModelState.AddModelError("Input.Password",
                    "Password must contain uppercase, lowercase, number and special character");

            // ---------------------------
            // CONFIRM PASSWORD
            // ---------------------------
            if (Input.Password != Input.ConfirmPassword)
                ModelState.AddModelError("Input.ConfirmPassword", "Passwords do not match");

            // ---------------------------
            // PHONE VALIDATION
            // ---------------------------
            if (string.IsNullOrWhiteSpace(Input.Phone))
                ModelState.AddModelError("Input.Phone", "Phone number is required");
            else if (Input.Phone.Length < 6)
                ModelState.AddModelError("Input.Phone", "Phone number must be at least 6 digits");
            else if (Input.Phone.Length > 15)
                ModelState.AddModelError("Input.Phone", "Phone number cannot exceed 15 digits");
            // The login and permission checks run after field validation, but a failure here
            // redirects whatever field errors were found.
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }
            var canManage = await _permissionService.HasPermission(HttpContext, "USERS_MANAGE");

            if (!canManage)
                return RedirectToPage("/AccessDenied");

            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            // Roles are loaded before the ModelState check so every Page() return below renders
            // with the dropdown filled.
            await LoadRolesAsync(con);

            // ModelState holds both the data-annotation errors from binding and the manual errors
            // added above.
            if (!ModelState.IsValid)
                return Page();

            // ---------------------------
            // SUBSCRIPTION CHECK
            // ---------------------------
            var subscription = await con.QueryFirstOrDefaultAsync<SubscriptionInfo>(@"
SELECT TOP 1
    cs.SubscriptionStatus AS Status,
    cs.EndDate,
    p.EmployeeLimit
FROM CompanySubscriptions cs
JOIN SubscriptionPlans p ON cs.PlanId = p.PlanId
WHERE cs.CompanyId = @CompanyId
ORDER BY cs.SubscriptionId DESC",
new { CompanyId = companyId });

            // Only the row with the highest SubscriptionId is considered; null means the company
            // has no subscription joined to a plan.
            if (subscription == null)
            {
                ModelState.AddModelError("", "No active subscription found.");
                return Page();
            }

            // Status is compared case-insensitively, so "active" also passes.
            if (!string.Equals(subscription.Status, "ACTIVE", StringComparison.OrdinalIgnoreCase))
            {
                ModelState.AddModelError("", "Your subscription is inactive.");
                return Page();
            }

            // A null EndDate means no expiry; otherwise it is compared with the current UTC time.
            if (subscription.EndDate != null &&
                subscription.EndDate < DateTime.UtcNow)
            {
                ModelState.AddModelError("", "Your subscription has expired.");
                return Page();
            }

            // ---------------------------
            // USER LIMIT CHECK
            // ---------------------------
            var currentUsers = await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM Users
WHERE CompanyId = @CompanyId
AND Status = 'ACTIVE'
AND IsSystemAdmin = 0",
 new { CompanyId = companyId });
            // A null EmployeeLimit means no limit. Only ACTIVE non-system-admin users count, e.g.
            // limit 5 with 5 such users blocks creation, while 4 allows it; the new user is
            // inserted INACTIVE, so this query does not count it.
            if (subscription.EmployeeLimit.HasValue &&
     currentUsers >= subscription.EmployeeLimit.Value)
            {
                ModelState.AddModelError("",
            $"User limit reached ({subscription.EmployeeLimit}).");
                return Page();
            }


            // ---------------------------
            // ROLE VALIDATION
            // ---------------------------
            var businessType = HttpContext.Session.GetString("BusinessType") ?? "B2B";

            // The posted role is arbitrary text, so it is checked against the same business type
            // the dropdown was built from.
            var roleExists = await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(1)
FROM Roles
WHERE RoleName = @Role
AND BusinessType = @BusinessType",
new { Role = Input.Role, BusinessType = businessType });

            if (roleExists == 0)
            {
                ModelState.AddModelError("", "Invalid role selected");
                return Page();
            }

            // A missing session role fails the comparison below, so such a user cannot create
            // ADMIN users.
            var currentRole =
    HttpContext.Session.GetString("Role");

            // Only ADMIN can create ADMIN users
            if (string.Equals(Input.Role, "ADMIN", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(currentRole, "ADMIN", StringComparison.OrdinalIgnoreCase))
            {
                ModelState.AddModelError("", "Only admins can create admin users.");
                return Page();
            }

            // ---------------------------
            // DUPLICATE EMAIL CHECK
            // ---------------------------
            var emailExists = await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(1)
FROM Users
WHERE CompanyId = @CompanyId
AND LOWER(LTRIM(RTRIM(Email))) =
LOWER(LTRIM(RTRIM(@Email)))",
new { CompanyId = companyId, Input.Email });

            // Email duplicates are checked across all statuses in the company, whereas the phone
            // and name checks below only look at ACTIVE users.
            if (emailExists > 0)
            {
                ModelState.AddModelError("", "Email already exists");
                return Page();
            }
            // DUPLICATE PHONE CHECK
            // ---------------------------
            var fullPhone = string.IsNullOrWhiteSpace(Input.PhoneCountryCode)
    ? Input.Phone
    : (Input.PhoneCountryCode + " " + Input.Phone).Trim();

            // The stored phone is code, space, number, e.g. "+91" and "9876543210" give "+91
            // 9876543210"; with no code it is the bare number. The lookup is an exact match on
            // that string, so it only finds rows stored in the same format.
            var phoneExists = await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(1)
FROM Users
WHERE CompanyId = @CompanyId
AND Phone = @Phone
AND Status = 'ACTIVE'",
new { CompanyId = companyId, Phone = fullPhone });

            if (phoneExists > 0)
            {
                ModelState.AddModelError("Input.Phone", "Phone number already exists");
                return Page();
            }
            // DUPLICATE FULL NAME CHECK
            // ---------------------------
            var fullNameExists = await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(1)
FROM Users
WHERE CompanyId = @CompanyId
AND Status = 'ACTIVE'
AND LOWER(LTRIM(RTRIM(FullName))) =
    LOWER(LTRIM(RTRIM(@FullName)))",
new
{
    CompanyId = companyId,
    Input.FullName
});

            // Names are compared trimmed and lowercased, so "ann lee" matches "Ann Lee".
            if (fullNameExists > 0)
            {
                ModelState.AddModelError("Input.FullName", "User name already exists");
                return Page();
            }
            // ---------------------------
            // CREATE USER
            // ---------------------------
            var hash = _passwordHasher.HashPassword(null, Input.Password);
            // The GUID string is both the stored token and the link parameter; the row expires it
            // 24 hours after the database's UTC time and starts as INACTIVE, unverified and of
            // type BUYER, with the password hashed by the Identity hasher using a null user.
            var EmailVerificationToken = Guid.NewGuid().ToString();
            await con.ExecuteAsync(@"
INSERT INTO Users
(
    CompanyId,
    FullName,
    Email,
    Phone,
    Designation,
    Role,
    UserType,
    PasswordHash,
    Status,
    IsEmailVerified,
    EmailVerificationToken,
    EmailVerificationExpiry,
CreatedAt,
UpdatedAt
)
VALUES
(
    @CompanyId,
    @FullName,
    @Email,
    @Phone,
    @Designation,
    @Role,
    'BUYER',
   @PasswordHash,
'INACTIVE',
0,
@EmailVerificationToken,
DATEADD(HOUR, 24, GETUTCDATE()),
GETUTCDATE(),
GETUTCDATE()
)",
    new
    {
        CompanyId = companyId,
        Input.FullName,
        Input.Email,
       Phone = fullPhone,
        Input.Designation,
        Role = Input.Role,
        PasswordHash = hash,
        EmailVerificationToken
    });

            // ---------------------------
            // SEND VERIFICATION EMAIL
            // ---------------------------

            var deploymentMode =
    _config["DeploymentMode"];

            // A DeploymentMode of "Local" (any case) picks the local URL; otherwise the configured
            // base URL is used, each with a fixed fallback when its key is missing.
            string baseUrl;

            if (String.Equals(deploymentMode,
                "Local",
                StringComparison.OrdinalIgnoreCase))
            {
                baseUrl =
                    _config["LocalAppUrl"]
                    ?? "http://localhost:5000";
            }
            else
            {
                baseUrl =
                    _config["AppSettings:BaseUrl"]
                    ?? "https://erp.portal.example";
            }

            var verifyUrl =
                baseUrl.TrimEnd('/')
                + "/VerifyEmail?token="
                + EmailVerificationToken;

            // A send failure is written to the console and swallowed; the user row stays and the
            // success message is still shown.
            try
            {
                await _emailService
                    .SendVerificationEmailAsync(
                        Input.Email,
                        verifyUrl);
            }
            catch (Exception ex)
            {
                Console.WriteLine(
                    "EMAIL ERROR: " + ex.Message);
            }

            // TempData survives the redirect so the Users index can show the message.
            TempData["Message"] = "User created successfully";
            return RedirectToPage("/Settings/Users/Index");
        }
        /// <summary>
        /// Form model bound from the POST; its annotations are checked during binding, and
        /// OnPostAsync adds stricter rules on top. PhoneCountryCode has no annotation and may be
        /// empty.
        /// </summary>
        public class CreateUserVM
        {
            [Required(ErrorMessage = "Full Name is required")]
            [Display(Name = "Full Name")]
            public string FullName { get; set; } = "";

            [Required(ErrorMessage = "Email is required")]
            [EmailAddress(ErrorMessage = "Enter valid email address")]
            public string Email { get; set; } = "";
            [Required(ErrorMessage = "Phone number is required")]
            public string Phone { get; set; } = "";
            public string PhoneCountryCode { get; set; } = "";
            [Required(ErrorMessage = "Designation is required")]
            public string Designation { get; set; } = "";

            [Required(ErrorMessage = "Role is required")]
            public string Role { get; set; } = "";

            [Required(ErrorMessage = "Password is required")]
            [Display(Name = "Password")]
            public string Password { get; set; } = "";

            [Required(ErrorMessage = "Confirm Password is required")]
            [Display(Name = "Confirm Password")]
            public string ConfirmPassword { get; set; } = "";
        }

        /// <summary>
        /// Dapper maps the subscription query's columns by name, which is why SubscriptionStatus is
        /// aliased to Status; nullable fields mean no expiry and no user limit.
        /// </summary>
        public class SubscriptionInfo
        {
            public string Status { get; set; }
            public DateTime? EndDate { get; set; }
            public int? EmployeeLimit { get; set; }
        }
    }
}
