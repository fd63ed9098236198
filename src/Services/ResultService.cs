/*
 * Builds exam result sheets for one class and section from SQL Server through Dapper, checks that
 * they are complete, and marks an exam as completed. GetResults runs one grouped query that yields
 * a row per student, then works out percentage, grade, status and rank in memory. ProcessResults
 * runs its count checks in a fixed order: exam exists, subjects scheduled, active students
 * present, every student has an entry for every subject. Only then does it call GetResults and
 * wrap the outcome in a ResultProcessVM. PublishResults updates the exam row on its own, and each
 * public method opens its own connection.
 */
using Dapper;

using TalriVan.Models.Education;

using Microsoft.Data.SqlClient;

namespace TalriVan.Services
{

    public class ResultService
    {

        /// <summary>
        /// Kept only so the Connection property can read the connection string on each use.
        /// </summary>
        private readonly
            Microsoft
            .Extensions
            .Configuration
            .IConfiguration
            _config;

        public ResultService(

            Microsoft
                .Extensions
                .Configuration
                .IConfiguration config

        )
        {

            _config = config;

        }

        /// <summary>
        /// The null-forgiving operator only silences the compiler; nothing here checks that a
        /// "B2BDB" entry exists.
        /// </summary>
        private string Connection
        {

            get
            {

                return _config
                    .GetConnectionString("B2BDB")!;

            }

        }

        /// <summary>
        /// Returns ranked students who have all their marks, followed by pending students with rank
        /// 0, for one company, exam, class and section.
        /// </summary>
        public async Task<
       List<StudentResultVM>
   >
   GetResults(

       long companyId,
       long examId,
       long classId,
       long sectionId

   )
        {

            using SqlConnection con =
                new SqlConnection(
                    Connection
                );

            // Each active student is joined to every schedule row for the class and section, with
            // a missing section treated as 0, so sectionId 0 selects students without a section.
            // MarksEntry is a LEFT JOIN, so a subject with no entry still counts toward
            // TotalSubjects but not toward EnteredSubjects, and it adds 0 marks. When no entry
            // exists, IsAbsent is NULL and the subject counts as neither passed nor failed.
            // TRY_CAST sorts numeric roll numbers by value and puts non-numeric ones (NULL) first:
            // "A", "2", "10".
            string sql = @"

;WITH ResultData AS
(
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
        )) AS StudentName,

        e.ExamId,

        e.ExamName,

        c.ClassId,

        c.ClassName,

        ISNULL(sec.SectionId, 0) AS SectionId,

        ISNULL(sec.SectionName, '') AS SectionName,

   COUNT(es.SubjectId) AS TotalSubjects,

COUNT(me.MarksEntryId) AS EnteredSubjects,

SUM(es.MaximumMarks) AS MaximumMarks,

SUM(ISNULL(me.MarksObtained, 0)) AS TotalMarks,

        SUM(
            CASE
                WHEN me.IsAbsent = 1
                    THEN 1
                ELSE 0
            END
        ) AS AbsentSubjects,

        SUM(
            CASE
                WHEN me.IsAbsent = 0
                     AND ISNULL(me.MarksObtained, 0)
                         >= es.PassingMarks
                    THEN 1
                ELSE 0
            END
        ) AS PassedSubjects,

        SUM(
            CASE
                WHEN me.IsAbsent = 1
                     OR me.MarksObtained < es.PassingMarks
                    THEN 1
                ELSE 0
            END
        ) AS FailedSubjects

    FROM Students s

    INNER JOIN Admissions a
        ON a.AdmissionId = s.AdmissionId

    INNER JOIN Classes c
        ON c.ClassId = s.ClassId

    LEFT JOIN Sections sec
        ON sec.SectionId = s.SectionId

    INNER JOIN ExamSchedule es
        ON es.CompanyId = s.CompanyId
        AND es.ClassId = s.ClassId
        AND ISNULL(es.SectionId, 0)
            = ISNULL(s.SectionId, 0)

    INNER JOIN Exams e
        ON e.ExamId = es.ExamId

LEFT JOIN MarksEntry me
    ON me.CompanyId = es.CompanyId
    AND me.ExamId = es.ExamId
    AND me.StudentId = s.StudentId
    AND me.ExamScheduleId = es.ExamScheduleId

    WHERE

        s.CompanyId = @CompanyId

        AND s.Status = 'Active'

        AND es.ExamId = @ExamId

        AND s.ClassId = @ClassId

        AND ISNULL(s.SectionId, 0)
            = ISNULL(@SectionId, 0)

    GROUP BY

        s.StudentId,
        s.StudentNo,
        s.RollNo,

        a.FirstName,
        a.MiddleName,
        a.LastName,

        e.ExamId,
        e.ExamName,

        c.ClassId,
        c.ClassName,

        ISNULL(sec.SectionId, 0),
        ISNULL(sec.SectionName, '')
)

SELECT *

FROM ResultData

ORDER BY
    TRY_CAST(RollNo AS INT),
    RollNo;
";

