/*
 * Serves the page that edits one section of the company held in session. GET requires
 * SECTIONS_MANAGE, loads the section by id joined to its business period and class, and copies
 * each field into the bound properties for the view. POST validates and trims the editable fields
 * and reloads the stored row to confirm it belongs to the company. It then checks for a same-name
 * section under the stored period and class, and updates the name, order, capacity, status and
 * remarks. The period, class and code are not written by the update. The period and class names
 * are display-only, and LoadDisplayNames refills them whenever the page is redisplayed.
 */
using TalriVan.Services;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Education.Sections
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

        // ==========================================
        // BINDING
        // ==========================================
        [BindProperty]
        public long SectionId { get; set; }
        /// <summary>
        /// Bound so it makes the round trip through the form; the UPDATE does not write it.
        /// </summary>
        [BindProperty]
        public string SectionCode { get; set; } = "";
        /// <summary>
        /// Posted back, but POST takes the period and class from the stored row, so changing these
        /// values in the form has no effect.
        /// </summary>
        [BindProperty]
        public long? BusinessPeriodId { get; set; }
        /// <summary>
        /// Not bound, so a post leaves it empty; LoadDisplayNames fills it again before any
        /// redisplay.
        /// </summary>
        public string BusinessPeriodName { get; set; } = "";
        [BindProperty]
        public long? ClassId { get; set; }
        /// <summary>
        /// Display-only like BusinessPeriodName, and refilled the same way.
        /// </summary>
        public string ClassName { get; set; } = "";
        [BindProperty]
        public string SectionName { get; set; } = "";
        /// <summary>
        /// No default: GET copies the stored value and POST validates it against 1 to 999.
        /// </summary>
        [BindProperty]
        public int DisplayOrder { get; set; }
        [BindProperty]
        public int? Capacity { get; set; }
        [BindProperty]
        public string Status { get; set; } = "Active";
        [BindProperty]
        public string? Remarks { get; set; }

        // ==========================================
        // GET
        // ==========================================
        public async Task<IActionResult> OnGetAsync(long id)
        {
            // Both handlers check SECTIONS_MANAGE because the POST can be reached without the GET.
            var hasAccess =
                await _permissionService.HasPermission(
                    HttpContext,
                    "SECTIONS_MANAGE");

            if (!hasAccess)
            {
                return RedirectToPage("/AccessDenied");
            }

            int? companyId =
                HttpContext.Session.GetInt32("CompanyId");

            // Reading needs only CompanyId; POST also needs UserId to record UpdatedBy.
            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            using var con =
                new SqlConnection(
                    _configuration.GetConnectionString(
                        "B2BDB"));

            // The CompanyId filter makes an id from another company look missing. Because of the
            // inner joins, a section whose period or class row is not found also returns no row,
            // which leads to a 404.
            var section =
                await con.QueryFirstOrDefaultAsync<SectionEditVM>(
                    @"SELECT
                    S.SectionId,
                    S.SectionCode,

                    S.BusinessPeriodId,
                    BP.PeriodName AS BusinessPeriodName,

                    S.ClassId,
                    C.ClassName,

                    S.SectionName,
                    S.DisplayOrder,
                    S.Capacity,
                    S.Status,
                    S.Remarks

                  FROM Sections S

                  INNER JOIN BusinessPeriods BP
                      ON BP.BusinessPeriodId = S.BusinessPeriodId

                  INNER JOIN Classes C
                      ON C.ClassId = S.ClassId

                  WHERE S.SectionId = @SectionId
                    AND S.CompanyId = @CompanyId",
                    new
                    {
                        SectionId =id, 
                        CompanyId = companyId
                    });

            if (section == null)
            {
                return NotFound();
            }

            // Bind values
            SectionId = section.SectionId;
            // Values come from the loaded row rather than the route id, and the bound ones are
            // posted back by the form.
            SectionCode = section.SectionCode;

            BusinessPeriodId =
                section.BusinessPeriodId;

            BusinessPeriodName =
                section.BusinessPeriodName;

            ClassId =
                section.ClassId;

            ClassName =
                section.ClassName;

            SectionName =
                section.SectionName;

            DisplayOrder =
                section.DisplayOrder;

            Capacity =
                section.Capacity;

            Status =
                section.Status;

            Remarks =
                section.Remarks;


            return Page();
        }

        // ==========================================
        // POST
        // ==========================================
        public async Task<IActionResult> OnPostAsync()
        {
            var hasAccess =
                await _permissionService.HasPermission(
                    HttpContext,
                    "SECTIONS_MANAGE");

            if (!hasAccess)
            {
                return RedirectToPage("/AccessDenied");
            }

            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            // Recorded as UpdatedBy.
            var userId =
                HttpContext.Session.GetInt32("UserId");

            if (companyId == null || userId == null)
            {
                return RedirectToPage("/Login");
            }

            // ==========================================
            // VALIDATION
            // ==========================================
            if (string.IsNullOrWhiteSpace(SectionName))
            {
                // Only the editable fields are validated, since the period and class are read from
                // the stored row further down. As in Create, length is tested before trimming.
                ModelState.AddModelError(
                    "SectionName",
                    "Section Name is required.");
            }
            else if (SectionName.Length > 50)
            {
                ModelState.AddModelError(
                    "SectionName",
                    "Section Name cannot exceed 50 characters.");
            }

            // Null passes because the pattern is false for null, leaving Capacity empty.
            if (Capacity is < 0 or > 99)
            {
                ModelState.AddModelError(
                    "Capacity",
                    "Capacity must be between 0 and 99.");
            }

            if (DisplayOrder < 1 || DisplayOrder > 999)
            {
                ModelState.AddModelError(
                    "DisplayOrder",
                    "Display Order must be between 1 and 999.");
            }

            // ==========================================
            // NORMALIZE FIELDS
            // ==========================================
            SectionName =
                (SectionName ?? "").Trim();

            // Blank remarks are stored as NULL; other remarks are trimmed before the 100-character
            // limit is checked.
            Remarks =
                string.IsNullOrWhiteSpace(Remarks)
                    ? null
                    : Remarks.Trim();

            if (!string.IsNullOrEmpty(Remarks)
                && Remarks.Length > 100)
            {
                ModelState.AddModelError(
                    "Remarks",
                    "Remarks cannot exceed 100 characters.");
            }

            // ==========================================
            // RETURN IF VALIDATION FAILED
            // ==========================================
            if (!ModelState.IsValid)
            {
                // The names are not posted back, so they are reloaded from the database by
                // SectionId before redisplay.
                await LoadDisplayNames();

                return Page();
            }

            // Serves the record check, the duplicate check and the UPDATE. The update writes only
            // the name, order, capacity, status, remarks and audit columns, and repeats the
            // CompanyId filter.
            using var con =
                new SqlConnection(
                    _configuration.GetConnectionString(
                        "B2BDB"));

            // ==========================================
            // CHECK RECORD
            // ==========================================
            var section =
                await con.QueryFirstOrDefaultAsync<SectionEditVM>(
                    @"SELECT
                    SectionId,
                    SectionCode,
                    BusinessPeriodId,
                    ClassId
                  FROM Sections
                  WHERE SectionId = @SectionId
                    AND CompanyId = @CompanyId",
                    new
                    {
                        SectionId,
                        CompanyId = companyId
                    });

            // Reached for a SectionId changed in the form, a row deleted since GET, or a section
            // of another company.
            if (section == null)
            {
                return NotFound();
            }

            // ==========================================
            // DUPLICATE CHECK
            // ==========================================
            var duplicateCount =
                await con.ExecuteScalarAsync<int>(
                    @"SELECT COUNT(*)
                  FROM Sections
                  WHERE CompanyId = @CompanyId
                    AND BusinessPeriodId = @BusinessPeriodId
                    AND ClassId = @ClassId
                    AND LOWER(LTRIM(RTRIM(SectionName))) =
                        LOWER(LTRIM(RTRIM(@SectionName)))
                    AND SectionId <> @SectionId",
                    new
                    {
                        CompanyId = companyId,
                        section.BusinessPeriodId,
                        section.ClassId,
                        SectionName,
                        SectionId
                    });

            // The search uses the stored period and class and excludes this section itself, so
            // saving an unchanged name is not a duplicate. Renaming to 'Alpha' when ' alpha'
            // exists in the same class is a duplicate.
            if (duplicateCount > 0)
            {
                // An empty key makes this a model-level error, shown in a validation summary
                // rather than next to a field.
                ModelState.AddModelError(
                    "",
                    "Section already exists for this Business Period and Class.");

                await LoadDisplayNames();

                return Page();
            }

            // ==========================================
            // UPDATE
            // ==========================================
            await con.ExecuteAsync(
                @"UPDATE Sections
                  SET
                      SectionName = @SectionName,
                      DisplayOrder = @DisplayOrder,
                      Capacity = @Capacity,
                      Status = @Status,
                      Remarks = @Remarks,
                      UpdatedBy = @UpdatedBy,
                      UpdatedAt = SYSUTCDATETIME()

                  WHERE SectionId = @SectionId
                    AND CompanyId = @CompanyId",
                new
                {
                    SectionName =
                        SectionName,

                    DisplayOrder =
                        DisplayOrder,

                    Capacity =
                        Capacity,

                    Status =
                        Status,

                    Remarks =
                        Remarks,

                    UpdatedBy = userId,

                    SectionId = SectionId,

                    CompanyId = companyId
                });

            // TempData carries the message across the redirect to Index.
            TempData["Success"] =
                "Section updated successfully.";

            return RedirectToPage("Index");
        }

        /// <summary>
        /// Refills the two display-only names for a redisplay after a failed POST, using the bound
        /// SectionId. It returns and leaves them empty when the session has no company or no joined
        /// row matches.
        /// </summary>
        private async Task LoadDisplayNames()
        {
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return;

            using var con =
                new SqlConnection(
                    _configuration.GetConnectionString(
                        "B2BDB"));

            // Uses the same joins and company filter as the GET query, reduced to the two name
            // columns.
            var model =
                await con.QueryFirstOrDefaultAsync<SectionDisplayVM>(
                    @"SELECT
                    BP.PeriodName AS BusinessPeriodName,
                    C.ClassName
                  FROM Sections S

                  INNER JOIN BusinessPeriods BP
                      ON BP.BusinessPeriodId = S.BusinessPeriodId

                  INNER JOIN Classes C
                      ON C.ClassId = S.ClassId

                  WHERE S.SectionId = @SectionId
                    AND S.CompanyId = @CompanyId",
                    new
                    {
                        SectionId,
                        CompanyId = companyId
                    });

            if (model == null)
                return;

            BusinessPeriodName =
                model.BusinessPeriodName;

            ClassName =
                model.ClassName;
        }

        // ==========================================
        // VIEW MODELS
        // ==========================================
        public class SectionEditVM
        {
            /// <summary>
            /// Shared by the GET query, which fills every property, and the POST record check,
            /// which selects only id, code, period and class; unselected properties keep these
            /// defaults.
            /// </summary>
            public long SectionId { get; set; }
            public string SectionCode { get; set; } = "";
            /// <summary>
            /// The POST duplicate check passes this and ClassId from the stored row as its period
            /// and class parameters.
            /// </summary>
            public long? BusinessPeriodId { get; set; }
            public string BusinessPeriodName { get; set; } = "";
            public long? ClassId { get; set; }
            public string ClassName { get; set; } = "";
            public string SectionName { get; set; } = "";
            public int DisplayOrder { get; set; }
            public int? Capacity { get; set; }
            public string Status { get; set; } = "";
            public string? Remarks { get; set; }
        }
        public class SectionDisplayVM
        {
            /// <summary>
            /// Receives only the two name columns selected by LoadDisplayNames.
            /// </summary>
            public string BusinessPeriodName { get; set; } = "";
            public string ClassName { get; set; } = "";
        }
    }
}
