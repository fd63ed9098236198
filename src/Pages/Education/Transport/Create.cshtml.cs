/*
 * Creates a student transport assignment for the company held in session. GET fills the student
 * and vehicle lists. POST checks the posted ids, confirms the vehicle is a VEHICLE item of the
 * company, takes the vehicle's first active driver by name, confirms the student belongs to the
 * company and has no ACTIVE assignment, then inserts the row and redirects to Index. Each failing
 * check adds a model error, reloads the lists and shows the page again. A separate GET handler
 * runs the same driver lookup and returns it as JSON for a chosen vehicle.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using System.ComponentModel.DataAnnotations;

namespace TalriVan.Pages.Education.Transport
{
    public class CreateModel : PageModel
    {
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Bound from the posted form on POST; on GET it keeps the AssignmentVM defaults, so the
        /// form opens with today's date and ACTIVE status.
        /// </summary>
        [BindProperty]
        public AssignmentVM Assignment { get; set; } = new();

        // ================= DROPDOWNS =================

        public List<SelectListItem> Students { get; set; } = new();

        public List<SelectListItem> Vehicles { get; set; } = new();

        /// <summary>
        /// LoadDropdowns resets Drivers, Routes and Stops to empty lists on every call; only
        /// Students and Vehicles are read from the database.
        /// </summary>
        public List<SelectListItem> Drivers { get; set; } = new();

        public List<SelectListItem> Routes { get; set; } = new();

        public List<SelectListItem> Stops { get; set; } = new();

        // ================= CONSTRUCTOR =================

        public CreateModel(
            IConfiguration configuration)
        {
            _configuration = configuration;
        }

        // ================= GET =================

        public async Task OnGetAsync()
        {
            // Only the lists are loaded here; with no CompanyId in session LoadDropdowns returns
            // early and the page renders with empty lists.
            await LoadDropdowns();
        }

        // ================= POST =================

        public async Task<IActionResult> OnPostAsync()
        {
            // The session stores the company as an int, widened to long below; a missing value
            // sends the user to the login page before any database work.
            int? sessionCompanyId =
                HttpContext.Session.GetInt32(
                    "CompanyId");

            if (sessionCompanyId == null)
                return RedirectToPage("/Login");

            long companyId = sessionCompanyId.Value;

            // When the session has no UserId, CreatedBy falls back to 1.
            long userId =
                HttpContext.Session.GetInt32(
                    "UserId") ?? 1;

            // ================= VALIDATION =================

            if (Assignment.StudentId <= 0)
            {
                // [Required] on a non-nullable long accepts 0, so a missing or unselected student
                // id is caught here by the <= 0 test instead.
                ModelState.AddModelError(
                    "Assignment.StudentId",
                    "Student is required.");
            }

            if (Assignment.TransportItemId <= 0)
            {
                ModelState.AddModelError(
                    "Assignment.TransportItemId",
                    "Vehicle is required.");
            }

            // Both id checks run before this return so all field errors show together; the lists
            // are reloaded because they are not part of the posted form.
            if (!ModelState.IsValid)
            {
                await LoadDropdowns();

                return Page();
            }

            using var con =
                new SqlConnection(
                    _configuration
                    .GetConnectionString(
                        "B2BDB"));

            // Opened once and reused by the vehicle, driver, student and duplicate queries and by
            // the insert that follow.
            await con.OpenAsync();

            // ================= VALIDATE VEHICLE =================

            var vehicleCount =
                await con.ExecuteScalarAsync<int>(
                    @"
SELECT COUNT(*)

FROM Items i

INNER JOIN Categories c
    ON i.CategoryId = c.CategoryId

WHERE i.ItemId = @TransportItemId

AND i.CompanyId = @CompanyId

AND UPPER(LTRIM(RTRIM(c.CategoryName))) = 'VEHICLE'
",
                    new
                    {
                        Assignment.TransportItemId,
                        CompanyId = companyId
                    });

            // The query counts items of this company whose category name, trimmed and upper-cased,
            // equals VEHICLE; 0 means the id is unknown, belongs to another company or is not a
            // vehicle.
            if (vehicleCount == 0)
            {
                ModelState.AddModelError(
                    "Assignment.TransportItemId",
                    "Selected vehicle is invalid.");

                await LoadDropdowns();

                return Page();
            }

            // ================= GET DRIVER =================

            var driver =
                await con.QueryFirstOrDefaultAsync<TransportDriverVM>(
                    @"
SELECT TOP 1

    TransportDriverId,

    DriverName,

    RouteName,

    StopName

FROM TransportDrivers

WHERE CompanyId = @CompanyId

AND TransportItemId = @TransportItemId

AND UPPER(LTRIM(RTRIM(Status))) = 'ACTIVE'

ORDER BY DriverName
",
                    new
                    {
                        CompanyId = companyId,
                        Assignment.TransportItemId
                    });

            // TOP 1 with ORDER BY DriverName picks the alphabetically first active driver, e.g.
            // with Driver B and Driver A both active on the vehicle, Driver A is used; with none
            // the save stops here.
            if (driver == null)
            {
                ModelState.AddModelError(
                    "Assignment.TransportItemId",
                    "No active driver is assigned to the selected vehicle.");

                await LoadDropdowns();

                return Page();
            }

            // The driver fields come from the database and overwrite whatever the form posted;
            // only TransportDriverId reaches the insert, the name, route and stop are not stored.
            Assignment.TransportDriverId = driver.TransportDriverId;

            Assignment.DriverName = driver.DriverName;

            Assignment.RouteName = driver.RouteName;

            Assignment.StopName = driver.StopName;

            // ================= VALIDATE STUDENT =================

            var studentExists =
                await con.ExecuteScalarAsync<int>(
                    @"
SELECT COUNT(*)

FROM Students

WHERE StudentId = @StudentId

AND CompanyId = @CompanyId
",
                    new
                    {
                        Assignment.StudentId,
                        CompanyId = companyId
                    });

            // A student counts as valid when its id exists for this company; the student's status
            // is not checked here.
            if (studentExists == 0)
            {
                ModelState.AddModelError(
                    "Assignment.StudentId",
                    "Selected student is invalid.");

                await LoadDropdowns();

                return Page();
            }

            // ================= CHECK ACTIVE STUDENT =================

            var studentCount =
                await con.ExecuteScalarAsync<int>(
                    @"
SELECT COUNT(*)

FROM TransportAssignments

WHERE CompanyId = @CompanyId

AND StudentId = @StudentId

AND Status = 'ACTIVE'
",
                    new
                    {
                        CompanyId = companyId,
                        Assignment.StudentId
                    });

            // Any existing row with Status exactly ACTIVE blocks a second assignment; the empty
            // key makes this a model-level message rather than one beside a field.
            if (studentCount > 0)
            {
                ModelState.AddModelError(
                    "",
                    "Student already has an active transport assignment.");

                await LoadDropdowns();

                return Page();
            }

            // ================= INSERT =================

            await con.ExecuteAsync(
                @"
INSERT INTO TransportAssignments
(
    CompanyId,
    StudentId,
    TransportItemId,
    TransportDriverId,
    MonthlyFee,
    EffectiveFrom,
    EffectiveTo,
    Status,
    Remarks,
    CreatedBy,
    CreatedAt
)

VALUES
(
    @CompanyId,
    @StudentId,
    @TransportItemId,
    @TransportDriverId,
    @MonthlyFee,
    @EffectiveFrom,
    @EffectiveTo,
    @Status,
    @Remarks,
    @CreatedBy,
    SYSUTCDATETIME()
)
",
                new
                {
                    CompanyId = companyId,
                    Assignment.StudentId,
                    Assignment.TransportItemId,
                    Assignment.TransportDriverId,
                    Assignment.MonthlyFee,
                    Assignment.EffectiveFrom,
                    Assignment.EffectiveTo,
                    Assignment.Status,
                    Remarks =
                        string.IsNullOrWhiteSpace(
                            Assignment.Remarks)
                        ? null
                        : Assignment.Remarks.Trim(),
                    CreatedBy = userId
                });

            // The insert above stores Status as posted, CreatedAt from the server's
            // SYSUTCDATETIME(), and Remarks trimmed or NULL when blank, e.g. '  bus pass ' becomes
            // 'bus pass'. TempData keeps this message across the redirect.
            TempData["Success"] =
                "Transport assigned successfully.";

            return RedirectToPage("Index");
        }

        // ================= AJAX =================

        public async Task<IActionResult> OnGetVehicleDetailsAsync(long itemId)
        {
            int? sessionCompanyId =
                HttpContext.Session.GetInt32(
                    "CompanyId");

            // This handler answers with 401 instead of a login redirect when no company is in
            // session.
            if (sessionCompanyId == null)
                return Unauthorized();

            long companyId = sessionCompanyId.Value;

            // The connection is not opened here; Dapper opens a closed connection for the query
            // and closes it afterwards.
            using var con =
                new SqlConnection(
                    _configuration
                    .GetConnectionString(
                        "B2BDB"));

            // Same query as the POST driver lookup, so the driver returned for a vehicle is the
            // one a save would record while the driver table stays unchanged.
            var driver =
                await con.QueryFirstOrDefaultAsync<TransportDriverVM>(
                    @"
SELECT TOP 1

    TransportDriverId,

    DriverName,

    RouteName,

    StopName

FROM TransportDrivers

WHERE CompanyId = @CompanyId

AND TransportItemId = @TransportItemId

AND UPPER(LTRIM(RTRIM(Status))) = 'ACTIVE'

ORDER BY DriverName
",
                    new
                    {
                        CompanyId = companyId,
                        TransportItemId = itemId
                    });

            // Both outcomes return a JSON body with a success flag; callers must read success to
            // tell them apart.
            if (driver == null)
            {
                return new JsonResult(new
                {
                    success = false,

                    message =
                    "No active driver is assigned to this vehicle."
                });
            }

            return new JsonResult(new
            {
                success = true,

                driverId = driver.TransportDriverId,

                driverName = driver.DriverName,

                routeName = driver.RouteName,

                stopName = driver.StopName
            });
        }

        // ================= LOAD =================

        private async Task LoadDropdowns()
        {
            int? sessionCompanyId =
                HttpContext.Session.GetInt32(
                    "CompanyId");

            // With no company the lists keep whatever values they already hold.
            if (sessionCompanyId == null)
                return;

            long companyId = sessionCompanyId.Value;

            using var con =
                new SqlConnection(
                    _configuration
                    .GetConnectionString(
                        "B2BDB"));

            // ================= STUDENTS =================

            var students =
                await con.QueryAsync<SelectListItem>(
                    @"
SELECT

    CAST(s.StudentId AS varchar) AS Value,

    a.AdmissionNo + ' - ' +
    a.FirstName +
    ISNULL(' ' + a.LastName, '') AS Text

FROM Students s

INNER JOIN Admissions a
    ON s.AdmissionId = a.AdmissionId

WHERE s.CompanyId = @CompanyId

AND s.Status = 'Active'

ORDER BY a.FirstName
",
                    new
                    {
                        CompanyId = companyId
                    });

            // Text joins admission number, first name and an optional last name; ' ' + NULL is
            // NULL in SQL, so ISNULL drops the space, e.g. A12, Sam and a NULL last name give 'A12
            // - Sam'. Only students with Status 'Active' are listed, by first name.
            Students = students.ToList();

            // ================= VEHICLES =================

            var vehicles =
                await con.QueryAsync<SelectListItem>(
                    @"
SELECT

    CAST(i.ItemId AS varchar) AS Value,

    i.ItemName AS Text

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
                        CompanyId = companyId
                    });

            // Vehicles are limited to active items of this company in the VEHICLE category,
            // ordered by name.
            Vehicles = vehicles.ToList();

            // ================= INITIAL EMPTY =================

            Drivers = new();

            Routes = new();

            Stops = new();
        }

        // ================= VM =================

        public class AssignmentVM
        {
            [Required]
            public long StudentId { get; set; }

            [Required]
            public long TransportItemId { get; set; }

            /// <summary>
            /// Filled from the driver lookup in OnPostAsync, not from user input.
            /// </summary>
            public long? TransportDriverId { get; set; }

            public string DriverName { get; set; }

            public string RouteName { get; set; }

            public string StopName { get; set; }

            /// <summary>
            /// Range bounds are inclusive, so both 0 and 99999.99 pass while 100000 fails.
            /// </summary>
            [Required]
            [Range(
                0,
                99999.99,

                ErrorMessage =
                "Monthly Fee must be between 0 and 99,999.99.")]
            public decimal MonthlyFee { get; set; }

            /// <summary>
            /// DateTime.Today gives the current local date at midnight.
            /// </summary>
            [Required]
            public DateTime EffectiveFrom { get; set; } =
                DateTime.Today;

            public DateTime? EffectiveTo { get; set; }

            /// <summary>
            /// Sent to the insert as posted, so a bound value replaces this default.
            /// </summary>
            public string Status { get; set; } =
                "ACTIVE";

            /// <summary>
            /// StringLength measures the raw posted text, before the trim applied at insert.
            /// </summary>
            [StringLength(
                100,

                ErrorMessage =
                "Remarks cannot exceed 100 characters.")]
            public string Remarks { get; set; }
        }

        /// <summary>
        /// Row shape for the driver lookups; Dapper maps the selected columns by name.
        /// </summary>
        public class TransportDriverVM
        {
            public long TransportDriverId { get; set; }

            public string DriverName { get; set; } = "";

            public string RouteName { get; set; }

            public string StopName { get; set; }
        }
    }
}
