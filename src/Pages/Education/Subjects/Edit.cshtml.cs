/*
 * Loads and saves one subject of the session's company, gated by the SUBJECTS_MANAGE permission on
 * both GET and POST. GET reads the row by id and company into Subject and returns 404 when no row
 * matches. POST binds the form into Subject and trims and validates it with the same limits as
 * creation. It rejects a name held by another subject of the company, then updates the row,
 * stamping UpdatedBy and the UTC time. SubjectCode is read for display but never written back.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
namespace TalriVan.Pages.Education.Subjects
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
        /// Bound as a whole, so form fields carry the Subject. prefix, which is why the error keys
        /// below include it.
        /// </summary>
        [BindProperty]
        public SubjectEditVM Subject { get; set; } = new();

        public class SubjectEditVM
        {
            public long SubjectId { get; set; }

            /// <summary>
            /// Filled on GET; the UPDATE leaves the stored code unchanged whatever is posted here.
            /// </summary>
            public string SubjectCode { get; set; } = "";

            public string SubjectName { get; set; } = "";

            public string? ShortName { get; set; }

            public bool IsOptional { get; set; }

            public int DisplayOrder { get; set; } = 1;

            public string Status { get; set; } = "Active";

            public string? Remarks { get; set; }
        }
        public async Task<IActionResult> OnGetAsync(long id)
        {
            var allowed =
                await _permissionService.HasPermission(
                    HttpContext,
                    "SUBJECTS_MANAGE");

            if (!allowed)
                return RedirectToPage("/AccessDenied");

            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            using SqlConnection con =
                new(_configuration.GetConnectionString("B2BDB"));

            // Filtering on CompanyId as well as id means an id belonging to another company reads
            // no row and ends in NotFound.
            Subject =
                await con.QueryFirstOrDefaultAsync<SubjectEditVM>(
                    @"SELECT
                        SubjectId,
                        SubjectCode,
                        SubjectName,
                        ShortName,
                        IsOptional,
                        DisplayOrder,
                        Status,
                        Remarks
                  FROM Subjects
                  WHERE SubjectId=@SubjectId
                    AND CompanyId=@CompanyId",
                    new
                    {
                        SubjectId = id,
                        CompanyId = companyId
                    });

            // QueryFirstOrDefaultAsync gives null when no row matches.
            if (Subject == null)
                return NotFound();

            return Page();
        }
        /// <summary>
        /// SubjectId comes from the posted form rather than a route parameter. The CompanyId filter
        /// in the queries below limits it to this company's rows.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()
{
    var allowed =
        await _permissionService.HasPermission(
            HttpContext,
            "SUBJECTS_MANAGE");

    if (!allowed)
        return RedirectToPage("/AccessDenied");

    var companyId =
        HttpContext.Session.GetInt32("CompanyId");

    var userId =
        HttpContext.Session.GetInt32("UserId");

    if (companyId == null || userId == null)
        return RedirectToPage("/Login");

    // =========================
    // SERVER VALIDATION
    // =========================

    Subject.SubjectName =
        Subject.SubjectName?.Trim() ?? "";

    // Blank optional text becomes null. The required name is trimmed to empty, so the check below
    // catches a space-only name.
    Subject.ShortName =
        string.IsNullOrWhiteSpace(Subject.ShortName)
        ? null
        : Subject.ShortName.Trim();

    Subject.Remarks =
        string.IsNullOrWhiteSpace(Subject.Remarks)
        ? null
        : Subject.Remarks.Trim();

    // Keys match bound names such as Subject.SubjectName, so each message appears beside its
    // field.
    if (string.IsNullOrWhiteSpace(Subject.SubjectName))
    {
        ModelState.AddModelError(
            "Subject.SubjectName",
            "Subject Name is required.");
    }
    else if (Subject.SubjectName.Length > 50)
    {
        ModelState.AddModelError(
            "Subject.SubjectName",
            "Subject Name cannot exceed 50 characters.");
    }

    if (!string.IsNullOrEmpty(Subject.ShortName)
        && Subject.ShortName.Length > 20)
    {
        ModelState.AddModelError(
            "Subject.ShortName",
            "Short Name cannot exceed 20 characters.");
    }

    if (!string.IsNullOrEmpty(Subject.Remarks)
        && Subject.Remarks.Length > 100)
    {
        ModelState.AddModelError(
            "Subject.Remarks",
            "Remarks cannot exceed 100 characters.");
    }

    if (!ModelState.IsValid)
        return Page();

    using SqlConnection con =
        new(_configuration.GetConnectionString("B2BDB"));

    // Excluding the subject's own id lets an unchanged name be saved. For example, saving subject
    // 7 under a name used only by subject 7 counts 0.
    int duplicateCount =
        await con.ExecuteScalarAsync<int>(
            @"SELECT COUNT(*)
              FROM Subjects
              WHERE CompanyId=@CompanyId
                AND SubjectName=@SubjectName
                AND SubjectId<>@SubjectId",
            new
            {
                CompanyId = companyId,
                Subject.SubjectName,
                Subject.SubjectId
            });

    if (duplicateCount > 0)
    {
        ModelState.AddModelError(
            "",
            "Subject already exists.");

        return Page();
    }

    // The CompanyId condition means an id from another company matches zero rows and nothing
    // changes.
    await con.ExecuteAsync(
    @"UPDATE Subjects
      SET
          SubjectName=@SubjectName,
          ShortName=@ShortName,
          IsOptional=@IsOptional,
          DisplayOrder=@DisplayOrder,
          Status=@Status,
          Remarks=@Remarks,
          UpdatedBy=@UpdatedBy,
          UpdatedAt=SYSUTCDATETIME()
      WHERE SubjectId=@SubjectId
        AND CompanyId=@CompanyId",
    new
    {
        CompanyId = companyId,
        Subject.SubjectId,
        Subject.SubjectName,
        Subject.ShortName,
        Subject.IsOptional,
        Subject.DisplayOrder,
        Subject.Status,
        Subject.Remarks,
        UpdatedBy = userId
    });

    // The message rides TempData through the redirect to Index.
    TempData["Success"] =
        "Subject updated successfully.";
    return RedirectToPage("Index");
        }
    }
}