            // Dapper maps each result column by name onto a StudentResultVM property.
            var rows =
                await con.QueryAsync<
                    StudentResultVM
                >(
                    sql,

                    new
                    {

                        CompanyId = companyId,

                        ExamId = examId,

                        ClassId = classId,

                        SectionId = sectionId

                    }
                );

            List<StudentResultVM> allResults =
                rows.ToList();

            foreach (
                var item
                in allResults
            )
            {

                // A zero MaximumMarks would divide by zero, so the percentage is set to 0 instead,
                // which grades as "F".
                if (item.MaximumMarks
                    > 0)
                {

                    // Example: 435 marks out of 500 gives 43500 / 500 = 87, which GetGrade turns
                    // into "A".
                    item.Percentage =
                        Math.Round(

                            (item.TotalMarks * 100)
                            / item.MaximumMarks,

                            2

                        );

                }
                else
                {

                    item.Percentage = 0;

                }

                item.Grade =
                    GetGrade(
                        item.Percentage
                    );

                // Fewer entered subjects than scheduled marks the student as pending, and this
                // replaces the grade just computed with "-" and sets the rank to 0.
                if (item.EnteredSubjects
                    <
                    item.TotalSubjects)
                {

                    item.ResultStatus =
                        "Pending";

                    item.Grade =
                        "-";

                    item.Rank = 0;

                }
                else
                {

                    // Absent subjects count as failed in the query, so a single absence makes the
                    // result "Fail".
                    item.ResultStatus =
                        item.FailedSubjects == 0
                        ? "Pass"
                        : "Fail";

                }

            }

            // Students are ranked by percentage, then by total marks, and then by RollNo compared
            // as text. This text order differs from the numeric ordering used in the SQL.
            List<StudentResultVM> complete =

                allResults

                    .Where(
                        x =>
                        x.ResultStatus
                        != "Pending"
                    )

                    .OrderByDescending(
                        x =>
                        x.Percentage
                    )

                    .ThenByDescending(
                        x =>
                        x.TotalMarks
                    )

                    .ThenBy(
                        x =>
                        x.RollNo
                    )

                    .ToList();

            // Pending students keep no rank and are ordered only by RollNo as text.
            List<StudentResultVM> pending =

                allResults

                    .Where(
                        x =>
                        x.ResultStatus
                        == "Pending"
                    )

                    .OrderBy(
                        x =>
                        x.RollNo
                    )

                    .ToList();

            // Equal scores share a rank and the next distinct score skips ahead, because rank
            // becomes i + 1. For example, scores of 90, 85, 85 and 80 give ranks 1, 2, 2 and 4.
            int rank = 1;

            // The -1 starting values are never compared, because the i == 0 branch handles the
            // first student.
            decimal previousMarks = -1;
            decimal previousPercentage = -1;

            for (
                int i = 0;
                i < complete.Count;
                i++
            )
            {

                // Two students tie only when both TotalMarks and Percentage match the student just
                // before them in the sorted list.
                if (i == 0)
                {

                    complete[i].Rank = 1;

                }
                else if (
                    complete[i].TotalMarks
                    == previousMarks
                    &&

                    complete[i].Percentage
                    == previousPercentage
                )
                {

                    complete[i].Rank =
                        rank;

                }
                else
                {

                    rank = i + 1;

                    complete[i].Rank =
                        rank;

                }

                previousMarks =
                    complete[i].TotalMarks;

                previousPercentage =
                    complete[i].Percentage;

            }

            // Ranked students come first, followed by pending students in RollNo order.
            return

                complete
                    .Concat(pending)
                    .ToList();

        }
        /// <summary>
        /// Each check returns a failure message as soon as it fails, and results are built only
        /// when every check passes.
        /// </summary>
        public async Task<
    ResultProcessVM
