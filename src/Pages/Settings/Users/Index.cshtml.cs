/*
 * Lists the users of the company held in session and lets a permitted user switch a user's status
 * between ACTIVE and INACTIVE. Each handler first requires a CompanyId in session, then asks
 * PermissionService for a permission code. It then opens its own SqlConnection to the B2BDB
 * connection string and runs Dapper queries filtered by that CompanyId. The POST handlers write
 * the outcome into TempData["Error"] or TempData["Message"] and redirect back to this page, so
 * OnGet reloads the list after every change.
 */
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Dapper;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Settings.Users;

public class IndexModel : PageModel
{
    private readonly IConfiguration _config;
    private readonly PermissionService _permissionService;

    public IndexModel(IConfiguration config, PermissionService permissionService)
    {
        _config = config;
        _permissionService = permissionService;
    }
    /// <summary>
    /// Filled only by OnGet; the POST handlers redirect instead of rendering, so they never
    /// populate it.
    /// </summary>
    public List<UserRow> Users { get; set; } = new();
    /// <summary>
    /// Defaults to "B2B", and OnGet falls back to the same value when the session has no
    /// BusinessType entry.
    /// </summary>
    public string BusinessType { get; set; } = "B2B";

    public async Task<IActionResult> OnGet()
    {
        var companyId = HttpContext.Session.GetInt32("CompanyId");

        if (!companyId.HasValue)
        {
            return RedirectToPage("/Login");
        }

        // USERS_VIEW gates reading the list, while both status changes require USERS_MANAGE.
        bool canView =
            await _permissionService.HasPermission(HttpContext, "USERS_VIEW");

        if (!canView)
        {
            return RedirectToPage("/AccessDenied");
        }

        BusinessType =
            HttpContext.Session.GetString("BusinessType")
            ?? "B2B";

        using var con =
            new SqlConnection(
                _config.GetConnectionString("B2BDB"));

        var sql = """
                        SELECT 
                            UserId,
                            FullName,
                            Email,
                            Phone,
                            Designation,
                            Role,
                            Status
                        FROM Users
                        WHERE CompanyId = @CompanyId
                        ORDER BY FullName
                        """;
        // Dapper maps the selected columns onto UserRow by name, and the CompanyId filter keeps
        // other companies' users out of the list.
        var result =
            await con.QueryAsync<UserRow>(
                sql,
                new
                {
                    CompanyId = companyId
                });

        Users = result.ToList();

        return Page();
    }
    public async Task<IActionResult> OnPostDeactivateAsync(long id)
    {
        var companyId = HttpContext.Session.GetInt32("CompanyId");
        var currentUserId = HttpContext.Session.GetInt32("UserId");
        if (!companyId.HasValue)
        {
            return RedirectToPage("/Login");
        }

        bool canManage = await _permissionService.HasPermission(HttpContext, "USERS_MANAGE");

        if (!canManage)
            return RedirectToPage("/AccessDenied");

        // Compares the session's nullable int UserId with the long id; if the session holds no
        // UserId, the comparison is false and this check does not block.
        if (currentUserId == id)
        {
            TempData["Error"] = "You cannot deactivate your own account.";
            return RedirectToPage();
        }
        using var con = new SqlConnection(_config.GetConnectionString("B2BDB"));
        // Looks up the target only within the current company, so an id from another company
        // yields null and the admin check below is skipped.
        var user = await con.QueryFirstOrDefaultAsync<UserRow>(
        @"
    SELECT UserId,
           Role,
           Status
    FROM Users
    WHERE UserId = @Id
    AND CompanyId = @CompanyId",
        new { Id = id, CompanyId = companyId });
        // Block deactivating last admin
        if (string.Equals(user?.Role, "ADMIN", StringComparison.OrdinalIgnoreCase))
        {
            // The count includes the target itself, so a result of 1 means it is the only active
            // admin. For example, with two active admins the count is 2 and deactivation proceeds.
            // Role is compared in upper case here to match the case-insensitive check above.
            int adminCount = await con.ExecuteScalarAsync<int>(
                @"
        SELECT COUNT(*)
        FROM Users
        WHERE CompanyId = @CompanyId
        AND UPPER(Role) = 'ADMIN'
        AND Status = 'ACTIVE'",
                new { CompanyId = companyId });

            if (adminCount <= 1)
            {
                TempData["Error"] = "Cannot deactivate the last active admin.";
                return RedirectToPage();
            }
        }
        // Also stamps UpdatedAt in UTC, and the CompanyId condition keeps the update inside the
        // caller's company.
        await con.ExecuteAsync(
        @"
                UPDATE Users
                SET Status = 'INACTIVE',
                    UpdatedAt = GETUTCDATE()
                WHERE UserId = @Id
                AND CompanyId = @CompanyId",
        new
        {
            Id = id,
            CompanyId = companyId
        });

        TempData["Message"] = "User deactivated successfully.";

        return RedirectToPage();
    }
    public async Task<IActionResult> OnPostActivateAsync(long id)
    {
        var companyId = HttpContext.Session.GetInt32("CompanyId");

        if (!companyId.HasValue)
        {
            return RedirectToPage("/Login");
        }

        bool canManage = await _permissionService.HasPermission(HttpContext, "USERS_MANAGE");

        // Unlike deactivation, a denied activation stays on this page with an error message
        // instead of going to AccessDenied.
        if (!canManage)
        {
            TempData["Error"] = "You do not have permission.";
            return RedirectToPage();
        }

        using var con = new SqlConnection(_config.GetConnectionString("B2BDB"));

        // Takes MaxUsers from the newest active subscription, ordering by the highest
        // SubscriptionId first.
        var maxUsers = await con.ExecuteScalarAsync<int>(
        @"
                SELECT TOP 1 p.MaxUsers
                FROM CompanySubscriptions cs
                JOIN SubscriptionPlans p ON cs.PlanId = p.PlanId
                WHERE cs.CompanyId = @CompanyId
                AND cs.SubscriptionStatus = 'ACTIVE'
                ORDER BY cs.SubscriptionId DESC",
        new { CompanyId = companyId });

        var currentUsers = await con.ExecuteScalarAsync<int>(
        @"
                SELECT COUNT(*)
                FROM Users
                WHERE CompanyId = @CompanyId
                AND Status = 'ACTIVE'",
        new { CompanyId = companyId });

        // Example: with a plan MaxUsers of 5 and 5 active users, 5 >= 5 is true, so activation is
        // refused and the limit is shown in the message.
        if (currentUsers >= maxUsers)
        {
            TempData["Error"] = $"User limit reached ({maxUsers}). Please upgrade your plan.";
            return RedirectToPage();
        }
        await con.ExecuteAsync(
        @"
                UPDATE Users
                SET Status = 'ACTIVE',
                    UpdatedAt = GETUTCDATE()
                WHERE UserId = @Id
                AND CompanyId = @CompanyId",
        new
        {
            Id = id,
            CompanyId = companyId
        });

        TempData["Message"] = "User activated successfully.";

        return RedirectToPage();
    }
    /// <summary>
    /// Row shape for both the listing and the deactivation lookup; the lookup fills only UserId,
    /// Role and Status, leaving the other strings at their empty defaults.
    /// </summary>
    public class UserRow
    {
        public long UserId
        {
            get; set;
        }

        public string FullName { get; set; } = "";

        public string Email { get; set; } = "";

        public string Phone { get; set; } = "";

        public string Designation { get; set; } = "";

        public string Role { get; set; } = "";

        public string Status { get; set; } = "";
    }
}
