/*
 * Loads one table of the session company into a form and writes the changes back. GET fetches the
 * row by id and CompanyId, whatever its active flag, and returns to Index when no row matches.
 * POST takes the TableId posted with the form and first confirms that a row with that id belongs
 * to the company. It then trims and rechecks the number and checks capacity. It rejects a number
 * already used by another active table of the company before running the UPDATE. Validation
 * failures and duplicates redisplay the page, and success redirects to Index with a TempData
 * message.
 */
using System.Threading.Tasks;
using TalriVan.Services;
using TalriVan.Utilities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Dapper;
using System.ComponentModel.DataAnnotations;
using System.Data;

namespace TalriVan.Pages.RestaurantTables
{
    /// <summary>
    /// Edits number, capacity, status and the active flag of one table in the session company. GET and POST
    /// both require MASTERS_EDIT.
    /// </summary>
    public class EditModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        /// <summary>
        /// On POST this holds the posted values, including the TableId that picks the row to
        /// update; on GET it is replaced by the loaded row.
        /// </summary>
        [BindProperty]
        public RestaurantTableEditVM Input { get; set; }
            = new RestaurantTableEditVM();

        public EditModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        public async Task<IActionResult> OnGetAsync(long id)
        {
            bool hasPermission =
                await _permissionService
                .HasPermission(
                    HttpContext,
                    "MASTERS_EDIT");

            if (!hasPermission)
            {
                return RedirectToPage(
                    "/AccessDenied");
            }
            int? companyId =
                HttpContext
                .Session
                .GetInt32("CompanyId");

            if (!companyId.HasValue)
            {
                return RedirectToPage("/Login");
            }

            using var con =
                new SqlConnection(
                    _config
                    .GetConnectionString(
                        "B2BDB"));

            // QueryFirstOrDefaultAsync returns null when no row matches, both for an unknown id
            // and for a table that belongs to another company.
            Input =
                await con.QueryFirstOrDefaultAsync<RestaurantTableEditVM>(
                @"
SELECT
    TableId,
    TableNumber,
    Capacity,
    Status,
    IsActive
FROM RestaurantTables
WHERE TableId = @TableId
AND CompanyId = @CompanyId",
                new
                {
                    TableId = id,
                    CompanyId = companyId.Value
                });

            // Both a missing row and another company's row lead to the same redirect, with no
            // error shown.
            if (Input == null)
            {
                return RedirectToPage(
                    "Index");
            }

            return Page();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            bool hasPermission =
       await _permissionService
       .HasPermission(
           HttpContext,
           "MASTERS_EDIT");

            if (!hasPermission)
            {
                return RedirectToPage(
                    "/AccessDenied");
            }
            int? companyId =
                HttpContext
                .Session
                .GetInt32("CompanyId");

            if (!companyId.HasValue)
            {
                return RedirectToPage("/Login");
            }

            // A null number becomes an empty string and surrounding spaces are dropped, so ' B7 '
            // is checked and stored as 'B7'.
            Input.TableNumber = Input.TableNumber?.Trim() ?? "";

            // Binding checked the untrimmed value; the same attributes are checked again on the
            // trimmed one.
            ModelState.Remove("Input.TableNumber");
            // TryValidateProperty runs only the attributes on TableNumber, StringLength and
            // RegularExpression, against the trimmed value. Each failure message is added under
            // the key binding used, so it appears beside the field.
            var numberErrors = new List<ValidationResult>();
            if (!Validator.TryValidateProperty(Input.TableNumber, new ValidationContext(Input) { MemberName = nameof(Input.TableNumber) }, numberErrors))
                numberErrors.ForEach(e => ModelState.AddModelError("Input.TableNumber", e.ErrorMessage!));


            // This applies the same 1 to 99 range as the Range attribute on Capacity.
            if (Input.Capacity < 1 ||
                Input.Capacity > 99)
            {
                ModelState.AddModelError(
                    "Input.Capacity",
                    "Capacity must be between 1 and 99.");
            }

            if (!ModelState.IsValid)
            {
                return Page();
            }

            using var con =
                new SqlConnection(
                    _config
                    .GetConnectionString(
                        "B2BDB"));

            // The ownership check from GET runs again, because the posted TableId can name any
            // row. An id outside the company gives 0 and redirects without saving.
            var existing =
                await con.ExecuteScalarAsync<int>(
                @"
SELECT COUNT(*)
FROM RestaurantTables
WHERE TableId = @TableId
AND CompanyId = @CompanyId",
                new
                {
                    Input.TableId,
                    CompanyId = companyId.Value
                });

            if (existing == 0)
            {
                return RedirectToPage("Index");
            }

            // TableId <> @TableId leaves out the row being edited, so saving a table with its own
            // unchanged number is not a duplicate. Only active rows are compared, so an inactive
            // table numbered 'A1' does not stop another table from taking 'A1'.
            var duplicate =
    await con.ExecuteScalarAsync<int>(
    @"
SELECT COUNT(*)
FROM RestaurantTables
WHERE CompanyId = @CompanyId
AND TableNumber = @TableNumber
AND TableId <> @TableId
AND IsActive = 1",
    new
    {
        CompanyId = companyId.Value,
        Input.TableNumber,
        Input.TableId
    });

            if (duplicate > 0)
            {
                ModelState.AddModelError(
                    "Input.TableNumber",
                    "Table Number already exists.");

                return Page();
            }

            // The UPDATE writes TableNumber, Capacity, Status and IsActive. It is also limited by
            // CompanyId, so it cannot touch another company's row.
            await con.ExecuteAsync(
                @"
UPDATE RestaurantTables
SET
     TableNumber = @TableNumber,
     Capacity = @Capacity,
    Status = @Status,
    IsActive = @IsActive
WHERE TableId = @TableId
AND CompanyId = @CompanyId",
                new
                {
                    CompanyId = companyId.Value,
                    Input.TableId,
                    Input.TableNumber,
                    Input.Capacity,
                    Input.Status,
                    Input.IsActive
                });

            // The Index page reads this after the redirect.
            TempData["Success"] =
                "Restaurant Table updated successfully.";

            return RedirectToPage("Index");
        }
    }

    /// <summary>
    /// Edit form model. IsActive has no initial value, so it is false unless the form or the query
    /// sets it.
    /// </summary>
    public class RestaurantTableEditVM
    {
        /// <summary>
        /// This is not range-checked here; the ownership query and the UPDATE's CompanyId filter
        /// limit which rows it can reach.
        /// </summary>
        public long TableId { get; set; }

        [StringLength(
            6,
            ErrorMessage =
            "Table Number cannot exceed 6 characters.")]
        [RegularExpression(
            "^[A-Za-z0-9]{1,6}$",
            ErrorMessage =
            "Table Number must contain letters and numbers only. Spaces and special characters are not allowed.")]
        public string TableNumber { get; set; } = "";

        [Range(
            1,
            99,
            ErrorMessage =
            "Capacity must be between 1 and 99.")]
        public int Capacity { get; set; }

        public string Status { get; set; } =
            "Available";

        public bool IsActive { get; set; }
    }
}
