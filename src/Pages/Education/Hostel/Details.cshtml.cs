/*
 * Shows one hostel assignment belonging to the company in the session and saves edits back to it.
 * The GET handler loads the row by id and CompanyId. It then fills dropdowns of active students,
 * building categories and the floor items of the assignment's building. The POST handler first
 * runs field checks, then database checks in a fixed order: the row exists for the company, the
 * student is active, the building qualifies, the floor sits under that building, and no other
 * active assignment holds the same bed. Any failure refills the dropdowns and redisplays the page.
 * Each loader opens its own connection and reads CompanyId again. The building and floor loaders
 * mark the item matching Assignment as selected, so Assignment must be set before they run.
 */
using System;

using System.Collections.Generic;

using System.Data;

using System.Linq;

using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;

using Microsoft.AspNetCore.Mvc;

using Microsoft.AspNetCore.Mvc.RazorPages;

using Microsoft.AspNetCore.Mvc.Rendering;

using Microsoft.Data.SqlClient;

using Microsoft.Extensions.Configuration;

using Dapper;



namespace TalriVan.Pages.Education.Hostel

{

    public class DetailsModel : PageModel

    {

        /// <summary>
        /// Used only to read the "B2BDB" connection string; every query opens a fresh SqlConnection
        /// from it.
        /// </summary>
        private readonly IConfiguration _configuration;



        public DetailsModel(IConfiguration configuration)

        {

            _configuration = configuration;

        }



        /// <summary>
        /// On POST the form fields bind into this object. On GET it is replaced by the database
        /// row, so its initial instance only matters when a POST binds nothing.
        /// </summary>
        [BindProperty]

        public HostelAssignmentVM Assignment { get; set; } = new HostelAssignmentVM();



        /// <summary>
        /// These lists are not posted back. Every path that returns Page() has to rebuild them, or
        /// the dropdowns render empty.
        /// </summary>
        public List<SelectListItem> Students { get; set; } = new List<SelectListItem>();



        public List<SelectListItem> Buildings { get; set; } = new List<SelectListItem>();



        /// <summary>
        /// Depends on the chosen building: LoadFloorsAsync fills it only for a positive
        /// BuildingCategoryId.
        /// </summary>
        public List<SelectListItem> Floors { get; set; } = new List<SelectListItem>();



        /// <summary>
        /// id is the StudentHostelId of the assignment to show.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(long id)

        {

            // CompanyId scopes every query on this page; without it in the session the user is
            // sent to the login page.
            var companyId = HttpContext.Session.GetInt32("CompanyId");



            if (companyId == null)

            {

                return RedirectToPage("/Login");

            }



            using var con = new SqlConnection(_configuration.GetConnectionString("B2BDB"));



            // Filtering on both id and CompanyId means an id owned by another company returns
            // null, which sends the user back to Index below.
            var result = await con.QueryFirstOrDefaultAsync<HostelAssignmentVM>(

                @"

SELECT

    StudentHostelId,

    StudentId,

    BuildingCategoryId,

    FloorItemId,

    RoomNo,

    BedNo,

    MonthlyFee,

    EffectiveFrom,

    EffectiveTo,

    Status,

    Remarks

FROM HostelAssignments

WHERE StudentHostelId = @StudentHostelId

AND CompanyId = @CompanyId

",

                new

                {

                    StudentHostelId = id,

                    CompanyId = companyId.Value

                });



            Assignment = result;



            if (Assignment == null)

            {

                return RedirectToPage("Index");

            }



            // These run after Assignment is set because the building and floor loaders compare
            // item values against Assignment's ids to mark the selected entry.
            await LoadStudentsAsync();

            await LoadBuildingsAsync();

            await LoadFloorsAsync(Assignment.BuildingCategoryId);



            return Page();

        }



        /// <summary>
        /// Validates the posted Assignment and updates the row only if every check passes; any
        /// failure returns the same page with ModelState errors.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()

