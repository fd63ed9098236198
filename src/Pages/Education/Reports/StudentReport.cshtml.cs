/*
 * Builds a filtered student report for the company stored in the session. OnGetAsync fills the
 * period, class and section dropdowns, loads the admissions that match the query-string filters,
 * and then derives the headline counts and four chart series in memory from those rows. The steps
 * run in a fixed order because the class, section and student queries all depend on the
 * BusinessPeriodId resolved first. OnGetSectionsAsync is a separate handler that returns the
 * section list as JSON for a given period and optional class, using the same query as the page
 * load. Both handlers read the company from session and open their own connection from the "B2BDB"
 * connection string.
 */
using Dapper;
using TalriVan.Pages.Education.Students;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Education.Reports
{
    public class StudentReportModel : PageModel
    {
        /// <summary>
        /// One row of the student query; Dapper maps columns to properties by name, so renaming a
        /// property or a SELECT alias on only one side leaves that field at its default.
        /// </summary>
        public class StudentVM
        {
            public long AdmissionId { get; set; }

            public string AdmissionNo { get; set; } = "";

            public string FirstName { get; set; } = "";
            public string LastName { get; set; } = "";

            public DateTime AdmissionDate { get; set; }

            public string Gender { get; set; } = "";

            public string StudentMobile { get; set; } = "";

            public string ClassName { get; set; } = "";

            public string SectionName { get; set; } = "";

            public string Status { get; set; } = "";
        }
        /// <summary>
        /// A label and count pair shared by every chart series below.
        /// </summary>
        public class ChartVM
        {
            public string Label { get; set; } = "";

            public int Value { get; set; }
        }

        // ================= DI =================

        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

        /// <summary>
        /// Dropdown and chart lists start empty, so the page can render without data when there is
        /// no company or no period.
        /// </summary>
        public List<StudentVM> Students { get; set; } = new();
        public List<SelectListItem> BusinessPeriods { get; set; } = new();
        public List<SelectListItem> Classes { get; set; } = new();
        public List<SelectListItem> Sections { get; set; } = new();

        public List<ChartVM> ClassChart { get; set; } = new();
        public List<ChartVM> GenderChart { get; set; } = new();
        public List<ChartVM> StatusChart { get; set; } = new();
        public List<ChartVM> AdmissionChart { get; set; } = new();

        public StudentReportModel(
            Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Counts are derived from Students after it loads, and stay zero when the method returns
        /// early.
        /// </summary>
        public int TotalStudents { get; set; }
        public int ActiveStudents { get; set; }
        public int InactiveStudents { get; set; }

        public int MaleStudents { get; set; }
        public int FemaleStudents { get; set; }

        /// <summary>
        /// These filters bind from the query string on GET because of SupportsGet; a null value
        /// means the filter is not applied.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long? BusinessPeriodId { get; set; }

        [BindProperty(SupportsGet = true)]
        public string? ReportType { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? ClassId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? SectionId { get; set; }

        [BindProperty(SupportsGet = true)]
        public string? Status { get; set; }

        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        public async Task OnGetAsync()
        {
            // Trimming turns a whitespace-only search into "", which the SQL's @Search = '' branch
            // treats as no filter, so "   " matches every student.
            Search = Search?.Trim();

            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            // Without a company in session the handler returns with every list empty and every
            // count zero.
            if (companyId == null)
                return;

            using var con =
                new SqlConnection(
                    _configuration.GetConnectionString("B2BDB"));

            // =================================================
            // BUSINESS PERIODS
            // =================================================

            BusinessPeriods =
                (await con.QueryAsync<SelectListItem>(
                    @"

SELECT
    CAST(BusinessPeriodId AS varchar(20)) AS Value,
    PeriodName AS Text

FROM BusinessPeriods

WHERE CompanyId = @CompanyId

ORDER BY
    StartDate DESC,
    PeriodName

",
                    new
                    {
                        CompanyId = companyId
                    }))
                .ToList();

            // =================================================
            // DEFAULT CURRENT PERIOD
            // =================================================

            if (BusinessPeriodId == null)
            {
                // An explicit period from the query string is kept. Otherwise this picks the
                // period flagged IsCurrent with the latest StartDate.
                BusinessPeriodId =
                    await con.ExecuteScalarAsync<long?>(

                        @"

SELECT TOP 1
    BusinessPeriodId

FROM BusinessPeriods

WHERE CompanyId = @CompanyId
AND IsCurrent = 1

ORDER BY
    StartDate DESC

",

                        new
                        {
                            CompanyId = companyId
                        });

                // If no period is flagged current, the latest period by StartDate is used; for a
                // company with no periods at all, BusinessPeriodId stays null.
                if (BusinessPeriodId == null)
                {
                    BusinessPeriodId =
                        await con.ExecuteScalarAsync<long?>(

                            @"

SELECT TOP 1
    BusinessPeriodId

FROM BusinessPeriods

WHERE CompanyId = @CompanyId

ORDER BY
    StartDate DESC

",

                            new
                            {
                                CompanyId = companyId
                            });
                }
            }

            // =================================================
            // DEFAULT REPORT TYPE
            // =================================================

            if (string.IsNullOrWhiteSpace(ReportType))
            {
                ReportType = "CLASS";
            }

            // =================================================
            // CLASSES
            // =================================================

            if (BusinessPeriodId.HasValue)
            {
                // Classes are limited to the resolved period, so the dropdown only offers classes
                // that the student query below can match.
                Classes =
                    (await con.QueryAsync<SelectListItem>(
                        @"

SELECT
    CAST(ClassId AS varchar(20)) AS Value,
    ClassName AS Text

FROM Classes

WHERE CompanyId = @CompanyId
AND BusinessPeriodId = @BusinessPeriodId

ORDER BY
    ClassName

",
                        new
                        {
                            CompanyId = companyId,
                            BusinessPeriodId
                        }))
                    .ToList();
            }

            // =================================================
            // SECTIONS
            // =================================================

            if (BusinessPeriodId.HasValue)
            {
                // When a class is selected only its sections are listed; a null ClassId makes the
                // first OR branch true and returns every section in the period.
                Sections =
                    (await con.QueryAsync<SelectListItem>(
                        @"

SELECT
    CAST(SectionId AS varchar(20)) AS Value,
    SectionName AS Text

FROM Sections

WHERE CompanyId = @CompanyId
AND BusinessPeriodId = @BusinessPeriodId

AND
(
    @ClassId IS NULL
    OR ClassId = @ClassId
)

ORDER BY
    SectionName

",
                        new
                        {
                            CompanyId = companyId,
                            BusinessPeriodId,
                            ClassId
                        }))
                    .ToList();
            }

            // =================================================
            // LOAD STUDENTS
            // =================================================

            if (!BusinessPeriodId.HasValue)
                return;

            // The INNER JOIN with Classes restricted to the period is what ties admissions to a
            // period, so an admission whose class belongs to another period is left out. The LEFT
            // JOIN keeps students with no matching section in that period, giving them a null
            // SectionName. A null or empty Status means no status filter. Search is a substring
            // match on admission number, first name, last name or mobile, and ISNULL lets rows
            // with a null last name or mobile still match on the other columns.
            Students =
                (await con.QueryAsync<StudentVM>(
                    @"

SELECT

    A.AdmissionId,

    A.AdmissionNo,

    A.FirstName,

    A.LastName,

    A.Gender,

    A.StudentMobile,

    C.ClassName,

    S.SectionName,

    A.AdmissionDate,

    A.Status

FROM Admissions A

INNER JOIN Classes C
    ON A.ClassId = C.ClassId
    AND C.CompanyId = A.CompanyId
    AND C.BusinessPeriodId = @BusinessPeriodId

LEFT JOIN Sections S
    ON A.SectionId = S.SectionId
    AND S.CompanyId = A.CompanyId
    AND S.BusinessPeriodId = @BusinessPeriodId

WHERE

    A.CompanyId = @CompanyId

    AND
    (
        @ClassId IS NULL
        OR A.ClassId = @ClassId
    )

    AND
    (
        @SectionId IS NULL
        OR A.SectionId = @SectionId
    )

    AND
    (
        @Status IS NULL
        OR @Status = ''
        OR A.Status = @Status
    )

    AND
    (
        @Search IS NULL
        OR @Search = ''

        OR A.AdmissionNo LIKE '%' + @Search + '%'

        OR A.FirstName LIKE '%' + @Search + '%'

        OR ISNULL(A.LastName,'')
            LIKE '%' + @Search + '%'

        OR ISNULL(A.StudentMobile,'')
            LIKE '%' + @Search + '%'
    )

ORDER BY
    A.FirstName,
    A.LastName

",
                    new
                    {
                        CompanyId = companyId,
                        BusinessPeriodId,
                        ClassId,
                        SectionId,
                        Status,
                        Search
                    }))
                .ToList();

            // =================================================
            // SUMMARY
            // =================================================

            TotalStudents = Students.Count;

            // The rows carry the admission's status; approval is what makes the 'Active' student,
            // so an Approved admission counts as active. Status is compared case-insensitively,
            // and every other value, including blank, counts as inactive, so Active plus Inactive
            // always equals Total.
            ActiveStudents =
                Students.Count(x =>
                    string.Equals(
                        x.Status,
                        "Approved",
                        StringComparison.OrdinalIgnoreCase));

            // For example, 10 loaded rows with 7 Approved give 3 inactive.
            InactiveStudents =
                TotalStudents - ActiveStudents;

            // Gender matching ignores case, so "male" and "MALE" both count. Values other than
            // Male or Female, blanks included, fall in neither count, so Male plus Female can be
            // less than Total.
            MaleStudents =
                Students.Count(x =>
                    string.Equals(
                        x.Gender,
                        "Male",
                        StringComparison.OrdinalIgnoreCase));

            FemaleStudents =
                Students.Count(x =>
                    string.Equals(
                        x.Gender,
                        "Female",
                        StringComparison.OrdinalIgnoreCase));

            // =================================================
            // CHARTS
            // =================================================

            ClassChart =
                Students
                    .GroupBy(x =>
                        string.IsNullOrWhiteSpace(x.ClassName)
                        ? "Unknown"
                        : x.ClassName)
                    .Select(g => new ChartVM
                    {
                        Label = g.Key,
                        Value = g.Count()
                    })
                    .OrderBy(x => x.Label)
                    .ToList();

            // Like the class chart above, blank or whitespace values are grouped under "Unknown"
            // and the bars are sorted by label. GroupBy compares strings case-sensitively, so
            // "male" and "Male" become two separate bars even though MaleStudents counts both.
            GenderChart =
                Students
                    .GroupBy(x =>
                        string.IsNullOrWhiteSpace(x.Gender)
                        ? "Unknown"
                        : x.Gender)
                    .Select(g => new ChartVM
                    {
                        Label = g.Key,
                        Value = g.Count()
                    })
                    .OrderBy(x => x.Label)
                    .ToList();

            // The status chart shows every raw status value as its own bar, while ActiveStudents
            // only recognises "Approved".
            StatusChart =
                Students
                    .GroupBy(x =>
                        string.IsNullOrWhiteSpace(x.Status)
                        ? "Unknown"
                        : x.Status)
                    .Select(g => new ChartVM
                    {
                        Label = g.Key,
                        Value = g.Count()
                    })
                    .OrderBy(x => x.Label)
                    .ToList();

            // Rows with a default AdmissionDate are skipped. The rest are grouped by year and
            // month and ordered by those numbers before formatting, because sorting the formatted
            // labels would put "Apr" before "Jan". Two admissions in the same March become one
            // point labelled "Mar" plus the year, with a value of 2. The month name follows the
            // current culture.
            AdmissionChart =
                Students
                    .Where(x => x.AdmissionDate != default)
                    .GroupBy(x => new
                    {
                        x.AdmissionDate.Year,
                        x.AdmissionDate.Month
                    })
                    .OrderBy(g => g.Key.Year)
                    .ThenBy(g => g.Key.Month)
                    .Select(g => new ChartVM
                    {
                        Label =
                            new DateTime(
                                g.Key.Year,
                                g.Key.Month,
                                1)
                            .ToString("MMM-yyyy"),

                        Value = g.Count()
                    })
                    .ToList();
        }

        /// <summary>
        /// A Razor Pages named handler, reached with handler=Sections in the request. It lets the
        /// page reload sections when the period or class changes. Its SQL matches the page-load
        /// section query, so a change to one should be mirrored in the other.
        /// </summary>
        public async Task<IActionResult> OnGetSectionsAsync(
    long businessPeriodId,
    long? classId)
        {
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            // This returns 401 instead of an empty list, so the caller can tell a missing session
            // apart from a class that has no sections.
            if (companyId == null)
                return Unauthorized();

            using var con =
                new SqlConnection(
                    _configuration.GetConnectionString("B2BDB"));

            var sections =
                await con.QueryAsync<SelectListItem>(
                    @"

SELECT
    CAST(SectionId AS varchar(20)) AS Value,
    SectionName AS Text

FROM Sections

WHERE CompanyId = @CompanyId
AND BusinessPeriodId = @BusinessPeriodId

AND
(
    @ClassId IS NULL
    OR ClassId = @ClassId
)

ORDER BY
    SectionName

",
                    new
                    {
                        CompanyId = companyId,
                        BusinessPeriodId = businessPeriodId,
                        ClassId = classId
                    });

            // Dapper buffers query results by default, so the rows are already read before the
            // connection is disposed and the JSON array of Value and Text items is written.
            return new JsonResult(sections);
        }
    }
}
