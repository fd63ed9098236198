/*
 * Edits one class-subject assignment that belongs to the session company. GET checks
 * CLASSSUBJECTS_MANAGE, loads the dropdowns, reads the row by id and company into ClassSubjectVM,
 * and copies its values into the bound properties, returning 404 when no row matches. POST repeats
 * the permission check and the dropdown load, validates the selections, and runs a duplicate check
 * that skips the row itself. It then updates the row with the session user as UpdatedBy and
 * redirects to Index with a TempData message. The posted ClassSubjectId selects the row for both
 * the duplicate check and the UPDATE.
 */
using System.Security.Claims;
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Education.ClassSubjects;

public class EditModel : PageModel
{
    private readonly IConfiguration _configuration;
    private readonly PermissionService _permissionService;

    public EditModel(IConfiguration configuration,
        PermissionService permissionService)
    {
        _configuration = configuration;
        _permissionService = permissionService;
    }

    /// <summary>
    /// Identifies the row on POST; the duplicate query and the UPDATE both filter on it together
    /// with the session company.
    /// </summary>
    [BindProperty]
    public long ClassSubjectId { get; set; }

    [BindProperty]
    public long? BusinessPeriodId { get; set; }

    [BindProperty]
    public long? ClassId { get; set; }

    [BindProperty]
    public long? SubjectId { get; set; }

    /// <summary>
    /// No defaults here, unlike the create page: GET overwrites these from the stored row.
    /// </summary>
    [BindProperty]
    public bool IsMandatory { get; set; }

    [BindProperty]
    public int DisplayOrder { get; set; }

    [BindProperty]
    public string Status { get; set; } = "Active";

    /// <summary>
    /// Rebuilt by LoadDropdowns on each request because they are not posted back.
    /// </summary>
    public List<SelectListItem> BusinessPeriods { get; set; } = new();
    public List<SelectListItem> Classes { get; set; } = new();
    public List<SelectListItem> Subjects { get; set; } = new();

    /// <summary>
    /// id is bound from the request. Company is not checked for null here; with no company in
    /// session the query compares CompanyId to NULL, which matches no row, so the result is 404.
    /// </summary>
    public async Task<IActionResult> OnGetAsync(long id)
    {
        bool allowed =
            await _permissionService.HasPermission(
                HttpContext,
                "CLASSSUBJECTS_MANAGE");

        if (!allowed)
            return RedirectToPage("/AccessDenied");

        await LoadDropdowns();


        var companyId =
            HttpContext.Session.GetInt32("CompanyId");

        using var con = new SqlConnection(
            _configuration.GetConnectionString("B2BDB"));

        // Filtering on CompanyId as well as id means an id belonging to another company matches no
        // row and yields 404.
        var data = await con.QueryFirstOrDefaultAsync<ClassSubjectVM>(
            @"SELECT
                ClassSubjectId,
                BusinessPeriodId,
                ClassId,
                SubjectId,
                IsMandatory,
                DisplayOrder,
                Status
            FROM ClassSubjects
            WHERE ClassSubjectId=@ClassSubjectId
              AND CompanyId=@CompanyId",
            new
            {
                ClassSubjectId = id,
                CompanyId = companyId
            });

        if (data == null)
            return NotFound();

        // Copied into the bound properties so the form renders with the stored values.
        ClassSubjectId = data.ClassSubjectId;
        BusinessPeriodId = data.BusinessPeriodId;
        ClassId = data.ClassId;
        SubjectId = data.SubjectId;
        IsMandatory = data.IsMandatory;
        DisplayOrder = data.DisplayOrder;
        Status = data.Status;

        return Page();
    }
    public async Task<IActionResult> OnPostAsync()
    {
        bool allowed =
            await _permissionService.HasPermission(
                HttpContext,
                "CLASSSUBJECTS_MANAGE");

        if (!allowed)
            return RedirectToPage("/AccessDenied");

        // Loaded first because the period check reads BusinessPeriods and every Page() return
        // needs the lists.
        await LoadDropdowns();

        var companyId =
            HttpContext.Session.GetInt32("CompanyId");

        var userId =
            HttpContext.Session.GetInt32("UserId");

        if (companyId == null || userId == null)
            return RedirectToPage("/Login");

        // The period must be one of the loaded options. Those options are not filtered by Status
        // on this page, so a row whose period is no longer Active still passes. Class and subject
        // are only checked for presence.
        if (BusinessPeriodId == null)
            ModelState.AddModelError(
                "BusinessPeriodId",
                "Business Period is required.");
        else if (!BusinessPeriods.Any(p => p.Value == BusinessPeriodId.ToString()))
            ModelState.AddModelError(
                "BusinessPeriodId",
                "Business Period is required.");

        if (ClassId == null)
            ModelState.AddModelError(
                "ClassId",
                "Class is required.");

        if (SubjectId == null)
            ModelState.AddModelError(
                "SubjectId",
                "Subject is required.");

        // Stops before any database work when validation failed.
        if (!ModelState.IsValid)
            return Page();

        using var con = new SqlConnection(
            _configuration.GetConnectionString("B2BDB"));

        // The row being edited is excluded (ClassSubjectId<>@ClassSubjectId), so saving it
        // unchanged does not count as its own duplicate. As on create, only Active rows count, and
        // only when this row is saved Active, so an Inactive row can always be saved.
        int count =
            await con.ExecuteScalarAsync<int>(
                @"SELECT COUNT(*)
              FROM ClassSubjects
              WHERE CompanyId=@CompanyId
                AND @Status='Active'
                AND Status='Active'
                AND BusinessPeriodId=@BusinessPeriodId
                AND ClassId=@ClassId
                AND SubjectId=@SubjectId
                AND ClassSubjectId<>@ClassSubjectId",
                new
                {
                    CompanyId = companyId,
                    BusinessPeriodId,
                    ClassId,
                    SubjectId,
                    ClassSubjectId,
                    Status
                });

        // A match redisplays the form as posted, with the lists already loaded, plus a model-level
        // error.
        if (count > 0)
        {
            ModelState.AddModelError(
                "",
                "Subject already assigned to this class.");

            return Page();
        }

        // ClassSubjectId and CompanyId together restrict the update, so a posted id from another
        // company changes nothing. UpdatedAt comes from the database UTC clock, and CreatedBy and
        // CreatedAt keep their values.
        await con.ExecuteAsync(
            @"UPDATE ClassSubjects
              SET
                  BusinessPeriodId=@BusinessPeriodId,
                  ClassId=@ClassId,
                  SubjectId=@SubjectId,
                  IsMandatory=@IsMandatory,
                  DisplayOrder=@DisplayOrder,
                  Status=@Status,
                  UpdatedBy=@UpdatedBy,
                  UpdatedAt=SYSUTCDATETIME()
              WHERE ClassSubjectId=@ClassSubjectId
                AND CompanyId=@CompanyId",
            new
            {
                CompanyId = companyId,
                ClassSubjectId,
                BusinessPeriodId,
                ClassId,
                SubjectId,
                IsMandatory,
                DisplayOrder,
                Status,
                UpdatedBy = userId
            });

        // Kept in TempData so it survives the redirect to Index.
        TempData["Success"] =
            "Class Subject updated successfully.";

        return RedirectToPage("Index");
    }


