/*
 * Edits one student of the company held in the session. Both handlers first check the
 * STUDENTS_EDIT permission and then read session ids, sending the user to AccessDenied or Login.
 * GET fills the three dropdown lists, then loads the student joined to its admission row into the
 * bound Student model. POST validates the roll number and business period, reloads the dropdowns
 * and redisplays the form if anything failed, and otherwise runs an UPDATE and redirects to Index.
 * Each step opens its own SqlConnection from the "B2BDB" connection string.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Education.Students
{
    public class EditModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        public EditModel(IConfiguration config, PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Bound from the form on POST. On GET it is replaced by the query result, so its initial
        /// instance only matters before that assignment.
        /// </summary>
        [BindProperty]
        public StudentEditModel Student { get; set; } = new();

        /// <summary>
        /// These lists are not bound, so they are empty on every POST until LoadDropdowns fills
        /// them again.
        /// </summary>
        public List<SelectListItem> BusinessPeriods { get; set; } = new();
        public List<SelectListItem> Classes { get; set; } = new();
        public List<SelectListItem> Sections { get; set; } = new();

        public async Task<IActionResult> OnGetAsync(long id)
        {
            if (!await _permissionService.HasPermission(HttpContext,"STUDENTS_EDIT"))
            {
                return RedirectToPage("/AccessDenied");
            }
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            await LoadDropdowns(con, companyId.Value);

            // CONCAT treats NULL as empty, and each CASE adds a leading space only for a non-empty
            // part. For example, "Ana", NULL and "Ruiz" give "Ana Ruiz" with no double space. The
            // CompanyId filter means an id that belongs to another company returns no row.
            var sql = @"

SELECT

st.StudentId,
st.AdmissionId,
st.StudentNo,
a.AdmissionNo,
CONCAT(
    a.FirstName,
    CASE
        WHEN a.MiddleName IS NULL OR a.MiddleName = '' THEN ''
        ELSE ' ' + a.MiddleName
    END,
    CASE
        WHEN a.LastName IS NULL OR a.LastName = '' THEN ''
        ELSE ' ' + a.LastName
    END
) AS FullName,
st.BusinessPeriodId,
st.ClassId,
st.SectionId,
st.RollNo,
st.JoiningDate,
st.Status

FROM Students st

INNER JOIN Admissions a
ON st.AdmissionId = a.AdmissionId

WHERE
st.StudentId=@StudentId
AND st.CompanyId=@CompanyId;";

            Student =
                await con.QueryFirstOrDefaultAsync<StudentEditModel>(
                    sql,
                    new
                    {
                        StudentId = id,
                        CompanyId = companyId.Value
                    });

            // QueryFirstOrDefaultAsync yields null when no row matched, so both a missing id and
            // another company's id end up as a 404.
            if (Student == null)
                return NotFound();

            return Page();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            if (!await _permissionService.HasPermission(HttpContext,"STUDENTS_EDIT"))
            {
                return RedirectToPage("/AccessDenied");
            }
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            var userId =
                HttpContext.Session.GetInt32("UserId");

            if (companyId == null || userId == null)
                return RedirectToPage("/Login");
            // Null or empty roll numbers pass. "123456" has length 6 and is rejected. The error
            // key matches the bound property path so the form can show it beside the field.
            if (!string.IsNullOrEmpty(Student.RollNo) &&
    Student.RollNo.Length > 5)
            {
                ModelState.AddModelError(
                    "Student.RollNo",
                    "Roll No cannot exceed 5 characters.");
            }

            // The period must exist under this company. An unselected period posts as 0 and counts
            // zero rows, so it gets the same error as a foreign id.
            using (var periodCon = new SqlConnection(_config.GetConnectionString("B2BDB")))
            {
                if (await periodCon.ExecuteScalarAsync<int>(
                        "SELECT COUNT(*) FROM BusinessPeriods WHERE BusinessPeriodId=@BusinessPeriodId AND CompanyId=@CompanyId",
                        new { Student.BusinessPeriodId, CompanyId = companyId.Value }) == 0)
                {
                    ModelState.AddModelError(
                        "Student.BusinessPeriodId",
                        "Please select Business Period.");
                }
            }

            // Dropdowns are reloaded only on this path because the success path redirects and
            // never renders them.
            if (!ModelState.IsValid)
            {
                using var conInvalid = new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

                await LoadDropdowns(
                    conInvalid,
                    companyId.Value);

                return Page();
            }

            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            // AdmissionId, StudentNo, AdmissionNo and FullName are not written, so only the fields
            // set here change. The CompanyId condition means a posted StudentId from another
            // company matches no row. UpdatedAt comes from the database server's UTC clock, not
            // the web server's.
            var sql = @"

UPDATE Students

SET

BusinessPeriodId=@BusinessPeriodId,

ClassId=@ClassId,

SectionId=@SectionId,

RollNo=@RollNo,

JoiningDate=@JoiningDate,

Status=@Status,

UpdatedBy=@UpdatedBy,

UpdatedAt=SYSUTCDATETIME()

WHERE

StudentId=@StudentId

AND CompanyId=@CompanyId;";

            await con.ExecuteAsync(
                sql,
                new
                {
                    Student.BusinessPeriodId,
                    Student.ClassId,
                    Student.SectionId,
                    Student.RollNo,

                    Student.JoiningDate,

                    Student.Status,

                    UpdatedBy = userId.Value,

                    Student.StudentId,

                    CompanyId = companyId.Value
                });

            // TempData keeps the message across the redirect so that Index can show it once.
            TempData["Success"] =
                "Student updated successfully.";

            return RedirectToPage("Index");
        }

        /// <summary>
        /// Fills all three lists on the caller's connection with the same company filter, so every
        /// option belongs to the session company.
        /// </summary>
        private async Task LoadDropdowns(
            SqlConnection con,
            int companyId)
        {
            // Ids are cast to varchar because SelectListItem.Value is a string; Dapper maps the
            // Text and Value aliases onto its properties.
            var periodSql = @"
SELECT
PeriodName AS Text,
CAST(BusinessPeriodId AS varchar) AS Value
FROM BusinessPeriods
WHERE CompanyId=@CompanyId
ORDER BY PeriodName;";

            BusinessPeriods =
                (await con.QueryAsync<SelectListItem>(
                    periodSql,
                    new { CompanyId = companyId }))
                .ToList();

            // Classes are sorted by DisplayOrder, while periods and sections are sorted by name.
            var classSql = @"
SELECT
ClassName AS Text,
CAST(ClassId AS varchar) AS Value
FROM Classes
WHERE CompanyId=@CompanyId
ORDER BY DisplayOrder;";

            Classes =
                (await con.QueryAsync<SelectListItem>(
                    classSql,
                    new { CompanyId = companyId }))
                .ToList();

            var sectionSql = @"
SELECT
SectionName AS Text,
CAST(SectionId AS varchar) AS Value
FROM Sections
WHERE CompanyId=@CompanyId
ORDER BY SectionName;";

            Sections =
                (await con.QueryAsync<SelectListItem>(
                    sectionSql,
                    new { CompanyId = companyId }))
                .ToList();
        }
    }

    /// <summary>
    /// Serves both as the Dapper target for the GET query and as the POST binding target;
    /// StudentNo, AdmissionNo and FullName are only shown.
    /// </summary>
    public class StudentEditModel
    {
        public long StudentId { get; set; }

        public long AdmissionId { get; set; }

        public string StudentNo { get; set; } = "";
        public string AdmissionNo { get; set; } = "";
        public string FullName { get; set; } = "";

        public long BusinessPeriodId { get; set; }

        public long ClassId { get; set; }

        /// <summary>
        /// Nullable so that a student with no section maps from NULL and can post back without one.
        /// </summary>
        public long? SectionId { get; set; }

        public string? RollNo { get; set; }
        public DateTime JoiningDate { get; set; }

        public string Status { get; set; } = "Active";
    }
}
