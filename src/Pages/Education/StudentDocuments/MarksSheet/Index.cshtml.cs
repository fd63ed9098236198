/*
 * Builds a student's marks sheet page. A GET request checks that the session holds a company and
 * that the user has STUDENT_VIEW. It then loads the student and every marks entry for that
 * student, with both queries limited to the session's company. The totals, percentage and result
 * properties are computed from Marks each time they are read. Until OnGetAsync fills Marks, they
 * see an empty list and give 0, false and "NO RESULT".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

using TalriVan.Services;

namespace TalriVan.Pages.Education.StudentDocuments.MarksSheet
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _configuration;

        private readonly PermissionService _permissionService;

        /// <summary>
        /// Starts as an empty list so the computed totals never enumerate null, even when
        /// OnGetAsync returns early with a redirect.
        /// </summary>
        public List<MarksVM> Marks { get; set; } =
            new List<MarksVM>();

        public IndexModel(
            IConfiguration configuration,
            PermissionService permissionService)
        {
            _configuration =
                configuration;

            _permissionService =
                permissionService;
        }

        // student id from query

        [BindProperty(SupportsGet = true)]
        public long Id { get; set; }

        public StudentVM Student { get; set; }

        /// <summary>
        /// Sums over every loaded row across all exams, because the marks query does not filter by
        /// exam.
        /// </summary>
        public decimal TotalMaximumMarks =>
            Marks.Sum(x => x.MaximumMarks);

        public decimal TotalPassingMarks =>
            Marks.Sum(x => x.PassingMarks);

        /// <summary>
        /// An absent row adds 0 whatever MarksObtained holds, so an absence never counts towards
        /// the total.
        /// </summary>
        public decimal TotalMarksObtained =>
            Marks.Sum(x =>
                x.IsAbsent
                ? 0
                : x.MarksObtained);

        /// <summary>
        /// With 170 obtained out of 200, this gives 0.85 * 100 = 85.00. The guard returns 0 instead
        /// of dividing by zero when there are no rows or every maximum is 0. Math.Round with no
        /// mode rounds midpoints to even.
        /// </summary>
        public decimal Percentage
        {
            get
            {
                if (TotalMaximumMarks <= 0)
                    return 0;

                return Math.Round(
                    (TotalMarksObtained /
                    TotalMaximumMarks) * 100,
                    2);
            }
        }

        /// <summary>
        /// An empty list is not a pass. One absent row, or one row below its passing marks, fails
        /// the whole sheet.
        /// </summary>
        public bool AllSubjectsPassed
        {
            get
            {
                if (Marks.Count == 0)
                    return false;

                return Marks.All(x =>
                    !x.IsAbsent &&
                    x.MarksObtained >= x.PassingMarks);
            }
        }

        /// <summary>
        /// "NO RESULT" is returned only when no marks exist. Otherwise the result is decided
        /// entirely by AllSubjectsPassed.
        /// </summary>
        public string OverallResult
        {
            get
            {
                if (Marks.Count == 0)
                    return "NO RESULT";

                return AllSubjectsPassed
                    ? "PASS"
                    : "FAIL";
            }
        }

        public async Task<IActionResult> OnGetAsync()
{
    // A missing CompanyId in the session is treated as not logged in. Every later query depends on
    // this value.
    var companyId =
        HttpContext.Session.GetInt32(
            "CompanyId");

    if (companyId == null)
    {
        return RedirectToPage("/Login");
    }

    // =====================================================
    // PERMISSION
    // =====================================================
    var hasPermission =
        await _permissionService.HasPermission(
            HttpContext,
            "STUDENT_VIEW");

    // The permission is checked before Id is validated, so a user without STUDENT_VIEW never
    // learns whether the Id was valid.
    if (!hasPermission)
    {
        return RedirectToPage(
            "/AccessDenied");
    }

    // =====================================================
    // VALIDATION
    // =====================================================
    if (Id <= 0)
    {
        // An Id that is absent from the query string stays at its default of 0, so it ends up here
        // along with negative values.
        TempData["ErrorMessage"] =
            "Invalid student record.";

        return RedirectToPage(
            "/Education/StudentDocuments/Index");
    }

    using SqlConnection con =
        new SqlConnection(
            _configuration.GetConnectionString(
                "B2BDB"));

    // =====================================================
    // GET STUDENT
    // =====================================================
    string students = @"

SELECT TOP 1

    st.StudentId,

    st.StudentNo,

    adm.AdmissionId,

    adm.AdmissionNo,

    adm.AdmissionDate,

    CONCAT(
        adm.FirstName,
        ' ',
        ISNULL(adm.MiddleName + ' ', ''),
        ISNULL(adm.LastName, '')
    ) AS StudentName,

    adm.FatherName,

    adm.Gender,

    adm.DateOfBirth,

    adm.StudentMobile,

    adm.Status AS AdmissionStatus,

    st.Status AS StudentStatus,

    c.ClassName,

    sec.SectionName,

    bp.PeriodName AS AcademicPeriod

FROM Students st

INNER JOIN Admissions adm
    ON adm.AdmissionId = st.AdmissionId

LEFT JOIN Classes c
    ON c.ClassId = st.ClassId

LEFT JOIN Sections sec
    ON sec.SectionId = st.SectionId

LEFT JOIN BusinessPeriods bp
    ON bp.BusinessPeriodId = adm.BusinessPeriodId

WHERE

    st.StudentId = @StudentId

    AND st.CompanyId = @CompanyId;
";

    // The CompanyId filter means a student from another company returns null here, exactly like an
    // unknown Id. In StudentName, MiddleName + ' ' is NULL when MiddleName is NULL, so ISNULL
    // drops both the name and its trailing space.
    Student =
        await con.QueryFirstOrDefaultAsync<StudentVM>(
            students,
            new
            {
                StudentId = Id,

                CompanyId = companyId.Value
            });

    // Redirecting with TempData leaves Marks empty and avoids running the marks query for a
    // student who does not match.
    if (Student == null)
    {
        TempData["ErrorMessage"] =
            "Student record was not found.";

        return RedirectToPage(
            "/Education/StudentDocuments/Index");
    }

    // =====================================================
    // GET MARKS
    // =====================================================
    string marksQuery = @"

SELECT

    m.MarksEntryId,

    m.StudentId,

    m.ExamId,

    m.ExamScheduleId,

    e.ExamName,

    e.ExamTypeItemId,

    e.BusinessPeriodId,

    bp.PeriodName AS AcademicPeriod,

    es.SubjectId,

    sub.SubjectName,

    es.MaximumMarks,

    es.PassingMarks,

    ISNULL(m.MarksObtained, 0) AS MarksObtained,

    ISNULL(m.IsAbsent, 0) AS IsAbsent,

    ISNULL(m.Remarks, '') AS Remarks

FROM MarksEntry m

INNER JOIN ExamSchedule es
    ON es.ExamScheduleId = m.ExamScheduleId

INNER JOIN Exams e
    ON e.ExamId = m.ExamId

INNER JOIN Subjects sub
    ON sub.SubjectId = es.SubjectId

LEFT JOIN BusinessPeriods bp
    ON bp.BusinessPeriodId = e.BusinessPeriodId

WHERE

    m.CompanyId = @CompanyId

    AND m.StudentId = @StudentId

ORDER BY

    e.ExamName,

    sub.SubjectName;
";

    // The ISNULL defaults keep nullable columns from mapping null into the non-nullable decimal
    // and bool properties. A missing MarksObtained reads as 0 and a missing IsAbsent reads as
    // false.
    var result =
        await con.QueryAsync<MarksVM>(
            marksQuery,
            new
            {
                CompanyId =
                    companyId.Value,

                StudentId = Id
            });

    // Materialising the rows once lets every computed property enumerate the same in-memory list.
    Marks =
        result.ToList();

    return Page();
}

        public class StudentVM
        {
            public long StudentId { get; set; }

            public string StudentNo { get; set; } = "";

            public long AdmissionId { get; set; }

            public string AdmissionNo { get; set; } = "";

            public DateTime? AdmissionDate { get; set; }

            public string StudentName { get; set; } = "";

            public string FatherName { get; set; } = "";

            public string Gender { get; set; } = "";

            public DateTime? DateOfBirth { get; set; }

            public string StudentMobile { get; set; } = "";

            public string AdmissionStatus { get; set; } = "";

            public string StudentStatus { get; set; } = "";

            public string ClassName { get; set; } = "";

            public string SectionName { get; set; } = "";

            public string AcademicPeriod { get; set; } = "";

            /// <summary>
            /// For example, "X" with section "A" gives "X - A", "X" with no section gives "X", and
            /// a blank class gives "-" even when a section exists.
            /// </summary>
            public string DisplayClass
            {
                get
                {
                    if (string.IsNullOrWhiteSpace(ClassName))
                        return "-";

                    if (string.IsNullOrWhiteSpace(SectionName))
                        return ClassName;

                    return ClassName + " - " + SectionName;
                }
            }

            /// <summary>
            /// The format is day, abbreviated month name, then four-digit year. The month name
            /// follows the current culture because no culture is passed.
            /// </summary>
            public string DisplayDateOfBirth
            {
                get
                {
                    if (DateOfBirth == null)
                        return "-";

                    return DateOfBirth.Value.ToString("dd-MMM-yyyy");
                }
            }
        }

        public class MarksVM
        {
            public long MarksEntryId { get; set; }

            public long StudentId { get; set; }

            public long ExamId { get; set; }

            public long ExamScheduleId { get; set; }

            public string ExamName { get; set; } = "";

            public long? ExamTypeItemId { get; set; }

            public long? BusinessPeriodId { get; set; }

            public string AcademicPeriod { get; set; } = "";

            public long SubjectId { get; set; }

            public string SubjectName { get; set; } = "";

            public decimal MaximumMarks { get; set; }

            public decimal PassingMarks { get; set; }

            public decimal MarksObtained { get; set; }

            public bool IsAbsent { get; set; }

            public string Remarks { get; set; } = "";

            /// <summary>
            /// This is the per-row version of the AllSubjectsPassed rule: absence always fails,
            /// otherwise the row passes when its marks are at or above its passing marks.
            /// </summary>
            public bool IsPassed
            {
                get
                {
                    if (IsAbsent)
                        return false;

                    return MarksObtained >= PassingMarks;
                }
            }

            /// <summary>
            /// Absence is checked first, so an absent row shows "ABSENT" rather than "FAIL", even
            /// though IsPassed is false for it.
            /// </summary>
            public string Result
            {
                get
                {
                    if (IsAbsent)
                        return "ABSENT";

                    return IsPassed
                        ? "PASS"
                        : "FAIL";
                }
            }
        }
    }
}
