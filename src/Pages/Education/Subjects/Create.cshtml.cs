/*
 * Creates a subject for the company held in session, gated by the SUBJECTS_MANAGE permission. GET
 * only checks the permission and shows the form. POST repeats the check and requires CompanyId and
 * UserId in session. It then trims and validates the bound fields and rejects a name already used
 * in the same company. Finally it draws a code from a database sequence and inserts the row.
 * Validation failures redisplay the page with messages; success puts a message in TempData and
 * redirects to Index.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
namespace TalriVan.Pages.Education.Subjects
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
        public string SubjectName { get; set; } = "";

        [BindProperty]
        public string? ShortName { get; set; }

        [BindProperty]
        public bool IsOptional { get; set; }

        /// <summary>
        /// DisplayOrder and Status start at 1 and "Active", so the empty form shows these values;
        /// on POST the posted values replace them.
        /// </summary>
        [BindProperty]
        public int DisplayOrder { get; set; } = 1;

        [BindProperty]
        public string Status { get; set; } = "Active";

        [BindProperty]
        public string? Remarks { get; set; }

        public async Task<IActionResult> OnGetAsync()
        {
            var allowed =
                await _permissionService.HasPermission(
                    HttpContext,
                    "SUBJECTS_MANAGE");

            if (!allowed)
                return RedirectToPage("/AccessDenied");

            return Page();
        }
        /// <summary>
        /// The permission is checked again here because a POST can arrive without the GET having
        /// run.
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

    SubjectName =
        SubjectName?.Trim() ?? "";

    // The binder can supply null for an empty field, hence the null-safe trim of the name.
    // Optional ShortName and Remarks that are blank become null, so the database gets NULL rather
    // than an empty or space-only string.
    ShortName =
        string.IsNullOrWhiteSpace(ShortName)
        ? null
        : ShortName.Trim();

    Remarks =
        string.IsNullOrWhiteSpace(Remarks)
        ? null
        : Remarks.Trim();

    // Lengths are measured after trimming, so "  Math  " counts as 4 characters. The else keeps a
    // blank name from getting both messages.
    if (string.IsNullOrWhiteSpace(SubjectName))
    {
        ModelState.AddModelError(
            nameof(SubjectName),
            "Subject Name is required.");
    }
    else if (SubjectName.Length > 50)
    {
        ModelState.AddModelError(
            nameof(SubjectName),
            "Subject Name cannot exceed 50 characters.");
    }

    if (!string.IsNullOrEmpty(ShortName)
        && ShortName.Length > 20)
    {
        ModelState.AddModelError(
            nameof(ShortName),
            "Short Name cannot exceed 20 characters.");
    }

    if (!string.IsNullOrEmpty(Remarks)
        && Remarks.Length > 100)
    {
        ModelState.AddModelError(
            nameof(Remarks),
            "Remarks cannot exceed 100 characters.");
    }

    // All field errors are gathered first, so the user sees every problem at once before any
    // database call.
    if (!ModelState.IsValid)
        return Page();

    using SqlConnection con =
        new(_configuration.GetConnectionString("B2BDB"));

    // Duplicate Subject Name
    int existingCount =
        await con.ExecuteScalarAsync<int>(
            @"SELECT COUNT(*)
              FROM Subjects
              WHERE CompanyId=@CompanyId
                AND SubjectName=@SubjectName",
            new
            {
                CompanyId = companyId,
                SubjectName
            });

    // The empty key makes this a form-level error, shown in the validation summary rather than
    // beside a field.
    if (existingCount > 0)
    {
        ModelState.AddModelError(
            "",
            "Subject already exists.");

        return Page();
    }

    // Generate SubjectCode
    string subjectCode =
        await con.ExecuteScalarAsync<string>(
            @"SELECT 'SUB-' +
                  RIGHT('00000000' +
                  CAST(NEXT VALUE FOR Seq_SubjectCode AS VARCHAR(8)),8)");

    // The code is drawn only after the duplicate check passes, so a rejected name uses no sequence
    // value. The SQL left-pads the value to 8 digits, so 42 becomes SUB-00000042.
    await con.ExecuteAsync(
    @"
    INSERT INTO Subjects
    (
        CompanyId,
        SubjectCode,
        SubjectName,
        ShortName,
        IsOptional,
        DisplayOrder,
        Status,
        Remarks,
        CreatedBy,
        CreatedAt
    )
    VALUES
    (
        @CompanyId,
        @SubjectCode,
        @SubjectName,
        @ShortName,
        @IsOptional,
        @DisplayOrder,
        @Status,
        @Remarks,
        @CreatedBy,
        SYSUTCDATETIME()
    )",
    new
    {
        CompanyId = companyId,
        SubjectCode = subjectCode,
        SubjectName,
        ShortName,
        IsOptional,
        DisplayOrder,
        Status,
        Remarks,
        CreatedBy = userId
    });

    // TempData keeps the message across the redirect so Index can show it.
    TempData["Success"] =
        "Subject created successfully.";
    return RedirectToPage("Index");
}
    }
}