>
ProcessResults(

    long companyId,
    long examId,
    long classId,
    long sectionId

)
        {

            using SqlConnection con =
                new SqlConnection(
                    Connection
                );

            // The exam must belong to the given company; otherwise processing stops here.
            int exists =
                await con.ExecuteScalarAsync<int>(

                    @"

SELECT COUNT(1)

FROM Exams

WHERE CompanyId = @CompanyId
AND ExamId = @ExamId

",

                    new
                    {

                        CompanyId =
                            companyId,

                        ExamId =
                            examId

                    }

                );

            if (exists == 0)
            {

                return new ResultProcessVM
                {

                    Success = false,

                    Message =
                        "Examination was not found."

                };

            }

            // Counts the subjects scheduled for this exam, class and section, using the same
            // 0-for-no-section rule as the result query.
            int scheduleCount =
                await con.ExecuteScalarAsync<int>(

                    @"

SELECT COUNT(1)

FROM ExamSchedule

WHERE CompanyId = @CompanyId
AND ExamId = @ExamId
AND ClassId = @ClassId
AND ISNULL(SectionId, 0)
    = ISNULL(@SectionId, 0)

",

                    new
                    {

                        CompanyId =
                            companyId,

                        ExamId =
                            examId,

                        ClassId =
                            classId,

                        SectionId =
                            sectionId

                    }

                );

            if (scheduleCount == 0)
            {

                return new ResultProcessVM
                {

                    Success = false,

                    Message =
                        "No subjects have been scheduled for the selected examination, class and section."

                };

            }

            // The active-student count does not depend on the exam, matching the student filter in
            // GetResults.
            int studentCount =
                await con.ExecuteScalarAsync<int>(

                    @"

SELECT COUNT(1)

FROM Students s

WHERE s.CompanyId = @CompanyId

AND s.Status = 'Active'

AND s.ClassId = @ClassId

AND ISNULL(s.SectionId, 0)
    = ISNULL(@SectionId, 0)

",

                    new
                    {

                        CompanyId =
                            companyId,

                        ClassId =
                            classId,

                        SectionId =
                            sectionId

                    }

                );

            if (studentCount == 0)
            {

                return new ResultProcessVM
                {

                    Success = false,

                    Message =
                        "No active students found for the selected class and section."

                };

            }

            // Each active student needs one entry per scheduled subject. For example, 30 students
            // and 6 subjects give 180 expected entries.
            int expectedEntries =
                studentCount *
                scheduleCount;

            // An entry counts only if both its student and its schedule row fall in this class,
            // section and exam. Entries marked absent count as entered. Only the totals are
            // compared, so which student or subject lacks an entry is not identified.
            int actualEntries =
                await con.ExecuteScalarAsync<int>(

                    @"

SELECT COUNT(1)

FROM MarksEntry me

INNER JOIN Students s
    ON s.StudentId = me.StudentId

INNER JOIN ExamSchedule es
    ON es.ExamScheduleId = me.ExamScheduleId

WHERE

    me.CompanyId = @CompanyId

    AND me.ExamId = @ExamId

    AND es.ExamId = @ExamId

    AND s.CompanyId = @CompanyId

    AND s.Status = 'Active'

    AND s.ClassId = @ClassId

    AND ISNULL(s.SectionId, 0)
        = ISNULL(@SectionId, 0)

    AND es.ClassId = @ClassId

    AND ISNULL(es.SectionId, 0)
        = ISNULL(@SectionId, 0)

",

                    new
                    {

                        CompanyId =
                            companyId,

                        ExamId =
                            examId,

                        ClassId =
                            classId,

                        SectionId =
                            sectionId

                    }

                );

            // Processing is blocked only when entries fall short; a count equal to or above the
            // expected number passes.
            if (actualEntries
                < expectedEntries)
            {

                int pendingCount =
                    expectedEntries
                    -
                    actualEntries;

                // The message changes its wording for one entry: 1 gives "1 mark entry is still
                // pending.", and 3 gives "3 mark entries are still pending."
                return new ResultProcessVM
                {

                    Success = false,

                    Message =
                        "Results cannot be processed yet. "
                        + pendingCount
                        + " mark entr"
                        +
                        (
                            pendingCount == 1
                            ? "y is"
                            : "ies are"
                        )
                        +
                        " still pending."

                };

            }

            // GetResults opens its own second connection while this one is still in scope.
            var results =
                await GetResults(

                    companyId,

                    examId,

                    classId,

                    sectionId

                );

            // Guards the case where the grouped query returns no rows even though all the counts
            // passed.
            if (results.Count == 0)
            {

                return new ResultProcessVM
                {

                    Success = false,

                    Message =
                        "No results were found to process."

                };

            }

            return new ResultProcessVM
            {

                Success = true,

                Message =

                    "Results processed successfully for "
                    +
                    results.Count
                    +
                    " student(s).",

                StudentCount =
                    results.Count,

                Results =
                    results

            };

        }
        /// <summary>
        /// Returns the number of rows updated, which is 0 when no exam matches the company and id.
        /// It does not check whether results were processed.
        /// </summary>
        public async Task<int>
PublishResults(

    long companyId,
    long examId

)
        {

            using SqlConnection con =
                new SqlConnection(

                    Connection

                );

            return

                await con.ExecuteAsync(

                    @"

UPDATE Exams

SET
    Status = 'Completed',
    UpdatedAt = GETUTCDATE()

WHERE
    CompanyId = @CompanyId

AND ExamId = @ExamId

",

                    new
                    {

                        CompanyId =
                            companyId,

                        ExamId =
                            examId

                    }

                );

        }
        /// <summary>
        /// Each band's lower bound is inclusive and values between bands fall to the lower band.
        /// For example, 90.99 gives "A", 35 gives "D" and 34.99 gives "F".
        /// </summary>
        private string GetGrade(
    decimal percentage
)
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

    }
    /// <summary>
    /// On failure only Success and Message are set, so StudentCount stays 0 and Results stays an
    /// empty list rather than null.
    /// </summary>
    public class ResultProcessVM
    {

        public bool Success
        {
            get;
            set;
        }

        public int StudentCount
        {
            get;
            set;
        }

        public string Message
        {

            get;
            set;

        } = "";

        public List<StudentResultVM>
            Results
        {
            get;
            set;

        } =

            new List<
                StudentResultVM
            >();

    }
}
