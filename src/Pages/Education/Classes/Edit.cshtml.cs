/*
 * Loads and updates one class of the session company. The get handler reads the class by id and
 * company, returning NotFound when no row matches, and copies its columns into the bound
 * properties for the form. The post handler checks permission and session and validates the
 * period, name, short name and remarks. It refuses a name that another class already uses in the
 * same company and period, then updates the row. Both handlers require CLASSES_MANAGE and reload
 * the period dropdown first, so a redisplayed form has its options.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Education.Classes
{
    public class EditModel : PageModel
    {
        private readonly IConfiguration _configuration;
        private readonly PermissionService _permissionService;

        public EditModel(
            IConfiguration configuration,
            PermissionService permissionService)
        {
            _configuration = configuration;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Carried through the form as a bound field. The post uses it both to exclude the class
        /// itself from the duplicate check and to pick the row to update.
        /// </summary>
        [BindProperty]
        public long ClassId { get; set; }

        /// <summary>
        /// Shown on the form but never written back: the update statement leaves ClassCode as it
        /// is.
        /// </summary>
        [BindProperty]
        public string ClassCode { get; set; } = "";

        [BindProperty]
        public long? BusinessPeriodId { get; set; }

        [BindProperty]
        public string ClassName { get; set; } = "";

        [BindProperty]
        public string? ShortName { get; set; }

        [BindProperty]
        public int DisplayOrder { get; set; }

        [BindProperty]
        public string Status { get; set; } = "Active";

        [BindProperty]
        public string? Remarks { get; set; }

        public List<SelectListItem> BusinessPeriods { get; set; }
            = new();

        public async Task<IActionResult> OnGetAsync(long id)
        {
            bool allowed =
                await _permissionService.HasPermission(
                    HttpContext,
                    "CLASSES_MANAGE");

            if (!allowed)
                return RedirectToPage("/AccessDenied");

            // Loaded before the class is read so the dropdown is filled whether the page is shown
            // or not.
            await LoadBusinessPeriods();

            int? companyId =
                HttpContext.Session.GetInt32("CompanyId");

            using var con =
                new SqlConnection(
                    _configuration
                    .GetConnectionString("B2BDB"));

            // Filtering on CompanyId as well as ClassId means an id belonging to another company
            // finds no row and yields NotFound. Columns map onto ClassEditVM by name.
            var data =
                await con.QueryFirstOrDefaultAsync<ClassEditVM>(
                @"SELECT
                    ClassId,
                    ClassCode,
                    BusinessPeriodId,
                    ClassName,
                    ShortName,
                    DisplayOrder,
                    Status,
                    Remarks
                  FROM Classes
                  WHERE ClassId=@ClassId
                  AND CompanyId=@CompanyId",
                new
                {
                    ClassId = id,
                    CompanyId = companyId
                });

            if (data == null)
                return NotFound();

            // Copying into the bound properties is what pre-fills the form fields.
            ClassId = data.ClassId;
            ClassCode = data.ClassCode;
            BusinessPeriodId = data.BusinessPeriodId;
            ClassName = data.ClassName;
            ShortName = data.ShortName;
            DisplayOrder = data.DisplayOrder;
            Status = data.Status;
            Remarks = data.Remarks;

            return Page();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            bool allowed =
                await _permissionService.HasPermission(
                    HttpContext,
                    "CLASSES_MANAGE");

            if (!allowed)
                return RedirectToPage("/AccessDenied");

            await LoadBusinessPeriods();

            var companyId = HttpContext.Session.GetInt32("CompanyId");
            var userId = HttpContext.Session.GetInt32("UserId");

            // A missing CompanyId or UserId in the session sends the user to log in before
            // validation starts.
            if (companyId == null || userId == null)
                return RedirectToPage("/Login");

            if (BusinessPeriodId == null || BusinessPeriodId <= 0)
            {
                ModelState.AddModelError(
                    "BusinessPeriodId",
                    "Please select Business Period.");
            }
            else
            {
                // Ownership check on its own connection, counting periods with this id in the
                // session company. Unlike the dropdown list, it does not filter on Status, so a
                // period of the company that is no longer Active still passes. A period of another
                // company or an id that does not exist gives 0 and adds an error.
                using var periodCon =
                    new SqlConnection(
                        _configuration
                        .GetConnectionString("B2BDB"));

                var periodOwned =
                    await periodCon.ExecuteScalarAsync<int>(
                    @"SELECT COUNT(*)
                      FROM BusinessPeriods
                      WHERE BusinessPeriodId=@BusinessPeriodId
                      AND CompanyId=@CompanyId",
                    new
                    {
                        BusinessPeriodId,
                        CompanyId = companyId
                    });

                if (periodOwned == 0)
                {
                    ModelState.AddModelError(
                        "BusinessPeriodId",
                        "Please select Business Period.");
                }
            }

            if (string.IsNullOrWhiteSpace(ClassName))
            {
                ModelState.AddModelError(
                    "ClassName",
                    "Class Name is required.");
            }
            else if (ClassName.Length > 50)
            {
                ModelState.AddModelError(
                    "ClassName",
                    "Class Name cannot exceed 50 characters.");
            }

            // ShortName may be empty; only text over 20 characters is refused.
            if (!string.IsNullOrEmpty(ShortName)
                && ShortName.Length > 20)
            {
                ModelState.AddModelError(
                    "ShortName",
                    "Short Name cannot exceed 20 characters.");
            }

            // Remarks may be empty; only text over 100 characters is refused.
            if (!string.IsNullOrEmpty(Remarks)
                && Remarks.Length > 100)
            {
                ModelState.AddModelError(
                    "Remarks",
                    "Remarks cannot exceed 100 characters.");
            }

            // All errors are gathered before this single check, so the user sees every failed
            // field at once.
            if (!ModelState.IsValid)
                return Page();

            using var con =
                new SqlConnection(
                    _configuration
                    .GetConnectionString("B2BDB"));

            // Same duplicate rule as on creation, one name per company and period. Here
            // ClassId<>@ClassId excludes the row being edited, so saving a class with its name
            // unchanged is not counted as a clash.
            var exists =
                await con.ExecuteScalarAsync<int>(
                @"SELECT COUNT(*)
                  FROM Classes
                  WHERE CompanyId=@CompanyId
                  AND BusinessPeriodId=@BusinessPeriodId
                  AND ClassName=@ClassName
                  AND ClassId<>@ClassId",
                new
                {
                    CompanyId = companyId,
                    BusinessPeriodId,
                    ClassName,
                    ClassId
                });

            if (exists > 0)
            {
                ModelState.AddModelError(
                    "",
                    "Class already exists.");

                return Page();
            }

            // UpdatedAt comes from the database clock in UTC and UpdatedBy from the session user.
            // The WHERE on CompanyId limits the update to rows of the session company, so a posted
            // ClassId from another company changes no row.
            await con.ExecuteAsync(
            @"UPDATE Classes
                  SET
                      BusinessPeriodId=@BusinessPeriodId,
                      ClassName=@ClassName,
                      ShortName=@ShortName,
                      DisplayOrder=@DisplayOrder,
                      Status=@Status,
                      Remarks=@Remarks,
                      UpdatedBy=@UpdatedBy,
                      UpdatedAt=SYSUTCDATETIME()
                  WHERE ClassId=@ClassId
                  AND CompanyId=@CompanyId",
                new
                {
                    CompanyId = companyId,
                    ClassId,
                    BusinessPeriodId,
                    ClassName,
                    ShortName,
                    DisplayOrder,
                    Status,
                    Remarks,
                    UpdatedBy = userId
                });

            // TempData carries the message across the redirect to Index.
            TempData["Success"] =
                "Class updated successfully.";

            return RedirectToPage("Index");
        }

        /// <summary>
        /// Same query as on the create page: Active periods of the session company, newest
        /// StartDate first, with the id cast to text for SelectListItem.Value.
        /// </summary>
        private async Task LoadBusinessPeriods()
        {
            int? companyId =
                HttpContext.Session.GetInt32("CompanyId");

            using var con =
                new SqlConnection(
                    _configuration
                    .GetConnectionString("B2BDB"));

            var data =
                await con.QueryAsync<SelectListItem>(
                @"SELECT
                    CAST(BusinessPeriodId AS varchar) Value,
                    PeriodName Text
                  FROM BusinessPeriods
                  WHERE CompanyId=@CompanyId
                  AND Status='Active'
                  ORDER BY StartDate DESC",
                new
                {
                    CompanyId = companyId
                });

            BusinessPeriods = data.ToList();
        }
    }
}
