/*
 * Edits one fee structure row belonging to the company stored in the session. GET checks the
 * session and the FEES_EDIT permission, fills the three dropdown lists, then reads the row by id
 * and company into the bound input model, or returns NotFound. POST repeats the checks and reloads
 * the lists, because they are not posted back. It then rejects a period missing from the list and
 * a period, class and category combination already used by another row. Finally it updates the row
 * and redirects to Index. Each database step opens its own SqlConnection from the "B2BDB"
 * connection string.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.ComponentModel.DataAnnotations;
using TalriVan.Services;

namespace TalriVan.Pages.Education.FeeStructures
{
    public class EditModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        public EditModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Filled from form fields on POST and replaced by the query result on GET. The POST
        /// handler takes no id, so FeeStructureId must come back with the form.
        /// </summary>
        [BindProperty]
        public FeeStructureInputModel FeeStructure { get; set; } = new();

        /// <summary>
        /// These hold ids as strings, because SelectListItem.Value is text. That is why the POST
        /// check compares against BusinessPeriodId.ToString().
        /// </summary>
        public List<SelectListItem> BusinessPeriods { get; set; } = new();
        public List<SelectListItem> Classes { get; set; } = new();
        public List<SelectListItem> Categories { get; set; } = new();

        public async Task<IActionResult> OnGetAsync(long id)
        {
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            if (!await _permissionService.HasPermission(
                HttpContext,
                "FEES_EDIT"))
            {
                return RedirectToPage("/AccessDenied");
            }

            await LoadDropdowns(companyId.Value);

            using var con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

            // Filtering on CompanyId as well as the id means an id owned by another company
            // returns no row. FeeCategoryId is aliased to CategoryId so Dapper can map it onto the
            // input model property.
            FeeStructure =
                await con.QueryFirstOrDefaultAsync<FeeStructureInputModel>(
@"

SELECT

FeeStructureId,
BusinessPeriodId,
ClassId,
FeeCategoryId AS CategoryId,
Amount,
DueDay,
LateFeeType,
LateFeeValue,
IsActive,
Remarks

FROM FeeStructures

WHERE FeeStructureId=@Id
AND CompanyId=@CompanyId",

new
{
    Id = id,
    CompanyId = companyId.Value
});

            // QueryFirstOrDefaultAsync gives null when no row matches the id and company.
            if (FeeStructure == null)
                return NotFound();

            return Page();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            // UserId is needed only to stamp UpdatedBy on the row.
            var userId =
                HttpContext.Session.GetInt32("UserId");

            if (companyId == null || userId == null)
                return RedirectToPage("/Login");

            if (!await _permissionService.HasPermission(
                HttpContext,
                "FEES_EDIT"))
            {
                return RedirectToPage("/AccessDenied");
            }

            // This must run before the period check, which reads BusinessPeriods, and before any
            // return Page(), so the redisplayed form has its options.
            await LoadDropdowns(companyId.Value);

            // A long is 0 when nothing is posted, and [Required] does not reject that. This check
            // does, unless a listed period has that id. For example, a posted 7 with active
            // academic periods "12" and "9" adds an error under the field's key.
            if (!BusinessPeriods.Any(p => p.Value == FeeStructure.BusinessPeriodId.ToString()))
                ModelState.AddModelError("FeeStructure.BusinessPeriodId", "Please select Academic Period.");

            if (!ModelState.IsValid)
                return Page();

            using var con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

            // Period, class and category together must be unique per company. Excluding the row's
            // own id lets an unchanged record save. Another row with the same three ids makes
            // exists 1 and stops the update.
            var exists =
                await con.ExecuteScalarAsync<int>(
@"

SELECT COUNT(*)

FROM FeeStructures

WHERE CompanyId=@CompanyId
AND BusinessPeriodId=@BusinessPeriodId
AND ClassId=@ClassId
AND FeeCategoryId=@CategoryId
AND FeeStructureId<>@FeeStructureId",

new
{
    CompanyId = companyId.Value,

    BusinessPeriodId =
        FeeStructure.BusinessPeriodId,

    ClassId =
        FeeStructure.ClassId,

    CategoryId =
        FeeStructure.CategoryId,

    FeeStructureId =
        FeeStructure.FeeStructureId
});

            if (exists > 0)
            {
                // The empty key makes this a model-level error, which appears in the validation
                // summary rather than next to a field.
                ModelState.AddModelError(
                    "",
                    "Fee Structure already exists.");

                return Page();
            }

            // UpdatedAt comes from the database clock. The WHERE clause repeats CompanyId, so a
            // posted FeeStructureId from another company matches no row.
            await con.ExecuteAsync(
@"

UPDATE FeeStructures

SET

BusinessPeriodId=@BusinessPeriodId,

ClassId=@ClassId,

FeeCategoryId=@CategoryId,

Amount=@Amount,

DueDay=@DueDay,

LateFeeType=@LateFeeType,

LateFeeValue=@LateFeeValue,

IsActive=@IsActive,

Remarks=@Remarks,

UpdatedBy=@UpdatedBy,

UpdatedAt=SYSDATETIME()

WHERE FeeStructureId=@FeeStructureId

AND CompanyId=@CompanyId",

new
{
    CompanyId = companyId.Value,

    FeeStructureId =
        FeeStructure.FeeStructureId,

    BusinessPeriodId =
        FeeStructure.BusinessPeriodId,

    ClassId =
        FeeStructure.ClassId,

    CategoryId =
        FeeStructure.CategoryId,

    Amount =
        FeeStructure.Amount,

    DueDay =
        FeeStructure.DueDay,

    LateFeeType =
        FeeStructure.LateFeeType,

    LateFeeValue =
        FeeStructure.LateFeeValue,

    FeeStructure.IsActive,

    FeeStructure.Remarks,

    UpdatedBy = userId.Value
});

            // TempData keeps the message across the redirect so Index can show it.
            TempData["Success"] =
                "Fee Structure updated successfully.";

            return RedirectToPage("Index");
        }

        /// <summary>
        /// Runs three queries on one connection. It loads active academic periods newest first,
        /// active classes by DisplayOrder then name, and active categories by name. Ids are cast to
        /// NVARCHAR to fit SelectListItem.Value.
        /// </summary>
        private async Task LoadDropdowns(
            long companyId)
        {
            using var con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

            var periods =
                await con.QueryAsync<SelectListItem>(
@"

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

            BusinessPeriods =
                periods.ToList();

            var classes =
                await con.QueryAsync<SelectListItem>(
@"

SELECT
CAST(ClassId AS NVARCHAR(20)) Value,
ClassName Text

FROM Classes

WHERE CompanyId=@CompanyId
AND Status='Active'

ORDER BY DisplayOrder,ClassName",

new
{
    CompanyId = companyId
});

            Classes =
                classes.ToList();

            var cats =
                await con.QueryAsync<SelectListItem>(
@"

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

            Categories =
                cats.ToList();
        }

        /// <summary>
        /// Property names match the SQL column aliases for Dapper and the form field names for
        /// model binding.
        /// </summary>
        public class FeeStructureInputModel
        {
            public long FeeStructureId { get; set; }

            [Required]
            [Display(Name="Academic Period")]
            public long BusinessPeriodId { get; set; }

            [Required]
            [Display(Name="Class")]
            public long ClassId { get; set; }

            [Required]
            [Display(Name="Category")]
            public long CategoryId { get; set; }

            [Required]
            public decimal Amount { get; set; }

            /// <summary>
            /// Range applies only when a day is given, so a null DueDay passes validation.
            /// </summary>
            [Range(1,31)]
            [Display(Name="Due Day")]
            public byte? DueDay { get; set; }

            [Display(Name="Late Fee Type")]
            public string? LateFeeType { get; set; }

            [Display(Name="Late Fee Value")]
            public decimal? LateFeeValue { get; set; }

            [Display(Name="Active")]
            public bool IsActive { get; set; }

            public string? Remarks { get; set; }
        }
    }
}
