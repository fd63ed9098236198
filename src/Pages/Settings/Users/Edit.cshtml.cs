/*
 * Razor page model for editing one user of the signed-in company, and for an admin resetting that
 * user's password. OnGet checks the session company and the USERS_MANAGE permission, loads the
 * role list and the user, and splits the stored phone into code and number. OnPostAsync repeats
 * the checks, refuses users who are not ACTIVE, limits role changes, validates lengths and
 * uniqueness, then writes the fields back with the phone rejoined. OnPostResetPasswordAsync lets
 * only admins reset someone else's password, validates it and stores a hash. Every query filters
 * on the session CompanyId, and AvailableRoles is refilled before each page render.
 */
using TalriVan.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;
using Dapper;
using System.Text.RegularExpressions;

namespace TalriVan.Pages.Settings.Users
{
   public class EditModel : PageModel
{
    /// <summary>
    /// Supplies the "B2BDB" connection string; each handler opens its own connection from it.
    /// </summary>
    private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;
        /// <summary>
        /// Built once per page model instance; it produces the hash string written to PasswordHash.
        /// </summary>
        private readonly PasswordHasher<object> _passwordHasher;

        /// <summary>
        /// True for any status other than exactly "ACTIVE", including the empty default and
        /// differently cased values.
        /// </summary>
        public bool IsInactive =>
            Input.Status != "ACTIVE";

    public List<string> AvailableRoles { get; set; } = new();
    /// <summary>
    /// Fills AvailableRoles with role names for the session's BusinessType, defaulting to "B2B",
    /// sorted by name. The caller owns the connection; Dapper opens a closed connection for the
    /// call.
    /// </summary>
    private async Task LoadRolesAsync(SqlConnection con)
        {
            var businessType =
                HttpContext.Session.GetString("BusinessType")
                ?? "B2B";

            var roles = await con.QueryAsync<string>(
                @"
            SELECT RoleName
            FROM Roles
            WHERE BusinessType = @BusinessType
            ORDER BY RoleName",
                new
                {
                    BusinessType = businessType
                });

            AvailableRoles = roles.ToList();
        }

    /// <summary>
    /// Bound from the form on POST only, so OnGet fills it from the database instead.
    /// </summary>
    [BindProperty]
    public EditUserVM Input { get; set; } = new();

    /// <summary>
    /// Countries and PhoneCodes are filled only by LoadCountries.
    /// </summary>
    public List<SelectListItem> Countries { get; set; } = new();
    public Dictionary<string, string> PhoneCodes { get; set; } = new();

    public EditModel(IConfiguration config,PermissionService permissionService)
    {
        _config = config;
        _permissionService = permissionService;
        _passwordHasher = new PasswordHasher<object>();
    }