    /// <summary>
    /// Differs from the create page's lists: periods are not filtered by Status and are ordered by
    /// name, and each option's text is the name alone without its code. Classes and subjects are
    /// still limited to Active rows, so a row whose current class or subject is Inactive has no
    /// matching option in its list.
    /// </summary>
    private async Task LoadDropdowns()
    {
        var companyId =
            HttpContext.Session.GetInt32("CompanyId");

        using var con = new SqlConnection(
            _configuration.GetConnectionString("B2BDB"));


        var businessPeriods =
            await con.QueryAsync<SelectListItem>(@"SELECT
    CAST(BusinessPeriodId AS varchar) Value,
    PeriodName Text
FROM BusinessPeriods
WHERE CompanyId=@CompanyId
ORDER BY PeriodName",
            new { CompanyId = companyId });

        BusinessPeriods =
            businessPeriods.ToList();


        var classes =
            await con.QueryAsync<SelectListItem>(@"SELECT
                CAST(ClassId AS varchar) Value,
                ClassName Text
              FROM Classes
              WHERE CompanyId=@CompanyId
                AND Status='Active'
              ORDER BY DisplayOrder,ClassName",
            new { CompanyId = companyId });

        Classes = classes.ToList();


        var subjects =
            await con.QueryAsync<SelectListItem>(@"SELECT
                CAST(SubjectId AS varchar) Value,
                SubjectName Text
              FROM Subjects
              WHERE CompanyId=@CompanyId
                AND Status='Active'
              ORDER BY DisplayOrder,SubjectName",
            new { CompanyId = companyId });

        Subjects = subjects.ToList();
    }
    /// <summary>
    /// Receives the row read on GET; Dapper maps the selected columns onto these properties by
    /// name. Because it is nested in EditModel, it is a different type from the listing model of
    /// the same name in IndexModel.
    /// </summary>
    public class ClassSubjectVM
    {
        public long ClassSubjectId { get; set; }
        public long? BusinessPeriodId { get; set; }
        public long? ClassId { get; set; }
        public long? SubjectId { get; set; }
        public bool IsMandatory { get; set; }
        public int DisplayOrder { get; set; }
        public string Status { get; set; } = "";
    }
}
