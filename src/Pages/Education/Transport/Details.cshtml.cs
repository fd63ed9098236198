/*
 * Shows and edits one transport assignment of the session's company. GET loads the row by id with
 * its driver's name, route and stop through a LEFT JOIN, returns 404 when no row matches within
 * the company, and fills the student and vehicle lists. POST checks fields by hand, then confirms
 * the vehicle is an active VEHICLE item of the company, the student belongs to the company, the
 * vehicle has an active driver, and no other ACTIVE assignment exists for the student, before
 * updating the row and redirecting to Index. Each failing check reloads the lists and shows the
 * page again.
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
    public class DetailsModel : PageModel
    {
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Bound from the form on POST; TransportVM carries no validation attributes, so
        /// OnPostAsync checks its fields itself.
        /// </summary>
        [BindProperty]
        public TransportVM Assignment { get; set; } = new();

        public List<SelectListItem> Students { get; set; } = new();

        public List<SelectListItem> Vehicles { get; set; } = new();

        public DetailsModel(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public async Task<IActionResult> OnGetAsync(
            long id)
        {
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            // Dapper opens this closed connection for each query and closes it afterwards.
            using var con =
                new SqlConnection(
                    _configuration
                        .GetConnectionString("B2BDB"));

            // The LEFT JOIN keeps the assignment when its driver row is missing or belongs to
            // another company, returning NULL driver columns then. Matching on CompanyId too means
            // an id from another company yields null here and so a 404.
            Assignment =
                await con.QueryFirstOrDefaultAsync<TransportVM>(
                @"
SELECT

    ta.StudentTransportId,

    ta.StudentId,

    ta.TransportItemId,

    ta.TransportDriverId,

    td.DriverName,

    td.RouteName,

    td.StopName,

    ta.MonthlyFee,

    ta.EffectiveFrom,

    ta.EffectiveTo,

    ta.Status,

    ta.Remarks

FROM TransportAssignments ta

LEFT JOIN TransportDrivers td
    ON ta.TransportDriverId = td.TransportDriverId
    AND td.CompanyId = ta.CompanyId

WHERE ta.StudentTransportId = @Id

AND ta.CompanyId = @CompanyId
",
                new
                {
                    Id = id,
                    CompanyId = companyId.Value
                });

            if (Assignment == null)
                return NotFound();

            // Lists load after the row lookup, so a missing row returns 404 without querying them.
            await LoadDropdowns();

            return Page();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            // UserId may be absent; the update then records 1 as UpdatedBy.
            var userId =
                HttpContext.Session.GetInt32("UserId");

            if (companyId == null)
                return RedirectToPage("/Login");

            // ================= VALIDATIONS =================

            if (Assignment.StudentId <= 0)
            {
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

            // Same inclusive range as the Create page's attribute: 0 and 99999.99 pass, 100000
            // fails.
            if (Assignment.MonthlyFee < 0 ||
                Assignment.MonthlyFee > 99999.99M)
            {
                ModelState.AddModelError(
                    "Assignment.MonthlyFee",
                    "Monthly Fee must be between 0 and 99999.99.");
            }

            // Length is measured before trimming, so 101 characters counting surrounding spaces
            // still fail.
            if (!string.IsNullOrEmpty(Assignment.Remarks) &&
                Assignment.Remarks.Length > 100)
            {
                ModelState.AddModelError(
                    "Assignment.Remarks",
                    "Remarks cannot exceed 100 characters.");
            }

            // Only date parts are compared, so an EffectiveTo earlier in the time of day but on
            // the same date passes; a null EffectiveTo is always allowed.
            if (Assignment.EffectiveTo.HasValue)
            {
                if (Assignment.EffectiveTo.Value.Date <
                    Assignment.EffectiveFrom.Date)
                {
                    ModelState.AddModelError(
                        "Assignment.EffectiveTo",
                        "Effective To cannot be earlier than Effective From.");
                }
            }

            // All field errors are collected before this return; lists are reloaded because they
            // are not posted back.
            if (!ModelState.IsValid)
            {
                await LoadDropdowns();

                return Page();
            }

            using var con =
                new SqlConnection(
                    _configuration
                        .GetConnectionString("B2BDB"));

            // One open connection serves the remaining checks and the update.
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

AND i.IsActive = 1
",
                new
                {
                    TransportItemId = Assignment.TransportItemId,
                    CompanyId = companyId.Value
                });

            // This check also requires IsActive = 1, so saving fails while the assignment points
            // at an inactive vehicle, even if the vehicle was not changed.
            if (vehicleCount == 0)
            {
                ModelState.AddModelError(
                    "Assignment.TransportItemId",
                    "Selected vehicle is invalid.");

                await LoadDropdowns();

                return Page();
            }

            // ================= VALIDATE STUDENT =================

            var studentCount =
                await con.ExecuteScalarAsync<int>(
                @"
SELECT COUNT(*)

FROM Students s

WHERE s.StudentId = @StudentId

AND s.CompanyId = @CompanyId
",
                new
                {
                    Assignment.StudentId,
                    CompanyId = companyId.Value
                });

            // Checks only that the student id exists for this company, not the student's status.
            if (studentCount == 0)
            {
                ModelState.AddModelError(
                    "Assignment.StudentId",
                    "Selected student is invalid.");

                await LoadDropdowns();

                return Page();
            }

            // ================= GET DRIVER USING DRIVER MASTER LOGIC =================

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
                    CompanyId = companyId.Value,

                    TransportItemId =
                        Assignment.TransportItemId
                });

            // The driver is looked up again on every save, as the alphabetically first active
            // driver of the vehicle, and that id is what the update writes; any posted
            // TransportDriverId is not used.
            if (driver == null)
            {
                ModelState.AddModelError(
                    "Assignment.TransportItemId",
                    "No active driver is assigned to the selected vehicle.");

                await LoadDropdowns();

                return Page();
            }

            // ================= CONFLICT CHECK =================

            var conflictCount =
                await con.ExecuteScalarAsync<int>(
                @"
SELECT COUNT(*)

FROM TransportAssignments

WHERE CompanyId = @CompanyId

AND StudentId = @StudentId

AND Status = 'ACTIVE'

AND StudentTransportId <> @StudentTransportId
",
                new
                {
                    CompanyId = companyId.Value,

                    Assignment.StudentId,

                    Assignment.StudentTransportId
                });

            // The own row is excluded by id, so saving an assignment does not conflict with
            // itself. Blocking happens only when the saved status will be ACTIVE: blank counts
            // because the update writes ACTIVE for it, and the compare ignores case and
            // surrounding spaces; e.g. one other active row with status 'Inactive' posted still
            // saves.
            if (conflictCount > 0 &&
                (string.IsNullOrWhiteSpace(Assignment.Status) ||
                 Assignment.Status.Trim().Equals("ACTIVE", StringComparison.OrdinalIgnoreCase)))
            {
                ModelState.AddModelError(
                    "Assignment.StudentId",
                    "Student already has another active transport assignment.");

                await LoadDropdowns();

                return Page();
            }

            // ================= UPDATE =================

            await con.ExecuteAsync(
                @"
UPDATE TransportAssignments

SET

    StudentId = @StudentId,

    TransportItemId = @TransportItemId,

    TransportDriverId = @TransportDriverId,

    MonthlyFee = @MonthlyFee,

    EffectiveFrom = @EffectiveFrom,

    EffectiveTo = @EffectiveTo,

    Status = @Status,

    Remarks = @Remarks,

    UpdatedBy = @UpdatedBy,

    UpdatedAt = SYSUTCDATETIME()

WHERE StudentTransportId = @StudentTransportId

AND CompanyId = @CompanyId
",
                new
                {
                    Assignment.StudentTransportId,

                    Assignment.StudentId,

                    Assignment.TransportItemId,

                    // IMPORTANT:
                    // Driver comes from TransportDrivers

                    TransportDriverId =
                        driver.TransportDriverId,

                    Assignment.MonthlyFee,

                    Assignment.EffectiveFrom,

                    Assignment.EffectiveTo,

                    Status =
                        string.IsNullOrWhiteSpace(
                            Assignment.Status)
                        ? "ACTIVE"
                        : Assignment.Status,

                    Remarks =
                        string.IsNullOrWhiteSpace(
                            Assignment.Remarks)
                        ? null
                        : Assignment.Remarks.Trim(),

                    UpdatedBy =
                        userId ?? 1,

                    CompanyId = companyId.Value
                });

            // The update above filters on both StudentTransportId and CompanyId, so an id from
            // another company changes no row. DriverName, RouteName and StopName are not written.
            // TempData keeps this message across the redirect.
            TempData["Success"] =
                "Transport updated successfully.";

            return RedirectToPage("Index");
        }

        // ================= LOAD DROPDOWNS =================

        private async Task LoadDropdowns()
        {
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            // With no company the lists keep whatever values they already hold.
            if (companyId == null)
                return;

            using var con =
                new SqlConnection(
                    _configuration
                        .GetConnectionString("B2BDB"));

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

ORDER BY
    a.FirstName,
    a.LastName
",
                new
                {
                    CompanyId = companyId.Value
                });

            // ' ' + NULL is NULL in SQL, so ISNULL leaves no trailing space for a missing last
            // name; students sort by first then last name.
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
                    CompanyId = companyId.Value
                });

            // Same filter as the POST vehicle check: active VEHICLE items of this company, ordered
            // by name.
            Vehicles = vehicles.ToList();
        }

        // ================= VMS =================

        public class TransportVM
        {
            /// <summary>
            /// Identifies the row being edited; OnPostAsync reads it from the posted form to
            /// exclude the row from the conflict check and to target the update.
            /// </summary>
            public long StudentTransportId { get; set; }

            public long StudentId { get; set; }

            public long TransportItemId { get; set; }

            public long? TransportDriverId { get; set; }

            /// <summary>
            /// Name, route and stop come from the joined TransportDrivers row and are only
            /// displayed, never saved.
            /// </summary>
            public string DriverName { get; set; } = "";

            public string RouteName { get; set; } = "";

            public string StopName { get; set; } = "";

            public decimal MonthlyFee { get; set; }

            /// <summary>
            /// Has no default, so a post that omits it binds DateTime.MinValue.
            /// </summary>
            public DateTime EffectiveFrom { get; set; }

            public DateTime? EffectiveTo { get; set; }

            /// <summary>
            /// A blank posted status is saved as ACTIVE by the update.
            /// </summary>
            public string Status { get; set; } = "ACTIVE";

            public string Remarks { get; set; }
        }

        /// <summary>
        /// Row shape for the driver lookup, mapped by column name.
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
