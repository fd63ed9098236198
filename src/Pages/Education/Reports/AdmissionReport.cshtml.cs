/*
 * Builds an admission report for the company stored in the session. Filters arrive from the query
 * string through the bound properties. OnGetAsync loads the class and section dropdowns, runs one
 * filtered admissions query, and then derives the summary cards and grouped breakdowns in memory.
 * Because every card and breakdown is computed from the same Admissions list, they always describe
 * the same filtered rows. Admissions must therefore be loaded before any of the derived values.
 */
using ClosedXML.Excel;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Linq;

namespace TalriVan.Pages.Education.Reports
{
    /// <summary>
    /// Every list and count here is filled only by OnGetAsync. On a request without a company they
    /// keep their initial values: empty lists and zero counts.
    /// </summary>
    public class AdmissionReportModel : PageModel
    {
        /// <summary>
        /// Used only to read the B2BDB connection string when the page loads.
        /// </summary>
        private readonly IConfiguration _configuration;

        /// <summary>
        /// The configuration arrives through dependency injection and is stored for OnGetAsync.
        /// </summary>
        public AdmissionReportModel(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        // =========================
        // FILTERS
        // =========================

        [BindProperty(SupportsGet = true)]
        public DateTime? FromDate { get; set; }

        /// <summary>
        /// The SQL compares FromDate and ToDate with the admission date cut to its day. For
        /// date-only values, rows on either end date are therefore included.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public DateTime? ToDate { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? ClassId { get; set; }

        /// <summary>
        /// Applied separately from ClassId, because the section dropdown lists every section of the
        /// company rather than only those of the chosen class.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long? SectionId { get; set; }

        /// <summary>
        /// Both null and the empty string turn this filter off; any other value keeps only rows
        /// whose stored status equals it.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Status { get; set; }

        [BindProperty(SupportsGet = true)]
        public string ReportType { get; set; } = "SUMMARY";

        // =========================
        // DROPDOWNS
        // =========================

        public List<SelectListItem> Classes { get; set; } = new();

        /// <summary>
        /// Loaded like Classes: limited to the session company and sorted by name.
        /// </summary>
        public List<SelectListItem> Sections { get; set; } = new();

        // =========================
        // REPORT DATA
        // =========================

        public List<AdmissionReportVM> Admissions { get; set; }
            = new();

        /// <summary>
        /// Counts admissions per class name in alphabetical order; blank names, including those
        /// from admissions with no matching class, fall under "Not Assigned".
        /// </summary>
        public List<ReportItem> ClassReports { get; set; }
            = new();

        /// <summary>
        /// Counts admissions per section name in the same way as ClassReports, with blanks under
        /// "Not Assigned".
        /// </summary>
        public List<ReportItem> SectionReports { get; set; }
            = new();

        /// <summary>
        /// Counts admissions per gender text, largest group first; blank genders count as "Not
        /// Specified".
        /// </summary>
        public List<ReportItem> GenderReports { get; set; }
            = new();

        /// <summary>
        /// Counts admissions per exact status text, largest group first; blank statuses count as
        /// "Not Specified".
        /// </summary>
        public List<ReportItem> StatusReports { get; set; }
            = new();

        /// <summary>
        /// One item per calendar day that has at least one admission, so days with none are absent.
        /// Keys are formatted as "dd-MMM-yyyy" and parsed back with the same pattern and the
        /// current culture to sort oldest first, the reverse of Admissions.
        /// </summary>
        public List<ReportItem> TrendReports { get; set; }
            = new();

        // =========================
        // SUMMARY CARDS
        // =========================

        public int TotalAdmissions { get; set; }
        public int ApprovedCount { get; set; }
        public int PendingCount { get; set; }
        public int RejectedCount { get; set; }

        // =========================
        // LOAD
        // =========================

        public async Task OnGetAsync()
        {
            // When the session holds no CompanyId, nothing is loaded and the report stays empty.
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            // The early return also skips the dropdown queries, so the filter lists render empty
            // as well.
            if (companyId == null)
                return;

            // A single connection serves all three queries in turn and is disposed when the method
            // ends.
            using var con =
                new SqlConnection(
                    _configuration.GetConnectionString("B2BDB"));

            // =====================================
            // CLASSES
            // =====================================

            string classQry = @"
SELECT
    ClassName AS Text,
    ClassId AS Value
FROM Classes
WHERE CompanyId = @CompanyId
ORDER BY ClassName
";

            // Returns only classes of the session company, so other companies' classes never
            // appear in the filter.
            var classData =
                await con.QueryAsync<SelectListItem>(
                    classQry,
                    new { CompanyId = companyId });

            Classes = classData.ToList();

            // =====================================
            // SECTIONS
            // =====================================

            string sectionQry = @"
SELECT
    SectionName AS Text,
    SectionId AS Value
FROM Sections
WHERE CompanyId = @CompanyId
ORDER BY SectionName
";

            // This query ignores the chosen ClassId and returns every section of the company.
            var sectionData =
                await con.QueryAsync<SelectListItem>(
                    sectionQry,
                    new { CompanyId = companyId });

            Sections = sectionData.ToList();


            // =====================================
            // ADMISSIONS
            // =====================================

            string qry = @"
SELECT

    A.AdmissionId,

    A.AdmissionNo,

    A.AdmissionDate,

    LTRIM(
        RTRIM(
            ISNULL(A.FirstName, '') +
            CASE
                WHEN ISNULL(A.LastName, '') <> ''
                THEN ' ' + A.LastName
                ELSE ''
            END
        )
    ) AS StudentName,

    ISNULL(A.FatherName, '') AS FatherName,

    ISNULL(A.Gender, '') AS Gender,

    ISNULL(A.StudentMobile, '') AS MobileNo,

    ISNULL(C.ClassName, '') AS ClassName,

    ISNULL(S.SectionName, '') AS SectionName,

    ISNULL(A.Status, '') AS Status

FROM Admissions A

LEFT JOIN Classes C
    ON A.ClassId = C.ClassId
    AND C.CompanyId = A.CompanyId

LEFT JOIN Sections S
    ON A.SectionId = S.SectionId
    AND S.CompanyId = A.CompanyId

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
        @FromDate IS NULL
        OR CAST(A.AdmissionDate AS DATE) >= @FromDate
    )

    AND
    (
        @ToDate IS NULL
        OR CAST(A.AdmissionDate AS DATE) <= @ToDate
    )

ORDER BY
    A.AdmissionDate DESC,
    A.FirstName
";

            // Names in the anonymous object become SQL parameters, and a null filter arrives as
            // NULL, which disables that condition. The LEFT JOINs keep admissions whose class or
            // section is missing or belongs to another company; ISNULL turns those names into
            // empty strings. StudentName adds a space only when a last name exists, so first name
            // "A" alone gives "A" and "A" with "B" gives "A B". Rows come back newest first, then
            // by first name.
            var data =
                await con.QueryAsync<AdmissionReportVM>(
                    qry,
                    new
                    {
                        CompanyId = companyId,

                        ClassId,
                        SectionId,
                        Status,

                        FromDate,
                        ToDate
                    }
                );

            // Materialized once, because the counts and breakdowns below enumerate the list many
            // times.
            Admissions = data.ToList();

            // =====================================
            // SUMMARY
            // =====================================

            TotalAdmissions =
                Admissions.Count;

            // Status matches ignore case here, but the status breakdown groups by the exact text,
            // so "approved" and "Approved" count together on this card and stay apart there. Other
            // statuses count only toward the total. For example, 10 rows with 4 Approved, 3
            // Submitted (the Pending card), 1 Rejected and 2 Draft give cards of 4, 3 and 1 and a
            // total of 10.
            ApprovedCount =
                Admissions.Count(x =>
                    string.Equals(
                        x.Status,
                        "Approved",
                        StringComparison.OrdinalIgnoreCase));

            PendingCount =
                Admissions.Count(x =>
                    string.Equals(
                        x.Status,
                        "Submitted",
                        StringComparison.OrdinalIgnoreCase));

            RejectedCount =
                Admissions.Count(x =>
                    string.Equals(
                        x.Status,
                        "Rejected",
                        StringComparison.OrdinalIgnoreCase));

            // =====================================
            // CLASS REPORT
            // =====================================

            ClassReports =
                Admissions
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

                .OrderBy(x => x.Name)

                .ToList();

            // =====================================
            // SECTION REPORT
            // =====================================

            SectionReports =
                Admissions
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

                .OrderBy(x => x.Name)

                .ToList();

            // =====================================
            // GENDER REPORT
            // =====================================

            GenderReports =
                Admissions
                .GroupBy(x =>
                    string.IsNullOrWhiteSpace(
                        x.Gender)

                    ? "Not Specified"

                    : x.Gender)

                .Select(g => new ReportItem
                {
                    Name = g.Key,
                    Count = g.Count()
                })

                .OrderByDescending(x => x.Count)

                .ToList();

            // =====================================
            // STATUS REPORT
            // =====================================

            StatusReports =
                Admissions
                .GroupBy(x =>
                    string.IsNullOrWhiteSpace(
                        x.Status)

                    ? "Not Specified"

                    : x.Status)

                .Select(g => new ReportItem
                {
                    Name = g.Key,
                    Count = g.Count()
                })

                .OrderByDescending(x => x.Count)

                .ToList();

            // =====================================
            // ADMISSION TREND
            // =====================================

            TrendReports =
                Admissions
                .GroupBy(x =>

                    x.AdmissionDate.Date
                )

                .Select(g => new ReportItem
                {
                    Name =
                        g.Key.ToString(
                            "dd-MMM-yyyy"),

                    Count = g.Count()
                })

                .OrderBy(x =>
                    DateTime.ParseExact(
                        x.Name,
                        "dd-MMM-yyyy",
                        null))

                .ToList();
        }

