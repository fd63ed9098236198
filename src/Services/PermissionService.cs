/*
 * Decides whether the current session's role may use a named permission. The role is read from the
 * session, and ADMIN passes at once without a query. Any other role is checked against the
 * role-permission tables for its business type.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;

namespace TalriVan.Services
{
    public class PermissionService
    {
        private readonly IConfiguration _config;

        public PermissionService(IConfiguration config)
        {
            _config = config;
        }

        public async Task<bool> HasPermission(
            HttpContext httpContext,
            string permission)
        {
            var role = httpContext.Session.GetString("Role");
            // Sessions without a BusinessType are treated as B2B.
            var businessType = httpContext.Session.GetString("BusinessType") ?? "B2B";

            // A missing or blank role is denied before any database work.
            if (string.IsNullOrWhiteSpace(role))
                return false;

            // Admin bypass
            if (string.Equals(role, "ADMIN", StringComparison.OrdinalIgnoreCase))
                return true;

            using var con = new SqlConnection(_config.GetConnectionString("B2BDB"));

            // All three comparisons apply UPPER on both sides, so matching ignores case. With
            // COUNT(*), duplicate grants still give a positive count and the result is true.
            var count = await con.ExecuteScalarAsync<int>(
                @"
SELECT COUNT(*)
FROM RolePermissions rp
INNER JOIN Roles r
    ON rp.RoleId = r.RoleId
INNER JOIN Permissions p
    ON rp.PermissionId = p.PermissionId
WHERE UPPER(r.RoleName)=UPPER(@Role)
AND UPPER(r.BusinessType)=UPPER(@BusinessType)
AND UPPER(p.PermKey)=UPPER(@Permission)",
                new
                {
                    Role = role,
                    BusinessType = businessType,
                    Permission = permission
                });

            return count > 0;
        }
    }
}
