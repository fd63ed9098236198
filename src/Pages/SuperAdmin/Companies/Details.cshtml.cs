/*
 * Shows one company's record, its first ordinary user as the admin contact, and counts of its
 * users, customers, items and invoices, all read by id with Dapper over one connection. It also
 * handles two posts: one saves edited name, contact and address fields, and one flips the status
 * between ACTIVE and INACTIVE. Every handler first requires the session value "IsSystemAdmin" to
 * be "1" and otherwise redirects to the dashboard. An unknown company id sends the user to the
 * list page, and both posts redirect back to this page so that a reload does not post again.
 */
using Dapper;
using TalriVan.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.SuperAdmin.Companies
{
    public class DetailsModel : PageModel
    {
        private readonly IConfiguration _config;

        /// <summary>
        /// Posted form values fill this on a save, and OnPostSaveAsync takes both the row key
        /// (CompanyId) and the new values from it.
        /// </summary>
        [BindProperty]
        public Company Company { get; set; } = new Company();
        public DetailsModel(IConfiguration config)
        {
            _config = config;
        }
        public string? FullName { get; set; }
        public string? Designation { get; set; }
        public string? AdminEmail { get; set; }
        public string? AdminPhone { get; set; }

        public int TotalUsers { get; set; }
        public int TotalCustomers { get; set; }
        public int TotalItems { get; set; }
        public int TotalInvoices { get; set; }
        public async Task<IActionResult> OnGetAsync(long id)
        {
            if (HttpContext.Session.GetString("IsSystemAdmin") != "1")
                return RedirectToPage("/Dashboard");

            using var con = new SqlConnection(_config.GetConnectionString("B2BDB"));

            string sql = @"
SELECT 
    CompanyId,
    CompanyCode,
    CompanyName,
    UEN,
    Country,
    Email,
    Phone,
    AddressLine1,
    AddressLine2,
    Pincode,
    Status,
    CreatedAt
FROM Companies
WHERE CompanyId = @id";

            // The default instance is replaced here, and it becomes null when no row has this id.
            Company = await con.QueryFirstOrDefaultAsync<Company>(sql, new { id });

            if (Company == null)
                return RedirectToPage("./Index");

           
            // The contact is the ordinary user (IsSystemAdmin = 0) with the lowest UserId. If the
            // company has none, the four contact properties stay null.
            string adminSql = @"
SELECT TOP 1
FullName,
Email,
Phone,
Designation
FROM Users
WHERE CompanyId = @id
AND IsSystemAdmin = 0
ORDER BY UserId";

            // The row is dynamic, so the property reads below work only while the column names
            // match them.
            var admin = await con.QueryFirstOrDefaultAsync(adminSql, new { id });

            if (admin != null)
            {
                FullName = admin.FullName;
                AdminEmail = admin.Email;
                AdminPhone = admin.Phone;
                Designation = admin.Designation;
            }
            // This counts users flagged 0 or 2 and leaves out system admins (1), the same rule the
            // list page uses for its user count.
            TotalUsers = await con.ExecuteScalarAsync<int>(
    @"SELECT COUNT(*) FROM Users WHERE CompanyId=@id AND IsSystemAdmin in (0,2)",
    new { id });

            TotalCustomers = await con.ExecuteScalarAsync<int>(
                @"SELECT COUNT(*) FROM Customers WHERE CompanyId=@id",
                new { id });

            TotalItems = await con.ExecuteScalarAsync<int>(
                @"SELECT COUNT(*) FROM Items WHERE CompanyId=@id",
                new { id });

            TotalInvoices = await con.ExecuteScalarAsync<int>(
                @"SELECT COUNT(*) FROM InvoiceHeaders WHERE CompanyId=@id",
                new { id });

            return Page();
        }
        public async Task<IActionResult> OnPostSaveAsync()
        {
            if (HttpContext.Session.GetString("IsSystemAdmin") != "1")
                return RedirectToPage("/Dashboard");

            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            // An id with no matching row redirects instead of running an update that would change
            // nothing.
            var exists = await con.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM Companies WHERE CompanyId=@CompanyId",
                new { Company.CompanyId });

            if (exists == 0)
                return RedirectToPage("./Index");

            // Only these columns change. CompanyCode, UEN, Country and Status keep their stored
            // values, and UpdatedAt takes the server's UTC time.
            string sql = @"
UPDATE Companies
SET 
    CompanyName = @CompanyName,
    Email = @Email,
    Phone = @Phone,
    AddressLine1 = @AddressLine1,
    AddressLine2 = @AddressLine2,
    Pincode = @Pincode,
    UpdatedAt = GETUTCDATE()
WHERE CompanyId = @CompanyId";

            // Dapper fills each @name from the Company property of the same name.
            await con.ExecuteAsync(sql, Company);

            return RedirectToPage("./Details", new { id = Company.CompanyId });
        }
        public async Task<IActionResult> OnPostToggleStatusAsync(long id)
        {
            if (HttpContext.Session.GetString("IsSystemAdmin") != "1")
                return RedirectToPage("/Dashboard");

            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            // Get current status
            var currentStatus = await con.ExecuteScalarAsync<string?>(
                "SELECT Status FROM Companies WHERE CompanyId=@id",
                new { id });

            // The scalar is null when no row matches the id.
            if (currentStatus == null)
                return RedirectToPage("./Index");

            // The check is exact and case-sensitive. "ACTIVE" becomes "INACTIVE", and every other
            // value, such as "INACTIVE" or "active", becomes "ACTIVE".
            string newStatus = currentStatus == "ACTIVE" ? "INACTIVE" : "ACTIVE";

            string sql = @"
UPDATE Companies
SET
    Status = @newStatus,
    UpdatedAt = GETUTCDATE()
WHERE CompanyId = @id";

            await con.ExecuteAsync(sql, new { id, newStatus });

            return RedirectToPage("./Details", new { id });
        }
    }
}
