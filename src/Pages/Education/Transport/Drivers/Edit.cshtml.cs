/*
 * Edits one transport driver of the session's company, including the vehicle assigned to it. GET
 * loads the driver by id and company and fills the vehicle drop-down. POST first checks required
 * fields, then formats and length limits. It then checks in the database that the driver code is
 * unique within the company and that the chosen vehicle is one of its items. Finally it updates
 * the row with trimmed values. The vehicle list is not posted back, so every path that redisplays
 * the page reloads it through LoadVehiclesAsync, which must run after Driver is set because it
 * marks the driver's vehicle as selected.
 */
using Dapper;

using System.ComponentModel.DataAnnotations;

using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Education.Transport.Drivers
{
    public class EditModel : PageModel
    {
        private readonly IConfiguration _configuration;

        public EditModel(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        [BindProperty]
        public DriverModel Driver { get; set; } = new();

        /// <summary>
        /// Not bound; rebuilt on each request that renders the page.
        /// </summary>
        public List<SelectListItem> Vehicles { get; set; } = new();

        /// <summary>
        /// The StringLength attributes are applied during model binding, so their errors are
        /// already in ModelState when OnPostAsync starts.
        /// </summary>
        public class DriverModel
        {
            public long TransportDriverId { get; set; }
            /// <summary>
            /// Nullable so an unselected drop-down binds as null and is reported as a missing
            /// vehicle.
            /// </summary>
            public long? TransportItemId { get; set; }

            [StringLength(30)]
            public string DriverCode { get; set; } = "";

            [StringLength(50)]
            public string DriverName { get; set; } = "";

            [StringLength(15)]
            public string? Phone { get; set; }

            [StringLength(30)]
            public string? LicenseNo { get; set; }

            public DateTime? LicenseExpiryDate { get; set; }

            [StringLength(50)]
            public string? RouteName { get; set; }

            [StringLength(100)]
            public string? StopName { get; set; }

            public string Status { get; set; } = "ACTIVE";

            [StringLength(100)]
            public string? Remarks { get; set; }
        }

        public async Task<IActionResult> OnGetAsync(long id)
        {
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            using SqlConnection con =
                new(_configuration.GetConnectionString("B2BDB"));

            // Reads only within the session's company; an id from another company yields null and
            // NotFound.
            Driver = await con.QueryFirstOrDefaultAsync<DriverModel>("""

SELECT
    TransportDriverId,
    TransportItemId,
    DriverCode,
    DriverName,
    Phone,
    LicenseNo,
    LicenseExpiryDate,
    RouteName,
    StopName,
    Status,
    Remarks

FROM TransportDrivers

WHERE TransportDriverId = @TransportDriverId
AND CompanyId = @CompanyId

""", new
            {
                TransportDriverId = id,
                CompanyId = companyId
            });

            if (Driver == null)
                return NotFound();

            // Called after Driver is assigned so the current vehicle is preselected.
            await LoadVehiclesAsync();

            return Page();
        }

        /// <summary>
        /// Only a CompanyId in session is required to continue; a missing UserId is handled where
        /// UpdatedBy is set.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()
        {
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            var userId = HttpContext.Session.GetInt32("UserId");

            if (companyId == null)
                return RedirectToPage("/Login");
            
            // First pass covers required fields. Any error here, or from the binding attributes,
            // returns before the format checks, so those checks run only once the required fields
            // are filled.
            if (string.IsNullOrWhiteSpace(Driver.DriverCode))
    ModelState.AddModelError("Driver.DriverCode", "Driver Code is required.");

if (string.IsNullOrWhiteSpace(Driver.DriverName))
    ModelState.AddModelError("Driver.DriverName", "Driver Name is required.");

if (Driver.TransportItemId == null)
    ModelState.AddModelError("Driver.TransportItemId", "Vehicle is required.");
            if (!ModelState.IsValid)
            {
                await LoadVehiclesAsync();
                return Page();
            }
            
            // These limits are the same as those of the StringLength attributes on DriverModel,
            // with field-specific messages.
            if (!string.IsNullOrEmpty(Driver.DriverCode) &&
 Driver.DriverCode.Length > 30)
    ModelState.AddModelError(
        "Driver.DriverCode",
        "Driver Code cannot exceed 30 characters.");

if (!string.IsNullOrEmpty(Driver.DriverName) &&
    Driver.DriverName.Length > 50)
    ModelState.AddModelError(
        "Driver.DriverName",
        "Driver Name cannot exceed 50 characters.");

if (!string.IsNullOrEmpty(Driver.LicenseNo) &&
    Driver.LicenseNo.Length > 30)
    ModelState.AddModelError(
        "Driver.LicenseNo",
        "License No cannot exceed 30 characters.");

if (!string.IsNullOrEmpty(Driver.RouteName) &&
    Driver.RouteName.Length > 50)
    ModelState.AddModelError(
        "Driver.RouteName",
        "Route cannot exceed 50 characters.");

if (!string.IsNullOrEmpty(Driver.StopName) &&
    Driver.StopName.Length > 100)
    ModelState.AddModelError(
        "Driver.StopName",
        "Stop cannot exceed 100 characters.");

if (!string.IsNullOrEmpty(Driver.Remarks) &&
    Driver.Remarks.Length > 100)
    ModelState.AddModelError(
        "Driver.Remarks",
        "Remarks cannot exceed 100 characters.");
        
// Accepts only digits, 6 to 15 of them: "0123456" passes, while "+44 123" and "12345" fail. The
// match runs on the untrimmed value, so surrounding spaces fail it even though the stored value is
// trimmed.
if (!string.IsNullOrWhiteSpace(Driver.Phone)
    &&
    !System.Text.RegularExpressions.Regex.IsMatch(
        Driver.Phone,
        @"^[0-9]{6,15}$"))
{
    ModelState.AddModelError(
        "Driver.Phone",
        "Phone must contain 6 to 15 digits.");
}

// Compares dates only, against the server's local today, so an expiry of today is accepted and
// yesterday is rejected.
if (Driver.LicenseExpiryDate.HasValue)
{
    if (Driver.LicenseExpiryDate.Value.Date < DateTime.Today)
    {
        ModelState.AddModelError(
            "Driver.LicenseExpiryDate",
            "License Expiry cannot be a past date.");
    }
}

            if (!ModelState.IsValid)
            {
                await LoadVehiclesAsync();
                return Page();
            }

            using SqlConnection con =
                new(_configuration.GetConnectionString("B2BDB"));

            // Opened once so the three statements below reuse one open connection instead of
            // Dapper opening and closing it for each.
            await con.OpenAsync();

            // The trimmed code is compared, matching how it is stored, and the driver's own row is
            // excluded so an unchanged code is accepted. DriverCode is non-blank here because the
            // first pass returned otherwise.
            int duplicateCount =
                await con.ExecuteScalarAsync<int>("""

SELECT COUNT(*)

FROM TransportDrivers

WHERE CompanyId = @CompanyId

AND DriverCode = @DriverCode

AND TransportDriverId <> @TransportDriverId

""", new
                {
                    CompanyId = companyId,
                    DriverCode = Driver.DriverCode.Trim(),
                    Driver.TransportDriverId
                });

            if (duplicateCount > 0)
            {
                ModelState.AddModelError(
                    "Driver.DriverCode",
                    "Driver Code already exists.");

                await LoadVehiclesAsync();

                return Page();
            }

            // Confirms the posted id is an item of this company, so an id of another company's
            // item is rejected.
            int vehicleCount =
                await con.ExecuteScalarAsync<int>("""

SELECT COUNT(*)

FROM Items

WHERE ItemId = @TransportItemId

AND CompanyId = @CompanyId

""", new
                {
                    Driver.TransportItemId,
                    CompanyId = companyId
                });

            if (vehicleCount == 0)
            {
                ModelState.AddModelError(
                    "Driver.TransportItemId",
                    "Selected vehicle is invalid.");

                await LoadVehiclesAsync();

                return Page();
            }

            // Blank optional text is stored as NULL and a blank Status becomes ACTIVE. UpdatedBy
            // falls back to 1 when the session has no UserId. DriverName is non-blank here because
            // of the first validation pass.
            await con.ExecuteAsync("""

UPDATE TransportDrivers

SET
    TransportItemId = @TransportItemId,
    DriverCode = @DriverCode,
    DriverName = @DriverName,
    Phone = @Phone,
    LicenseNo = @LicenseNo,
    LicenseExpiryDate = @LicenseExpiryDate,
    RouteName = @RouteName,
    StopName = @StopName,
    Status = @Status,
    Remarks = @Remarks,
    UpdatedBy = @UpdatedBy,
    UpdatedAt = SYSUTCDATETIME()

WHERE TransportDriverId = @TransportDriverId

AND CompanyId = @CompanyId

""", new
            {
                Driver.TransportDriverId,
                CompanyId = companyId,

                TransportItemId = Driver.TransportItemId,

                DriverCode = Driver.DriverCode.Trim(),

                DriverName = Driver.DriverName.Trim(),

                Phone = string.IsNullOrWhiteSpace(Driver.Phone)
                    ? null
                    : Driver.Phone.Trim(),

                LicenseNo = string.IsNullOrWhiteSpace(Driver.LicenseNo)
                    ? null
                    : Driver.LicenseNo.Trim(),

                Driver.LicenseExpiryDate,

                RouteName = string.IsNullOrWhiteSpace(Driver.RouteName)
                    ? null
                    : Driver.RouteName.Trim(),

                StopName = string.IsNullOrWhiteSpace(Driver.StopName)
                    ? null
                    : Driver.StopName.Trim(),

                Status = string.IsNullOrWhiteSpace(Driver.Status)
                    ? "ACTIVE"
                    : Driver.Status,

                Remarks = string.IsNullOrWhiteSpace(Driver.Remarks)
                    ? null
                    : Driver.Remarks.Trim(),

                UpdatedBy = userId ?? 1
            });

            TempData["Success"] =
                "Transport driver updated successfully.";

            return RedirectToPage("Index");
        }

        /// <summary>
        /// Row shape read by the vehicle query.
        /// </summary>
        public class VehicleVM
        {
            public long ItemId { get; set; }
            public string ItemName { get; set; } = "";
        }

        /// <summary>
        /// Opens its own connection, so it can be called from GET and from each POST failure path.
        /// It returns leaving Vehicles empty when the session has no CompanyId.
        /// </summary>
        private async Task LoadVehiclesAsync()
        {
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return;

            using SqlConnection con =
                new(_configuration.GetConnectionString("B2BDB"));

            // Vehicles are the company's items whose category name, trimmed and upper-cased,
            // equals VEHICLE, so " Vehicle " also matches. They are ordered by name for the
            // drop-down.
            var vehicles = await con.QueryAsync<VehicleVM>("""

SELECT
    i.ItemId,
    i.ItemName

FROM Items i

INNER JOIN Categories c
    ON i.CategoryId = c.CategoryId

WHERE i.CompanyId = @CompanyId

AND UPPER(LTRIM(RTRIM(c.CategoryName))) = 'VEHICLE'

ORDER BY i.ItemName

""", new { CompanyId = companyId });

            // Selected is set from Driver.TransportItemId, so after a failed POST the posted
            // choice stays selected.
            Vehicles = vehicles.Select(x => new SelectListItem
            {
                Value = x.ItemId.ToString(),
                Text = x.ItemName,
                Selected = Driver.TransportItemId == x.ItemId
            }).ToList();
        }
    }
}
