/*
 * Stores and maintains a company's exam records, with each operation running one statement on its
 * own connection. Reads, updates and deletes match on both company id and exam id, so rows of
 * another company are not matched.
 */
using Dapper;
using TalriVan.Models;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Services
{

public class ExaminationService
{

private readonly IConfiguration _config;

public ExaminationService(
IConfiguration config
)
{
_config = config;
}

private string Connection =>
_config.GetConnectionString("B2BDB");

public async Task<long> CreateExam(
long companyId,
long businessPeriodId,
long examTypeItemId,
string examName,
string description,
DateTime startDate,
DateTime endDate,
DateTime? resultDate,
bool publishResult,
string status,
string questionPaperName,
string questionPaperPath,
string remarks,
int userId
)
{

using var con =
new SqlConnection(Connection);

string sql = @"

INSERT INTO Exams
(
    CompanyId,
    BusinessPeriodId,
    ExamTypeItemId,
    ExamName,
    Description,
    StartDate,
    EndDate,
    ResultDate,
    PublishResult,
    Status,
    QuestionPaperName,
    QuestionPaperPath,
    Remarks,
    CreatedBy,
    CreatedAt
)

VALUES
(
    @CompanyId,
    @BusinessPeriodId,
    @ExamTypeItemId,
    @ExamName,
    @Description,
    @StartDate,
    @EndDate,
    @ResultDate,
    @PublishResult,
    @Status,
    @QuestionPaperName,
    @QuestionPaperPath,
    @Remarks,
    @CreatedBy,
    SYSUTCDATETIME()
);

SELECT CAST(SCOPE_IDENTITY() AS BIGINT);
";

// Dates are cut to midnight with .Date before storing, so a 14:30 start becomes 00:00 of the same
// day, and a null resultDate stays null. Returns the new ExamId from SCOPE_IDENTITY.
return await con.ExecuteScalarAsync<long>(

sql,

new

{

CompanyId = companyId,
BusinessPeriodId = businessPeriodId,
ExamTypeItemId = examTypeItemId,
ExamName = examName,
Description = description,

StartDate =
startDate.Date,

EndDate =
endDate.Date,

ResultDate =
resultDate.HasValue
? resultDate.Value.Date
: (DateTime?)null,

PublishResult =
publishResult,

Status = status,

QuestionPaperName =
questionPaperName,

QuestionPaperPath =
questionPaperPath,

Remarks = remarks,

CreatedBy = userId

}

);

}


public async Task<Exam?> GetExam(
long companyId,
long examId
)
{

using var con =
new SqlConnection(Connection);

// Returns null when no exam has this id in this company.
return await con.QueryFirstOrDefaultAsync<Exam>(
@"

SELECT *
FROM Exams
WHERE CompanyId=@CompanyId
AND ExamId=@ExamId",

new
{
CompanyId = companyId,
ExamId = examId
}

);

}



public async Task UpdateExam(Exam exam)
{

using var con =
new SqlConnection(Connection);

// All parameters, including ExamId, CompanyId and UpdatedBy, come from the Exam object's
// same-named properties. Dates are stored as given, without the midnight truncation that
// CreateExam applies.
string sql = @"

UPDATE Exams

SET

BusinessPeriodId=@BusinessPeriodId,
ExamTypeItemId=@ExamTypeItemId,
ExamName=@ExamName,
Description=@Description,
StartDate=@StartDate,
EndDate=@EndDate,
ResultDate=@ResultDate,
PublishResult=@PublishResult,
Status=@Status,
QuestionPaperName=@QuestionPaperName,
QuestionPaperPath=@QuestionPaperPath,
Remarks=@Remarks,
UpdatedBy=@UpdatedBy,
UpdatedAt=SYSUTCDATETIME()

WHERE
ExamId=@ExamId
AND CompanyId=@CompanyId";

await con.ExecuteAsync(sql, exam);

}


public async Task UpdateExamStatus(

long companyId,
long examId,
string status,
int userId

)
{

using var con =

new SqlConnection(Connection);



// Changes only Status and the audit columns and leaves the rest of the exam as it is.
string sql = @"

UPDATE Exams

SET
    Status=@Status,
    UpdatedBy=@UpdatedBy,
    UpdatedAt=SYSUTCDATETIME()

WHERE
    CompanyId=@CompanyId
AND ExamId=@ExamId";



await con.ExecuteAsync(

sql,

new

{

CompanyId = companyId,
ExamId = examId,
Status = status,
UpdatedBy = userId

}

);

}



public async Task DeleteExam(
long companyId,
long examId
)
{

using var con =
new SqlConnection(Connection);

// Deletes only the exam row, and matching nothing raises no error.
await con.ExecuteAsync(

@"

DELETE FROM Exams
WHERE CompanyId=@CompanyId
AND ExamId=@ExamId",

new
{
CompanyId = companyId,
ExamId = examId
}

);

}

}

}