        {

            var companyId = HttpContext.Session.GetInt32("CompanyId");

            // Used only for the UpdatedBy column, where a missing UserId falls back to 1.
            var userId = HttpContext.Session.GetInt32("UserId");



            if (companyId == null)

            {

                return RedirectToPage("/Login");

            }



            // StudentId is a non-nullable long, so an empty dropdown binds as 0 and is caught
            // here.
            if (Assignment.StudentId <= 0)

            {

                ModelState.AddModelError(

                    "Assignment.StudentId",

                    "Student is required.");

            }



            // The building and floor ids are nullable, so both null and non-positive values count
            // as missing.
            if (Assignment.BuildingCategoryId == null ||

                Assignment.BuildingCategoryId <= 0)

            {

                ModelState.AddModelError(

                    "Assignment.BuildingCategoryId",

                    "Building is required.");

            }



            if (Assignment.FloorItemId == null ||

                Assignment.FloorItemId <= 0)

            {

                ModelState.AddModelError(

                    "Assignment.FloorItemId",

                    "Floor is required.");

            }



            if (string.IsNullOrWhiteSpace(Assignment.RoomNo))

            {

                ModelState.AddModelError(

                    "Assignment.RoomNo",

                    "Room No is required.");

            }



            if (string.IsNullOrWhiteSpace(Assignment.BedNo))

            {

                ModelState.AddModelError(

                    "Assignment.BedNo",

                    "Bed No is required.");

            }



            // Zero is accepted; only negative fees are rejected.
            if (Assignment.MonthlyFee < 0)

            {

                ModelState.AddModelError(

                    "Assignment.MonthlyFee",

                    "Monthly Fee cannot be negative.");

            }



            // Only date parts are compared, so a To earlier in the day than From on the same date
            // passes. A null EffectiveTo skips the check.
            if (Assignment.EffectiveTo != null &&

                Assignment.EffectiveTo.Value.Date < Assignment.EffectiveFrom.Date)

            {

                ModelState.AddModelError(

                    "Assignment.EffectiveTo",

                    "Effective To cannot be earlier than Effective From.");

            }



            // Every field check runs before this point, so all field errors show together rather
            // than one per submit.
            if (!ModelState.IsValid)

            {

                await LoadStudentsAsync();

                await LoadBuildingsAsync();

                await LoadFloorsAsync(

                    Assignment.BuildingCategoryId);



                return Page();

            }



            using var con =

                new SqlConnection(

                    _configuration.GetConnectionString("B2BDB"));



            // Opened once and reused for the existence checks and the final UPDATE.
            await con.OpenAsync();



            // Confirms the posted StudentHostelId belongs to this company; a count of 0 redirects
            // to Index without updating anything.
            var existing =

                await con.ExecuteScalarAsync<int>(

                    @"

SELECT COUNT(*)

FROM HostelAssignments

WHERE StudentHostelId = @StudentHostelId

AND CompanyId = @CompanyId

",

                    new

                    {

                        Assignment.StudentHostelId,

                        CompanyId = companyId.Value

                    });



            if (existing == 0)

            {

                return RedirectToPage("Index");

            }



            // The chosen student must exist in the same company with Status 'Active', the same
            // filter LoadStudentsAsync uses.
            var studentExists =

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

                        Assignment.StudentId,

                        CompanyId = companyId.Value

                    });



            if (studentExists == 0)

            {

                ModelState.AddModelError(

                    "Assignment.StudentId",

                    "Selected student is invalid.");



                await LoadStudentsAsync();

                await LoadBuildingsAsync();

                await LoadFloorsAsync(

                    Assignment.BuildingCategoryId);



                return Page();

            }



            // A building is a Categories row whose trimmed, upper-cased name starts with BUILDING,
            // matching the filter in LoadBuildingsAsync. .Value cannot throw here because null ids
            // were rejected above.
            var buildingExists =

                await con.ExecuteScalarAsync<int>(

                    @"

SELECT COUNT(*)

FROM Categories

WHERE CategoryId = @BuildingCategoryId

AND CompanyId = @CompanyId

AND UPPER(LTRIM(RTRIM(CategoryName)))

    LIKE 'BUILDING%'

AND IsActive = 1

",

                    new

                    {

                        BuildingCategoryId =

                            Assignment.BuildingCategoryId.Value,

                        CompanyId = companyId.Value

                    });



            if (buildingExists == 0)

            {

                ModelState.AddModelError(

                    "Assignment.BuildingCategoryId",

                    "Selected building is invalid.");



                await LoadStudentsAsync();

                await LoadBuildingsAsync();

                await LoadFloorsAsync(

                    Assignment.BuildingCategoryId);



                return Page();

            }



