/*
 * Razor Pages model for creating a hostel assignment, scoped to the company id held in the
 * session. GET fills the student and building dropdowns. POST trims the posted fields and checks
 * required values and the date order. It then confirms in the database that the student, building
 * and floor belong to the company, rejects an overlapping active assignment for the same student
 * or the same room and bed, inserts the row and redirects to Index. OnGetFloorsAsync returns a
 * building's floors as JSON. The private loaders rebuild the dropdowns whenever the page is
 * redisplayed, using the bound ids to mark the selected entries.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System.ComponentModel.DataAnnotations;

namespace TalriVan.Pages.Education.Hostel
{
    /// <summary>
    /// Holds both the bound form fields and the dropdown lists, so a failed POST can re-render the
    /// form with the user's input and freshly loaded options.
    /// </summary>
    public class CreateModel : PageModel
    {
        /// <summary>
        /// Supplies the "B2BDB" connection string; every query method opens its own connection from
        /// it.
        /// </summary>
        private readonly IConfiguration _configuration;

        public CreateModel(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// A non-nullable long stays 0 when nothing is posted, which the explicit StudentId &lt;= 0
        /// check in OnPostAsync reports.
        /// </summary>
        [BindProperty]
        [Required(ErrorMessage = "Student is required.")]
        public long StudentId { get; set; }

        /// <summary>
        /// Nullable so that a missing selection stays null; OnPostAsync also rejects values of 0 or
        /// below.
        /// </summary>
        [BindProperty]
        [Required(ErrorMessage = "Building is required.")]
        public long? BuildingCategoryId { get; set; }

        [BindProperty]
        [Required(ErrorMessage = "Floor is required.")]
        public long? FloorItemId { get; set; }

        /// <summary>
        /// The attribute only limits length; OnPostAsync separately requires a non-blank room
        /// number.
        /// </summary>
        [BindProperty]
        [StringLength(10, ErrorMessage = "Room No cannot exceed 20 characters.")]
        public string? RoomNo { get; set; }

        [BindProperty]
        [Required(ErrorMessage = "Bed No is required.")]
        [StringLength(50, ErrorMessage = "Bed No cannot exceed 50 characters.")]
        public string? BedNo { get; set; }

        /// <summary>
        /// Range bounds are inclusive, so 0 and 99999.99 are accepted.
        /// </summary>
        [BindProperty]
        [Range(0, 99999.99,
            ErrorMessage = "Monthly Fee must be between 0 and 99999.99.")]
        public decimal MonthlyFee { get; set; }

        /// <summary>
        /// Defaults to today's date so a new form starts from today; only the date part matters in
        /// the range check.
        /// </summary>
        [BindProperty]
        [Required(ErrorMessage = "Effective From is required.")]
        public DateTime EffectiveFrom { get; set; } =
            DateTime.Today;

        /// <summary>
        /// Null means open-ended; the overlap queries treat a NULL EffectiveTo as still running.
        /// </summary>
        [BindProperty]
        public DateTime? EffectiveTo { get; set; }

        [BindProperty]
        [StringLength(100,
            ErrorMessage =
            "Remarks cannot exceed 100 characters.")]
        public string? Remarks { get; set; }

        /// <summary>
        /// Blank input falls back to "ACTIVE", and any other value is trimmed and upper-cased in
        /// OnPostAsync.
        /// </summary>
        [BindProperty]
        public string Status { get; set; }
            = "ACTIVE";

        /// <summary>
        /// These lists are not bound, so they are empty after a POST and must be reloaded before
        /// any Page() result.
        /// </summary>
        public List<SelectListItem> Students { get; set; }
            = new();

        public List<SelectListItem> Buildings { get; set; }
            = new();

        public List<SelectListItem> Floors { get; set; }
            = new();

        /// <summary>
        /// Fills the dropdowns for the initial form; floors are only loaded when a building id is
        /// already set, and otherwise come from the Floors handler.
        /// </summary>
        public async Task OnGetAsync()
        {
            await LoadStudentsAsync();
            await LoadBuildingsAsync();

            if (BuildingCategoryId.HasValue)
            {
                await LoadFloorsAsync(
                    BuildingCategoryId.Value);
            }
        }

        public async Task<IActionResult> OnPostAsync()
        {
            // UserId is optional here and only feeds CreatedBy; CompanyId is mandatory and scopes
            // every query below.
            int? companyId =
                HttpContext.Session.GetInt32("CompanyId");

            int? userId =
                HttpContext.Session.GetInt32("UserId");

            // With no company in the session, nothing can be scoped, so the user is sent to the
            // Login page before any validation or query.
            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            // Normalize text fields
            RoomNo =
                string.IsNullOrWhiteSpace(RoomNo)
                    ? null
                    : RoomNo.Trim();

            // Whitespace-only input becomes null, so the required checks below and the SQL
            // comparisons see one form of "empty"; for example " 12A " becomes "12A".
            BedNo =
                string.IsNullOrWhiteSpace(BedNo)
                    ? null
                    : BedNo.Trim();

            Remarks =
                string.IsNullOrWhiteSpace(Remarks)
                    ? null
                    : Remarks.Trim();

            // Upper-casing stores values in one form; for example " active" becomes "ACTIVE".
            Status =
                string.IsNullOrWhiteSpace(Status)
                    ? "ACTIVE"
                    : Status.Trim().ToUpperInvariant();

            // EffectiveTo must not be before EffectiveFrom
            if (EffectiveTo.HasValue)
            {
                // Compares dates only, so equal From and To dates pass, and a To date one day
                // earlier is rejected.
                if (EffectiveTo.Value.Date <
                    EffectiveFrom.Date)
                {
                    ModelState.AddModelError(
                        nameof(EffectiveTo),
                        "Effective To cannot be earlier than Effective From.");
                }
            }

            // Server-side required validation
            if (StudentId <= 0)
            {
                ModelState.AddModelError(
                    nameof(StudentId),
                    "Student is required.");
            }

            // Catches both an unbound null and an explicit 0 or negative id.
            if (BuildingCategoryId == null ||
                BuildingCategoryId <= 0)
            {
                ModelState.AddModelError(
                    nameof(BuildingCategoryId),
                    "Building is required.");
            }

            if (FloorItemId == null ||
                FloorItemId <= 0)
            {
                ModelState.AddModelError(
                    nameof(FloorItemId),
                    "Floor is required.");
            }

            // RoomNo has already been trimmed to null if it was blank, so this catches empty and
            // whitespace-only input alike.
            if (string.IsNullOrWhiteSpace(RoomNo))
            {
                ModelState.AddModelError(
                    nameof(RoomNo),
                    "Room No is required.");
            }

            if (string.IsNullOrWhiteSpace(BedNo))
            {
                ModelState.AddModelError(
                    nameof(BedNo),
                    "Bed No is required.");
            }

            // Reload dropdowns when validation fails
            if (!ModelState.IsValid)
            {
                // All errors so far are collected before returning, so the user sees every field
                // problem at once along with repopulated dropdowns.
                await ReloadDropdownsAsync();

                return Page();
            }

            using SqlConnection con =
                new SqlConnection(
                    _configuration.GetConnectionString("B2BDB"));

            // The existence checks, duplicate checks and insert all run in sequence on this one
            // open connection.
            await con.OpenAsync();

            // Validate student
            int studentExists =
                await con.ExecuteScalarAsync<int>(
                    @"
SELECT COUNT(*)
FROM Students
WHERE StudentId = @StudentId
AND CompanyId = @CompanyId
AND Status = 'Active'
",
                    new
                    {
                        StudentId,
                        CompanyId = companyId
                    });

            // A count of 0 means the id is unknown, belongs to another company or is not Active;
            // posted ids are not trusted to match the dropdown.
            if (studentExists == 0)
            {
                ModelState.AddModelError(
                    nameof(StudentId),
                    "Selected student is invalid.");

                await ReloadDropdownsAsync();

                return Page();
            }

            // Validate building category
            int buildingExists =
                await con.ExecuteScalarAsync<int>(
                    @"
SELECT COUNT(*)
FROM Categories
WHERE CategoryId = @BuildingCategoryId
AND CompanyId = @CompanyId
AND IsActive = 1
AND UPPER(LTRIM(RTRIM(CategoryName))) LIKE 'BUILDING%'
",
                    new
                    {
                        BuildingCategoryId =
                            BuildingCategoryId!.Value,
                        CompanyId = companyId
                    });

            // Mirrors the LoadBuildingsAsync filter: the category must be active, in the company,
            // and named with a "BUILDING" prefix after trimming and upper-casing, so " building a"
            // matches.
            if (buildingExists == 0)
            {
                ModelState.AddModelError(
                    nameof(BuildingCategoryId),
                    "Selected building is invalid.");

                await ReloadDropdownsAsync();

                return Page();
            }

            // Validate floor belongs to selected building
            int floorValid =
                await con.ExecuteScalarAsync<int>(
                    @"
SELECT COUNT(*)
FROM Items i
INNER JOIN Categories c
    ON i.CategoryId = c.CategoryId
WHERE i.ItemId = @FloorItemId
AND i.CompanyId = @CompanyId
AND c.CompanyId = @CompanyId
AND i.IsActive = 1
AND c.IsActive = 1
AND c.CategoryId = @BuildingCategoryId
",
                    new
                    {
                        FloorItemId =
                            FloorItemId!.Value,
                        BuildingCategoryId =
                            BuildingCategoryId!.Value,
                        CompanyId = companyId
                    });

            // The floor must be an active item whose active category is exactly the chosen
            // building, which stops a floor from one building being posted with another building's
            // id.
            if (floorValid == 0)
            {
                ModelState.AddModelError(
                    nameof(FloorItemId),
                    "Selected floor does not belong to the selected building.");

                await ReloadDropdownsAsync();

                return Page();
            }

            // Prevent duplicate active assignment
            int existingStudentAssignments =
                await con.ExecuteScalarAsync<int>(
                    @"
SELECT COUNT(*)
FROM HostelAssignments
WHERE CompanyId = @CompanyId
AND StudentId = @StudentId
AND Status = 'ACTIVE'
AND
(
    EffectiveTo IS NULL
    OR EffectiveTo >= @EffectiveFrom
)
",
                    new
                    {
                        CompanyId = companyId,
                        StudentId,
                        EffectiveFrom
                    });

            // Counts ACTIVE rows that have no end date or end on or after the new start. An
            // assignment ending the day before the new EffectiveFrom is not counted. The error key
            // is empty, so it appears in the validation summary.
            if (existingStudentAssignments > 0)
            {
                ModelState.AddModelError(
                    "",
                    "Student already has an active hostel assignment.");

                await ReloadDropdownsAsync();

                return Page();
            }

            // Prevent duplicate room/bed assignment
            int existingRoomAssignments =
                await con.ExecuteScalarAsync<int>(
                    @"
SELECT COUNT(*)
FROM HostelAssignments
WHERE CompanyId = @CompanyId
AND BuildingCategoryId = @BuildingCategoryId
AND FloorItemId = @FloorItemId
AND ISNULL(LTRIM(RTRIM(RoomNo)), '') =
    ISNULL(LTRIM(RTRIM(@RoomNo)), '')
AND ISNULL(LTRIM(RTRIM(BedNo)), '') =
    ISNULL(LTRIM(RTRIM(@BedNo)), '')
AND Status = 'ACTIVE'
AND
(
    EffectiveTo IS NULL
    OR EffectiveTo >= @EffectiveFrom
)
",
                    new
                    {
                        CompanyId = companyId,
                        BuildingCategoryId,
                        FloorItemId,
                        RoomNo,
                        BedNo,
                        EffectiveFrom
                    });

            // The SQL trims both sides and maps NULL to '', so stored values with stray spaces
            // still match the already trimmed RoomNo and BedNo; the same overlap-by-date rule as
            // the student check applies.
            if (existingRoomAssignments > 0)
            {
                ModelState.AddModelError(
                    "",
                    "This room and bed is already assigned to another student.");

                await ReloadDropdownsAsync();

                return Page();
            }

            // CreatedAt comes from the database server's UTC clock, and CreatedBy falls back to 1
            // when the session holds no UserId.
            await con.ExecuteAsync(
                @"
INSERT INTO HostelAssignments
(
    CompanyId,
    StudentId,
    BuildingCategoryId,
    FloorItemId,
    RoomNo,
    BedNo,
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
    @BuildingCategoryId,
    @FloorItemId,
    @RoomNo,
    @BedNo,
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
                    CompanyId = companyId.Value,
                    StudentId,
                    BuildingCategoryId =
                        BuildingCategoryId!.Value,
                    FloorItemId =
                        FloorItemId!.Value,
                    RoomNo,
                    BedNo,
                    MonthlyFee,
                    EffectiveFrom,
                    EffectiveTo,
                    Status,
                    Remarks,
                    CreatedBy = userId ?? 1
                });

            // TempData carries the message across the redirect to the Index page.
            TempData["Success"] =
                "Hostel assigned successfully.";

            // Redirecting after a successful insert means a browser refresh reloads Index instead
            // of reposting the form.
            return RedirectToPage("Index");
        }

        /// <summary>
        /// Used by every failed POST path. Floors is cleared first, so it stays empty when no
        /// building is selected; otherwise the posted floor is re-selected.
        /// </summary>
        private async Task ReloadDropdownsAsync()
        {
            await LoadStudentsAsync();
            await LoadBuildingsAsync();

            Floors = new List<SelectListItem>();

            if (BuildingCategoryId.HasValue)
            {
                await LoadFloorsAsync(
                    BuildingCategoryId.Value);
            }
        }

        /// <summary>
        /// Builds labels as "AdmissionNo - FirstName LastName". ISNULL(' ' + a.LastName, '') drops
        /// the trailing space when LastName is NULL, since concatenating NULL yields NULL.
        /// </summary>
        private async Task LoadStudentsAsync()
        {
            int? companyId =
                HttpContext.Session.GetInt32("CompanyId");

            // Without a company the method returns early, leaving Students as it was, which is the
            // empty list on a fresh request.
            if (companyId == null)
            {
                return;
            }

            using SqlConnection con =
                new SqlConnection(
                    _configuration.GetConnectionString(
                        "B2BDB"));

            // Ids are cast to varchar so Dapper can map them onto SelectListItem.Value, which is a
            // string.
            var students =
                await con.QueryAsync<SelectListItem>(
                    @"
SELECT
    CAST(s.StudentId AS varchar(20)) AS Value,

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
                        CompanyId = companyId
                    });

            Students = students.ToList();
        }

        /// <summary>
        /// Loads only active categories whose trimmed, upper-cased name starts with "BUILDING",
        /// ordered by name; the same rule is used by the POST check.
        /// </summary>
        private async Task LoadBuildingsAsync()
        {
            int? companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
            {
                return;
            }

            using SqlConnection con =
                new SqlConnection(
                    _configuration.GetConnectionString(
                        "B2BDB"));

            var buildings =
                await con.QueryAsync<SelectListItem>(
                    @"
SELECT
    CAST(CategoryId AS varchar(20)) AS Value,
    CategoryName AS Text

FROM Categories

WHERE CompanyId = @CompanyId
AND IsActive = 1
AND UPPER(LTRIM(RTRIM(CategoryName))) LIKE 'BUILDING%'

ORDER BY CategoryName
",
                    new
                    {
                        CompanyId = companyId
                    });

            // Marks the entry whose string value equals the bound id, so a redisplayed form keeps
            // the chosen building; with no id, nothing is selected.
            Buildings = buildings
                .Select(x =>
                {
                    x.Selected =
                        BuildingCategoryId.HasValue &&
                        x.Value ==
                            BuildingCategoryId.Value.ToString();

                    return x;
                })
                .ToList();
        }

        /// <summary>
        /// Lists active floors (items) of the given building for the company; FloorItemId decides
        /// which entry is pre-selected.
        /// </summary>
        private async Task LoadFloorsAsync(
            long buildingCategoryId)
        {
            int? companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
            {
                return;
            }

            using SqlConnection con =
                new SqlConnection(
                    _configuration.GetConnectionString(
                        "B2BDB"));

            var floors =
                await con.QueryAsync<SelectListItem>(
                    @"
SELECT
    CAST(i.ItemId AS varchar(20)) AS Value,
    i.ItemName AS Text

FROM Items i

INNER JOIN Categories c
    ON i.CategoryId = c.CategoryId

WHERE i.CompanyId = @CompanyId
AND c.CompanyId = @CompanyId
AND i.CategoryId = @BuildingCategoryId
AND i.IsActive = 1
AND c.IsActive = 1

ORDER BY i.ItemName
",
                    new
                    {
                        CompanyId = companyId,
                        BuildingCategoryId =
                            buildingCategoryId
                    });

            // Comparison is on the string form, so for example id 42 matches Value "42".
            Floors = floors
                .Select(x =>
                {
                    x.Selected =
                        FloorItemId.HasValue &&
                        x.Value ==
                            FloorItemId.Value.ToString();

                    return x;
                })
                .ToList();
        }

        /// <summary>
        /// Page handler reached with handler=Floors. It returns 401 without a company, an empty
        /// JSON array for an id of 0 or below, and otherwise an array of { value, text } objects
        /// ordered by floor name.
        /// </summary>
        public async Task<IActionResult>
            OnGetFloorsAsync(
                long buildingCategoryId)
        {
            int? companyId =
                HttpContext.Session.GetInt32(
                    "CompanyId");

            if (companyId == null)
            {
                return Unauthorized();
            }

            if (buildingCategoryId <= 0)
            {
                return new JsonResult(
                    Array.Empty<object>());
            }

            using SqlConnection con =
                new SqlConnection(
                    _configuration.GetConnectionString(
                        "B2BDB"));

            var floors =
                await con.QueryAsync<FloorVM>(
                    @"
SELECT
    i.ItemId,
    i.ItemName

FROM Items i

INNER JOIN Categories c
    ON i.CategoryId = c.CategoryId

WHERE i.CompanyId = @CompanyId
AND c.CompanyId = @CompanyId
AND c.CategoryId = @BuildingCategoryId
AND i.IsActive = 1
AND c.IsActive = 1

ORDER BY i.ItemName
",
                    new
                    {
                        CompanyId = companyId,
                        BuildingCategoryId =
                            buildingCategoryId
                    });

            // The lower-case property names value and text are the JSON keys a caller reads;
            // ItemId stays numeric rather than string.
            return new JsonResult(
                floors.Select(x => new
                {
                    value = x.ItemId,
                    text = x.ItemName
                }));
        }

        /// <summary>
        /// Row shape for the Floors handler query; property names match the selected columns so
        /// Dapper maps them by name.
        /// </summary>
        public class FloorVM
        {
            public long ItemId { get; set; }

            /// <summary>
            /// Defaults to an empty string so a row read with a NULL ItemName still yields a string
            /// instead of null.
            /// </summary>
            public string ItemName { get; set; } = "";
        }
    }
}
