/*
 * Builds report cards for every active student in one class section for a single exam, scoped to
 * the company stored in the session. OnGetAsync checks the EXAM_VIEW permission and the session
 * company, then hands off to LoadReportCards. LoadReportCards uses one SQL connection to read the
 * exam header, the class and section names, the student list, and then each student's subject
 * marks. From those marks it computes totals, percentage, grade and pass/fail per student, then
 * sorts and ranks the students into ReportCards. The nested view models receive Dapper rows, and
 * the subject model derives its own percentage, grade and result.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Education.Results.ReportCards
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        public IndexModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        /// <summary>
        /// The connection string is read from configuration each time this property is used, and
        /// the same named entry is used for every query.
        /// </summary>
        private string Connection =>
            _config.GetConnectionString("B2BDB");

        /// <summary>
        /// These four ids are bound from the query string on GET requests and stay 0 when a value
        /// is absent.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long BusinessPeriodId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long ExamId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long ClassId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long SectionId { get; set; }

        /// <summary>
        /// These header values keep their empty or null defaults unless the exam lookup finds a
        /// row.
        /// </summary>
        public string BusinessPeriodName { get; set; } = "";

        public string ExamName { get; set; } = "";

        public string ExamType { get; set; } = "";

        public string ClassName { get; set; } = "";

        public string SectionName { get; set; } = "";

        public DateTime? ExamStartDate { get; set; }

        public DateTime? ExamEndDate { get; set; }

        public DateTime? ResultDate { get; set; }

        /// <summary>
        /// This list stays empty when the filters are incomplete or the exam is not found, so the
        /// page renders with no rows.
        /// </summary>
        public List<StudentReportCardVM> ReportCards { get; set; }
            = new();

        public async Task<IActionResult> OnGetAsync()
        {
            // The permission check runs before the session check, so a user without EXAM_VIEW is
            // sent to AccessDenied even when no company is set.
            bool hasView =
                await _permissionService.HasPermission(
                    HttpContext,
                    "EXAM_VIEW");

            if (!hasView)
                return RedirectToPage("/AccessDenied");

            // A missing CompanyId key gives null, which becomes 0 and is treated as not logged in.
            long companyId =
                HttpContext.Session.GetInt32("CompanyId") ?? 0;

            if (companyId == 0)
                return RedirectToPage("/Login");

            // BusinessPeriodId is not part of this check and is used only as a filter in the exam
            // query. An incomplete filter set returns the empty page without touching the
            // database.
            if (ExamId <= 0 ||
                ClassId <= 0 ||
                SectionId <= 0)
            {
                return Page();
            }

            await LoadReportCards(companyId);

            return Page();
        }

        private async Task LoadReportCards(
            long companyId)
        {
            using SqlConnection con =
                new SqlConnection(Connection);

            // The exam must match the company, the exam id and the period together. A period that
            // does not own the exam gives null here.
            var exam =
                await con.QueryFirstOrDefaultAsync<ExamDetailsVM>(
@"

SELECT

    e.ExamId,

    e.ExamName,

    e.ExamTypeItemId,

    e.BusinessPeriodId,

    e.StartDate,

    e.EndDate,

    e.ResultDate,

    bp.PeriodName AS BusinessPeriodName

FROM Exams e

INNER JOIN BusinessPeriods bp
    ON bp.BusinessPeriodId = e.BusinessPeriodId

WHERE

    e.CompanyId = @CompanyId

AND e.ExamId = @ExamId

AND e.BusinessPeriodId = @BusinessPeriodId

",
                    new
                    {
                        CompanyId = companyId,
                        ExamId = ExamId,
                        BusinessPeriodId = BusinessPeriodId
                    });

            // Returning here leaves ReportCards empty and the class and section names unset, even
            // when those ids are valid.
            if (exam == null)
                return;

            BusinessPeriodName =
                exam.BusinessPeriodName;

            ExamName = exam.ExamName;

            // Maps the numeric type id to a label. Any id outside 1–8, for example 9, shows as
            // "Unknown".
            ExamType =
                exam.ExamTypeItemId switch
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

            ExamStartDate = exam.StartDate;
            ExamEndDate = exam.EndDate;
            ResultDate = exam.ResultDate;

            string className =
                await con.ExecuteScalarAsync<string>(
@"

SELECT ClassName

FROM Classes

WHERE CompanyId = @CompanyId
AND ClassId = @ClassId

",
                    new
                    {
                        CompanyId = companyId,
                        ClassId = ClassId
                    });

            // ExecuteScalarAsync gives null when no class matches this company and id, so the name
            // falls back to an empty string.
            ClassName = className ?? "";

            string sectionName =
                await con.ExecuteScalarAsync<string>(
@"

SELECT SectionName

FROM Sections

WHERE CompanyId = @CompanyId
AND SectionId = @SectionId

",
                    new
                    {
                        CompanyId = companyId,
                        SectionId = SectionId
                    });

            SectionName = sectionName ?? "";

            // SectionId is always above 0 here, so ISNULL(@SectionId, 0) is that id, and students
            // with a NULL section never match. TRY_CAST orders numeric roll numbers by value. A
            // non-numeric roll number casts to NULL, which SQL Server sorts first, with the string
            // value as tiebreaker. For example, "A", "2" and "10" come out as A, 2, 10.
            var students =
                await con.QueryAsync<StudentReportCardVM>(
@"

SELECT

    s.StudentId,

    s.StudentNo,

    ISNULL(s.RollNo, '') AS RollNo,

    LTRIM(RTRIM(

        a.FirstName +

        CASE
            WHEN a.MiddleName IS NULL
                 OR a.MiddleName = ''
            THEN ''
            ELSE ' ' + a.MiddleName
        END +

        CASE
            WHEN a.LastName IS NULL
                 OR a.LastName = ''
            THEN ''
            ELSE ' ' + a.LastName
        END

    )) AS StudentName

FROM Students s

INNER JOIN Admissions a
    ON a.AdmissionId = s.AdmissionId

WHERE

    s.CompanyId = @CompanyId

AND s.ClassId = @ClassId

AND ISNULL(s.SectionId, 0) =
    ISNULL(@SectionId, 0)

AND s.Status = 'Active'

ORDER BY

    TRY_CAST(s.RollNo AS INT),

    s.RollNo

",
                    new
                    {
                        CompanyId = companyId,
                        ClassId = ClassId,
                        SectionId = SectionId
                    });

            // The list is materialised so the loop can fill in computed fields and the ranking can
            // later re-sort these same objects.
            var list = students.ToList();

            // Each student triggers a separate subject query on the open connection, so the number
            // of database calls grows with class size.
            foreach (var student in list)
            {
                // The LEFT JOIN keeps every scheduled subject even when no marks entry exists. A
                // missing entry reads as 0 marks and not absent, so it counts as a fail whenever
                // PassingMarks is above 0.
                var subjects =
                    await con.QueryAsync<ReportCardSubjectVM>(
@"

SELECT

    es.ExamScheduleId,

    es.SubjectId,

    sub.SubjectName,

    es.MaximumMarks,

    es.PassingMarks,

    ISNULL(me.MarksObtained, 0) AS MarksObtained,

    ISNULL(me.IsAbsent, 0) AS IsAbsent

FROM ExamSchedule es

INNER JOIN Subjects sub
    ON sub.SubjectId = es.SubjectId

LEFT JOIN MarksEntry me

    ON me.ExamScheduleId = es.ExamScheduleId

AND me.StudentId = @StudentId

WHERE

    es.CompanyId = @CompanyId

AND es.ExamId = @ExamId

AND es.ClassId = @ClassId

AND ISNULL(es.SectionId, 0) =
    ISNULL(@SectionId, 0)

ORDER BY

    es.ExamScheduleId

",
                        new
                        {
                            CompanyId = companyId,
                            ExamId = ExamId,
                            ClassId = ClassId,
                            SectionId = SectionId,
                            StudentId = student.StudentId
                        });

                // Absent subjects still add their MaximumMarks to the denominator but contribute 0
                // marks, and they count as failed as well as absent.
                student.Subjects = subjects.ToList();

                //
                // TOTAL MARKS
                //

                student.TotalMarks =
                    student.Subjects.Sum(x =>

                        x.IsAbsent
                        ? 0
                        : x.MarksObtained);

                //
                // MAXIMUM MARKS
                //

                student.MaximumMarks =
                    student.Subjects.Sum(
                        x => x.MaximumMarks);

                //
                // TOTAL SUBJECTS
                //

                student.TotalSubjects =
                    student.Subjects.Count;

                //
                // ABSENT COUNT
                //

                student.AbsentSubjects =
                    student.Subjects.Count(
                        x => x.IsAbsent);

                //
                // FAILED COUNT
                //

                student.FailedSubjects =
                    student.Subjects.Count(
                        x => x.IsAbsent ||
                             x.MarksObtained <
                             x.PassingMarks);

                //
                // PERCENTAGE
                //

                if (student.MaximumMarks > 0)
                {
                    // Decimal arithmetic avoids integer truncation. For example, 180 out of 250
                    // gives 18000 / 250 = 72.00, which maps to grade B+.
                    student.Percentage =
                        Math.Round(

                            (student.TotalMarks * 100)
                            / student.MaximumMarks,

                            2
                        );
                }
                else
                {
                    // A student with no scheduled subjects gets 0 percent, grade F, and "Fail",
                    // because TotalSubjects is 0.
                    student.Percentage = 0;
                }

                //
                // GRADE
                //

                student.Grade =
                    GetGrade(student.Percentage);

                //
                // RESULT
                //

                student.ResultStatus =

                    student.FailedSubjects == 0
                    && student.TotalSubjects > 0

                    ? "Pass"

                    : "Fail";
            }

            //
            // RANKING
            //

            var rankedStudents =

                list
                .OrderByDescending(x => x.Percentage)
                .ThenByDescending(x => x.TotalMarks)
                .ThenBy(x => x.RollNo)
                .ToList();

            // Tied students share a rank, and the next different student takes its 1-based
            // position, so ranks run 1, 1, 3.
            int currentRank = 1;

            decimal? previousTotal = null;
            decimal? previousPercentage = null;

            for (int i = 0;
                 i < rankedStudents.Count;
                 i++)
            {
                if (i == 0)
                {
                    rankedStudents[i].Rank = currentRank;
                }
                else
                {
                    // A tie needs equal TotalMarks and equal Percentage. The sort puts such
                    // students next to each other. On the first pass the previous values are null,
                    // which is why i == 0 is handled separately.
                    if (rankedStudents[i].TotalMarks ==
                            previousTotal
                        &&

                        rankedStudents[i].Percentage ==
                            previousPercentage)
                    {
                        rankedStudents[i].Rank =
                            currentRank;
                    }
                    else
                    {
                        // Jumping to i + 1 skips the ranks used up by the tie. For example, the
                        // third student after two tied at rank 1 gets rank 3.
                        currentRank = i + 1;

                        rankedStudents[i].Rank =
                            currentRank;
                    }
                }

                previousTotal =
                    rankedStudents[i].TotalMarks;

                previousPercentage =
                    rankedStudents[i].Percentage;
            }

            // ReportCards ends up in rank order, not roll-number order, with equal scores falling
            // back to RollNo compared as a string.
            ReportCards = rankedStudents;
        }

        /// <summary>
        /// The bands are checked from the top down, so a value between whole numbers falls to the
        /// lower band. For example, 90.5 gives "A", and 34.99 gives "F".
        /// </summary>
        private string GetGrade(decimal percentage)
        {
            if (percentage >= 91)
                return "A+";

            if (percentage >= 81)
                return "A";

            if (percentage >= 71)
                return "B+";

            if (percentage >= 61)
                return "B";

            if (percentage >= 51)
                return "C";

            if (percentage >= 35)
                return "D";

            return "F";
        }

        /// <summary>
        /// This is the Dapper target for the exam header query. StartDate and EndDate are
        /// non-nullable, unlike ResultDate.
        /// </summary>
        public class ExamDetailsVM
        {
            public long ExamId { get; set; }

            public string ExamName { get; set; } = "";

            public long ExamTypeItemId { get; set; }

            public long BusinessPeriodId { get; set; }

            public string BusinessPeriodName { get; set; } = "";

            public DateTime StartDate { get; set; }

            public DateTime EndDate { get; set; }

            public DateTime? ResultDate { get; set; }
        }

        /// <summary>
        /// The identity and name fields come from the student query. Subjects and all totals,
        /// grade, result and rank are filled in by LoadReportCards.
        /// </summary>
        public class StudentReportCardVM
        {
            public long StudentId { get; set; }

            public string StudentNo { get; set; } = "";

            public string RollNo { get; set; } = "";

            public string StudentName { get; set; } = "";

            public List<ReportCardSubjectVM> Subjects { get; set; }
                = new();

            public int TotalSubjects { get; set; }

            public decimal TotalMarks { get; set; }

            public decimal MaximumMarks { get; set; }

            public decimal Percentage { get; set; }

            public int Rank { get; set; }
            public string Grade { get; set; } = "";
            public string ResultStatus { get; set; } = "";
            public int AbsentSubjects { get; set; }

            public int FailedSubjects { get; set; }
        }

        public class ReportCardSubjectVM
        {
            public long ExamScheduleId { get; set; }

            public long SubjectId { get; set; }

            public string SubjectName { get; set; } = "";

            public decimal MaximumMarks { get; set; }

            public decimal PassingMarks { get; set; }

            public decimal MarksObtained { get; set; }

            public bool IsAbsent { get; set; }

            /// <summary>
            /// This is computed on every read from the stored marks. For example, 45 of 60 gives
            /// 75.00. A MaximumMarks of 0 or less returns 0 instead of dividing.
            /// </summary>
            public decimal Percentage
            {
                get
                {
                    if (MaximumMarks <= 0)
                        return 0;

                    return Math.Round(

                        (
                            MarksObtained
                            * 100
                        )
                        / MaximumMarks,

                        2
                    );
                }
            }

            /// <summary>
            /// This uses the same bands as GetGrade, but applied to the single subject, and an
            /// absent subject shows "AB" before any band is checked.
            /// </summary>
            public string Grade
            {
                get
                {
                    if (IsAbsent)
                        return "AB";

                    if (Percentage >= 91)
                        return "A+";

                    if (Percentage >= 81)
                        return "A";

                    if (Percentage >= 71)
                        return "B+";

                    if (Percentage >= 61)
                        return "B";

                    if (Percentage >= 51)
                        return "C";

                    if (Percentage >= 35)
                        return "D";

                    return "F";
                }
            }

            /// <summary>
            /// Absence is tested first. Marks equal to PassingMarks pass, for example 35 against
            /// 35, which matches the failed-subject count in LoadReportCards.
            /// </summary>
            public string Result
            {
                get
                {
                    if (IsAbsent)
                        return "Absent";

                    if (MarksObtained < PassingMarks)
                        return "Fail";

                    return "Pass";
                }
            }
        }
    }
}