            // Floors are Items rows whose CategoryId is the building's category, so this count
            // also ties the floor to the chosen building.
            var floorExists =

                await con.ExecuteScalarAsync<int>(

                    @"

SELECT COUNT(*)

FROM Items

WHERE ItemId = @FloorItemId

AND CompanyId = @CompanyId

AND CategoryId = @BuildingCategoryId

AND IsActive = 1

",

                    new

                    {

                        FloorItemId =

                            Assignment.FloorItemId.Value,

                        CompanyId = companyId.Value,

                        BuildingCategoryId =

                            Assignment.BuildingCategoryId.Value

                    });



            if (floorExists == 0)

            {

                ModelState.AddModelError(

                    "Assignment.FloorItemId",

                    "Selected floor does not belong to the selected building.");



                await LoadStudentsAsync();

                await LoadBuildingsAsync();

                await LoadFloorsAsync(

                    Assignment.BuildingCategoryId);



                return Page();

            }



            // Looks for another ACTIVE assignment on the same company, building, floor, room and
            // bed, comparing trimmed values on both sides. For example, a stored BedNo of "B1 "
            // matches a posted " B1". The current row is excluded, so saving an unchanged
            // assignment passes.
            var duplicateBed =

                await con.ExecuteScalarAsync<int>(

                    @"

SELECT COUNT(*)

FROM HostelAssignments

WHERE CompanyId = @CompanyId

AND BuildingCategoryId = @BuildingCategoryId

AND FloorItemId = @FloorItemId

AND LTRIM(RTRIM(ISNULL(RoomNo, '')))

    = LTRIM(RTRIM(@RoomNo))

AND LTRIM(RTRIM(ISNULL(BedNo, '')))

    = LTRIM(RTRIM(@BedNo))

AND Status = 'ACTIVE'

AND StudentHostelId <> @StudentHostelId

",

                    new

                    {

                        CompanyId = companyId.Value,

                        BuildingCategoryId =

                            Assignment.BuildingCategoryId.Value,

                        FloorItemId =

                            Assignment.FloorItemId.Value,

                        RoomNo =

                            Assignment.RoomNo.Trim(),

                        BedNo =

                            Assignment.BedNo.Trim(),

                        Assignment.StudentHostelId

                    });



            if (duplicateBed > 0)

            {

                ModelState.AddModelError(

                    "Assignment.BedNo",

                    "This bed is already assigned to another student.");



                await LoadStudentsAsync();

                await LoadBuildingsAsync();

                await LoadFloorsAsync(

                    Assignment.BuildingCategoryId);



                return Page();

            }



            // Writes the whole row, still filtered by CompanyId. UpdatedAt comes from the database
            // server's UTC clock, not the web server.
            await con.ExecuteAsync(

                @"

UPDATE HostelAssignments

SET

    StudentId = @StudentId,

    BuildingCategoryId = @BuildingCategoryId,

    FloorItemId = @FloorItemId,

    RoomNo = @RoomNo,

    BedNo = @BedNo,

    MonthlyFee = @MonthlyFee,

    EffectiveFrom = @EffectiveFrom,

    EffectiveTo = @EffectiveTo,

    Status = @Status,

    Remarks = @Remarks,

    UpdatedBy = @UpdatedBy,

    UpdatedAt = SYSUTCDATETIME()

WHERE StudentHostelId = @StudentHostelId

AND CompanyId = @CompanyId

",

                new

                {

                    Assignment.StudentHostelId,

                    Assignment.StudentId,

                    Assignment.BuildingCategoryId,

                    Assignment.FloorItemId,

                    RoomNo =

                        Assignment.RoomNo.Trim(),

                    BedNo =

                        Assignment.BedNo.Trim(),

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

                    UpdatedBy = userId ?? 1,

                    CompanyId =

                        companyId.Value

                });



            // TempData survives the redirect, so the Index page can show this message on its next
            // request.
            TempData["Success"] =

                "Hostel assignment updated successfully.";



