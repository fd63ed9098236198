/*
 * Loads one student's record for a transfer-certificate page. OnGetAsync checks the session
 * company, the STUDENT_VIEW permission and the Id before it queries. It reads one Students row
 * joined to its admission and, where present, its class, section and academic period, limited to
 * the session company. The row fills Student, whose computed properties format values for display
 * and fall back to "-". Each failed check redirects, and the two record failures leave a TempData
 * message.
 */
using TalriVan.Services;

using Microsoft.AspNetCore.Mvc;

using Dapper;

using Microsoft.Data.SqlClient;

using Microsoft.AspNetCore.Mvc.RazorPages;

namespace TalriVan.Pages.Education.StudentDocuments.TC;

public class IndexModel : PageModel
{
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private readonly PermissionService _permissionService;

    public IndexModel(Microsoft.Extensions.Configuration.IConfiguration configuration, PermissionService permissionService)
    {
        _configuration = configuration;
        _permissionService = permissionService;
    }

    /// <summary>
    /// SupportsGet lets the Id from the GET request bind, so OnGetAsync can read it without a form
    /// post.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public long Id { get; set; }

    /// <summary>
    /// Stays null unless the query finds a row, and the page is rendered only when it is set.
    /// </summary>
    public TCVM? Student { get; set; }

    // ========================================================
    // TC VIEW MODEL
    // ========================================================

    public class TCVM
    {
        public long StudentId { get; set; }

        public long AdmissionId { get; set; }

        public string StudentNo { get; set; } = "";

        public string AdmissionNo { get; set; } = "";

        public DateTime? AdmissionDate { get; set; }

        public string FirstName { get; set; } = "";

        public string MiddleName { get; set; } = "";

        public string LastName { get; set; } = "";

        public string StudentName { get; set; } = "";

        public string FatherName { get; set; } = "";

        public string Gender { get; set; } = "";

        public DateTime? DateOfBirth { get; set; }

        public string StudentMobile { get; set; } = "";

        public string ClassName { get; set; } = "";

        public string SectionName { get; set; } = "";

        public string AcademicPeriod { get; set; } = "";

        public string AdmissionStatus { get; set; } = "";

        public string StudentStatus { get; set; } = "";


        // ====================================================
        // DISPLAY FIELDS
        // ====================================================

        public string TCNumber
        {
            // StudentNo "1042" gives "TC-1042"; an empty or whitespace StudentNo gives "-".
            get
            {
                if (string.IsNullOrWhiteSpace(StudentNo))
                    return "-";

                return "TC-" + StudentNo;
            }
        }

        public string DisplayClass
        {
            // The class is required and the section is appended only when present: "Grade 5" with
            // "A" gives "Grade 5 - A", and "Grade 5" with a blank section gives "Grade 5". A blank
            // class gives "-" even when a section is set.
            get
            {
                if (string.IsNullOrWhiteSpace(ClassName))
                    return "-";

                if (string.IsNullOrWhiteSpace(SectionName))
                    return ClassName;

                return ClassName + " - " + SectionName;
            }
        }

        public string DisplayAcademicPeriod
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(AcademicPeriod))
                    return AcademicPeriod;

                return "-";
            }
        }

        public string DisplayAdmissionDate
        {
            get
            {
                if (!AdmissionDate.HasValue)
                    return "-";

                // The format uses day, abbreviated month and four-digit year, with month names
                // from the current culture.
                return AdmissionDate.Value.ToString("dd-MMM-yyyy");
            }
        }

        public string DisplayDateOfBirth
        {
            get
            {
                if (!DateOfBirth.HasValue)
                    return "-";

                return DateOfBirth.Value.ToString("dd-MMM-yyyy");
            }
        }

        public string DisplayStudentStatus
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(StudentStatus))
                    return StudentStatus;

                return "-";
            }
        }

    }


    // ========================================================
    // ON GET
    // ========================================================

    public async Task<IActionResult> OnGetAsync()
    {
        // A missing CompanyId means there is no logged-in company, so this check runs before the
        // permission check.
        var companyId = HttpContext.Session.GetInt32("CompanyId");

        if (companyId == null)
            return RedirectToPage("/Login");

        var permission = await _permissionService.HasPermission(HttpContext, "STUDENT_VIEW");

        if (!permission)
            return RedirectToPage("/AccessDenied");

        // Zero or negative ids are rejected before a database connection is opened.
        if (Id <= 0)
        {
            TempData["ErrorMessage"] = "Invalid student record.";
            return RedirectToPage("/Education/StudentDocuments/Index");
        }

        using var con = new SqlConnection(

            _configuration.GetConnectionString("B2BDB")

        );

        // In StudentName, MiddleName + ' ' is NULL when MiddleName is NULL, so ISNULL drops it and
        // no double space appears. The LEFT JOINs keep a student with no class, section or period,
        // and those columns come back NULL.
        string sql = @"

SELECT TOP 1

    st.StudentId,

    st.StudentNo,

    adm.AdmissionId,

    adm.AdmissionNo,

    adm.AdmissionDate,

    adm.FirstName,

    adm.MiddleName,

    adm.LastName,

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

        // Dapper maps result columns onto TCVM properties by matching name. The CompanyId filter
        // makes a student of another company look the same as a missing one.
        Student = await con.QueryFirstOrDefaultAsync<TCVM>(
            sql,
            new
            {
                StudentId = Id,
                CompanyId = companyId.Value
            }
        );

        // No matching row for this company and Id sends the user back to the documents list.
        if (Student == null)
        {
            TempData["ErrorMessage"] = "Student record was not found.";
            return RedirectToPage("/Education/StudentDocuments/Index");
        }

        return Page();
    }
}
