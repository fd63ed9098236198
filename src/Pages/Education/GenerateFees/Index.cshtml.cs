/*
 * Razor page model for generating student fees. A user with the FEES_GENERATE permission picks an
 * academic period and a class, plus an optional section and fee category, and the selection is
 * handed to GenerateStudentFeeService. The GET handler checks the session and the permission, then
 * fills the dropdowns through Dapper. Two extra GET handlers return classes and sections as JSON
 * so the lists can be refreshed without a full reload. The POST handler repeats the checks,
 * reloads the dropdowns, and validates the required fields. It then counts matching students and
 * fee structures as a preview, and calls the service only when both counts are nonzero.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Education.GenerateFees
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;
        private readonly GenerateStudentFeeService _generateService;

        /// <summary>
        /// Each item's Value is the database id cast to text and its Text is the display name;
        /// LoadDropdowns fills all four lists.
        /// </summary>
        public List<SelectListItem> BusinessPeriods { get; set; } = new();
        public List<SelectListItem> Classes { get; set; } = new();
        public List<SelectListItem> Sections { get; set; } = new();
        public List<SelectListItem> FeeCategories { get; set; } = new();

        /// <summary>
        /// SupportsGet lets the four selection ids bind from the query string on GET as well as
        /// from the form on POST, so LoadDropdowns can filter classes and sections by them.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long? BusinessPeriodId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? ClassId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? SectionId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? FeeCategoryId { get; set; }

        /// <summary>
        /// Bound only on POST and passed unchanged to the service; "MissingOnly" is used when the
        /// form sends nothing.
        /// </summary>
        [BindProperty]
        public string GenerateMode { get; set; } = "MissingOnly";

        /// <summary>
        /// Preview figures shown on the page; InvoiceCount is StudentCount multiplied by
        /// FeeStructureCount.
        /// </summary>
        public int StudentCount { get; set; }
        public int FeeStructureCount { get; set; }
        public int InvoiceCount { get; set; }

        public IndexModel(
            IConfiguration config,
            PermissionService permissionService,
            GenerateStudentFeeService generateService)
        {
            _config = config;
            _permissionService = permissionService;
            _generateService = generateService;
        }

        // ===============================================================
        // GET PAGE
        // ===============================================================
        public async Task<IActionResult> OnGetAsync()
        {
            // A missing CompanyId in session is treated as not logged in.
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            var canGenerate = await _permissionService.HasPermission(
                HttpContext,
                "FEES_GENERATE");

            if (!canGenerate)
                return RedirectToPage("/AccessDenied");

            // The session value is an int and widens to the long parameter here.
            await LoadDropdowns(companyId.Value);

            return Page();
        }

        // ===============================================================
        // LOAD DROPDOWNS
        // ===============================================================
        private async Task LoadDropdowns(long companyId)
        {
            // Each handler opens its own connection, and Dapper opens and closes it around each
            // query.
            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            // Only active academic periods are listed, with the most recent StartDate first.
            var periods = await con.QueryAsync<SelectListItem>(@"

SELECT
CAST(BusinessPeriodId AS NVARCHAR(20)) Value,
PeriodName Text

FROM BusinessPeriods

WHERE CompanyId=@CompanyId
AND PeriodType='Academic'
AND Status='Active'

ORDER BY StartDate DESC",

new
{
    CompanyId = companyId
});

            BusinessPeriods = periods.ToList();

            // When BusinessPeriodId is null, the parameter is sent as NULL, and "= NULL" matches
            // no rows, so the class list stays empty until a period is chosen; the section query
            // below behaves the same for ClassId.
            var classes = await con.QueryAsync<SelectListItem>(@"

SELECT
CAST(ClassId AS NVARCHAR(20)) Value,
ClassName Text

FROM Classes

WHERE CompanyId=@CompanyId
AND BusinessPeriodId=@BusinessPeriodId
AND Status='Active'

ORDER BY DisplayOrder,
ClassName",

new
{
    CompanyId = companyId,
    BusinessPeriodId
});

            Classes = classes.ToList();

            var sections = await con.QueryAsync<SelectListItem>(@"

SELECT
CAST(SectionId AS NVARCHAR(20)) Value,
SectionName Text

FROM Sections

WHERE CompanyId=@CompanyId
AND BusinessPeriodId=@BusinessPeriodId
AND ClassId=@ClassId
AND Status='Active'

ORDER BY DisplayOrder,
SectionName",

new
{
    CompanyId = companyId,
    BusinessPeriodId,
    ClassId
});

            Sections = sections.ToList();

            // Fee categories are filtered by company only, not by period or class.
            var categories = await con.QueryAsync<SelectListItem>(@"

SELECT
CAST(CategoryId AS NVARCHAR(20)) Value,
CategoryName Text

FROM Categories

WHERE CompanyId=@CompanyId
AND IsActive=1

ORDER BY CategoryName",

new
{
    CompanyId = companyId
});

            FeeCategories = categories.ToList();
        }

        // ===============================================================
        // LOAD CLASSES HANDLER
        // ===============================================================
        public async Task<IActionResult> OnGetClassesAsync(long businessPeriodId)
        {
            // Unlike OnGetAsync, this returns a JSON object instead of a redirect, so the caller
            // gets an object rather than the usual array; no permission check is made here.
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return new JsonResult(new { success = false });

            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            // A missing businessPeriodId query value binds as 0 for this non-nullable long.
            var classes = await con.QueryAsync<SelectListItem>(@"
SELECT
    CAST(ClassId AS NVARCHAR(20)) AS Value,
    ClassName AS Text
FROM Classes
WHERE CompanyId = @CompanyId
AND BusinessPeriodId = @BusinessPeriodId
AND Status = 'Active'
ORDER BY DisplayOrder, ClassName",

            new
            {
                CompanyId = companyId.Value,
                BusinessPeriodId = businessPeriodId
            });

            return new JsonResult(classes);
        }

        // ===============================================================
        // LOAD SECTIONS HANDLER
        // ===============================================================
        public async Task<IActionResult> OnGetSectionsAsync(
            long businessPeriodId,
            long classId)
        {
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return new JsonResult(new { success = false });

            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            var sections = await con.QueryAsync<SelectListItem>(@"
SELECT
    CAST(SectionId AS NVARCHAR(20)) AS Value,
    SectionName AS Text
FROM Sections
WHERE CompanyId = @CompanyId
AND BusinessPeriodId = @BusinessPeriodId
AND ClassId = @ClassId
AND Status = 'Active'
ORDER BY DisplayOrder, SectionName",

            new
            {
                CompanyId = companyId.Value,
                BusinessPeriodId = businessPeriodId,
                ClassId = classId
            });

            return new JsonResult(sections);
        }

        // ===============================================================
        // GENERATE FEES
        // ===============================================================
        public async Task<IActionResult> OnPostAsync()
        {
            var companyId = HttpContext.Session.GetInt32("CompanyId");
            // UserId is also required because it is passed to the service.
            var userId = HttpContext.Session.GetInt32("UserId");

            if (companyId == null || userId == null)
                return RedirectToPage("/Login");

            var canGenerate = await _permissionService.HasPermission(
                HttpContext,
                "FEES_GENERATE");

            if (!canGenerate)
                return RedirectToPage("/AccessDenied");

            // Dropdowns are loaded before validation so that every later return of Page() shows
            // populated lists.
            await LoadDropdowns(companyId.Value);

            if (BusinessPeriodId == null)
                ModelState.AddModelError(
                   "BusinessPeriodId",
                   "Academic Period is required.");

            if (ClassId == null)
                ModelState.AddModelError(
                    "ClassId",
                    "Class is required.");

            if (!ModelState.IsValid)
                return Page();

            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            // A null SectionId makes the first OR branch true, so students from every section of
            // the class are counted; a set SectionId limits the count to that section.
            StudentCount = await con.ExecuteScalarAsync<int>(@"

SELECT COUNT(*)

FROM Students

WHERE CompanyId=@CompanyId
AND BusinessPeriodId=@BusinessPeriodId
AND ClassId=@ClassId
AND Status='Active'

AND
(
    @SectionId IS NULL
    OR SectionId=@SectionId
)",

new
{
    CompanyId = companyId.Value,
    BusinessPeriodId,
    ClassId,
    SectionId
});

            // FeeCategoryId works the same way: null counts active structures of every category
            // for the class.
            FeeStructureCount =
                await con.ExecuteScalarAsync<int>(@"

SELECT COUNT(*)

FROM FeeStructures

WHERE CompanyId=@CompanyId
AND BusinessPeriodId=@BusinessPeriodId
AND ClassId=@ClassId
AND IsActive = 1

AND
(
    @FeeCategoryId IS NULL
    OR FeeCategoryId=@FeeCategoryId
)",

        new
        {
            CompanyId = companyId.Value,
            BusinessPeriodId,
            ClassId,
            FeeCategoryId
        });

            // Computed before the zero checks so the preview still renders when the page is
            // returned early; for example, 30 students and 4 structures give 120.
            InvoiceCount =
                StudentCount *
                FeeStructureCount;

            // Students are checked first, so when both counts are zero only the student message is
            // set.
            if (StudentCount == 0)
            {
                TempData["Error"] = "No active students found.";
                return Page();
            }

            if (FeeStructureCount == 0)
            {
                TempData["Error"] = "No fee structures found.";
                return Page();
            }

            try
            {
                // BusinessPeriodId and ClassId are non-null here because validation returned
                // earlier otherwise; SectionId and FeeCategoryId may still be null.
                var result = await _generateService.GenerateAsync(
                    companyId.Value,
                    BusinessPeriodId.Value,
                    ClassId.Value,
                    SectionId,
                    FeeCategoryId,
                    GenerateMode,
                    userId.Value);

                StudentCount =
                    result.StudentCount;

                FeeStructureCount =
                    result.FeeStructureCount;

                InvoiceCount =
                    result.StudentCount *
                    result.FeeStructureCount;

                // The service's message travels through TempData because the redirect below starts
                // a new request.
                TempData["Success"] =
                    result.Message;

                // Redirecting to this page's GET handler means a browser refresh does not resend
                // the POST.
                return RedirectToPage();
            }
            catch (Exception ex)
            {
                // The exception text is shown as the error, and the page is redisplayed with the
                // dropdowns and preview counts already loaded.
                TempData["Error"] = ex.Message;
                return Page();
            }
        }
    }
}