    /// <summary>
    /// Clears both collections, then refills them from active countries. PhoneCodes is keyed by
    /// CountryCode, so if a code repeats, its last row's PhoneCode wins.
    /// </summary>
    private void LoadCountries()
    {
        Countries.Clear();
        PhoneCodes.Clear();

        using var con =
            new SqlConnection(
                _config.GetConnectionString("B2BDB"));

        var countries = con.Query(@"
SELECT CountryCode,
       CountryName,
       PhoneCode
FROM Countries
WHERE IsActive = 1
ORDER BY CountryName");

        foreach (var c in countries)
        {
            Countries.Add(new SelectListItem
            {
                Value = c.CountryCode,
                Text = c.CountryName
            });

            PhoneCodes[c.CountryCode] = c.PhoneCode;
        }
    }

    /// <summary>
    /// Any early failure redirects instead of rendering: no company leads to /Login, no permission
    /// to /AccessDenied.
    /// </summary>
    public async Task<IActionResult> OnGet(long id)
    {
        var companyId =
            HttpContext.Session.GetInt32("CompanyId");
  if (companyId == null)
    {
      return RedirectToPage("/Login");
    }

        bool canManageUsers =
await _permissionService.HasPermission(HttpContext, "USERS_MANAGE");

if (!canManageUsers)
{
    return RedirectToPage("/AccessDenied");
}

      bool canEditUsers =
await _permissionService.HasPermission(HttpContext, "USERS_MANAGE");

if (!canEditUsers)
{
    return RedirectToPage("/AccessDenied");
}

using var con =
new SqlConnection(
_config.GetConnectionString("B2BDB"));

        await LoadRolesAsync(con);

// The CompanyId filter makes an id from another company return no row, which leads back to Index.
const string sql = @"
                        SELECT 
                            UserId,
                            FullName,
                            Phone,
                            Designation,
                            Role,
Status
                        FROM Users
                        WHERE UserId = @Id
                        AND CompanyId = @CompanyId";

            var user =
                await con.QueryFirstOrDefaultAsync<EditUserVM>(
                    sql,
                    new
                    {
                        Id = id,
                        CompanyId = companyId
                    });

            if (user == null)
    return RedirectToPage("Index");

Input = user;

        // Split stored phone back into country code + phone
        if (!string.IsNullOrWhiteSpace(Input.Phone))
{
    var parts =
        Input.Phone.Split(' ', 2);

    if (parts.Length == 2)
    {
        Input.PhoneCountryCode = parts[0];
        Input.Phone = parts[1];
    }
}
return Page();
    }
    
/// <summary>
/// Repeats OnGet's load so the reset-password error paths can render the page again. If no row
/// matches, Input is left as it was.
/// </summary>
private async Task LoadUser(long id, int companyId)
{
    using var con =
        new SqlConnection(
            _config.GetConnectionString("B2BDB"));

          await LoadRolesAsync(con);


const string sql = @"SELECT
                    UserId,
                    FullName,
                    Phone,
                    Designation,
                    Role,
    Status
                FROM Users
                WHERE UserId = @Id
                AND CompanyId = @CompanyId";

            var user =
                await con.QueryFirstOrDefaultAsync<EditUserVM>(
                    sql,
                    new
                    {
                        Id = id,
                        CompanyId = companyId
                    });

            if (user != null)
            {
                Input = user;

                if (!string.IsNullOrWhiteSpace(Input.Phone))
                {
                    var parts =
                        Input.Phone.Split(' ', 2);

                    if (parts.Length == 2)
                    {
                        Input.PhoneCountryCode = parts[0];
                        Input.Phone = parts[1];
                    }
                }
            }
           
    }
    /// <summary>
    /// Reached as the "ResetPassword" named handler by the OnPost{Handler}Async convention.
    /// Failures before validation redirect back to this page with a TempData message.
    /// </summary>
    public async Task<IActionResult> OnPostResetPasswordAsync(
long userId,
string newPassword)
{
   var companyId =
    HttpContext.Session.GetInt32("CompanyId");

if (companyId == null)
{
    return RedirectToPage("/Login");
}

var currentUserRole =
    HttpContext.Session.GetString("Role");

// The role is read from session and compared ignoring case, so "admin" also passes.
if (!string.Equals(
        currentUserRole,
        "ADMIN",
        StringComparison.OrdinalIgnoreCase))
{
    TempData["Message"] =
        "Only admins can reset passwords.";

    return RedirectToPage(
new
{
id = userId
}
);
}

    var currentUserId =
HttpContext.Session.GetInt32("UserId");



// currentUserId is int? and userId is long; a missing session UserId compares as not equal, so
// that case passes this check.
if (currentUserId == userId)
{
    TempData["Message"] =
        "You cannot reset your own password here.";

    return RedirectToPage(new
    {
        id = userId
    });
}
    // Checks run in order: empty, shorter than 8, pattern, longer than 100. The first failure adds
    // a model error, reloads the user and renders the page.
    if (string.IsNullOrWhiteSpace(newPassword))
    {
        ModelState.AddModelError(
            "",
            "Password is required"
        );

        await LoadUser(userId, companyId.Value);
        return Page();
    }

    if (newPassword.Length < 8)
    {
        ModelState.AddModelError(
            "",
            "Password must be at least 8 characters"
        );

        await LoadUser(userId, companyId.Value);
        return Page();
    }

// Requires at least one lowercase letter, one uppercase letter, one digit, and one non-word
// character or underscore. For example, "Abcdefg1" fails and "Abcdefg1!" passes.
if (!Regex.IsMatch(
        newPassword,
        "^(?=.*[a-z])" +
        "(?=.*[A-Z])" +
        "(?=.*\\d)" +
        "(?=.*[\\W_]).{8,}$"
    ))
{
    ModelState.AddModelError(
        "",
        "Password must contain uppercase, lowercase, number and special character"
    );

    await LoadUser(userId, companyId.Value);
    return Page();
}

if (newPassword.Length > 100)
{
    ModelState.AddModelError(
        "",
        "Password cannot exceed 100 characters"
    );

    await LoadUser(userId, companyId.Value);
    return Page();
}
    using var con =
        new SqlConnection(
            _config.GetConnectionString("B2BDB")
        );

// Confirms the target user belongs to the session company before any write.
const string checkSql = @"
SELECT COUNT(*)
FROM Users
WHERE UserId = @UserId
AND CompanyId = @CompanyId";

int exists =
    await con.ExecuteScalarAsync<int>(
        checkSql,
        new
        {
            UserId = userId,
            CompanyId = companyId
        }
    );

if (exists == 0)
{
    TempData["Message"] =
        "Invalid user or access denied.";

    return RedirectToPage(new
    {
        id = userId
    });
}

    // The user argument is null because the hasher here is typed on object. The resulting string
    // is what gets stored.
    var hashedPassword =
        _passwordHasher.HashPassword(
            null,
            newPassword
        );

    const string sql = @"
UPDATE Users
SET PasswordHash = @PasswordHash,
    UpdatedAt = GETUTCDATE()
WHERE UserId = @UserId
AND CompanyId = @CompanyId";

    await con.ExecuteAsync(
        sql,
        new
        {
            PasswordHash = hashedPassword,
            UserId = userId,
            CompanyId = companyId
        }
    );

    TempData["Message"] =
        "Password reset successfully.";

    return RedirectToPage(new
    {
        id = userId
    });
}


     /// <summary>
     /// Runs the same session and permission gates as OnGet, then validates Input before the single
     /// UPDATE at the end.
     /// </summary>
     public async Task<IActionResult> OnPostAsync()
{
    var companyId =
    HttpContext.Session.GetInt32("CompanyId");
   if (companyId == null)
{
    return RedirectToPage("/Login");
}

bool canManageUsers =
await _permissionService.HasPermission(HttpContext, "USERS_MANAGE");

if (!canManageUsers)
{
    return RedirectToPage("/AccessDenied");
}

var currentUserId =
HttpContext.Session.GetInt32("UserId");

using var con =
    new SqlConnection(
        _config.GetConnectionString("B2BDB"));

// ExecuteScalar returns null when no row matches. A missing user, or one from another company, is
// therefore treated as not ACTIVE and redirected.
const string statusSql = @"
SELECT Status
FROM Users
WHERE UserId = @UserId
AND CompanyId = @CompanyId";

var userStatus =
    await con.ExecuteScalarAsync<string>(
        statusSql,
        new
        {
            UserId = Input.UserId,
            CompanyId = companyId
        });

if (userStatus != "ACTIVE")
{
    TempData["Message"] =
        "Inactive users cannot be modified.";

    return RedirectToPage(new
    {
        id = Input.UserId
    });
}

const string existingRoleSql = @"SELECT Role
          FROM Users
          WHERE UserId = @UserId
          AND CompanyId = @CompanyId";

var existingRole =
    await con.QueryFirstOrDefaultAsync<string>(
        existingRoleSql,
        new
        {
            UserId = Input.UserId,
            CompanyId = companyId
        });
        
        // A user editing their own record keeps the stored role whatever was posted.
        if (currentUserId == Input.UserId)
{
    Input.Role = existingRole;
}

var businessType =
    HttpContext.Session.GetString("BusinessType")
    ?? "B2B";

// Matches both role name and business type ignoring case, so "admin" matches a stored "ADMIN".
const string roleExistsSql = @"
SELECT COUNT(1)
FROM Roles
WHERE UPPER(RoleName) = UPPER(@Role)
AND UPPER(BusinessType) = UPPER(@BusinessType)";

int roleExists =
    await con.ExecuteScalarAsync<int>(
        roleExistsSql,
        new
        {
            Role = Input.Role,
            BusinessType = businessType
        });

if (roleExists == 0)
{
    ModelState.AddModelError(
        "Input.Role",
        "Invalid role selected");

    await LoadRolesAsync(con);

    return Page();
}

var loggedInUserRole =
    HttpContext.Session.GetString("Role");

// Non-admins cannot change roles; this override comes after the existence check, so the posted
// role must still be valid.
if (!string.Equals(
        loggedInUserRole,
        "ADMIN",
        StringComparison.OrdinalIgnoreCase))
{
    Input.Role = existingRole;
}

// Backend validation
if (Input.FullName?.Length > 100)
{
    ModelState.AddModelError(
        "Input.FullName",
        "Full Name cannot exceed 100 characters");
}

if (Input.Designation?.Length > 100)
{
    ModelState.AddModelError(
        "Input.Designation",
        "Designation cannot exceed 100 characters");
}

// Phone validation
if (string.IsNullOrWhiteSpace(Input.Phone))
{
    ModelState.AddModelError(
        "Input.Phone",
        "Phone number is required");
}
else if (Input.Phone.Length < 6)
{
    ModelState.AddModelError(
        "Input.Phone",
        "Phone number must be at least 6 digits");
}
else if (Input.Phone.Length > 15)
{
    ModelState.AddModelError(
        "Input.Phone",
        "Phone number cannot exceed 15 digits");
}

// ModelState also carries any model-binding errors for Input, not just the checks above.
if (!ModelState.IsValid)
{
    await LoadRolesAsync(con);
    return Page();
}

    // E.g. "+91" and "9876543210" give "+91 9876543210". An empty code gives " 9876543210",
    // trimmed to "9876543210", which OnGet's split leaves whole.
    var fullPhone =
(Input.PhoneCountryCode + " " + Input.Phone).Trim();

// Duplicate names are compared trimmed and case-insensitively within the company, excluding the
// user being edited.
const string nameCheckSql = @"
SELECT COUNT(1)
FROM Users
WHERE CompanyId = @CompanyId
AND UserId <> @UserId
AND LOWER(LTRIM(RTRIM(FullName))) =
    LOWER(LTRIM(RTRIM(@FullName)))";

int nameExists =
    await con.ExecuteScalarAsync<int>(
        nameCheckSql,
        new
        {
            CompanyId = companyId,
            UserId = Input.UserId,
            FullName = Input.FullName
        });

if (nameExists > 0)
{
    ModelState.AddModelError(
        "Input.FullName",
        "User name already exists");

    await LoadRolesAsync(con);

    return Page();
}

// Unlike the name check, phones must match the combined string exactly.
const string phoneCheckSql = @"
SELECT COUNT(1)
FROM Users
WHERE CompanyId = @CompanyId
AND UserId <> @UserId
AND Phone = @Phone";

int phoneExists =
    await con.ExecuteScalarAsync<int>(
        phoneCheckSql,
        new
        {
            CompanyId = companyId,
            UserId = Input.UserId,
            Phone = fullPhone
        });

if (phoneExists > 0)
{
    ModelState.AddModelError(
        "Input.Phone",
        "Phone number already exists");

    await LoadRolesAsync(con);

    return Page();
}

// Status is not written here; it only gates whether editing is allowed.
const string sql = @"
        UPDATE Users
        SET FullName = @FullName,
            Phone = @Phone,
            Designation = @Designation,
            Role = @Role,
            UpdatedAt = GETUTCDATE()
        WHERE UserId = @UserId
        AND CompanyId = @CompanyId";

await con.ExecuteAsync(
    sql,
    new
    {
        UserId = Input.UserId,
        FullName = Input.FullName,
        Phone = fullPhone,
        Designation = Input.Designation,
        Role = Input.Role,
        CompanyId = companyId
    });

TempData["Message"] =
    "User updated successfully.";

return RedirectToPage("Index");
}    

    /// <summary>
    /// Dapper fills these properties by column name. Country is not among the selected columns, so
    /// loaded instances keep its empty default.
    /// </summary>
    public class EditUserVM
    {
        public long UserId { get; set; }
        public string Status { get; set; } = "";
        public string FullName { get; set; } = "";
        public string Country { get; set; } = "";
        public string PhoneCountryCode { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Designation { get; set; } = "";
        public string Role { get; set; } = "";
    }
}
}