            return RedirectToPage("Index");

        }



        /// <summary>
        /// Each item's Text is "AdmissionNo - FirstName LastName". The ISNULL drops the trailing
        /// space and last name when LastName is null. Unlike the other loaders, this one marks no
        /// item as selected.
        /// </summary>
        private async Task LoadStudentsAsync()

        {

            var companyId =

                HttpContext.Session.GetInt32("CompanyId");



            if (companyId == null)

            {

                return;

            }



            using var con =

                new SqlConnection(

                    _configuration.GetConnectionString("B2BDB"));



            var result =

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

                        CompanyId =

                            companyId.Value

                    });



            Students = result.ToList();

        }



        /// <summary>
        /// Lists active categories whose name starts with BUILDING and marks the one matching
        /// Assignment.BuildingCategoryId.
        /// </summary>
        private async Task LoadBuildingsAsync()

        {

            var companyId =

                HttpContext.Session.GetInt32("CompanyId");



            if (companyId == null)

            {

                return;

            }



            using var con =

                new SqlConnection(

                    _configuration.GetConnectionString("B2BDB"));



            var result =

                await con.QueryAsync<SelectListItem>(

                    @"

SELECT

    CAST(CategoryId AS varchar(20)) AS Value,

    CategoryName AS Text

FROM Categories

WHERE CompanyId = @CompanyId

AND UPPER(LTRIM(RTRIM(CategoryName)))

    LIKE 'BUILDING%'

AND IsActive = 1

ORDER BY CategoryName

",

                    new

                    {

                        CompanyId =

                            companyId.Value

                    });



            Buildings = result.ToList();



            foreach (var item in Buildings)

            {

                // Values were cast to varchar in SQL, so they are parsed back to long to compare.
                // A null BuildingCategoryId never matches, which leaves nothing selected.
                if (long.TryParse(

                    item.Value,

                    out var categoryId) &&

                    Assignment.BuildingCategoryId ==

                        categoryId)

                {

                    item.Selected = true;

                }

            }

        }



        /// <summary>
        /// Fills Floors with the active items under the given building category and marks the one
        /// matching Assignment.FloorItemId.
        /// </summary>
        private async Task LoadFloorsAsync(

            long? buildingCategoryId)

        {

            // Cleared first, so the early returns below leave an empty list rather than a previous
            // building's floors.
            Floors.Clear();



            if (buildingCategoryId == null ||

                buildingCategoryId <= 0)

            {

                return;

            }



            var companyId =

                HttpContext.Session.GetInt32("CompanyId");



            if (companyId == null)

            {

                return;

            }



            using var con =

                new SqlConnection(

                    _configuration.GetConnectionString("B2BDB"));



            var result =

                await con.QueryAsync<SelectListItem>(

                    @"

SELECT

    CAST(ItemId AS varchar(20)) AS Value,

    ItemName AS Text

FROM Items

WHERE CompanyId = @CompanyId

AND CategoryId = @BuildingCategoryId

AND IsActive = 1

ORDER BY ItemName

",

                    new

                    {

                        CompanyId =

                            companyId.Value,

                        BuildingCategoryId =

                            buildingCategoryId.Value

                    });



            Floors = result.ToList();



            foreach (var item in Floors)

            {

                if (long.TryParse(

                    item.Value,

                    out var floorItemId) &&

                    Assignment.FloorItemId ==

                        floorItemId)

                {

                    item.Selected = true;

                }

            }

        }



        /// <summary>
        /// Property names match the column names selected in OnGetAsync, which is how Dapper maps
        /// the row onto this type. The same type also receives the posted form.
        /// </summary>
        public class HostelAssignmentVM

        {

            public long StudentHostelId { get; set; }



            public long StudentId { get; set; }



            /// <summary>
            /// Nullable so an unselected building or floor binds as null instead of failing to
            /// bind.
            /// </summary>
            public long? BuildingCategoryId { get; set; }



            public long? FloorItemId { get; set; }



            public string RoomNo { get; set; }



            public string BedNo { get; set; }



            public decimal MonthlyFee { get; set; }



            public DateTime EffectiveFrom { get; set; }



            public DateTime? EffectiveTo { get; set; }



            public string Remarks { get; set; }



            /// <summary>
            /// Defaults to "ACTIVE"; the update also writes "ACTIVE" when a blank Status is posted.
            /// </summary>
            public string Status { get; set; } = "ACTIVE";

        }

    }

}
