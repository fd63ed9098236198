/*
 * Serves a page for entering exam marks for one exam schedule, scoped to the company and user
 * taken from the signed-in user's claims. A GET checks the MARKS_ENTRY permission, then loads the
 * schedule header and enrolled students, redirecting to the examinations list if there is no
 * header. A POST repeats those checks and validates each posted row against the enrolled list,
 * remark length and the header's maximum marks. It then saves every row, moves a Scheduled exam to
 * In Progress, writes an audit entry and redirects back to the same schedule.
 */
using System.Data;
using System.Security.Claims;
using TalriVan.Models;
using TalriVan.Models.Education;
using TalriVan.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace TalriVan.Pages.Education.MarksEntry;

public class IndexModel : PageModel
{
    private readonly MarksEntryService _marksService;
    private readonly ExaminationService _examService;
    private readonly PermissionService _permissionService;
    private readonly LoggingService _logger;

    public IndexModel(
        MarksEntryService marksService,
        ExaminationService examService,
        PermissionService permissionService,
        LoggingService logger)
    {
        _marksService = marksService;
        _examService = examService;
        _permissionService = permissionService;
        _logger = logger;
    }

    /// <summary>
    /// Bound from the query on GET and from the request on POST; OnPost has no parameter, so it
    /// relies on this binding for the schedule id.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public long ExamScheduleId { get; set; }

    /// <summary>
    /// Not bound, so it is reloaded from the service on every request and the maximum marks and
    /// exam id come from the server rather than the form.
    /// </summary>
    public MarksEntryHeaderVM Header { get; set; } = new();

    /// <summary>
    /// Filled from the posted form only on POST; every validation failure replaces it with a fresh
    /// list from the service, so the user's edits are not shown back.
    /// </summary>
    [BindProperty]
    public List<StudentMarksVM> Students { get; set; } = new();

    public async Task<IActionResult> OnGet(long examScheduleId)
    {
        var hasPermission = await _permissionService.HasPermission(HttpContext, "MARKS_ENTRY");
        if (!hasPermission)
        {
            return RedirectToPage("/AccessDenied");
        }

        // Copies the handler argument into the bound property, which the page and the later
        // service calls read.
        ExamScheduleId = examScheduleId;

        Header = await _marksService.GetHeader(GetCompanyId(), ExamScheduleId);

        if (Header == null)
        {
            return RedirectToPage("/Education/Examinations/Index");
        }

        Students = await _marksService.GetStudents(GetCompanyId(), ExamScheduleId);
        return Page();
    }

    public async Task<IActionResult> OnPost()
    {
        var hasPermission = await _permissionService.HasPermission(HttpContext, "MARKS_ENTRY");
        if (!hasPermission)
        {
            return RedirectToPage("/AccessDenied");
        }

        Header = await _marksService.GetHeader(GetCompanyId(), ExamScheduleId);

        if (Header == null)
        {
            return RedirectToPage("/Education/Examinations/Index");
        }

        // An empty or missing post is rejected before any enrolment check.
        if (Students == null || Students.Count == 0)
        {
            ModelState.AddModelError("", "No students found.");
            Students = await _marksService.GetStudents(GetCompanyId(), ExamScheduleId);
            return Page();
        }

        var enrolledStudents = await _marksService.GetStudents(GetCompanyId(), ExamScheduleId);
        // A set for membership tests; the same student posted twice still passes and is included
        // in the save twice.
        var enrolledStudentIds = enrolledStudents.Select(s => s.StudentId).ToHashSet();

        // Stops at the first bad row; nothing is saved until the loop finishes, though earlier
        // absent rows may already have been changed in memory.
        foreach (var student in Students)
        {
            if (!enrolledStudentIds.Contains(student.StudentId))
            {
                ModelState.AddModelError("", "One or more students do not belong to this exam.");
                Students = enrolledStudents;
                return Page();
            }

            if (!string.IsNullOrEmpty(student.Remarks) && student.Remarks.Length > 50)
            {
                ModelState.AddModelError("", $"Remarks cannot exceed 50 characters for {student.StudentName}.");
                Students = await _marksService.GetStudents(GetCompanyId(), ExamScheduleId);
                return Page();
            }

            if (!student.IsAbsent)
            {
                if (student.MarksObtained == null)
                {
                    ModelState.AddModelError("", $"Please enter marks for {student.StudentName}.");
                    Students = await _marksService.GetStudents(GetCompanyId(), ExamScheduleId);
                    return Page();
                }

                if (student.MarksObtained < 0)
                {
                    ModelState.AddModelError("", $"Marks cannot be negative for {student.StudentName}.");
                    Students = await _marksService.GetStudents(GetCompanyId(), ExamScheduleId);
                    return Page();
                }

                // With MaximumMarks 100, a value of 100 is accepted and 100.5 or 101 is rejected.
                if (student.MarksObtained > Header.MaximumMarks)
                {
                    ModelState.AddModelError("",
                        $"Marks cannot exceed {Header.MaximumMarks} for {student.StudentName}.");
                    Students = await _marksService.GetStudents(GetCompanyId(), ExamScheduleId);
                    return Page();
                }
            }
            else
            {
                // An absent student's entered marks are discarded and stored as 0.
                student.MarksObtained = 0;
                student.IsAbsent = true;
            }
        }

        // After the loop every row has non-null marks, so the fallback to 0 is not reached for
        // validated rows.
        var marks = Students.Select(s => new TalriVan.Models.Education.MarksEntry
        {
            CompanyId = GetCompanyId(),
            ExamId = Header.ExamId,
            ExamScheduleId = ExamScheduleId,
            StudentId = s.StudentId,
            MarksObtained = s.MarksObtained ?? 0,
            IsAbsent = s.IsAbsent,
            Remarks = s.Remarks,
            CreatedBy = GetUserId(),
            UpdatedBy = GetUserId()
        }).ToList();

        await _marksService.SaveMarks(marks);

        var exam = await _examService.GetExam(GetCompanyId(), Header.ExamId);
        // Only a Scheduled exam is advanced; other statuses, or an exam the service cannot find,
        // are left as they are.
        if (exam?.Status == "Scheduled")
        {
            await _examService.UpdateExamStatus(GetCompanyId(), Header.ExamId, "In Progress", (int)GetUserId());
        }

        await _logger.LogAudit(
            GetCompanyId(),
            GetUserId(),
            "MARKS ENTRY",
            "EXAM",
            Header.ExamId,
            "Marks saved for " + Header.ExamName);

        TempData["Success"] = "Marks saved successfully.";

        // Redirecting after a successful save means a browser refresh repeats the GET, not the
        // POST; the message is carried in TempData.
        return RedirectToPage(new { examScheduleId = ExamScheduleId });
    }

    private long GetCompanyId()
    {
        // Throws if the CompanyId claim is missing or not numeric; it is parsed again on each
        // call.
        return long.Parse(User.FindFirst("CompanyId")!.Value);
    }
    
    private long GetUserId()
    {
        return long.Parse(User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)!.Value);
    }

}
