/*
 * Adds a transport driver for the company stored in session. GET sets the default status and fills
 * the vehicle dropdown. POST first runs field checks, then database checks in a fixed order: the
 * driver code must be unique in the company, the vehicle must belong to the company, the vehicle
 * must have no active driver, and the driver name must not already be active on a vehicle. The
 * first database failure re-renders the form with the vehicle list reloaded. On success the row is
 * inserted and the user is redirected with a TempData message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Dapper;

using Microsoft.AspNetCore.Http;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;

using Microsoft.Data.SqlClient;

using System.Text.RegularExpressions;

namespace TalriVan.Pages.Education.Transport.Drivers
{
    public class CreateModel : PageModel
    {
        /// <summary>
        /// Source of the "B2BDB" connection string, which both the POST handler and
        /// LoadVehiclesAsync use.
        /// </summary>
        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

        /// <summary>
        /// Bound from the form on POST; it starts as a new instance so OnGetAsync can set Status
        /// before the page renders.
        /// </summary>
        [BindProperty]
        public DriverModel Driver { get; set; } = new();

        /// <summary>
        /// Not bound, so it is empty after a POST unless LoadVehiclesAsync runs again; every path
        /// that returns Page() reloads it first.
        /// </summary>
        public List<SelectListItem> Vehicles { get; set; } = new();
        public CreateModel(Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            _configuration = configuration;
        }
        public async Task OnGetAsync()
        {
            // Pre-selects ACTIVE in the form; DriverModel already defaults to the same value.
            Driver.Status = "ACTIVE";

            await LoadVehiclesAsync();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            // CompanyId scopes every query below; without it the user goes to login before any
            // validation runs.
            var companyId =
    HttpContext.Session.GetInt32("CompanyId");

            // Optional; it is used only for CreatedBy.
            var userId =
                HttpContext.Session.GetInt32("UserId");

            if (companyId == null)
                return RedirectToPage("/Login");


            // Each check adds its error under the "Driver.X" key so the message shows beside that
            // field; all checks run, so the user sees every problem at once.
            if (string.IsNullOrWhiteSpace(Driver.DriverCode))
            {
                ModelState.AddModelError(
                    "Driver.DriverCode",
                    "Driver Code is required.");
            }

            if (string.IsNullOrWhiteSpace(Driver.DriverName))
            {
                ModelState.AddModelError(
                    "Driver.DriverName",
                    "Driver Name is required.");
            }

            // TransportItemId is nullable so that an empty dropdown choice binds as null and can
            // be reported here.
            if (Driver.TransportItemId == null)
            {
                ModelState.AddModelError(
                    "Driver.TransportItemId",
                    "Vehicle is required.");
            }

            // Length checks skip null or empty values so they do not repeat the required-field
            // errors; the limits match the StringLength attributes on DriverModel.
            if (!string.IsNullOrEmpty(Driver.DriverCode) &&
                Driver.DriverCode.Length > 30)
            {
                ModelState.AddModelError(
                    "Driver.DriverCode",
                    "Driver Code cannot exceed 30 characters.");
            }

            if (!string.IsNullOrEmpty(Driver.DriverName) &&
                Driver.DriverName.Length > 50)
            {
                ModelState.AddModelError(
                    "Driver.DriverName",
                    "Driver Name cannot exceed 50 characters.");
            }

            // Whitespace-only phones are treated as absent; otherwise only 6 to 15 digits are
            // allowed, so "0123456" passes while "+44 1234" fails on the plus sign and the space.
            if (!string.IsNullOrWhiteSpace(Driver.Phone))
            {
                if (!Regex.IsMatch(Driver.Phone, @"^[0-9]{6,15}$"))
                {
                    ModelState.AddModelError(
                        "Driver.Phone",
                        "Phone must contain 6 to 15 digits.");
                }
            }

            if (!string.IsNullOrEmpty(Driver.LicenseNo) &&
                Driver.LicenseNo.Length > 30)
            {
                ModelState.AddModelError(
                    "Driver.LicenseNo",
                    "License No cannot exceed 30 characters.");
            }

            if (!string.IsNullOrEmpty(Driver.RouteName) &&
                Driver.RouteName.Length > 50)
            {
                ModelState.AddModelError(
                    "Driver.RouteName",
                    "Route cannot exceed 50 characters.");
            }

            if (!string.IsNullOrEmpty(Driver.StopName) &&
                Driver.StopName.Length > 100)
            {
                ModelState.AddModelError(
                    "Driver.StopName",
                    "Stop cannot exceed 100 characters.");
            }

            if (!string.IsNullOrEmpty(Driver.Remarks) &&
                Driver.Remarks.Length > 100)
            {
                ModelState.AddModelError(
                    "Driver.Remarks",
                    "Remarks cannot exceed 100 characters.");
            }

            // Only the date part is compared, so a licence that expires today is still accepted.
            if (Driver.LicenseExpiryDate != null)
            {
                if (Driver.LicenseExpiryDate.Value.Date
                    < DateTime.Today)
                {
                    ModelState.AddModelError(
                        "Driver.LicenseExpiryDate",
                        "License Expiry Date cannot be in the past.");
                }
            }

            // Any field error stops here, before a connection is opened, and the form is shown
            // again with its vehicle list.
            if (!ModelState.IsValid)
            {
                await LoadVehiclesAsync();
                return Page();
            }

            // One connection is opened and shared by the four checks and the insert.
            using var con =
                new SqlConnection(
                    _configuration.GetConnectionString("B2BDB")
                );

            await con.OpenAsync();

            // The code is compared after trimming, the same form in which it is later stored.
            var existing =
                await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM TransportDrivers
WHERE CompanyId = @CompanyId
AND DriverCode = @DriverCode
",
new
{
    CompanyId = companyId.Value,
    DriverCode = Driver.DriverCode.Trim()
});

            if (existing > 0)
            {
                ModelState.AddModelError(
                    "Driver.DriverCode",
                    "Driver Code already exists.");

                await LoadVehiclesAsync();

                return Page();
            }

            // A vehicle id from the form that is not an item of this company is rejected.
            var vehicleExists =
                await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM Items
WHERE ItemId = @TransportItemId
AND CompanyId = @CompanyId
",
new
{
    TransportItemId = Driver.TransportItemId.Value,
    CompanyId = companyId.Value
});

            if (vehicleExists == 0)
            {
                ModelState.AddModelError(
                    "Driver.TransportItemId",
                    "Selected vehicle is invalid.");

                await LoadVehiclesAsync();

                return Page();
            }

            // Enforces one active driver per vehicle. Status is trimmed and upper-cased in SQL, so
            // " active " also counts, and the names returned are used in the message.
            var busyDriver =
                await con.QueryFirstOrDefaultAsync<ExistingVehicleDriverVM>(@"
SELECT TOP 1
    td.DriverName,
    i.ItemName AS VehicleName

FROM TransportDrivers td

INNER JOIN Items i
    ON td.TransportItemId = i.ItemId
    AND i.CompanyId = td.CompanyId

WHERE td.CompanyId = @CompanyId
AND td.TransportItemId = @TransportItemId
AND UPPER(LTRIM(RTRIM(td.Status))) = 'ACTIVE'
",
new
{
    CompanyId = companyId.Value,
    TransportItemId = Driver.TransportItemId.Value
});

            if (busyDriver != null)
            {
                ModelState.AddModelError(
                    "Driver.TransportItemId",
                    $"Vehicle '{busyDriver.VehicleName}' is already assigned to active driver '{busyDriver.DriverName}'."
                );

                await LoadVehiclesAsync();
                return Page();
            }

            // The same driver name cannot be active on any vehicle in the company. The comparison
            // is trimmed and case-insensitive, so "  john " matches a stored "JOHN".
            var duplicateDriver =
                await con.QueryFirstOrDefaultAsync<ExistingDriverVehicleVM>(@"
SELECT TOP 1
    td.DriverName,
    i.ItemName AS VehicleName

FROM TransportDrivers td

INNER JOIN Items i
    ON td.TransportItemId = i.ItemId
    AND i.CompanyId = td.CompanyId

WHERE td.CompanyId = @CompanyId
AND UPPER(LTRIM(RTRIM(td.DriverName))) =
    UPPER(LTRIM(RTRIM(@DriverName)))
AND td.TransportItemId IS NOT NULL
AND UPPER(LTRIM(RTRIM(td.Status))) = 'ACTIVE'
",
new
{
    CompanyId = companyId.Value,
    DriverName = Driver.DriverName.Trim()
});

            if (duplicateDriver != null)
            {
                ModelState.AddModelError(
                    "Driver.DriverName",
                    $"Driver '{duplicateDriver.DriverName}' is already assigned to vehicle '{duplicateDriver.VehicleName}'."
                );

                await LoadVehiclesAsync();

                return Page();
            }

            // Blank optional text is stored as NULL and other text is trimmed. Status falls back
            // to ACTIVE when blank but is otherwise stored as posted, CreatedBy falls back to 1
            // when the session has no UserId, and CreatedAt comes from the database server's UTC
            // clock.
            await con.ExecuteAsync(@"
INSERT INTO TransportDrivers
(
    CompanyId,
    TransportItemId,
    DriverCode,
    DriverName,
    Phone,
    LicenseNo,
    LicenseExpiryDate,
    RouteName,
    StopName,
    Status,
    Remarks,
    CreatedBy,
    CreatedAt
)
VALUES
(
    @CompanyId,
    @TransportItemId,
    @DriverCode,
    @DriverName,
    @Phone,
    @LicenseNo,
    @LicenseExpiryDate,
    @RouteName,
    @StopName,
    @Status,
    @Remarks,
    @CreatedBy,
    SYSUTCDATETIME()
)
",
new
{
    CompanyId = companyId.Value,

    TransportItemId =
        Driver.TransportItemId.Value,

    DriverCode =
        Driver.DriverCode.Trim(),

    DriverName =
        Driver.DriverName.Trim(),

    Phone =
        string.IsNullOrWhiteSpace(Driver.Phone)
            ? null
            : Driver.Phone.Trim(),

    LicenseNo =
        string.IsNullOrWhiteSpace(Driver.LicenseNo)
            ? null
            : Driver.LicenseNo.Trim(),

    LicenseExpiryDate =
        Driver.LicenseExpiryDate,

    RouteName =
        string.IsNullOrWhiteSpace(Driver.RouteName)
            ? null
            : Driver.RouteName.Trim(),

    StopName =
        string.IsNullOrWhiteSpace(Driver.StopName)
            ? null
            : Driver.StopName.Trim(),

    Status =
        string.IsNullOrWhiteSpace(Driver.Status)
            ? "ACTIVE"
            : Driver.Status,

    Remarks =
        string.IsNullOrWhiteSpace(Driver.Remarks)
            ? null
            : Driver.Remarks.Trim(),

    CreatedBy =
        userId ?? 1

});

            // TempData keeps the message across the redirect so the next page can show it.
            TempData["Success"] =
                "Transport driver added successfully.";

            return RedirectToPage("Index");
        }

        /// <summary>
        /// One row of the vehicle query in LoadVehiclesAsync.
        /// </summary>
        public class VehicleVM
        {
            public long ItemId { get; set; }
            public string ItemName { get; set; } = "";
        }

        /// <summary>
        /// Holds the active driver found on the chosen vehicle; VehicleName is filled from the
        /// ItemName alias in the query.
        /// </summary>
        public class ExistingVehicleDriverVM
        {
            public string DriverName { get; set; } = "";
            public string VehicleName { get; set; } = "";
        }

        /// <summary>
        /// Holds the vehicle on which a same-named driver is already active; same shape as
        /// ExistingVehicleDriverVM.
        /// </summary>
        public class ExistingDriverVehicleVM
        {
            public string DriverName { get; set; } = "";
            public string VehicleName { get; set; } = "";
        }
        /// <summary>
        /// Form fields for a new driver; the StringLength limits match the manual checks in
        /// OnPostAsync.
        /// </summary>
        public class DriverModel
        {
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

            /// <summary>
            /// Not trimmed anywhere before the insert.
            /// </summary>
            public string Status { get; set; } = "ACTIVE";

            [StringLength(100)]
            public string? Remarks { get; set; }

        }

        /// <summary>
        /// Reads CompanyId from session on its own and returns with Vehicles left empty when it is
        /// missing; Dapper opens the connection itself because OpenAsync is not called here.
        /// </summary>
        private async Task LoadVehiclesAsync()
        {
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return;

            using var con =
                new SqlConnection(
                    _configuration.GetConnectionString("B2BDB")
                );

            // Only active items whose category name is VEHICLE (trimmed, case-insensitive) are
            // listed, sorted by name.
            var vehicles =
                await con.QueryAsync<VehicleVM>(@"
SELECT
    i.ItemId,
    i.ItemName
FROM Items i
INNER JOIN Categories c
    ON i.CategoryId = c.CategoryId
WHERE i.CompanyId = @CompanyId
AND UPPER(LTRIM(RTRIM(c.CategoryName))) = 'VEHICLE'
AND i.IsActive = 1
ORDER BY i.ItemName
",
new
{
    CompanyId = companyId.Value
});

            // Selected marks the vehicle already chosen, so a re-rendered form keeps the user's
            // choice.
            Vehicles =
                vehicles.Select(x =>
                    new SelectListItem
                    {
                        Value = x.ItemId.ToString(),
                        Text = x.ItemName,

                        Selected =
                            Driver.TransportItemId == x.ItemId
                    }
                ).ToList();
        }
    }
}
