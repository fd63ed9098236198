/*
 * Builds an examination results report for the company stored in the session. It loads the exam,
 * class, section and subject dropdowns. It then loads one row per marks entry that matches the
 * optional filters, with grade and pass/fail worked out in SQL. Once those rows are in memory, the
 * handler counts passes, fails and absences, derives a pass percentage, and groups the same rows
 * by exam, class, subject and grade for the summary tables. All of this happens in OnGetAsync over
 * a single connection, and every property keeps its empty default when the session holds no
 * company.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;

using Microsoft.Extensions.Configuration;

using System.Security.Claims;

namespace TalriVan.Pages.Education.Reports
{
    public class ExaminationReportModel : PageModel
    {
        /// <summary>
        /// Used only to read the "B2BDB" connection string when a request runs OnGetAsync.
        /// </summary>
        private readonly IConfiguration _config;

        // ==================================================
        // FILTERS
        // ==================================================

        [BindProperty(SupportsGet = true)]
        public string ReportType { get; set; } = "SUMMARY";

        /// <summary>
        /// When null, the result query drops the exam condition; when set, only marks entries whose
        /// exam schedule belongs to this exam are kept.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long? ExamId { get; set; }

        /// <summary>
        /// Compared with the student's ClassId, not with anything on the exam schedule; null means
        /// every class.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long? ClassId { get; set; }

        /// <summary>
        /// A set value also removes students whose SectionId is null, because the SQL equality test
        /// is never true for them; null keeps every student, with or without a section.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long? SectionId { get; set; }

        /// <summary>
        /// Compared with the exam schedule's SubjectId; null means all subjects.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long? SubjectId { get; set; }

        // ==================================================
        // DROPDOWNS
        // ==================================================

        public List<SelectListItem> Exams { get; set; }
            = new();

        /// <summary>
        /// Value holds ClassId cast to text in SQL, so a chosen option binds back into the long?
        /// ClassId filter; ordered by DisplayOrder, then name.
        /// </summary>
        public List<SelectListItem> Classes { get; set; }
            = new();

        /// <summary>
        /// Lists every section of the company, not only those of the chosen class; ordered by
        /// DisplayOrder, then name.
        /// </summary>
        public List<SelectListItem> Sections { get; set; }
            = new();

        /// <summary>
        /// Ordered by name only; Value holds SubjectId as text, as in the other dropdowns.
        /// </summary>
        public List<SelectListItem> Subjects { get; set; }
            = new();

        // ==================================================
        // TABLE RESULTS
        // ==================================================

        public List<ResultVM> Results { get; set; }
            = new();

        // ==================================================
        // SUMMARY
        // ==================================================

        public int TotalResults { get; set; }

        /// <summary>
        /// Matched case-insensitively against Result; the query returns only PASS or FAIL, so
        /// PassCount plus FailCount always equals TotalResults.
        /// </summary>
        public int PassCount { get; set; }

        /// <summary>
        /// Includes absent rows, which the query marks FAIL, so one absence is counted both here
        /// and in AbsentCount.
        /// </summary>
        public int FailCount { get; set; }

        /// <summary>
        /// Counted from Grade "AB", which the query sets only when IsAbsent is 1.
        /// </summary>
        public int AbsentCount { get; set; }

        /// <summary>
        /// Lies between 0 and 100 and is not rounded here; for example, 2 passes out of 3 rows
        /// gives 66.66...
        /// </summary>
        public decimal PassPercentage { get; set; }

        // ==================================================
        // REPORT SECTIONS
        // ==================================================

        public List<ReportItem> ExamReports { get; set; }
            = new();

        /// <summary>
        /// Each entry pairs a class name with its number of marks rows, not its number of students;
        /// a student with five subject marks counts five times.
        /// </summary>
        public List<ReportItem> ClassReports { get; set; }
            = new();

        /// <summary>
        /// Rows grouped by subject name, largest count first, with ties broken by name.
        /// </summary>
        public List<ReportItem> SubjectReports { get; set; }
            = new();

        /// <summary>
        /// Sorted by grade text rather than by band, so the list does not run in order from A+ down
        /// to F.
        /// </summary>
        public List<ReportItem> GradeReports { get; set; }
            = new();

        // ==================================================
        // CONSTRUCTOR
        // ==================================================

        public ExaminationReportModel(
            IConfiguration config)
        {
            // The configuration is injected here and read only when OnGetAsync opens its
            // connection.
            _config = config;
        }

        // ==================================================
        // ON GET
        // ==================================================

        public async Task OnGetAsync()
        {
            // The company id comes from session state; a missing value becomes 0 and ends the
            // handler before any query runs, leaving every list empty and every count at 0.
            int? sessionCompanyId =
                HttpContext.Session
                    .GetInt32("CompanyId");

            long companyId =
    sessionCompanyId ?? 0;

            if (companyId == 0)
            {
                return;
            }

            // One connection serves all five queries, which run one after another and never in
            // parallel; the using declaration disposes it when the method returns.
            using var con =
                new SqlConnection(

                    _config.GetConnectionString(
                        "B2BDB"));

            // ==================================================
            // EXAM DROPDOWN
            // ==================================================

            Exams =
                (await con.QueryAsync<SelectListItem>(

                @"
SELECT

    CAST(ExamId AS nvarchar(20)) AS Value,

    ExamName AS Text

FROM Exams

WHERE CompanyId = @CompanyId

ORDER BY
    StartDate DESC,
    ExamName
",

                new
                {
                    CompanyId = companyId
                }))

                .ToList();

            // ==================================================
            // CLASS DROPDOWN
            // ==================================================

            Classes =
                (await con.QueryAsync<SelectListItem>(

                @"
SELECT

    CAST(ClassId AS nvarchar(20)) AS Value,

    ClassName AS Text

FROM Classes

WHERE CompanyId = @CompanyId

ORDER BY
    DisplayOrder,
    ClassName
",

                new
                {
                    CompanyId = companyId
                }))

                .ToList();

            // ==================================================
            // SECTION DROPDOWN
            // ==================================================

            Sections =
                (await con.QueryAsync<SelectListItem>(

                @"
SELECT

    CAST(SectionId AS nvarchar(20)) AS Value,

    SectionName AS Text

FROM Sections

WHERE CompanyId = @CompanyId

ORDER BY
    DisplayOrder,
    SectionName
",

                new
                {
                    CompanyId = companyId
                }))

                .ToList();

            // ==================================================
            // SUBJECT DROPDOWN
            // ==================================================

            Subjects =
                (await con.QueryAsync<SelectListItem>(

                @"
SELECT

    CAST(SubjectId AS nvarchar(20)) AS Value,

    SubjectName AS Text

FROM Subjects

WHERE CompanyId = @CompanyId

ORDER BY SubjectName
",

                new
                {
                    CompanyId = companyId
                }))

                .ToList();

            // ==================================================
            // RESULT QUERY
            // ==================================================

            Results =
                (await con.QueryAsync<ResultVM>(

                @"
SELECT

    e.ExamName,

    LTRIM(
        RTRIM(
            ISNULL(a.FirstName, '') +

            CASE
                WHEN ISNULL(a.MiddleName, '') = ''
                THEN ''
                ELSE ' ' + a.MiddleName
            END +

            CASE
                WHEN ISNULL(a.LastName, '') = ''
                THEN ''
                ELSE ' ' + a.LastName
            END
        )
    ) AS StudentName,

    ISNULL(c.ClassName, '') AS ClassName,

    ISNULL(sec.SectionName, '') AS SectionName,

    sub.SubjectName,

    CASE
        WHEN me.IsAbsent = 1
            THEN 0
        ELSE ISNULL(me.MarksObtained, 0)
    END AS MarksObtained,

    CASE

        WHEN me.IsAbsent = 1
            THEN 'AB'

        WHEN ISNULL(es.MaximumMarks, 0) <= 0
            THEN 'F'

        WHEN
            ISNULL(me.MarksObtained, 0) * 100.0
            / es.MaximumMarks >= 91
            THEN 'A+'

        WHEN
            ISNULL(me.MarksObtained, 0) * 100.0
            / es.MaximumMarks >= 81
            THEN 'A'

        WHEN
            ISNULL(me.MarksObtained, 0) * 100.0
            / es.MaximumMarks >= 71
            THEN 'B+'

        WHEN
            ISNULL(me.MarksObtained, 0) * 100.0
            / es.MaximumMarks >= 61
            THEN 'B'

        WHEN
            ISNULL(me.MarksObtained, 0) * 100.0
            / es.MaximumMarks >= 51
            THEN 'C'

        WHEN
            ISNULL(me.MarksObtained, 0) * 100.0
            / es.MaximumMarks >= 35
            THEN 'D'

        ELSE 'F'

    END AS Grade,

    CASE

        WHEN me.IsAbsent = 1
            THEN 'FAIL'

        WHEN
            ISNULL(me.MarksObtained, 0)
            >= ISNULL(es.PassingMarks, 0)
            AND ISNULL(es.PassingMarks, 0) > 0
            THEN 'PASS'

        ELSE 'FAIL'

    END AS Result


FROM MarksEntry me


-- =========================================================
-- STUDENT
-- =========================================================

INNER JOIN Students st

    ON st.StudentId = me.StudentId

    AND st.CompanyId = me.CompanyId


-- =========================================================
-- ADMISSION
-- =========================================================

INNER JOIN Admissions a

    ON a.AdmissionId = st.AdmissionId

    AND a.CompanyId = st.CompanyId


-- =========================================================
-- CLASS
-- =========================================================

INNER JOIN Classes c

    ON c.ClassId = st.ClassId

    AND c.CompanyId = st.CompanyId


-- =========================================================
-- SECTION
-- =========================================================

LEFT JOIN Sections sec

    ON sec.SectionId = st.SectionId

    AND sec.CompanyId = st.CompanyId


-- =========================================================
-- EXAM SCHEDULE
-- =========================================================

INNER JOIN ExamSchedule es

    ON es.ExamScheduleId = me.ExamScheduleId

    AND es.CompanyId = me.CompanyId


-- =========================================================
-- EXAM
-- =========================================================

INNER JOIN Exams e

    ON e.ExamId = es.ExamId

    AND e.CompanyId = es.CompanyId


-- =========================================================
-- SUBJECT
-- =========================================================

INNER JOIN Subjects sub

    ON sub.SubjectId = es.SubjectId

    AND sub.CompanyId = es.CompanyId


WHERE

    me.CompanyId = @CompanyId


AND
    (
        @ExamId IS NULL
        OR es.ExamId = @ExamId
    )


AND
    (
        @ClassId IS NULL
        OR st.ClassId = @ClassId
    )


AND
    (
        @SectionId IS NULL
        OR st.SectionId = @SectionId
    )


AND
    (
        @SubjectId IS NULL
        OR es.SubjectId = @SubjectId
    )


ORDER BY

    e.ExamName,

    c.ClassName,

    sec.SectionName,

    TRY_CAST(st.RollNo AS INT),

    st.RollNo,

    StudentName,

    sub.SubjectName
",

                new
                {
                    CompanyId = companyId,
                    ExamId,
                    ClassId,
                    SectionId,
                    SubjectId
                }))

                .ToList();

            // Each row in Results is one marks entry that passed the joins and filters, so this
            // counts subject results, not students. The query sets grades from the percentage of
            // MaximumMarks: 91 and up is A+, then 81 is A, 71 is B+, 61 is B, 51 is C, 35 is D,
            // and anything lower is F. For example, 45 out of 60 is 75 percent, which gives B+. A
            // missing or zero MaximumMarks gives F, and an absent entry gives AB with marks shown
            // as 0.
            TotalResults =
                Results.Count;

            // The query returns PASS only when PassingMarks is above 0 and the marks reach it, so
            // a schedule with no passing mark always yields FAIL. Grade and Result are computed
            // separately: with PassingMarks of 40 out of 100, a score of 36 gets grade D but a
            // result of FAIL.
            PassCount =
                Results
                    .Count(x =>
                     string.Equals(x.Result,"PASS",StringComparison.OrdinalIgnoreCase));

            FailCount =
                Results
                    .Count(x =>
                     string.Equals(x.Result,"FAIL",StringComparison.OrdinalIgnoreCase));

            AbsentCount =
                Results
                    .Count(x =>
                     string.Equals(x.Grade,"AB",StringComparison.OrdinalIgnoreCase));

            // PassCount is cast to decimal before the multiply so the division does not truncate.
            // For example, 7 passes in 10 rows gives 70. The zero check avoids dividing by zero
            // when no rows match.
            PassPercentage =
                TotalResults == 0
                ? 0
                : (decimal)PassCount
                  * 100
                  / TotalResults;

            // ==================================================
            // EXAM REPORT
            // ==================================================

            ExamReports =

                Results

                    .GroupBy(x =>

                        string.IsNullOrWhiteSpace(
                            x.ExamName)

                        ? "Not Assigned"

                        : x.ExamName

                    )

                    .Select(g => new ReportItem
                    {
                        Name = g.Key,
                        Count = g.Count()
                    })

                    .OrderByDescending(x => x.Count)

                    .ThenBy(x => x.Name)

                    .ToList();

            // ==================================================
            // CLASS REPORT
            // ==================================================

            ClassReports =

                Results

                    .GroupBy(x =>

                        string.IsNullOrWhiteSpace(
                            x.ClassName)

                        ? "Not Assigned"

                        : x.ClassName

                    )

                    .Select(g => new ReportItem
                    {
                        Name = g.Key,
                        Count = g.Count()
                    })

                    .OrderByDescending(x => x.Count)

                    .ThenBy(x => x.Name)

                    .ToList();

            // ==================================================
            // SUBJECT REPORT
            // ==================================================

            SubjectReports =

                Results

                    .GroupBy(x =>

                        string.IsNullOrWhiteSpace(
                            x.SubjectName)

                        ? "Not Assigned"

                        : x.SubjectName

                    )

                    .Select(g => new ReportItem
                    {
                        Name = g.Key,
                        Count = g.Count()
                    })

                    .OrderByDescending(x => x.Count)

                    .ThenBy(x => x.Name)

                    .ToList();

            // ==================================================
            // GRADE REPORT
            // ==================================================

            GradeReports =

                Results

                    .GroupBy(x =>

                        string.IsNullOrWhiteSpace(
                            x.Grade)

                        ? "Not Specified"

                        : x.Grade

                    )

                    .Select(g => new ReportItem
                    {
                        Name = g.Key,
                        Count = g.Count()
                    })

                    .OrderBy(x => x.Name)

                    .ToList();
        }

        // ==================================================
        // RESULT VM
        // ==================================================

        public class ResultVM
        {
            /// <summary>
            /// ExamReports groups on this text, so two exams that share a name count as one group,
            /// and a blank name falls under "Not Assigned".
            /// </summary>
            public string ExamName { get; set; } = "";

            /// <summary>
            /// Built in SQL from first, middle and last names, skipping empty or null parts so no
            /// double spaces appear. Rows are ordered by exam, class, section, then by roll number
            /// as an integer where it parses, with the raw roll text as a tiebreak.
            /// </summary>
            public string StudentName { get; set; } = "";

            /// <summary>
            /// Comes from an inner join on Classes, so marks entries whose student has no matching
            /// class row do not appear in the results at all.
            /// </summary>
            public string ClassName { get; set; } = "";

            /// <summary>
            /// Empty when the student has no section, since Sections is left-joined; such rows sort
            /// ahead of named sections within their class.
            /// </summary>
            public string SectionName { get; set; } = "";

            /// <summary>
            /// Subjects are inner-joined through the exam schedule, so a schedule whose subject row
            /// is missing drops its marks entries.
            /// </summary>
            public string SubjectName { get; set; } = "";

            /// <summary>
            /// Set to 0 for an absent entry even if marks were stored, and to 0 when the stored
            /// marks are null.
            /// </summary>
            public decimal MarksObtained { get; set; }

            /// <summary>
            /// One of A+, A, B+, B, C, D, F or AB from the query's CASE; that CASE never yields a
            /// blank, so "Not Specified" does not appear in GradeReports for query rows.
            /// </summary>
            public string Grade { get; set; } = "";

            /// <summary>
            /// Either PASS or FAIL as set by the query; the summary counts compare it without
            /// regard to case.
            /// </summary>
            public string Result { get; set; } = "";
        }

        // ==================================================
        // REPORT ITEM
        // ==================================================

        public class ReportItem
        {
            /// <summary>
            /// Group key: an exam, class or subject name, "Not Assigned" when that name is blank,
            /// or a grade.
            /// </summary>
            public string Name { get; set; } = "";

            /// <summary>
            /// Number of result rows in the group, one per marks entry.
            /// </summary>
            public int Count { get; set; }
        }
    }
}
