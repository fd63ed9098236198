/*
 * Builds a company-scoped student attendance report. OnGetAsync reads the company id from session,
 * loads the class and section dropdown lists, then runs one filtered query that joins attendance
 * to students, admissions, classes and sections. The filter properties bind from the query string,
 * and the SQL itself ignores any filter left null, so any mix of filters narrows the rows. The
 * fetched rows are the only source for the KPI counts and the four grouped lists (class, section,
 * status, day), all computed in memory after the query. Without a company id in session nothing
 * loads, so every list stays empty and every count stays zero.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Threading.Tasks;

namespace TalriVan.Pages.Education.Reports
{
    public class AttendanceReportModel : PageModel
    {
        /// <summary>
        /// Used only to read the "B2BDB" connection string on each request.
        /// </summary>
        private readonly IConfiguration _configuration;

        // =========================
        // FILTERS
        // =========================
        [BindProperty(SupportsGet = true)]
        public string ReportType { get; set; }
        = "SUMMARY";
        /// <summary>
        /// Every list is initialised to an empty instance so the page never sees null, even when
        /// OnGetAsync returns early.
        /// </summary>
        public List<SelectListItem> Classes
        {
            get;
            set;
        }
    = new();
        public List<SelectListItem> Sections
        {
            get;
            set;
        }
        = new();
        /// <summary>
        /// The filtered rows, newest date first and then by admission number; every KPI and grouped
        /// report below is derived from this list alone.
        /// </summary>
        public List<AttendanceVM> Attendances
        {
            get;
            set;
        }
        = new();
        public List<ReportItem> ClassReports
        {
            get;
            set;
        }
        = new();
        public List<ReportItem> SectionReports
        {
            get;
            set;
        }
        = new();
        public List<ReportItem> StatusReports
        {
            get;
            set;
        }
        = new();
        public List<ReportItem> TrendReports
        {
            get;
            set;
        }
        = new();
        public AttendanceReportModel(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// FromDate and ToDate are compared against the date part of AttendanceDate and are
        /// inclusive, so setting both to the same day returns every row on that day whatever its
        /// time.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public DateTime? FromDate
        {
            get;
            set;
        }

        [BindProperty(SupportsGet = true)]
        public DateTime? ToDate
        {
            get;
            set;
        }

        [BindProperty(SupportsGet = true)]
        public long? ClassId
        {
            get;
            set;
        }

        [BindProperty(SupportsGet = true)]
        public long? SectionId
        {
            get;
            set;
        }

        /// <summary>
        /// Null or empty means no status filter; any other value must equal the stored status in
        /// SQL.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? AttendanceStatus
        {
            get;
            set;
        }

        // =========================
        // KPI
        // =========================
        public int TotalAttendance
        {
            get;
            set;
        }

        public int PresentCount
        {
            get;
            set;
        }

        public int AbsentCount
        {
            get;
            set;
        }

        public int LateCount
        {
            get;
            set;
        }

        public int LeaveCount
        {
            get;
            set;
        }

        // =========================
        // ONGET
        // =========================
        public async Task OnGetAsync()
        {
            // GetInt32 yields null when the session has no CompanyId, for example after the
            // session expires.
            int? sessionCompanyId =
                HttpContext.Session
                .GetInt32("CompanyId");

            // Returning here skips all queries, leaving the defaults declared above.
            if (sessionCompanyId == null)
                return;

            int companyId =
                sessionCompanyId.Value;

            // The using declaration disposes the connection when the method ends; Dapper opens a
            // closed connection for each query and closes it again.
            using var con =
                new SqlConnection(
                    _configuration
                    .GetConnectionString("B2BDB"));

            // =========================
            // CLASSES
            // =========================
            var classes =
                await con.QueryAsync<SelectListItem>(
                @"
SELECT

    ClassName AS Text,

    ClassId AS Value

FROM Classes

WHERE CompanyId = @CompanyId

ORDER BY ClassName
",
                new
                {
                    CompanyId =
                        companyId
                });

            // Class and section lists are limited to the session company, matching the CompanyId
            // filter on the attendance query.
            Classes =
                classes.ToList();

            // =========================
            // SECTIONS
            // =========================
            var sections =
                await con.QueryAsync<SelectListItem>(
                @"
SELECT

    SectionName AS Text,

    SectionId AS Value

FROM Sections

WHERE CompanyId = @CompanyId

ORDER BY SectionName
",
                new
                {
                    CompanyId =
                        companyId
                });

            Sections =
                sections.ToList();

            // =========================
            // ATTENDANCE DATA
            // =========================
            var list =
                await con.QueryAsync<AttendanceVM>(
                @"
SELECT

    A.AttendanceDate,

    AD.AdmissionNo,

    LTRIM(
        RTRIM(
            ISNULL(AD.FirstName, '') +

            CASE
                WHEN ISNULL(AD.LastName, '') <> ''
                THEN ' ' + AD.LastName
                ELSE ''
            END
        )
    ) AS StudentName,

    ISNULL(C.ClassName, '') AS ClassName,

    ISNULL(S.SectionName, '') AS SectionName,

    ISNULL(A.Status, '') AS AttendanceStatus,

    ISNULL(A.Remarks, '') AS Remarks

FROM Attendance A

INNER JOIN Students ST
    ON A.ReferenceId = ST.StudentId

INNER JOIN Admissions AD
    ON ST.AdmissionId = AD.AdmissionId

LEFT JOIN Classes C
    ON A.ClassId = C.ClassId
    AND C.CompanyId = A.CompanyId

LEFT JOIN Sections S
    ON A.SectionId = S.SectionId
    AND S.CompanyId = A.CompanyId

WHERE

    A.CompanyId = @CompanyId

    AND A.AttendanceType = 'Student'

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
        @AttendanceStatus IS NULL
        OR @AttendanceStatus = ''
        OR A.Status = @AttendanceStatus
    )

    AND
    (
        @FromDate IS NULL
        OR CAST(A.AttendanceDate AS DATE) >= @FromDate
    )

    AND
    (
        @ToDate IS NULL
        OR CAST(A.AttendanceDate AS DATE) <= @ToDate
    )

ORDER BY

    A.AttendanceDate DESC,

    AD.AdmissionNo
",
                new
                {
                    CompanyId =
                        companyId,

                    ClassId =
                        ClassId,

                    SectionId =
                        SectionId,

                    AttendanceStatus =
                        AttendanceStatus,

                    FromDate =
                        FromDate,

                    ToDate =
                        ToDate
                });

            // The inner joins drop attendance rows whose ReferenceId has no matching student, or
            // whose student has no admission. The left joins keep rows with no class or section,
            // which come back as empty strings and are later grouped under "Not Assigned".
            // StudentName appends a space and LastName only when LastName is non-empty, so a
            // student with no last name gets the first name with no trailing space.
            Attendances =
                list.ToList();

            // =========================
            // KPI
            // =========================
            TotalAttendance =
                Attendances.Count;

            // Each status count uses a case-insensitive comparison, so "present" and "Present"
            // both count here. Statuses outside these four appear only in TotalAttendance, so the
            // four counts can sum to less than the total.
            PresentCount =
                Attendances.Count(x =>
                    string.Equals(
                        x.AttendanceStatus,
                        "Present",
                        StringComparison.OrdinalIgnoreCase));

            AbsentCount =
                Attendances.Count(x =>
                    string.Equals(
                        x.AttendanceStatus,
                        "Absent",
                        StringComparison.OrdinalIgnoreCase));

            LateCount =
                Attendances.Count(x =>
                    string.Equals(
                        x.AttendanceStatus,
                        "Late",
                        StringComparison.OrdinalIgnoreCase));

            LeaveCount =
                Attendances.Count(x =>
                    string.Equals(
                        x.AttendanceStatus,
                        "Leave",
                        StringComparison.OrdinalIgnoreCase));

            // Blank or whitespace class names fall into "Not Assigned". Groups are ordered by
            // count descending, and ties are broken by name; for example A=5, B=5 and 3 blank rows
            // give A 5, B 5, Not Assigned 3.
            ClassReports =
                Attendances

                .GroupBy(x =>
                    string.IsNullOrWhiteSpace(
                        x.ClassName)
                    ? "Not Assigned"
                    : x.ClassName)

                .Select(g => new ReportItem
                {
                    Name = g.Key,

                    Count = g.Count()
                })

                .OrderByDescending(x => x.Count)

                .ThenBy(x => x.Name)

                .ToList();

            // Same grouping and ordering as the class report, keyed on section name instead.
            SectionReports =
                Attendances

                .GroupBy(x =>
                    string.IsNullOrWhiteSpace(
                        x.SectionName)
                    ? "Not Assigned"
                    : x.SectionName)

                .Select(g => new ReportItem
                {
                    Name = g.Key,

                    Count = g.Count()
                })

                .OrderByDescending(x => x.Count)

                .ThenBy(x => x.Name)

                .ToList();

            // The grouping key uses the default case-sensitive string equality, so "present" and
            // "Present" form separate groups here even though PresentCount merges them.
            StatusReports =
                Attendances

                .GroupBy(x =>
                    string.IsNullOrWhiteSpace(
                        x.AttendanceStatus)
                    ? "Not Specified"
                    : x.AttendanceStatus)

                .Select(g => new ReportItem
                {
                    Name = g.Key,

                    Count = g.Count()
                })

                .OrderByDescending(x => x.Count)

                .ThenBy(x => x.Name)

                .ToList();

            // Rows are grouped by calendar day and sorted on the DateTime key before it is
            // formatted. Sorting after formatting would order the "dd-MMM-yyyy" labels
            // alphabetically, not by date. The month abbreviation follows the current culture.
            TrendReports =
                Attendances

                .GroupBy(x =>
                    x.AttendanceDate.Date)

                .OrderBy(g => g.Key)

                .Select(g => new ReportItem
                {
                    Name =
                    g.Key.ToString(
                        "dd-MMM-yyyy"),

                    Count = g.Count()
                })

                .ToList();
        }

        // =========================
        // VM
        // =========================
        public class AttendanceVM
        {
            /// <summary>
            /// AttendanceVM maps one row of the attendance query by column alias. The string fields
            /// default to "", and the query already turns NULL columns into empty strings.
            /// </summary>
            public DateTime AttendanceDate
            {
                get;
                set;
            }

            public string AdmissionNo { get; set; }
            = "";

            public string StudentName { get; set; }
            = "";

            public string ClassName { get; set; }
            = "";

            public string SectionName { get; set; }
            = "";

            public string AttendanceStatus
            {
                get;
                set;
            }
            = "";

            public string Remarks { get; set; }
            = "";
        }

        /// <summary>
        /// ReportItem is the label-and-count pair shared by all four grouped reports; Name is a
        /// class, section, status or formatted date, depending on the list.
        /// </summary>
        public class ReportItem
        {
            public string Name
            {
                get;
                set;
            }
            = "";

            public int Count
            {
                get;
                set;
            }
        }
    }
}
