/*
 * Runs the page for listing, adding, editing and deleting the timetable lines of one exam. Each of
 * the four handlers first checks the "EXAM_SCHEDULE" permission and sends the user to the
 * access-denied page if it fails. GET handlers load the exam header, the dropdown options and the
 * current lines. OnPost and OnPostDelete redirect back to GET after changing data. LoadHeader must
 * run before LoadDropdowns, because it sets BusinessPeriodId, which decides whether the class and
 * section queries run. Company and user ids are read from the signed-in user's claims on every
 * call.
 */
using Dapper;
using TalriVan.Models.Education;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Education.ExamSchedule
{
    public class IndexModel : PageModel
    {
      
        private readonly IConfiguration _config;
        private readonly ExamScheduleService _scheduleService;

        private readonly ExaminationService _examService;
        private readonly PermissionService _permissionService;

        private readonly LoggingService _logger;

        /// <summary>
        /// The exam header values start empty and stay empty if LoadHeader finds no header for the
        /// exam.
        /// </summary>
        public string ExamName { get; set; } = "";
        public string BusinessPeriod { get; set; } = "";

        public string ExamType { get; set; } = "";

        public string Status { get; set; } = "";



        /// <summary>
        /// These are dropdown options that LoadDropdowns rebuilds on each load. Every Value is the
        /// record id as a string.
        /// </summary>
        public List<SelectListItem> Classes { get; set; } = new();
        public List<SelectListItem> Sections { get; set; } = new();
        public List<SelectListItem> Subjects { get; set; } = new();
        public List<SelectListItem> Staffs { get; set; } = new();
        /// <summary>
        /// The defaults of 100 and 35 prefill the form for a new line. OnPost rejects either value
        /// outside 0 to 100.
        /// </summary>
        [BindProperty]
        public decimal MaximumMarks { get; set; } = 100;

        [BindProperty]
        public decimal PassingMarks { get; set; } = 35;

        /// <summary>
        /// Only OnGet and OnGetEdit fill this list. OnPost does not reload it before re-rendering.
        /// </summary>
        public List<ExamScheduleVM> ScheduleLines { get; set; } = new();


        public IndexModel(
           IConfiguration config,
           ExamScheduleService scheduleService,
           ExaminationService examService,
           PermissionService permissionService,
           LoggingService logger)
        {
            _config = config;
            _scheduleService = scheduleService;
            _examService = examService;
            _permissionService = permissionService;
            _logger = logger;
        }

        /// <summary>
        /// LoadDropdowns is the only user of this connection string. The other data goes through
        /// the injected services.
        /// </summary>
        private string Connection => _config.GetConnectionString("B2BDB");

        /// <summary>
        /// ExamId can bind from the query string. OnGet and OnGetEdit also set it from their examId
        /// parameter.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long ExamId { get; set; }

        /// <summary>
        /// Although it can bind from the form, LoadHeader overwrites it whenever a header row is
        /// found.
        /// </summary>
        [BindProperty]
        public long BusinessPeriodId { get; set; }

        /// <summary>
        /// A value of 0 makes OnPost insert a new line. Any other value updates that schedule row.
        /// </summary>
        [BindProperty]
        public long ExamScheduleId { get; set; }

       

        /// <summary>
        /// ClassId can come from the query string, so a GET can preselect a class and have its
        /// sections loaded.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long ClassId { get; set; }

        [BindProperty]
        public long SectionId { get; set; }

        [BindProperty]
        public long SubjectId { get; set; }

        [BindProperty]
        public DateTime ExamDate { get; set; }

        [BindProperty]
        public TimeSpan StartTime { get; set; }

        [BindProperty]
        public TimeSpan EndTime { get; set; }

        [BindProperty]
        public string? RoomNo { get; set; }

        [BindProperty]
        public long? InvigilatorStaffId { get; set; }

       

        /// <summary>
        /// Shows the schedule for an exam with an empty entry form dated today.
        /// </summary>
        public async Task<IActionResult> OnGet(long examId)
        {
            bool auth = await _permissionService.HasPermission(HttpContext, "EXAM_SCHEDULE");

            if (!auth)
                return RedirectToPage("/AccessDenied");

            ExamId = examId;
            ExamDate = DateTime.Today;

            // The header is loaded first so BusinessPeriodId is known before the dropdown queries
            // run.
            await LoadHeader();
            await LoadDropdowns();

            ScheduleLines = await _scheduleService
                .GetScheduleList(GetCompanyId(), ExamId);


            return Page();
        }

        public async Task<IActionResult> OnPost()
        {
            bool auth = await _permissionService.HasPermission(HttpContext, "EXAM_SCHEDULE");

            if (!auth)
                return RedirectToPage("/AccessDenied");

            await LoadHeader();
            await LoadDropdowns();

            // The range checks add to any model-binding errors that are already in ModelState.
            if (MaximumMarks < 0 || MaximumMarks > 100)
                ModelState.AddModelError(nameof(MaximumMarks), "Maximum Marks must be between 0 and 100.");

            if (PassingMarks < 0 || PassingMarks > 100)
                ModelState.AddModelError(nameof(PassingMarks), "Passing Marks must be between 0 and 100.");

            if (!string.IsNullOrEmpty(RoomNo) && RoomNo.Length > 5)
                ModelState.AddModelError(nameof(RoomNo), "Room No cannot exceed 5 characters.");

            // The dropdowns were loaded above, so the form can re-render with the user's input and
            // error messages.
            if (!ModelState.IsValid)
                return Page();

            if (ExamScheduleId == 0)
            {
                await _scheduleService.CreateSchedule(
                    GetCompanyId(),
                    ExamId,
                    ClassId,
                    SectionId,
                    SubjectId,
                    ExamDate,
                    StartTime,
                    EndTime,
                    MaximumMarks,
                      PassingMarks,
                    RoomNo,
                    InvigilatorStaffId,
                    null,
                    GetUserId()
                );

                // Adding a line moves an exam from "Draft" to "Scheduled". Exams in any other
                // status keep it. The user id is cast to int for this call.
                var exam = await _examService.GetExam(GetCompanyId(), ExamId);
                if (exam != null && exam.Status == "Draft")
                {
                    await _examService.UpdateExamStatus(GetCompanyId(), ExamId, "Scheduled", (int)GetUserId());
                }

                // The create entry records ExamId as the entity id, while update and delete record
                // the schedule id.
                await _logger.LogAudit(
                    GetCompanyId(),
                    GetUserId(),
                    "CREATE",
                    "EXAM SCHEDULE",
                    ExamId,
                    "Exam schedule created"
                );
            }
            else
            {
                await _scheduleService.UpdateSchedule(new TalriVan.Models.Education.ExamSchedule
                {
                    ExamScheduleId = ExamScheduleId,
                    CompanyId = GetCompanyId(),
                    ExamId = ExamId,
                    ClassId = ClassId,
                    SectionId = SectionId,
                    SubjectId = SubjectId,
                    ExamDate = ExamDate,
                    StartTime = StartTime,
                    EndTime = EndTime,
                    MaximumMarks = MaximumMarks,
                    PassingMarks = PassingMarks,
                    RoomNo = RoomNo,
                    InvigilatorStaffId = InvigilatorStaffId,
                    UpdatedBy = GetUserId()
                });

                await _logger.LogAudit(
                    GetCompanyId(),
                    GetUserId(),
                    "UPDATE",
                    "EXAM SCHEDULE",
                    ExamScheduleId,
                    "Exam schedule updated"
                );
            }

            // Redirecting to GET with examId reloads the list and keeps a browser refresh from
            // posting again.
            return RedirectToPage(new { examId = ExamId });
        }

        /// <summary>
        /// Fills the bound form fields from an existing schedule row so the page opens in update
        /// mode.
        /// </summary>
        public async Task<IActionResult> OnGetEdit(long examId, long id)
        {
            bool auth = await _permissionService.HasPermission(HttpContext, "EXAM_SCHEDULE");

            if (!auth)
                return RedirectToPage("/AccessDenied");

            ExamId = examId;

            await LoadHeader();

            var sched = await _scheduleService.GetById(GetCompanyId(), id);
            // If no row matches the id within the user's company, the page returns to the exam's
            // list.
            if (sched == null)
                return RedirectToPage(new { examId });

            ExamScheduleId = sched.ExamScheduleId;
            ClassId = sched.ClassId;
            SectionId = sched.SectionId;
            SubjectId = sched.SubjectId;
            ExamDate = sched.ExamDate;
            StartTime = sched.StartTime;
            EndTime = sched.EndTime;
            MaximumMarks = sched.MaximumMarks;
            PassingMarks = sched.PassingMarks;
            RoomNo = sched.RoomNo;
            InvigilatorStaffId = sched.InvigilatorStaffId;

            // Dropdowns load after ClassId is copied so the section list matches the stored class.
            await LoadDropdowns();

            ScheduleLines = await _scheduleService
                .GetScheduleList(GetCompanyId(), ExamId);

            return Page();
        }

        /// <summary>
        /// This handler uses its examId parameter rather than the bound ExamId for the redirect.
        /// </summary>
        public async Task<IActionResult> OnPostDelete(long examId, long examScheduleId)
        {
            bool auth = await _permissionService.HasPermission(HttpContext, "EXAM_SCHEDULE");

            if (!auth)
                return RedirectToPage("/AccessDenied");

            await _scheduleService.DeleteSchedule(
                GetCompanyId(),
                examScheduleId
            );

            await _logger.LogAudit(
                    GetCompanyId(),
                    GetUserId(),
                    "DELETE",
                    "EXAM SCHEDULE",
                    examScheduleId,
                    "Exam schedule deleted"
                );

            return RedirectToPage(new { examId });
        }



        /// <summary>
        /// Copies the exam's display fields and business period from the schedule service. If the
        /// exam is not found, nothing changes.
        /// </summary>
        private async Task LoadHeader()
        {
            var header = await _scheduleService.GetExamHeader(
           GetCompanyId(), ExamId);

            if (header != null)
            {
                ExamName = header.ExamName;
                BusinessPeriod = header.BusinessPeriod;
                Status = header.Status;
                BusinessPeriodId = Convert.ToInt64(header.BusinessPeriodId);

                // Maps the numeric type id to a label, for example 4 becomes "Quarterly". Any
                // value outside 1 to 8 shows "Unknown".
                ExamType = ((long)Convert.ToInt64(header.ExamTypeItemId)) switch
                {
                    1 => "Unit Test",
                    2 => "Weekly Test",
                    3 => "Monthly Test",
                    4 => "Quarterly",
                    5 => "Half Yearly",
                    6 => "Annual",
                    7 => "Practical",
                    8 => "Viva",
                    _ => "Unknown"
                };
            }
        }

        /// <summary>
        /// Runs up to four Dapper queries on one connection, which Dapper opens and closes per
        /// query while it is closed. Classes need a business period. Sections need both a period
        /// and a class. Subjects and staff are company-wide.
        /// </summary>
        private async Task LoadDropdowns()
        {
            using var con = new SqlConnection(Connection);
            long companyId = GetCompanyId();

            Classes = new List<SelectListItem>();

            if (BusinessPeriodId > 0)
            {
                // ClassId is cast to nvarchar so the column maps onto the string Value of
                // SelectListItem.
                var classes = await con.QueryAsync<SelectListItem>(@"
SELECT
    CAST(ClassId AS nvarchar(20)) AS Value,
    ClassName AS Text
FROM Classes
WHERE CompanyId = @CompanyId
  AND BusinessPeriodId = @BusinessPeriodId
ORDER BY DisplayOrder, ClassName;",
new { CompanyId = companyId, BusinessPeriodId = BusinessPeriodId });

                Classes = classes.ToList();
            }

            Sections = new List<SelectListItem>();

            if (BusinessPeriodId > 0)
            {
                Sections = new List<SelectListItem>();

                if (BusinessPeriodId > 0 && ClassId > 0)
                {
                    var sections = await con.QueryAsync<SelectListItem>(@"
SELECT
    CAST(SectionId AS nvarchar(20)) AS Value,
    SectionName AS Text
FROM Sections
WHERE CompanyId = @CompanyId
  AND BusinessPeriodId = @BusinessPeriodId
  AND ClassId = @ClassId
ORDER BY SectionName;",
new
{
    CompanyId = companyId,
    BusinessPeriodId = BusinessPeriodId,
    ClassId = ClassId
});

                    Sections = sections.ToList();
                }
            }

            var subjects = await con.QueryAsync<SelectListItem>(@"
SELECT
    CAST(SubjectId AS nvarchar(20)) AS Value,
    SubjectName AS Text
FROM Subjects
WHERE CompanyId = @CompanyId
ORDER BY SubjectName;",
new { CompanyId = companyId });

            Subjects = subjects.ToList();

            // Lists only "Active" staff, each shown by the full name of their linked user.
            var staffs = await con.QueryAsync<SelectListItem>(@"
SELECT
    CAST(s.StaffId AS nvarchar(20)) AS Value,
    u.FullName AS Text
FROM Staff s
INNER JOIN Users u
    ON u.UserId = s.UserId
WHERE s.CompanyId = @CompanyId
  AND s.Status = 'Active'
ORDER BY u.FullName;",
new { CompanyId = companyId });

            Staffs = staffs.ToList();
        }
        /// <summary>
        /// Throws if the "CompanyId" claim is missing or not a number. Every handler depends on
        /// this claim.
        /// </summary>
        private long GetCompanyId()
        {
            return long.Parse(User.FindFirst("CompanyId")!.Value);
        }

        /// <summary>
        /// Reads the numeric user id from the NameIdentifier claim and throws the same way if it is
        /// absent.
        /// </summary>
        private long GetUserId()
        {
            return long.Parse(
                User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)!.Value
            );
        }
    }
}