        // =====================================
        // ADMISSION ROW MODEL
        // =====================================

        public class AdmissionReportVM
        {
            /// <summary>
            /// Property names match the SQL column aliases, which is how Dapper maps each column to
            /// its property.
            /// </summary>
            public long AdmissionId { get; set; }

            /// <summary>
            /// Keeps the time of day; only TrendReports cuts it to the date.
            /// </summary>
            public DateTime AdmissionDate { get; set; }

            public string AdmissionNo { get; set; } = "";

            /// <summary>
            /// Assembled and trimmed in SQL from the first and last names.
            /// </summary>
            public string StudentName { get; set; } = "";

            public string FatherName { get; set; } = "";

            public string Gender { get; set; } = "";

            /// <summary>
            /// Filled from the StudentMobile column through its MobileNo alias.
            /// </summary>
            public string MobileNo { get; set; } = "";

            /// <summary>
            /// Empty when the admission has no class of the same company.
            /// </summary>
            public string ClassName { get; set; } = "";

            public string SectionName { get; set; } = "";

            /// <summary>
            /// Holds the stored text with its case unchanged; the breakdown groups by this exact
            /// value.
            /// </summary>
            public string Status { get; set; } = "";
        }

        // =====================================
        // COMMON REPORT MODEL
        // =====================================

        public class ReportItem
        {
            /// <summary>
            /// The group label, which is a class, section, gender or status name, or a formatted
            /// day.
            /// </summary>
            public string Name { get; set; } = "";

            /// <summary>
            /// Always at least 1, because each group is formed from existing rows.
            /// </summary>
            public int Count { get; set; }
        }
    }
}
