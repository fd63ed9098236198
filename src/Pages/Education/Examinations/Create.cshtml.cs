/*
 * Serves the exam creation form to users holding EXAM_CREATE and turns a valid post into a new
 * examination record. OnGet checks permission, fills the period and type lists, and defaults the
 * dates. OnPost checks permission again and reloads the lists. It then validates the fields and
 * the optional question-paper upload, writing an accepted file under the web root. Company and
 * user come from the sign-in claims, and the exam is passed to ExaminationService with status
 * Draft. A best-effort audit entry follows, then a redirect to the exam list or the new exam's
 * schedule.
 */
using System.ComponentModel.DataAnnotations;
using Dapper;
using TalriVan.Services;

using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Education.Examinations
{
    public class CreateModel : PageModel
    {
        private readonly ExaminationService _examService;
        private readonly IConfiguration _config;
        private readonly IWebHostEnvironment _env;
        private readonly LoggingService _logger;
        private readonly PermissionService _permissionService;
        /// <summary>
        /// Filled by LoadDropdowns on every GET and POST; BusinessPeriods is also the list OnPost
        /// checks the submitted BusinessPeriodId against.
        /// </summary>
        public List<SelectListItem> BusinessPeriods { get; set; } = new();
        public List<SelectListItem> ExamTypes { get; set; } = new();

        [BindProperty]
        [Required(ErrorMessage = "Please enter Exam Name.")]
        [StringLength(50, ErrorMessage = "Exam Name cannot exceed 50 characters.")]
        [Display(Name = "Exam Name")]
        public string ExamName { get; set; } = "";
        /// <summary>
        /// Not bound from the form, so a posted value is ignored; OnGet and OnPost both set it to
        /// Draft, which is the status every exam created here is saved with.
        /// </summary>
        public string Status { get; set; } = "Draft";

        public CreateModel(IConfiguration config, ExaminationService examService, IWebHostEnvironment env, LoggingService logger, PermissionService permissionService)
        {
            _config = config;
            _examService = examService;
            _env = env;
            _logger = logger;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Read from configuration on each access; only LoadDropdowns opens a connection with it,
        /// because the insert goes through ExaminationService.
        /// </summary>
        private string Connection =>
            _config.GetConnectionString("B2BDB");




        /// <summary>
        /// Carries no Required attribute; a missing selection binds to 0 and is rejected in OnPost,
        /// which also requires the id to be one of the listed active periods.
        /// </summary>
        [BindProperty]
        [Display(Name = "Business Period")]
        public long BusinessPeriodId { get; set; }

        [BindProperty]
        [Required(ErrorMessage = "Please select Exam Type.")]
        [Display(Name = "Exam Type")]
        public long ExamTypeItemId { get; set; }


        [BindProperty]
        [StringLength(100, ErrorMessage = "Description cannot exceed 100 characters.")]
        public string Description { get; set; }

        [BindProperty]
        [Display(Name = "Start Date")]
        public DateTime StartDate { get; set; }

        [BindProperty]
        [Display(Name = "End Date")]
        public DateTime EndDate { get; set; }

        [BindProperty]
        [Display(Name = "Result Date")]
        public DateTime? ResultDate { get; set; }

        [BindProperty]
        [Display(Name = "Publish Result")]
        public bool PublishResult { get; set; }

      

        [BindProperty]
        [StringLength(100, ErrorMessage = "Remarks cannot exceed 100 characters.")]
        public string Remarks { get; set; }

        /// <summary>
        /// Optional; when absent or zero bytes long, the exam is created with a null file name and
        /// path.
        /// </summary>
        [BindProperty]
        public IFormFile? QuestionPaper { get; set; }

        /// <summary>
        /// Checks EXAM_CREATE before any database work, then fills the lists and sets start, end
        /// and result dates to today so the form opens with a range that passes the date checks in
        /// OnPost.
        /// </summary>
        public async Task<IActionResult> OnGet()
        {
            var allowed = await _permissionService.HasPermission(
     HttpContext,
     "EXAM_CREATE"
 );

            if (!allowed)
            {
                return RedirectToPage("/AccessDenied");
            }
            await LoadDropdowns();

            StartDate = DateTime.Today;
            EndDate = DateTime.Today;
            ResultDate = DateTime.Today;
            Status = "Draft";

            return Page();
        }

        /// <summary>
        /// action holds the value of the submit button used: "schedule" sends the user to the
        /// schedule page for the new exam, any other value to the list. Each failed check adds a
        /// model error and re-renders the page, stopping at the first failure.
        /// </summary>
        public async Task<IActionResult> OnPost(string action)
        {
            
            Status = "Draft";

            var allowed = await _permissionService.HasPermission(
   HttpContext,
   "EXAM_CREATE"
);
            

            if (!allowed)
            {
                return RedirectToPage("/AccessDenied");
            }

            // Loaded before validation so every Page() return below renders filled lists and the
            // period check has this company's active periods to compare with. It runs before the
            // claim checks further down, so a missing or non-numeric CompanyId claim surfaces as
            // the exception LoadDropdowns throws.
            await LoadDropdowns();

            if (!ModelState.IsValid)
            {
                return Page();
            }

            // Compares the id's string form with each item's Value, so an unknown id, an inactive
            // period or a period of another company is rejected the same way as no selection.
            if (BusinessPeriodId <= 0 || !BusinessPeriods.Any(p => p.Value == BusinessPeriodId.ToString()))
            {
                ModelState.AddModelError(
                    nameof(BusinessPeriodId),
                    "Please select Business Period.");

                return Page();
            }

            // An unselected or absent type leaves the long at 0, which this check rejects; any
            // positive id passes, listed or not.
            if (ExamTypeItemId <= 0)
            {
                ModelState.AddModelError(
                    nameof(ExamTypeItemId),
                    "Please select Exam Type.");

                return Page();
            }
            // Trimmed before the blank check and before saving, so a name with leading or trailing
            // spaces is stored without them.
            ExamName = ExamName?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(ExamName))
            {
                ModelState.AddModelError(
                    nameof(ExamName),
                    "Please enter Exam Name.");

                return Page();
            }

            // Only the calendar dates are compared, so a start at 14:00 and an end at 09:00 on the
            // same day pass; an end one day before the start fails.
            if (EndDate.Date < StartDate.Date)
            {
                ModelState.AddModelError(
                    nameof(EndDate),
                    "End Date cannot be earlier than Start Date.");

                return Page();
            }
            // A null ResultDate skips the check; a result date on the same day as the end date is
            // accepted.
            if (ResultDate.HasValue &&
                ResultDate.Value.Date < EndDate.Date)
            {
                ModelState.AddModelError(
                    nameof(ResultDate),
                    "Result Date cannot be earlier than End Date.");

                return Page();
            }
            string? savedFileName = null;
            string? savedFilePath = null;

            if (QuestionPaper != null &&
                QuestionPaper.Length > 0)
            {
                // Lower-cased so "Paper.PDF" yields ".pdf" and matches the list; a name with no
                // extension yields an empty string and is rejected.
                var extension = Path.GetExtension(QuestionPaper.FileName).ToLowerInvariant();

                var allowedExtensions = new[]
                {
                    ".pdf",
                    ".doc",
                    ".docx",
                    ".xls",
                    ".xlsx"
                };

                if (!allowedExtensions.Contains(extension))
                {
                    ModelState.AddModelError(
                        nameof(QuestionPaper),
                        "Only PDF, Word and Excel files are allowed.");

                    return Page();
                }

                // 5 * 1024 * 1024 = 5,242,880 bytes; a file of exactly that size is accepted, one
                // byte more is rejected.
                const long maxFileSize = 5 * 1024 * 1024;

                if (QuestionPaper.Length > maxFileSize)
                {
                    ModelState.AddModelError(
                        nameof(QuestionPaper),
                        "Maximum file size is 5 MB.");

                    return Page();
                }

                // The stored path built below mirrors this folder relative to the web root.
                var uploadFolder = Path.Combine(
                    _env.WebRootPath,
                    "uploads",
                    "questionpapers");

                if (!Directory.Exists(uploadFolder))
                {
                    Directory.CreateDirectory(uploadFolder);
                }

                // The name on disk is a new GUID plus the checked extension, so two uploads with
                // the same client name do not collide; a client file "Maths.docx" is written as
                // <guid>.docx.
                var uniqueFileName = Guid.NewGuid() + extension;
                var fullPath = Path.Combine(uploadFolder, uniqueFileName);

                try
                {
                    // FileMode.Create overwrites any file of that name; await using disposes the
                    // stream when the try block ends, before the catch or the lines after it run.
                    await using var stream =
                        new FileStream(fullPath, FileMode.Create);

                    await QuestionPaper.CopyToAsync(stream);
                }
                catch
                {
                    ModelState.AddModelError(
                        nameof(QuestionPaper),
                        "Unable to save the question paper.");

                    return Page();
                }

                // Path.GetFileName keeps only the last segment of the client-supplied name for
                // display, while the path records the GUID name actually written.
                savedFileName = Path.GetFileName(QuestionPaper.FileName);
                savedFilePath = "/uploads/questionpapers/" + uniqueFileName;
            }

            // Company and user ids come from the sign-in claims rather than the form, so the exam
            // is created for the caller's own company.
            var companyClaim =
      User.FindFirst("CompanyId");

            var userClaim =
                User.FindFirst(
                    System.Security.Claims.ClaimTypes.NameIdentifier);

            if (companyClaim == null)
            {
                ModelState.AddModelError(
                    "",
                    "Company information is missing. Please login again.");

                return Page();
            }

            if (userClaim == null)
            {
                ModelState.AddModelError(
                    "",
                    "User information is missing. Please login again.");

                return Page();
            }

            if (!long.TryParse(
                    companyClaim.Value,
                    out long companyId))
            {
                ModelState.AddModelError(
                    "",
                    "Invalid company information.");

                return Page();
            }

            // The user id must fit an int; a claim value such as 3000000000 fails here even though
            // it is numeric.
            if (!int.TryParse(
                    userClaim.Value,
                    out int userId))
            {
                ModelState.AddModelError(
                    "",
                    "Invalid user information.");

                return Page();
            }
            long examId;

            try
            {
                // Returns the new exam's id, which both the audit entry and the schedule redirect
                // use.
                examId = await _examService.CreateExam(
                     companyId,
                     BusinessPeriodId,
                     ExamTypeItemId,
                     ExamName,
                     Description,
                     StartDate,
                     EndDate,
                     ResultDate,
                     PublishResult,
                     Status,
                     savedFileName,
                     savedFilePath,
                     Remarks,
                     userId
                 );
            }
            catch (SqlException ex)
            {
                // 2601 and 2627 are SQL Server's duplicate-key errors for a unique index and a
                // unique constraint; they are reported as an existing exam of that name in the
                // chosen period, and any other SqlException as a generic database error.
                if (ex.Number == 2601 || ex.Number == 2627)
                {
                    ModelState.AddModelError(
                        "",
                        $"An examination named '{ExamName}' already exists for the selected Business Period.");
                }
                else
                {
                    ModelState.AddModelError(
                        "",
                        "Unable to create the examination because of a database error.");
                }

                return Page();
            }
            catch
            {
                // Any other exception from CreateExam becomes a generic message and the form is
                // shown again instead of the exception propagating.
                ModelState.AddModelError(
                    "",
                    "Unable to create the examination. Please try again.");

                return Page();
            }

            try
            {
                // Runs only after the exam exists, recording the new id as the affected record.
                await _logger.LogAudit(
                    companyId,
                    userId,
                    "CREATE",
                    "EXAM",
                    examId,
                    $"Created Examination '{ExamName}'");
            }
            catch
            {
                // Logging is optional and must never block exam creation.
            }

            // TempData survives the redirect, so the target page can show this message once.
            TempData["Success"] =
                $"Examination '{ExamName}' created successfully.";

            // The new id goes as the examId route value so the schedule page opens for this exam.
            if (action == "schedule")
            {
                return RedirectToPage(
                    "/Education/ExamSchedule/Index",
                    new { examId });
            }

            return RedirectToPage("Index");
        }

        /// <summary>
        /// Throws when the CompanyId claim is missing or not a number; neither handler catches
        /// around its call.
        /// </summary>
        private async Task LoadDropdowns()
        {
            var companyClaim =
                User.FindFirst("CompanyId");

            if (companyClaim == null)
            {
                throw new Exception(
                    "CompanyId claim is missing.");
            }

            if (!long.TryParse(
                    companyClaim.Value,
                    out long companyId))
            {
                throw new Exception(
                    "Invalid CompanyId.");
            }

            using SqlConnection con =
                new SqlConnection(Connection);

            // Lists only the company's Active periods, newest start first; ids are cast to text so
            // they bind straight into SelectListItem.Value and compare with
            // BusinessPeriodId.ToString().
            var periods = await con.QueryAsync<SelectListItem>(@"

SELECT
    CAST(BusinessPeriodId AS nvarchar(20)) AS Value,
    PeriodName AS Text

FROM BusinessPeriods

WHERE
    CompanyId = @CompanyId
    AND Status = 'Active'

ORDER BY
    StartDate DESC

", new
            {
                CompanyId = companyId
            });

            BusinessPeriods = periods.ToList();

            // A fixed list of eight types, not read from the database; the same value-to-text
            // pairs appear on the edit page.
            ExamTypes = new List<SelectListItem>
{
    new SelectListItem { Text = "Unit Test", Value = "1" },
    new SelectListItem { Text = "Weekly Test", Value = "2" },
    new SelectListItem { Text = "Monthly Test", Value = "3" },
    new SelectListItem { Text = "Quarterly", Value = "4" },
    new SelectListItem { Text = "Half Yearly", Value = "5" },
    new SelectListItem { Text = "Annual", Value = "6" },
    new SelectListItem { Text = "Practical", Value = "7" },
    new SelectListItem { Text = "Viva", Value = "8" }
};
        }
    }
}
