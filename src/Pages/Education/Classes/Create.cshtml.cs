/*
 * Creates a class record for the company held in the session. Both handlers first check the
 * CLASSES_MANAGE permission and fill the business-period dropdown from the company's Active
 * periods. On post, that same list is also the set of periods a submission may name. The post then
 * checks the session, validates the fields and rejects a name already used in the same company and
 * period. It then draws a new code from a database sequence, inserts the row and redirects to
 * Index with a success message.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Education.Classes
{
    public class CreateModel : PageModel
    {
        private readonly IConfiguration _configuration;
        private readonly PermissionService _permissionService;

        public CreateModel(
            IConfiguration configuration,
            PermissionService permissionService)
        {
            _configuration = configuration;
            _permissionService = permissionService;
        }

        [BindProperty]
        public string? ClassCode { get; set; }

        [BindProperty]
        public long? BusinessPeriodId { get; set; }

        [BindProperty]
        public string ClassName { get; set; } = string.Empty;

        [BindProperty]
        public string? ShortName { get; set; }

        [BindProperty]
        public int DisplayOrder { get; set; } = 1;

        [BindProperty]
        public string Status { get; set; } = "Active";

        [BindProperty]
        public string? Remarks { get; set; }

        /// <summary>
        /// Options for the period dropdown, with Value holding the period id as text. It is not
        /// bound from the form, so LoadBusinessPeriods rebuilds it on every request.
        /// </summary>
        public List<SelectListItem> BusinessPeriods { get; set; }
            = new();

        public async Task<IActionResult> OnGetAsync()
        {
            bool allowed =
                await _permissionService.HasPermission(
                    HttpContext,
                    "CLASSES_MANAGE");

            if (!allowed)
                return RedirectToPage("/AccessDenied");

            await LoadBusinessPeriods();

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

            // Loaded before any validation for two reasons: a redisplayed page still has its
            // dropdown, and the period check below can compare the posted id against this list.
            await LoadBusinessPeriods();

            var companyId = HttpContext.Session.GetInt32("CompanyId");
            var userId = HttpContext.Session.GetInt32("UserId");

            // A missing CompanyId or UserId in the session sends the user to log in before
            // anything is validated or written.
            if (companyId == null || userId == null)
                return RedirectToPage("/Login");

            if (BusinessPeriodId == null || BusinessPeriodId <= 0)
            {
                ModelState.AddModelError(
                    "BusinessPeriodId",
                    "Please select Business Period.");
            }
            else if (!BusinessPeriods.Any(p => p.Value == BusinessPeriodId.ToString()))
            {
                // The posted id must match an entry in the loaded list, so a period of another
                // company or one that is not Active is refused. The comparison is on text, e.g. id
                // 7 matches Value "7".
                ModelState.AddModelError(
                    "BusinessPeriodId",
                    "Please select Business Period.");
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

            // Remarks may be left empty; only text over 100 characters is refused.
            if (!string.IsNullOrEmpty(Remarks) && Remarks.Length > 100)
            {
                ModelState.AddModelError(
                    "Remarks",
                    "Remarks cannot exceed 100 characters.");
            }

            // All errors are gathered before this one check, so the user sees every failed field
            // at once.
            if (!ModelState.IsValid)
                return Page();

            using var con =
                new SqlConnection(
                    _configuration
                    .GetConnectionString("B2BDB"));

            // Duplicate rule: a class name may appear once per company and business period, and
            // the same name under another period is allowed. Any match shows a form-level error
            // and nothing is inserted.
            var exists =
                await con.ExecuteScalarAsync<int>(
                @"SELECT COUNT(*)
              FROM Classes
              WHERE CompanyId=@CompanyId
              AND BusinessPeriodId=@BusinessPeriodId
              AND ClassName=@ClassName",
                new
                {
                    CompanyId = companyId,
                    BusinessPeriodId,
                    ClassName
                });

            if (exists > 0)
            {
                ModelState.AddModelError("", "Class already exists.");
                return Page();
            }

            // Takes the next value of the Seq_ClassCode sequence, left-pads it to eight digits and
            // prefixes CLS-. For example, 42 becomes '00000042' and the code 'CLS-00000042'. The
            // posted ClassCode is overwritten here, so only the generated code is stored.
            string generatedClassCode =
                await con.ExecuteScalarAsync<string>(
                @"SELECT 'CLS-' +
              RIGHT('00000000' +
              CAST(NEXT VALUE FOR Seq_ClassCode AS VARCHAR(8)),8)");

            ClassCode = generatedClassCode;

            // CreatedAt is set by the database clock in UTC, and CreatedBy is the session user id
            // read above.
            await con.ExecuteAsync(
            @"
INSERT INTO Classes
(
    CompanyId,
    ClassCode,
    BusinessPeriodId,
    ClassName,
    ShortName,
    DisplayOrder,
    Status,
    Remarks,
    CreatedBy,
    CreatedAt
)
VALUES
(
    @CompanyId,
    @ClassCode,
    @BusinessPeriodId,
    @ClassName,
    @ShortName,
    @DisplayOrder,
    @Status,
    @Remarks,
    @CreatedBy,
    SYSUTCDATETIME()
)",
                new
                {
                    CompanyId = companyId,
                    ClassCode,
                    BusinessPeriodId,
                    ClassName,
                    ShortName,
                    DisplayOrder,
                    Status,
                    Remarks,
                    CreatedBy = userId
                });

            // TempData keeps the message across the redirect so the Index page can show it.
            TempData["Success"] =
                "Class created successfully.";

            return RedirectToPage("Index");
        }

        /// <summary>
        /// Reads the session company's Active periods, newest StartDate first. The id is cast to
        /// text so each row maps straight onto SelectListItem Value and Text.
        /// </summary>
        private async Task LoadBusinessPeriods()
        {
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            using var con =
                new SqlConnection(
                    _configuration
                    .GetConnectionString("B2BDB"));

            var data =
                await con.QueryAsync<SelectListItem>(
                @"SELECT
                CAST(BusinessPeriodId AS VARCHAR) Value,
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
