/*
 * Runs a Razor Page that adds one fee structure row for the company stored in session. Both
 * handlers first require a CompanyId in session and the FEES_CREATE permission. GET prefills the
 * period from the query string, then loads the currency code and the three dropdown lists. POST
 * reloads the dropdowns and checks the chosen period against them. It then validates, rejects a
 * duplicate company/period/class/category combination, inserts the row and redirects to Index.
 * Each helper opens its own connection from the "B2BDB" connection string.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Dapper;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using TalriVan.Services;

namespace TalriVan.Pages.Education.FeeStructures
{
public class CreateModel : PageModel
{
    private readonly IConfiguration _config;
    private readonly PermissionService _permissionService;

    public CreateModel(IConfiguration config, PermissionService permissionService)
    {
        _config = config;
        _permissionService = permissionService;
    }

    /// <summary>
    /// Binds on GET as well as POST, so a link such as ?BusinessPeriodId=5 preselects that period
    /// and narrows the class list to it.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public long? BusinessPeriodId { get; set; }

    [BindProperty]
    public FeeStructureInputModel FeeStructure { get; set; } = new();

    public List<SelectListItem> BusinessPeriods { get; set; } = new();
    public List<SelectListItem> Classes { get; set; } = new();
    public List<SelectListItem> Categories { get; set; } = new();

    /// <summary>
    /// Set only by OnGetAsync; it stays empty on a form re-rendered by OnPostAsync.
    /// </summary>
    public string CurrencyCode { get; set; } = "";

    public async Task<IActionResult> OnGetAsync()
    {
        var companyId = HttpContext.Session.GetInt32("CompanyId");

        if (companyId == null)
        {
            return RedirectToPage("/Login");
        }

        bool canCreate = await _permissionService
               .HasPermission(HttpContext, "FEES_CREATE");

        if (!canCreate)
        {
            return RedirectToPage("/AccessDenied");
        }

        // This must run before LoadDropdowns, because the classes query filters on
        // FeeStructure.BusinessPeriodId. Without a period it stays 0, and only classes with period
        // 0 would be listed.
        if (BusinessPeriodId != null)
        {
            FeeStructure.BusinessPeriodId = BusinessPeriodId.Value;
        }

        await LoadCurrencyCode(companyId.Value);
        await LoadDropdowns(companyId.Value);

        if (FeeStructure.BusinessPeriodId == 0)
        {
            FeeStructure.IsActive = true;
        }

        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        var companyId = HttpContext.Session.GetInt32("CompanyId");
        var userId = HttpContext.Session.GetInt32("UserId");

        if (companyId == null || userId == null)
        {
            return RedirectToPage("/Login");
        }

        bool canCreate = await _permissionService
               .HasPermission(HttpContext, "FEES_CREATE");

        if (!canCreate)
        {
            return RedirectToPage("/AccessDenied");
        }

        // Loaded before any validation, so the period check below has data and every early return
        // of Page() still has dropdown options. Classes are filtered by the posted period.
        await LoadDropdowns(companyId.Value);

        // Compares against the string Values cast in SQL, so a posted 12 matches "12". Periods of
        // another company, non-Academic periods, inactive periods and an unset 0 all fail here.
        if (!BusinessPeriods.Any(p => p.Value == FeeStructure.BusinessPeriodId.ToString()))
            ModelState.AddModelError("FeeStructure.BusinessPeriodId", "Please select Academic Period.");

        if (!ModelState.IsValid)
        {
            return Page();
        }

        // Only the exact string "PERCENT" gets this cap: 99.5 passes and 100 fails. A null
        // LateFeeValue makes the comparison false, so it passes. Other types are limited only by
        // the Range attribute.
        if (FeeStructure.LateFeeType == "PERCENT")
        {
            if (FeeStructure.LateFeeValue >= 100)
            {
                ModelState.AddModelError(
                    "FeeStructure.LateFeeValue",
                    "Percentage must be below 100."
                );

                return Page();
            }
        }

        using var con = new SqlConnection(
            _config.GetConnectionString("B2BDB"));

        // Counts rows that already have the same company, period, class and category. Any count
        // above zero stops the insert with a form-level error.
        var duplicate = await con.ExecuteScalarAsync<int>(
            @"
SELECT COUNT(*)
FROM FeeStructures
WHERE CompanyId=@CompanyId
AND BusinessPeriodId=@BusinessPeriodId
AND ClassId=@ClassId
AND FeeCategoryId=@CategoryId",
            new
            {
                CompanyId = companyId,
                FeeStructure.BusinessPeriodId,
                FeeStructure.ClassId,
                CategoryId = FeeStructure.CategoryId
            });

        if (duplicate > 0)
        {
            ModelState.AddModelError("", "Fee Structure already exists.");
            return Page();
        }

        // The posted CategoryId goes into the FeeCategoryId column, and CreatedAt comes from the
        // database server clock via SYSDATETIME().
        await con.ExecuteAsync(
            @"

INSERT INTO FeeStructures
(
    CompanyId,
    BusinessPeriodId,
    ClassId,
    FeeCategoryId,
    Amount,
    DueDay,
    LateFeeType,
    LateFeeValue,
    IsActive,
    Remarks,
    CreatedBy,
    CreatedAt
)

VALUES
(
    @CompanyId,
    @BusinessPeriodId,
    @ClassId,
    @FeeCategoryId,
    @Amount,
    @DueDay,
    @LateFeeType,
    @LateFeeValue,
    @IsActive,
    @Remarks,
    @CreatedBy,
    SYSDATETIME()
)",
            new
            {
                CompanyId = companyId,
                FeeStructure.BusinessPeriodId,
                FeeStructure.ClassId,
                FeeCategoryId = FeeStructure.CategoryId,
                FeeStructure.Amount,
                FeeStructure.DueDay,
                FeeStructure.LateFeeType,
                FeeStructure.LateFeeValue,
                FeeStructure.IsActive,
                FeeStructure.Remarks,
                CreatedBy = userId
            });

        // TempData outlives the redirect, so Index can show the message once.
        TempData["Success"] =
            "Fee Structure created successfully.";

        return RedirectToPage("Index");
    }

    /// <summary>
    /// Uses TOP 1 without ORDER BY, so if several active currencies share the company's country,
    /// any one of them may be returned. No match yields "".
    /// </summary>
    private async Task LoadCurrencyCode(long companyId)
    {
        using var con = new SqlConnection(
            _config.GetConnectionString("B2BDB"));

        var currency = await con.ExecuteScalarAsync<string>(@"
SELECT TOP 1 c.CurrencyCode
FROM Companies comp
JOIN Currencies c
    ON comp.Country = c.CountryCode
WHERE comp.CompanyId = @CompanyId
AND c.IsActive = 1",
        new { CompanyId = companyId });

        CurrencyCode = currency ?? "";
    }

    private async Task LoadDropdowns(long companyId)
    {
        using var con = new SqlConnection(
            _config.GetConnectionString("B2BDB"));

        // Ids are cast to NVARCHAR so that SelectListItem.Value holds text that OnPostAsync can
        // compare with ToString().
        var periods = await con.QueryAsync<SelectListItem>(
            @"

SELECT
CAST(BusinessPeriodId AS NVARCHAR(20)) Value,
PeriodName Text

FROM BusinessPeriods

WHERE CompanyId=@CompanyId
AND PeriodType='Academic'
AND Status='Active'

ORDER BY StartDate DESC",
            new { CompanyId = companyId });

        BusinessPeriods = periods.ToList();

        // Reads FeeStructure.BusinessPeriodId, so callers must set the period before calling this
        // method.
        var classes = await con.QueryAsync<SelectListItem>(
            @"

SELECT
CAST(ClassId AS NVARCHAR(20)) Value,
ClassName Text

FROM Classes

WHERE CompanyId=@CompanyId
AND BusinessPeriodId=@BusinessPeriodId
AND Status='Active'

ORDER BY DisplayOrder,ClassName",
            new
            {
                CompanyId = companyId,
                BusinessPeriodId = FeeStructure.BusinessPeriodId
            });

        Classes = classes.ToList();
        var categories = await con.QueryAsync<SelectListItem>(
        @"

SELECT
CAST(CategoryId AS NVARCHAR(20)) AS Value,
CategoryName AS Text

FROM Categories

WHERE CompanyId = @CompanyId
AND IsActive = 1

ORDER BY CategoryName",
        new { CompanyId = companyId });

        Categories = categories.ToList();
    }

    public class FeeStructureInputModel
    {
        /// <summary>
        /// As a non-nullable long, a missing value binds as 0. The period membership check in
        /// OnPostAsync rejects it unless 0 is a listed period.
        /// </summary>
        [Required]
        [Display(Name = "Academic Period")]
        public long BusinessPeriodId { get; set; }

        [Required]
        [Display(Name = "Class")]
        public long ClassId { get; set; }

        [Display(Name = "Category")]
        public long CategoryId { get; set; }

        [Range(0, 999999.99)]
        public decimal Amount { get; set; }

        /// <summary>
        /// The property is a byte, so input above 255 fails binding before the 1–365 range is
        /// checked.
        /// </summary>
        [Display(Name = "Due Day")]
        [Range(1, 365)]
        public byte? DueDay { get; set; }

        /// <summary>
        /// Free text; case matters for the "PERCENT" check in OnPostAsync.
        /// </summary>
        [Display(Name = "Late Fee Type")]
        public string LateFeeType { get; set; }

        [Display(Name = "Late Fee Value")]
        [Range(0, 99999.99)]
        public decimal? LateFeeValue { get; set; }

        [StringLength(100, ErrorMessage = "Remarks cannot exceed 100 characters.")]
        public string Remarks { get; set; }

        [Display(Name = "Active")]
        public bool IsActive { get; set; } = true;
    }
}
}
