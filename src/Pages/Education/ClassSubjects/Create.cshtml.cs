/*
 * Handles the form that assigns a subject to a class within a business period for the company held
 * in session. Both handlers first check the CLASSSUBJECTS_MANAGE permission. GET fills the three
 * dropdowns and shows the form with its defaults. POST refills the same lists, validates the
 * selections, refuses a combination that already exists as an Active row, and inserts the new row.
 * On success it stores a message in TempData and redirects to Index; on any error it redisplays
 * the page with the lists already reloaded.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Education.ClassSubjects;

public class CreateModel : PageModel
{
    /// <summary>
    /// Source of the B2BDB connection string; every connection in this page is built from it and
    /// disposed when its method ends.
    /// </summary>
    private readonly IConfiguration _configuration;
    private readonly PermissionService _permissionService;

    public CreateModel(IConfiguration configuration, PermissionService permissionService)
    {
        _configuration = configuration;
        _permissionService = permissionService;
    }

    [BindProperty]
    public long? BusinessPeriodId { get; set; }

    [BindProperty]
    public long? ClassId { get; set; }

    [BindProperty]
    public long? SubjectId { get; set; }

    /// <summary>
    /// Defaults for a fresh form: mandatory, first in order and Active; on POST the submitted
    /// values replace them.
    /// </summary>
    [BindProperty]
    public bool IsMandatory { get; set; } = true;

    [BindProperty]
    public int DisplayOrder { get; set; } = 1;

    [BindProperty]
    public string Status { get; set; } = "Active";

    /// <summary>
    /// Filled by LoadDropdowns on each request and not bound, so the lists must be reloaded before
    /// Page() is returned after a POST.
    /// </summary>
    public List<SelectListItem> BusinessPeriods { get; set; } = new();

    public List<SelectListItem> Classes { get; set; } = new();

    public List<SelectListItem> Subjects { get; set; } = new();


    public async Task<IActionResult> OnGetAsync()
    {
        bool allowed = await _permissionService.HasPermission(HttpContext, "CLASSSUBJECTS_MANAGE");
        if (!allowed)
            return RedirectToPage("/AccessDenied");

        await LoadDropdowns();
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        bool allowed = await _permissionService.HasPermission(HttpContext, "CLASSSUBJECTS_MANAGE");
        if (!allowed)
            return RedirectToPage("/AccessDenied");

        // Lists are loaded before validation because the period check below reads BusinessPeriods,
        // and every early return of Page() needs them to render the dropdowns.
        await LoadDropdowns();

        // Company and user come from session, not from the form, and without both the user is sent
        // to log in; LoadDropdowns has already run with the same possibly null company, which
        // simply yields empty lists.
        int? companyId = HttpContext.Session.GetInt32("CompanyId");
        int? userId = HttpContext.Session.GetInt32("UserId");

        if (companyId == null || userId == null)
            return RedirectToPage("/Login");

        // The period id must match one of the loaded Active periods of this company; ToString
        // gives the same digits as the SQL CAST, e.g. 42 becomes "42". Class and subject are only
        // checked for presence.
        if (BusinessPeriodId == null)
            ModelState.AddModelError("BusinessPeriodId", "Please select Business Period.");
        else if (!BusinessPeriods.Any(p => p.Value == BusinessPeriodId.ToString()))
            ModelState.AddModelError("BusinessPeriodId", "Please select Business Period.");

        if (ClassId == null)
            ModelState.AddModelError("ClassId", "Please select Class.");

        if (SubjectId == null)
            ModelState.AddModelError("SubjectId", "Please select Subject.");

        if (!ModelState.IsValid)
            return Page();

        using SqlConnection con = new SqlConnection(
            _configuration.GetConnectionString("B2BDB"));

        // Counts Active rows that already link the same company, period, class and subject. The
        // Status being saved is not part of the filter, so an Inactive assignment is also refused
        // while an Active one exists, and an existing Inactive row never blocks.
        int duplicateCount = await con.ExecuteScalarAsync<int>(@"SELECT COUNT(*)
              FROM ClassSubjects
              WHERE CompanyId=@CompanyId
  AND Status='Active'
              AND BusinessPeriodId=@BusinessPeriodId
              AND ClassId=@ClassId
              AND SubjectId=@SubjectId",
            new
            {
                CompanyId = companyId,
                BusinessPeriodId,
                ClassId,
                SubjectId
            });

        if (duplicateCount > 0)
        {
            // An empty key makes this a model-level error, shown in the validation summary rather
            // than beside one field.
            ModelState.AddModelError(string.Empty,
                "The selected subject is already assigned to this class for the selected Business Period.");
            return Page();
        }

        // CreatedAt is taken from the database clock in UTC, and CreatedBy is the session user
        // rather than a form value.
        await con.ExecuteAsync(@"INSERT INTO ClassSubjects
            (
                CompanyId,
                BusinessPeriodId,
                ClassId,
                SubjectId,
                IsMandatory,
                DisplayOrder,
                Status,
                CreatedBy,
                CreatedAt
            )
            VALUES
            (
                @CompanyId,
                @BusinessPeriodId,
                @ClassId,
                @SubjectId,
                @IsMandatory,
                @DisplayOrder,
                @Status,
                @CreatedBy,
                SYSUTCDATETIME()
            )",
            new
            {
                CompanyId = companyId,
                BusinessPeriodId,
                ClassId,
                SubjectId,
                IsMandatory,
                DisplayOrder,
                Status,
                CreatedBy = userId
            });

        // TempData survives the redirect, so Index can show the message after the
        // post-redirect-get.
        TempData["Success"] =
            "Subject assigned to class successfully.";

        return RedirectToPage("Index");
    }

    /// <summary>
    /// Runs three queries on one connection, each limited to this company's Active rows, and maps
    /// the Value and Text columns onto SelectListItem by name. Values are ids cast to varchar, and
    /// texts join code and name with " - ". Periods are ordered with the newest StartDate first;
    /// classes and subjects are ordered by DisplayOrder, then name.
    /// </summary>
    private async Task LoadDropdowns()
    {
        int? companyId = HttpContext.Session.GetInt32("CompanyId");

        using SqlConnection con = new SqlConnection(
            _configuration.GetConnectionString("B2BDB"));


        var businessPeriods =
            await con.QueryAsync<SelectListItem>(@"SELECT
    CAST(BusinessPeriodId AS varchar) AS Value,
    PeriodCode + ' - ' + PeriodName AS Text
FROM BusinessPeriods
WHERE CompanyId=@CompanyId
    AND Status='Active'
ORDER BY StartDate DESC",
                new { CompanyId = companyId });

        BusinessPeriods = businessPeriods.ToList();


        var classes =
            await con.QueryAsync<SelectListItem>(@"SELECT
    CAST(ClassId AS varchar) AS Value,
    ClassCode + ' - ' + ClassName AS Text
FROM Classes
WHERE CompanyId=@CompanyId
    AND Status='Active'
ORDER BY DisplayOrder, ClassName",
                new { CompanyId = companyId });

        Classes = classes.ToList();


        var subjects =
            await con.QueryAsync<SelectListItem>(@"SELECT
    CAST(SubjectId AS varchar) AS Value,
    SubjectCode + ' - ' + SubjectName AS Text
FROM Subjects
WHERE CompanyId=@CompanyId
    AND Status='Active'
ORDER BY DisplayOrder, SubjectName",
                new { CompanyId = companyId });

        Subjects = subjects.ToList();
    }
}
