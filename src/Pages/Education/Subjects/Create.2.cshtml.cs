/*
 * Handles the subject creation form. On post it checks the SUBJECTS_MANAGE permission, requires a
 * non-blank subject name, then runs one SQL batch that inserts the subject only when no row has
 * the same name. The session user id is stored as the creator, and the outcome is reported through
 * TempData before it returns to the form or redirects to Index.
 */
using TalriVan.Data;
using TalriVan.Helpers;
using TalriVan.Models;
using TalriVan.Services;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace TalriVan.Pages.Education.Subjects
{
    public class CreateModel : PageModel
    {
        private readonly DB _db;
        private readonly PermissionService _permissionService;

        /// <summary>
        /// Bound from the posted form and defaults to empty, so a missing field is caught by the
        /// blank check below.
        /// </summary>
        [BindProperty]
        public string SubjectName { get; set; } = "";

        [BindProperty]
        public string? ShortName { get; set; }

        [BindProperty]
        public bool IsOptional { get; set; }

        [BindProperty]
        public int DisplayOrder { get; set; }

        /// <summary>
        /// Stored exactly as posted, falling back to "Active" when the form sends nothing.
        /// </summary>
        [BindProperty]
        public string Status { get; set; } = "Active";

        [BindProperty]
        public string? Remarks { get; set; }

        public CreateModel(DB db, PermissionService permissionService)
        {
            _db = db;
            _permissionService = permissionService;
        }

        public async Task<IActionResult> OnPostAsync()
        {
            var allowed =
                await _permissionService.HasPermission(
                    HttpContext,
                    "SUBJECTS_MANAGE");

            // Permission is checked before any validation or database work, so a user without it
            // never reaches the insert.
            if (!allowed)
                return RedirectToPage("/AccessDenied");

            if (string.IsNullOrWhiteSpace(SubjectName))
            {
                // Page() re-renders the form with the bound values kept, so the user can correct
                // them and resubmit.
                TempData["ErrorMessage"] =
                    "Subject name is required!";

                return Page();
            }

            // The existence check and the insert run in one batch, and both use the trimmed name
            // passed below.
            string sql = @"
                     IF EXISTS(
                        SELECT 1 FROM EDU_SUBJECTS
                        WHERE SUBJECT_NAME=@SubjectName)
                     BEGIN
                        SELECT -1
                     END
                     ELSE
                     BEGIN
                        INSERT INTO EDU_SUBJECTS
                        (
                            SUBJECT_NAME,
                            SHORT_NAME,
                            IS_OPTIONAL,
                            DISPLAY_ORDER,
                            STATUS,
                            REMARKS,
                            CREATED_BY,
                            CREATED_ON
                        )
                        VALUES
                        (
                            @SubjectName,
                            @ShortName,
                            @IsOptional,
                            @DisplayOrder,
                            @Status,
                            @Remarks,
                            @UserId,
                            GETDATE()
                        )
                     END";

            int userId = GetSession.GetUserId(HttpContext);

            using var con = _db.GetCon();

            // Only the subject name is trimmed; the short name and remarks are stored exactly as
            // posted.
            int result = con.Execute(sql, new
            {
                SubjectName = SubjectName.Trim(),
                ShortName = ShortName,
                IsOptional = IsOptional,
                DisplayOrder = DisplayOrder,
                Status = Status,
                Remarks = Remarks,
                UserId = userId
            });

            if (result == -1)
            {
                TempData["ErrorMessage"] =
                    "Subject already exists!";

                return Page();
            }

            // TempData is kept across the redirect to Index, while the page's own properties are
            // not.
            TempData["SuccessMessage"] =
                "Subject added successfully!";

            return RedirectToPage("Index");
        }
    }
}
