/*
 * Loads an existing examination for editing and saves the changes back through ExaminationService,
 * for users holding EXAM_EDIT. OnGet fetches the exam by id with the caller's company id and
 * copies its fields into the bound properties. OnPost validates the fields and reloads the stored
 * exam to keep its question-paper name and path. When a new file is uploaded, it writes that file
 * and points the record at it instead. It then sends a full Exam model to UpdateExam and writes an
 * audit entry before redirecting to the list.
 */
using System.ComponentModel.DataAnnotations;
using Dapper;
using TalriVan.Models;
using TalriVan.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;

using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Education.Examinations
{
    public class EditModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly ExaminationService _examService;
        private readonly IWebHostEnvironment _env;
        private readonly LoggingService _logger;
        private readonly PermissionService _permissionService;

        public List<SelectListItem> BusinessPeriods { get; set; } = new();
        public List<SelectListItem> ExamTypes { get; set; } = new();

        [BindProperty]
        [Required]
        [StringLength(100)]
        [Display(Name = "Exam Name")]
        public string ExamName { get; set; } = "";
        /// <summary>
        /// Bound from the form, so whatever status is posted back is what UpdateExam saves; OnGet
        /// fills it from the stored exam.
        /// </summary>
        [BindProperty]
        public string Status { get; set; } = "Draft";

        public EditModel(
            IConfiguration config,
            ExaminationService examService,
            IWebHostEnvironment env,
            LoggingService logger,
             PermissionService permissionService)
        {
            _config = config;
            _examService = examService;
            _env = env;
            _logger = logger;
            _permissionService = permissionService;
        }

        private string Connection =>
            _config.GetConnectionString("B2BDB");

        /// <summary>
        /// SupportsGet lets the id bind on GET as well as POST; OnGet also sets it from its id
        /// parameter.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long ExamId { get; set; }

        [BindProperty]
        [Display(Name = "Business Period")]
        public long BusinessPeriodId { get; set; }

        [BindProperty]
        [Required]
        [Display(Name = "Exam Type")]
        public long ExamTypeItemId { get; set; }

        [BindProperty]
        [StringLength(500)]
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
        public bool PublishResult { get; set; }

     
      

        [BindProperty]
        public string Remarks { get; set; }

        [BindProperty]
        public IFormFile? QuestionPaper { get; set; }

        /// <summary>
        /// Not bound from the form; OnGet copies them from the stored exam, and OnPost takes the
        /// stored values from a fresh GetExam call rather than from these.
        /// </summary>
        public string? QuestionPaperName { get; set; }
        public string? QuestionPaperPath { get; set; }

        /// <summary>
        /// Passes the caller's company id with id to GetExam; a null result sends the user back to
        /// the list instead of showing an empty form.
        /// </summary>
        public async Task<IActionResult> OnGet(long id)
        {
            var allowed =
      await _permissionService.HasPermission(
          HttpContext,
          "EXAM_EDIT");

            if (!allowed)
            {
                return RedirectToPage("/AccessDenied");
            }

            ExamId = id;

            await LoadDropdowns();

            // long.Parse throws if the claim is missing or not numeric; LoadDropdowns has just
            // parsed the same claim the same way.
            long companyId =
                long.Parse(User.FindFirst("CompanyId")!.Value);

            var exam =
                await _examService.GetExam(
                    companyId,
                    id
                );

            if (exam == null)
                return RedirectToPage("Index");

            // Copies every stored field into the bound properties so the form opens with the
            // current values.
            BusinessPeriodId =
                exam.BusinessPeriodId;
            ExamTypeItemId =
                exam.ExamTypeItemId;

            ExamName = exam.ExamName;
            Description = exam.Description;
            StartDate = exam.StartDate;
            EndDate = exam.EndDate;
            ResultDate = exam.ResultDate;
            PublishResult =exam.PublishResult;
            Status = exam.Status;
            Remarks = exam.Remarks;
            QuestionPaperName = exam.QuestionPaperName;
            QuestionPaperPath = exam.QuestionPaperPath;

            return Page();
        }

        /// <summary>
        /// Each failed check adds a model error and re-renders the page, stopping at the first
        /// failure.
        /// </summary>
        public async Task<IActionResult> OnPost()
        {
            var allowed =
     await _permissionService.HasPermission(
         HttpContext,
         "EXAM_EDIT");

            if (!allowed)
            {
                return RedirectToPage("/AccessDenied");
            }
            // Loaded first so every Page() return renders the lists, and so the period check has
            // this company's active periods to compare with.
            await LoadDropdowns();

            if (!ModelState.IsValid)
            {
                return Page();
            }
            // A period id outside the listed active periods, or 0 from no selection, is rejected
            // the same way.
            if (BusinessPeriodId <= 0 || !BusinessPeriods.Any(p => p.Value == BusinessPeriodId.ToString()))
            {
                ModelState.AddModelError(
                    nameof(BusinessPeriodId),
                    "Please select Business Period.");

                return Page();
            }

            if (ExamTypeItemId <= 0)
            {
                ModelState.AddModelError(
                    nameof(ExamTypeItemId),
                    "Please select Exam Type.");

                return Page();
            }
           
            // Compares full date-time values, unlike the result-date check below, which compares
            // dates only; an end at 09:00 and a start at 14:00 on the same day fails here.
            if (EndDate < StartDate)
            {
                ModelState.AddModelError(
                    nameof(EndDate),
                    "End Date cannot be earlier than Start Date.");

                return Page();
            }
            if (ResultDate.HasValue &&
                ResultDate.Value.Date < EndDate.Date)
            {
                ModelState.AddModelError(
                    nameof(ResultDate),
                    "Result Date cannot be earlier than End Date.");

                return Page();
            }
            long companyId =
                long.Parse(
                    User.FindFirst("CompanyId")!.Value);

            // Reads the standard name-identifier claim type by its full URI string; int.Parse
            // throws if it is missing or not numeric.
            int userId =
                int.Parse(
                    User.FindFirst(
                        "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")!.Value);

            // Re-read with the caller's company id so the file fields below start from the stored
            // values; a null result ends the post with a redirect to the list.
            var existing =
                await _examService.GetExam(
                    companyId,
                    ExamId
                );

            if (existing == null)
                return RedirectToPage("Index");

            // Left unchanged when no new file arrives, so an edit without an upload keeps the
            // existing question paper.
            string? savedFileName =
                existing.QuestionPaperName;

            string? savedFilePath =
                existing.QuestionPaperPath;

            // If new file uploaded
            if (QuestionPaper != null &&
                QuestionPaper.Length > 0)
            {
                // Lower-cased so ".DOCX" matches the list; a name with no extension gives an empty
                // string and is rejected.
                var extension =
                    Path.GetExtension(
                        QuestionPaper.FileName).ToLower();

                var allowedExtensions = new[]
                {
                    ".pdf",
                    ".doc",
                    ".docx",
                    ".xls",
                    ".xlsx"
                };

                if (!allowedExtensions.Contains(
                        extension))
                {
                    // Upload errors here are added under the model-level key rather than under
                    // QuestionPaper.
                    ModelState.AddModelError(
                        "",
                        "Only PDF, Word and Excel files are allowed.");

                    return Page();
                }

                // The same 5,242,880-byte limit as on creation; a file of exactly that size
                // passes.
                const long maxFileSize =
                    5 * 1024 * 1024;

                if (QuestionPaper.Length >
                    maxFileSize)
                {
                    ModelState.AddModelError(
                        "",
                        "Maximum file size is 5 MB.");

                    return Page();
                }

                var uploadFolder =
                    Path.Combine(
                        _env.WebRootPath,
                        "uploads",
                        "questionpapers");

                if (!Directory.Exists(uploadFolder))
                {
                    Directory.CreateDirectory(uploadFolder);
                }

                // A new GUID plus the extension names the file on disk, so uploads with the same
                // client name do not collide.
                var fileName =
                    Guid.NewGuid() + extension;

                var fullPath =
                    Path.Combine(
                        uploadFolder,
                        fileName);

                // Name and path switch to the new file only after the copy completes; if the copy
                // throws, the exception leaves OnPost and nothing is updated.
                using (var stream =
                       new FileStream(
                           fullPath,
                           FileMode.Create))
                {
                    await QuestionPaper.CopyToAsync(
                        stream);

                    savedFileName =
                        QuestionPaper.FileName;

                    savedFilePath =
                        "/uploads/questionpapers/" +
                        fileName;
                }
            }

            // Builds the full record from the form plus the file fields; CompanyId and UpdatedBy
            // come from the claims, not from the form.
            var model = new Exam
            {
                ExamId = ExamId,
                CompanyId = companyId,
                BusinessPeriodId = BusinessPeriodId,
                ExamTypeItemId= ExamTypeItemId,
                ExamName = ExamName,
                Description = Description,
                StartDate = StartDate,
                EndDate = EndDate,
                ResultDate = ResultDate,
                PublishResult = PublishResult,
                Status = Status,
                QuestionPaperName =
                    savedFileName,
                QuestionPaperPath =
                    savedFilePath,
                Remarks = Remarks,
                UpdatedBy = userId
            };

            // Any exception here or in LogAudit leaves the handler, so the redirect is reached
            // only when both succeed.
            await _examService.UpdateExam(model);

            await _logger.LogAudit(
                companyId,
                userId,
                "UPDATE",
                "EXAM",
                ExamId,
                $"Updated Examination '{ExamName}'"
            );
            // Returns to the list without setting a TempData message.
            return RedirectToPage("Index");
        }

        /// <summary>
        /// Parses the CompanyId claim with long.Parse, so a missing or non-numeric claim throws
        /// from both handlers.
        /// </summary>
        private async Task LoadDropdowns()
        {
            long companyId =
                long.Parse(
                    User.FindFirst("CompanyId")!.Value
                );

            using SqlConnection con =
                new SqlConnection(Connection);

            // Same query as the create page: the company's Active periods, newest start first, ids
            // cast to text for comparison with BusinessPeriodId.ToString().
            var periods =
                await con.QueryAsync<SelectListItem>(@"
SELECT
    CAST(BusinessPeriodId AS nvarchar(20)) AS Value,
    PeriodName AS Text
FROM BusinessPeriods
WHERE CompanyId=@CompanyId
AND Status='Active'
ORDER BY StartDate DESC",
                    new { CompanyId = companyId });

            BusinessPeriods = periods.ToList();

            // Fixed list with the same eight value-to-text pairs as the create page; OnPost
            // requires only a positive ExamTypeItemId.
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
