/*
 * Reads and writes exam marks in SQL Server through Dapper, always filtered by company id.
 * GetHeader loads the descriptive fields of one exam schedule. GetStudents lists the active
 * students of that schedule's class and section, together with any marks already saved, so a
 * screen can show a header and an editable grid. SaveMarks writes the edited rows back, updating
 * or inserting each student's row inside one transaction. The methods share only configuration,
 * and each opens its own connection.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using TalriVan.Models.Education;

namespace TalriVan.Services
{
    public class MarksEntryService
    {
        private readonly IConfiguration _config;

        public MarksEntryService(IConfiguration config)
        {
            _config = config;
        }

        /// <summary>
        /// Read on every access, so each method connects with the current "B2BDB" connection
        /// string.
        /// </summary>
        private string Connection =>
            _config.GetConnectionString("B2BDB");

        // =========================
        // GET EXAM HEADER
        // =========================
        public async Task<MarksEntryHeaderVM?> GetHeader(
            long companyId,
            long examScheduleId)
        {
            // Returns null when no schedule matches the company and schedule id. The section join
            // is left, so a schedule without a section still returns; the other joins are inner.
            using var con =
                new SqlConnection(Connection);

            return await
                con.QueryFirstOrDefaultAsync
                <MarksEntryHeaderVM>
                (@"

SELECT

e.ExamId,

es.ExamScheduleId,

e.BusinessPeriodId,

es.ClassId,

ISNULL(es.SectionId, 0) AS SectionId,

e.ExamName,

bp.PeriodName AS BusinessPeriod,

e.ExamTypeItemId,

c.ClassName,

sec.SectionName,

sub.SubjectName,

es.MaximumMarks,
es.PassingMarks,

e.Status

FROM ExamSchedule es

INNER JOIN Exams e
ON e.ExamId = es.ExamId

INNER JOIN BusinessPeriods bp
ON bp.BusinessPeriodId = e.BusinessPeriodId

INNER JOIN Classes c
ON c.ClassId = es.ClassId

LEFT JOIN Sections sec
ON sec.SectionId = es.SectionId

INNER JOIN Subjects sub
ON sub.SubjectId = es.SubjectId

WHERE
es.CompanyId=@CompanyId
AND es.ExamScheduleId=@ExamScheduleId

",
                new
                {
                    CompanyId = companyId,
                    ExamScheduleId = examScheduleId
                });
        }

        // =========================
        // GET STUDENT MARKS
        // =========================
        public async Task<List<StudentMarksVM>>
            GetStudents(
            long companyId,
            long examScheduleId)
        {
            using var con =
                new SqlConnection(Connection);

            // Sections match with null treated as 0, so a schedule without a section picks up
            // students who also have none. The MarksEntry join is left, so students with no saved
            // marks still appear, with null MarksEntryId and MarksObtained and with IsAbsent
            // reported as 0. The name joins the parts with single spaces and skips a null or empty
            // middle or last name. Ordering by the integer cast first puts roll number 2 before
            // 10. Roll numbers that are not integers cast to null, sort ahead of the rest, and are
            // then ordered as text.
            var data =
                await con.QueryAsync<StudentMarksVM>(@"

SELECT

s.StudentId,

s.StudentNo,

ISNULL(s.RollNo,'') AS RollNo,

LTRIM(RTRIM(
    a.FirstName +
    CASE
        WHEN a.MiddleName IS NULL OR a.MiddleName = ''
            THEN ''
        ELSE ' ' + a.MiddleName
    END +
    CASE
        WHEN a.LastName IS NULL OR a.LastName = ''
            THEN ''
        ELSE ' ' + a.LastName
    END
)) AS StudentName,

m.MarksEntryId,

m.MarksObtained,

ISNULL(m.IsAbsent,0) AS IsAbsent,

m.Remarks

FROM ExamSchedule es

INNER JOIN Students s
ON s.CompanyId = es.CompanyId
AND s.ClassId = es.ClassId
AND ISNULL(s.SectionId,0)=ISNULL(es.SectionId,0)
AND s.Status='Active'

INNER JOIN Admissions a
ON a.AdmissionId=s.AdmissionId

LEFT JOIN MarksEntry m
ON m.CompanyId = es.CompanyId
AND m.ExamId = es.ExamId
AND m.ExamScheduleId = es.ExamScheduleId
AND m.StudentId = s.StudentId

WHERE
es.CompanyId=@CompanyId
AND es.ExamScheduleId=@ExamScheduleId
AND s.Status = 'Active'
ORDER BY
TRY_CAST(s.RollNo AS INT),
s.RollNo

",
new
{
    CompanyId = companyId,
    ExamScheduleId =
        examScheduleId
});

            return data.ToList();
        }

        // =========================
        // SAVE MARKS
        // =========================
        public async Task SaveMarks(
            List<MarksEntry> marks)
        {
            using var con =
                new SqlConnection(Connection);

            // The connection must be open before a transaction can begin on it.
            await con.OpenAsync();

            using var tran =
                con.BeginTransaction();

            try
            {
                // Each row is matched on company, exam, schedule and student. An existing row gets
                // its marks, absence, remarks and UpdatedBy rewritten; otherwise a new row is
                // inserted with CreatedBy. Parameters bind by name from the MarksEntry properties,
                // and times come from the server's UTC clock. An empty list commits without
                // writing anything.
                foreach (var m in marks)
                {
                    await con.ExecuteAsync(@"

IF EXISTS
(
    SELECT 1
    FROM MarksEntry
    WHERE CompanyId = @CompanyId
      AND ExamId = @ExamId
      AND ExamScheduleId = @ExamScheduleId
      AND StudentId = @StudentId
)
BEGIN

    UPDATE MarksEntry
    SET
        MarksObtained = @MarksObtained,
        IsAbsent = @IsAbsent,
        Remarks = @Remarks,
        UpdatedBy = @UpdatedBy,
        UpdatedAt = SYSUTCDATETIME()
    WHERE CompanyId = @CompanyId
      AND ExamId = @ExamId
      AND ExamScheduleId = @ExamScheduleId
      AND StudentId = @StudentId;

END
ELSE
BEGIN

    INSERT INTO MarksEntry
    (
        CompanyId,
        ExamId,
        ExamScheduleId,
        StudentId,
        MarksObtained,
        IsAbsent,
        Remarks,
        CreatedBy,
        CreatedAt
    )
    VALUES
    (
        @CompanyId,
        @ExamId,
        @ExamScheduleId,
        @StudentId,
        @MarksObtained,
        @IsAbsent,
        @Remarks,
        @CreatedBy,
        SYSUTCDATETIME()
    );

END
",
m,
transaction: tran);
                }

                tran.Commit();
            }
            catch
            {
                // A failing row undoes every row written earlier in the batch, and the exception
                // still reaches the caller.
                tran.Rollback();
                throw;
            }
        }
    }
}
