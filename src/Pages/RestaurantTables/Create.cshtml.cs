/*
 * Adds one restaurant table for the company stored in session. GET checks the MASTERS_CREATE
 * permission and presets the form to status Available and active. POST repeats the permission
 * check, reads CompanyId from session, trims and rechecks the table number, and counts that
 * company's active rows with the same number. It inserts only when that count is zero. On success
 * it puts a message in TempData and redirects to Index; a validation failure or duplicate
 * redisplays the page with its errors.
 */
using System.Text.RegularExpressions;
using TalriVan.Services;
using TalriVan.Utilities;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using System.ComponentModel.DataAnnotations;

namespace TalriVan.Pages.RestaurantTables
{
    public class CreateModel : PageModel
    {
        private readonly IConfiguration _config;

        private readonly PermissionService _permissionService;

        /// <summary>
        /// Filled from the posted form on POST and set directly on GET. Status and IsActive are
        /// saved exactly as posted, since nothing in OnPostAsync resets them.
        /// </summary>
        [BindProperty]
        public RestaurantTableInput Input { get; set; }
            = new RestaurantTableInput();

        public CreateModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        public async Task<IActionResult>
        OnGetAsync()
        {
            bool hasPermission =
                await _permissionService
                .HasPermission(
                    HttpContext,
                    "MASTERS_CREATE");

            if (!hasPermission)
            {
                return RedirectToPage(
                    "/AccessDenied");
            }

            Input.Status = "Available";

            Input.IsActive = true;

            return Page();
        }

        public async Task<IActionResult> OnPostAsync()
        {

            bool hasPermission =
       await _permissionService
       .HasPermission(
           HttpContext,
           "MASTERS_CREATE");

            if (!hasPermission)
            {
                return RedirectToPage(
                    "/AccessDenied");
            }
            // Every read and write below is scoped to this id, and a missing session value sends
            // the user to log in before any row is written.
            int? companyId =
                HttpContext
                .Session
                .GetInt32("CompanyId");

            if (!companyId.HasValue)
            {
                return RedirectToPage("/Login");
            }
            // A null number becomes an empty string and surrounding spaces are dropped, so ' A12 '
            // is checked and stored as 'A12'.
            Input.TableNumber = Input.TableNumber?.Trim() ?? "";

            // Binding checked the untrimmed value; the checks below repeat those rules on the
            // trimmed one.
            ModelState.Remove("Input.TableNumber");

            if (string.IsNullOrWhiteSpace(
                Input.TableNumber))
            {
                ModelState.AddModelError(
                    "Input.TableNumber",
                    "Table Number is required.");
            }
            else if (Input.TableNumber.Length > 6)
            {
                ModelState.AddModelError(
                    "Input.TableNumber",
                    "Table Number cannot exceed 6 characters.");
            }
            else if (!System.Text.RegularExpressions.Regex.IsMatch(
                Input.TableNumber,
                "^[A-Za-z0-9]{1,6}$"))
            {
                ModelState.AddModelError(
                    "Input.TableNumber",
                    "Table Number must contain letters and numbers only. Spaces and special characters are not allowed.");
            }

            // Capacity errors added during binding by the Range attribute are still in ModelState,
            // because only the TableNumber entry was removed.
            if (!ModelState.IsValid)
            {
                return Page();
            }

            using var con =
                new SqlConnection(
                    _config
                    .GetConnectionString(
                        "B2BDB"));

            // Only active rows are counted, so a number held by an inactive table of the same
            // company can be reused.
            int exists =
                await con.ExecuteScalarAsync<int>(
                @"
SELECT COUNT(*)
FROM RestaurantTables
WHERE CompanyId = @CompanyId
AND TableNumber = @TableNumber
AND IsActive = 1",
                new
                {
                    CompanyId = companyId.Value,
                    Input.TableNumber
                });

            if (exists > 0)
            {
                ModelState.AddModelError(
                    "Input.TableNumber",
                    "Table Number already exists.");

                return Page();
            }

            // CreatedAt comes from SYSUTCDATETIME, so it records the database server's UTC time
            // rather than the web server's clock.
            await con.ExecuteAsync(
                @"
INSERT INTO RestaurantTables
(
    CompanyId,
    TableNumber,
    Capacity,
    Status,
    IsActive,
    CreatedAt
)
VALUES
(
    @CompanyId,
    @TableNumber,
    @Capacity,
    @Status,
    @IsActive,
    SYSUTCDATETIME()
)",
                new
                {
                    CompanyId = companyId.Value,
                    Input.TableNumber,
                    Input.Capacity,
                    Input.Status,
                    Input.IsActive
                });

            // TempData keeps the message across the redirect so the Index page can read it.
            TempData["Success"] =
                "Restaurant Table created successfully.";

            return RedirectToPage("Index");
        }
    }

    /// <summary>
    /// Form model for creation. Its attributes are checked during binding, before OnPostAsync trims
    /// TableNumber and checks it again.
    /// </summary>
    public class RestaurantTableInput
    {
        [Required(
            ErrorMessage =
            "Table Number is required.")]
        [StringLength(
            6,
            ErrorMessage =
            "Table Number cannot exceed 6 characters.")]
        [RegularExpression(
            "^[A-Za-z0-9]{1,6}$",
            ErrorMessage =
            "Table Number must contain letters and numbers only. Spaces and special characters are not allowed.")]
        public string TableNumber { get; set; } =
            "";

        /// <summary>
        /// Capacity defaults to 0, which is outside this range, so a form that leaves it out is
        /// rejected.
        /// </summary>
        [Range(
            1,
            99,
            ErrorMessage =
            "Capacity must be between 1 and 99.")]
        public int Capacity { get; set; }

        public string Status { get; set; } =
            "Available";

        public bool IsActive { get; set; } =
            true;
    }
}
