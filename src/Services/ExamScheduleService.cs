/*
 * Creates, reads, updates and deletes exam timetable rows, each scoped by company id. Every method
 * opens its own connection from configuration and runs one statement, with no transaction across
 * calls. The list and header queries return display data joined from lookup tables, while GetById
 * and UpdateSchedule work on the raw ExamSchedule row.
 */
using Dapper;
using TalriVan.Models.Education;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Services
{

public class ExamScheduleService
{

private readonly IConfiguration _config;

public ExamScheduleService(
IConfiguration config
)
{
_config = config;
}

/// <summary>
/// Re-read from configuration on every access rather than cached.
/// </summary>
private string Connection =>
_config.GetConnectionString("B2BDB");



public async Task<long> CreateSchedule(

long companyId,
long examId,
long classId,
long sectionId,
long subjectId,

DateTime examDate,

TimeSpan startTime,
TimeSpan endTime,

decimal maximumMarks,
decimal passingMarks,

string roomNo,

long? invigilatorStaffId,

string remarks,

long createdBy

)
{

using var con =
new SqlConnection(Connection);



// Returns the new ExamScheduleId through SCOPE_IDENTITY. The date and times are stored as passed,
// and CreatedAt uses the server's UTC clock.
var result =
await con.ExecuteScalarAsync<long>(
@"

INSERT INTO ExamSchedule
(
    CompanyId,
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
    Remarks,
    CreatedBy,
    CreatedAt
)
VALUES
(
    @CompanyId,
    @ExamId,
    @ClassId,
    @SectionId,
    @SubjectId,
    @ExamDate,
    @StartTime,
    @EndTime,
    @MaximumMarks,
    @PassingMarks,
    @RoomNo,
    @InvigilatorStaffId,
    @Remarks,
    @CreatedBy,
    SYSUTCDATETIME()
);

SELECT CAST(SCOPE_IDENTITY() AS BIGINT);
",

new
{
CompanyId = companyId,
ExamId = examId,
ClassId = classId,
SectionId = sectionId,
SubjectId = subjectId,
ExamDate = examDate,
StartTime = startTime,
EndTime = endTime,
MaximumMarks = maximumMarks,
PassingMarks = passingMarks,
RoomNo = roomNo,
InvigilatorStaffId = invigilatorStaffId,
Remarks = remarks,
CreatedBy = createdBy
}

);



return result;

}



/// <summary>
/// Returns a dynamic row, or null when no exam matches both ids. The INNER JOIN also yields null if
/// the exam's business period row is missing.
/// </summary>
public async Task<dynamic?> GetExamHeader(

long companyId,
long examId

)
{

using var con =
new SqlConnection(Connection);



return await con.QueryFirstOrDefaultAsync(
@"

SELECT

e.ExamId,
e.ExamName,
e.BusinessPeriodId,
bp.PeriodName AS BusinessPeriod,
e.ExamTypeItemId,
e.Status

FROM Exams e

INNER JOIN BusinessPeriods bp
ON bp.BusinessPeriodId = e.BusinessPeriodId

WHERE
e.CompanyId=@CompanyId
AND e.ExamId=@ExamId",

new
{
CompanyId = companyId,
ExamId = examId
}

);

}



public async Task<List<ExamScheduleVM>>

GetScheduleList(

long companyId,
long examId

)
{

using var con =
new SqlConnection(Connection);



// The inner joins drop schedules whose class, section or subject row is missing. The staff and
// user joins are LEFT, so a schedule with no invigilator gives a null Invigilator. Rows sort by
// date, start time, then names.
var result =
await con.QueryAsync<ExamScheduleVM>(@"

SELECT

es.ExamScheduleId,

es.ExamId,

c.ClassName,

s.SectionName,

sub.SubjectName,

es.ExamDate,

es.StartTime,

es.EndTime,

es.MaximumMarks,

es.PassingMarks,

es.RoomNo,

 u.FullName AS Invigilator

FROM ExamSchedule es

INNER JOIN Classes c
ON c.ClassId=es.ClassId

INNER JOIN Sections s
ON s.SectionId=es.SectionId

INNER JOIN Subjects sub
ON sub.SubjectId=es.SubjectId

LEFT JOIN Staff st
ON st.StaffId=es.InvigilatorStaffId
LEFT JOIN Users u
    ON u.UserId = st.UserId

WHERE

es.CompanyId=@CompanyId

AND es.ExamId=@ExamId

ORDER BY

es.ExamDate,
es.StartTime,
c.ClassName,
s.SectionName,
sub.SubjectName",

new
{
CompanyId = companyId,
ExamId = examId
}

);



return result.ToList();

}



public async Task<ExamSchedule?>

GetById(

long companyId,
long examScheduleId

)
{

using var con =
new SqlConnection(Connection);



// SELECT * maps columns to ExamSchedule properties by name, and the result is null when the id is
// not in this company.
return await con.QueryFirstOrDefaultAsync<ExamSchedule>(@"

SELECT *

FROM ExamSchedule

WHERE

CompanyId=@CompanyId

AND ExamScheduleId=@ExamScheduleId",

new
{
CompanyId = companyId,
ExamScheduleId = examScheduleId
}

);

}



public async Task DeleteSchedule(

long companyId,
long examScheduleId

)
{

using var con =
new SqlConnection(Connection);



// Because of the company filter, an id from another company deletes nothing, and zero matched rows
// raise no error.
await con.ExecuteAsync(@"

DELETE

FROM ExamSchedule

WHERE

CompanyId=@CompanyId

AND ExamScheduleId=@ExamScheduleId",

new
{
CompanyId = companyId,
ExamScheduleId = examScheduleId
}

);

}


public async Task UpdateSchedule(
ExamSchedule model
)
{

using var con =
new SqlConnection(
_config.GetConnectionString("B2BDB")
);



// Every parameter, including CompanyId and ExamScheduleId, is read from the model's same-named
// properties. The model must carry both ids to match a row, and all listed columns are
// overwritten, so unchanged fields must be filled in as well.
string sql=@"

UPDATE ExamSchedule

SET

ClassId=@ClassId,

SectionId=@SectionId,

SubjectId=@SubjectId,

ExamDate=@ExamDate,

StartTime=@StartTime,

EndTime=@EndTime,

MaximumMarks=@MaximumMarks,

PassingMarks=@PassingMarks,

RoomNo=@RoomNo,

InvigilatorStaffId=@InvigilatorStaffId,

Remarks=@Remarks,

UpdatedBy=@UpdatedBy,

UpdatedAt=SYSUTCDATETIME()

WHERE

CompanyId=@CompanyId

AND ExamScheduleId=@ExamScheduleId";


await con.ExecuteAsync(sql,model);

            }

        }


    }
