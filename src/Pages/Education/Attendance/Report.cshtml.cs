/*
 * Builds a student attendance report page for the company stored in the session. A permission
 * check runs first, then the session company id; either failing redirects before any database
 * work. One connection then fills the period, class and section dropdowns, scoped to that company,
 * before the report query runs. That query applies the bound filters and the date range. Null
 * filters match all rows.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Education.Attendance
{
    public class ReportModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;
        public List<SelectListItem> BusinessPeriods { get; set; } = new();

        public List<SelectListItem> Classes { get; set; } = new();

        public List<SelectListItem> Sections { get; set; } = new();

        public List<AttendanceReportVM> Report { get; set; } = new();

        public ReportModel(
      IConfiguration config,
      PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Filters come from the query string on GET; a null value leaves that condition out of the
        /// report query.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long? BusinessPeriodId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? ClassId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? SectionId { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime? FromDate { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime? ToDate { get; set; }
        public async Task<IActionResult> OnGetAsync()
        {
            
            bool hasPermission =
    await _permissionService.HasPermission(
        HttpContext,
        "ATTENDANCE_REPORT");

            // Denied users are redirected even when they have no session, because permission is
            // checked before the company id.
            if (!hasPermission)
                return RedirectToPage("/AccessDenied");
            int? companyId = HttpContext.Session.GetInt32("CompanyId");

            if (!companyId.HasValue)
                return RedirectToPage("/Login");

            // The connection is shared by all four queries and disposed when the method returns.
            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            // Ids are cast to VARCHAR and aliased Value and Text so Dapper can map them onto
            // SelectListItem's string properties; the newest periods come first.
            BusinessPeriods =
    (await con.QueryAsync<SelectListItem>(@"

SELECT
CAST(BusinessPeriodId AS VARCHAR) Value,
PeriodName Text

FROM BusinessPeriods

WHERE CompanyId=@CompanyId

ORDER BY StartDate DESC",
        new { CompanyId = companyId.Value }))
    .ToList();

            Classes =
    (await con.QueryAsync<SelectListItem>(@"

SELECT
CAST(ClassId AS VARCHAR) Value,
ClassName Text

FROM Classes

WHERE CompanyId=@CompanyId

ORDER BY DisplayOrder,ClassName",
        new { CompanyId = companyId.Value }))
    .ToList();

            // Sections are not narrowed by class, so every section of the company is offered.
            Sections =
    (await con.QueryAsync<SelectListItem>(@"

SELECT
CAST(SectionId AS VARCHAR) Value,
SectionName Text

FROM Sections

WHERE CompanyId=@CompanyId

ORDER BY SectionName",
        new { CompanyId = companyId.Value }))
    .ToList();

            // DEFAULT TODAY

            if (!FromDate.HasValue)
                FromDate = DateTime.Today;

            // With no dates in the query string, the range is today to today. A FromDate later
            // than ToDate makes BETWEEN match nothing.
            if (!ToDate.HasValue)
                ToDate = DateTime.Today;

            // The inner joins drop attendance rows that lack a matching student, admission, class
            // or section. Empty middle or last names add no extra space: "Asha", "", "Rao" gives
            // "Asha Rao". TRY_CAST sorts roll numbers numerically, so "9" comes before "10".
            // Non-numeric roll numbers cast to NULL, sort first within a date, and are then
            // ordered as text.
            Report =
     (await con.QueryAsync<AttendanceReportVM>(@"

SELECT

    A.AttendanceDate,

    S.RollNo,

    CONCAT(
        AD.FirstName,
        CASE
            WHEN AD.MiddleName IS NULL OR AD.MiddleName = ''
                THEN ''
            ELSE ' ' + AD.MiddleName
        END,
        CASE
            WHEN AD.LastName IS NULL OR AD.LastName = ''
                THEN ''
            ELSE ' ' + AD.LastName
        END
    ) AS StudentName,

    C.ClassName,

    SC.SectionName,

    A.Status,

    A.Remarks

FROM Attendance A

INNER JOIN Students S
    ON A.ReferenceId = S.StudentId

INNER JOIN Admissions AD
    ON S.AdmissionId = AD.AdmissionId

INNER JOIN Classes C
    ON S.ClassId = C.ClassId

INNER JOIN Sections SC
    ON S.SectionId = SC.SectionId

WHERE

    A.CompanyId = @CompanyId

    AND A.AttendanceType = 'Student'

    AND (@BusinessPeriodId IS NULL
         OR A.BusinessPeriodId = @BusinessPeriodId)

    AND (@ClassId IS NULL
         OR S.ClassId = @ClassId)

    AND (@SectionId IS NULL
         OR S.SectionId = @SectionId)

    AND A.AttendanceDate BETWEEN @FromDate AND @ToDate

ORDER BY

    A.AttendanceDate,
    TRY_CAST(S.RollNo AS INT),
    S.RollNo",
        new
        {
            CompanyId = companyId.Value,

            BusinessPeriodId,
            ClassId,
            SectionId,

            FromDate,
            ToDate
        }))
    .ToList();

            return Page();
        }

        /// <summary>
        /// Dapper maps rows by column name, so these property names must match the report query's
        /// aliases. Remarks is the only nullable field.
        /// </summary>
        public class AttendanceReportVM
        {
            public DateTime AttendanceDate { get; set; }

            public string RollNo { get; set; } = "";

            public string StudentName { get; set; } = "";

            public string ClassName { get; set; } = "";

            public string SectionName { get; set; } = "";

            public string Status { get; set; } = "";

            public string? Remarks { get; set; }
        }
    }
}
