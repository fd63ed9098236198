/*
 * Lists one page of consultation records for the company stored in the session, filtered by
 * free-text search, an optional calendar date and an optional status. OnGetAsync checks the
 * session and the CONSULTATION_VIEW permission, then normalizes the filters. It runs a count query
 * to size the pages and clamps PageNumber, then runs a row query with OFFSET/FETCH, which Dapper
 * maps into ConsultationViewModel. Both SQL strings repeat the same joins and WHERE clause, so a
 * filter changed in only one makes the totals disagree with the rows shown.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Dapper;
using TalriVan.Services;

namespace TalriVan.Pages.Healthcare.Consultation
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        /// <summary>
        /// Filled only at the end of OnGetAsync, so it stays empty when the handler redirects.
        /// </summary>
        public List<ConsultationViewModel> Consultations { get; set; } = new();

        /// <summary>
        /// Bound from the query string without validation; OnGetAsync clamps it into 1..TotalPages
        /// once the count is known.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// Not bound from the request; the same value sizes TotalPages, the offset and the FETCH
        /// NEXT row count.
        /// </summary>
        public int PageSize { get; set; } = 10;

        public IndexModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        /// <summary>
        /// Only the date part is compared, because the SQL casts both sides to DATE.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public DateTime? ConsultationDate { get; set; }

        /// <summary>
        /// Matched exactly against C.Status; there is no partial matching as with Search.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Status { get; set; }

        public int TotalRecords { get; set; }

        public int TotalPages { get; set; }

        /// <summary>
        /// First row number shown on the page, e.g. page 3 with 25 records gives (3-1)*10+1 = 21;
        /// it is 0 when nothing matched.
        /// </summary>
        public int StartRecord
        {
            get
            {
                return TotalRecords == 0
                    ? 0
                    : ((PageNumber - 1) * PageSize) + 1;
            }
        }

        /// <summary>
        /// Last row number shown, e.g. page 3 with 25 records gives min(30, 25) = 25; with no
        /// records PageNumber is clamped to 1, so min(10, 0) = 0.
        /// </summary>
        public int EndRecord
        {
            get
            {
                return Math.Min(
                    PageNumber * PageSize,
                    TotalRecords);
            }
        }

        public async Task<IActionResult> OnGetAsync()
        {
            // A missing CompanyId sends the user to login before the permission check or any query
            // runs.
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            bool hasPermission =
                await _permissionService.HasPermission(
                    HttpContext,
                    "CONSULTATION_VIEW");

            if (!hasPermission)
            {
                return RedirectToPage("/AccessDenied");
            }

            // Blank or whitespace-only input becomes null, so the SQL's "@Search IS NULL" branch
            // disables the filter instead of matching every row with '%%'.
            Search = Search?.Trim();

            if (string.IsNullOrWhiteSpace(Search))
            {
                Search = null;
            }

            Status = Status?.Trim();

            if (string.IsNullOrWhiteSpace(Status))
            {
                Status = null;
            }

            // Dapper opens this connection for each call if needed; the using declaration disposes
            // it when the handler returns.
            using var con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

            // The LEFT JOIN keeps consultations with no admission, whose admission number is then
            // NULL and never matches. The INNER JOINs drop consultations whose patient or doctor
            // is missing in the same company. The rebuilt full name lets a search such as "Ann
            // Lee" match across first and last names.
            string countSql = @"
SELECT COUNT(*)

FROM Consultations C

INNER JOIN Patients P
    ON C.PatientId = P.PatientId
    AND P.CompanyId = C.CompanyId

LEFT JOIN PatientAdmissions A
    ON C.PatientAdmissionId = A.PatientAdmissionId
    AND A.CompanyId = C.CompanyId

INNER JOIN Doctors D
    ON C.DoctorId = D.DoctorId
    AND D.CompanyId = C.CompanyId


WHERE
    C.CompanyId = @CompanyId

    AND
    (
        @Search IS NULL
        OR @Search = ''

        OR P.PatientCode LIKE '%' + @Search + '%'

        OR P.FirstName LIKE '%' + @Search + '%'

        OR P.MiddleName LIKE '%' + @Search + '%'

        OR P.LastName LIKE '%' + @Search + '%'

        OR LTRIM(RTRIM(
            ISNULL(P.FirstName, '') +
            CASE
                WHEN ISNULL(P.MiddleName, '') <> ''
                    THEN ' ' + P.MiddleName
                ELSE ''
            END +
            CASE
                WHEN ISNULL(P.LastName, '') <> ''
                    THEN ' ' + P.LastName
                ELSE ''
            END
        )) LIKE '%' + @Search + '%'

        OR A.PatientAdmissionNo LIKE '%' + @Search + '%'

        OR D.DoctorName LIKE '%' + @Search + '%'

        OR D.Specialization LIKE '%' + @Search + '%'

        OR C.Diagnosis LIKE '%' + @Search + '%'

        OR C.ChiefComplaint LIKE '%' + @Search + '%'

        OR C.Symptoms LIKE '%' + @Search + '%'

        OR C.Examination LIKE '%' + @Search + '%'

        OR C.TreatmentPlan LIKE '%' + @Search + '%'

        OR C.Advice LIKE '%' + @Search + '%'
    )

    AND
    (
        @ConsultationDate IS NULL
        OR CAST(C.ConsultationDate AS DATE)
           = CAST(@ConsultationDate AS DATE)
    )

    AND
    (
        @Status IS NULL
        OR @Status = ''
        OR C.Status = @Status
    )

";

            TotalRecords =
                await con.ExecuteScalarAsync<int>(
                    countSql,
                    new
                    {
                        CompanyId = companyId.Value,
                        Search,
                        ConsultationDate,
                        Status
                    });

            // Rounds up, e.g. 25 records / 10 = 2.5 gives 3 pages; zero records gives 0, raised to
            // 1 so the clamp below always has a valid page.
            TotalPages =
                Math.Max(
                    1,
                    (int)Math.Ceiling(
                        TotalRecords / (double)PageSize));

            // Clamping runs before the offset is computed, so the offset is never negative; e.g. a
            // requested page 7 with 3 pages becomes page 3.
            if (PageNumber < 1)
            {
                PageNumber = 1;
            }

            if (PageNumber > TotalPages)
            {
                PageNumber = TotalPages;
            }

            // E.g. page 3 skips (3-1)*10 = 20 rows.
            int offset =
                (PageNumber - 1) * PageSize;

            // ConsultationId is the last sort key so rows with the same date and time keep a fixed
            // order, and pages neither repeat nor skip rows. SQL Server requires the ORDER BY for
            // OFFSET/FETCH.
            string sql = @"
SELECT

    C.ConsultationId,

    C.CompanyId,

    C.PatientId,

    C.PatientAdmissionId,

    C.DoctorId,

    C.ConsultationDate,

    C.ConsultationTime,

    C.ChiefComplaint,

    C.Symptoms,

    C.Examination,

    C.Diagnosis,

    C.TreatmentPlan,

    C.Advice,

    C.Notes,

    C.Status,

    P.PatientCode,

    LTRIM(RTRIM(
        ISNULL(P.FirstName, '') +
        CASE
            WHEN ISNULL(P.MiddleName, '') <> ''
                THEN ' ' + P.MiddleName
            ELSE ''
        END +
        CASE
            WHEN ISNULL(P.LastName, '') <> ''
                THEN ' ' + P.LastName
            ELSE ''
        END
    )) AS PatientName,

    A.PatientAdmissionNo AS AdmissionNo,

    D.DoctorName,

    D.Specialization

FROM Consultations C

INNER JOIN Patients P
    ON C.PatientId = P.PatientId
    AND P.CompanyId = C.CompanyId

LEFT JOIN PatientAdmissions A
    ON C.PatientAdmissionId = A.PatientAdmissionId
    AND A.CompanyId = C.CompanyId

INNER JOIN Doctors D
    ON C.DoctorId = D.DoctorId
    AND D.CompanyId = C.CompanyId


WHERE
    C.CompanyId = @CompanyId

    AND
    (
        @Search IS NULL
        OR @Search = ''

        OR P.PatientCode LIKE '%' + @Search + '%'

        OR P.FirstName LIKE '%' + @Search + '%'

        OR P.MiddleName LIKE '%' + @Search + '%'

        OR P.LastName LIKE '%' + @Search + '%'

        OR LTRIM(RTRIM(
            ISNULL(P.FirstName, '') +
            CASE
                WHEN ISNULL(P.MiddleName, '') <> ''
                    THEN ' ' + P.MiddleName
                ELSE ''
            END +
            CASE
                WHEN ISNULL(P.LastName, '') <> ''
                    THEN ' ' + P.LastName
                ELSE ''
            END
        )) LIKE '%' + @Search + '%'

        OR A.PatientAdmissionNo LIKE '%' + @Search + '%'

        OR D.DoctorName LIKE '%' + @Search + '%'

        OR D.Specialization LIKE '%' + @Search + '%'

        OR C.Diagnosis LIKE '%' + @Search + '%'

        OR C.ChiefComplaint LIKE '%' + @Search + '%'

        OR C.Symptoms LIKE '%' + @Search + '%'

        OR C.Examination LIKE '%' + @Search + '%'

        OR C.TreatmentPlan LIKE '%' + @Search + '%'

        OR C.Advice LIKE '%' + @Search + '%'
    )

    AND
    (
        @ConsultationDate IS NULL
        OR CAST(C.ConsultationDate AS DATE)
           = CAST(@ConsultationDate AS DATE)
    )

    AND
    (
        @Status IS NULL
        OR @Status = ''
        OR C.Status = @Status
    )


ORDER BY
    C.ConsultationDate DESC,
    C.ConsultationTime DESC,
    C.ConsultationId DESC

OFFSET @Offset ROWS
FETCH NEXT @PageSize ROWS ONLY;
";

            // Dapper maps columns to properties by name, which is why the SQL aliases PatientName
            // and AdmissionNo to match the view model.
            var result =
                await con.QueryAsync<ConsultationViewModel>(
                    sql,
                    new
                    {
                        CompanyId = companyId.Value,
                        Search,
                        ConsultationDate,
                        Status,
                        Offset = offset,
                        PageSize
                    });

            Consultations =
                result.ToList();

            return Page();
        }

        /// <summary>
        /// One result row. The three text properties are computed for display and are not read from
        /// the query.
        /// </summary>
        public class ConsultationViewModel
        {
            public long ConsultationId { get; set; }

            public long CompanyId { get; set; }

            public long PatientId { get; set; }

            /// <summary>
            /// Nullable because a consultation may have no admission, and the LEFT JOIN then yields
            /// NULL.
            /// </summary>
            public long? PatientAdmissionId { get; set; }

            public long DoctorId { get; set; }

            public DateTime ConsultationDate { get; set; }

            /// <summary>
            /// A time of day held as a TimeSpan; the text properties add it to DateTime.Today so it
            /// can be formatted as a clock time.
            /// </summary>
            public TimeSpan ConsultationTime { get; set; }

            public string ConsultationDateText
            {
                get
                {
                    return ConsultationDate.ToString("dd/MM/yyyy");
                }
            }

            public string ConsultationTimeText
            {
                get
                {
                    // E.g. 14:30:00 becomes "02:30 PM"; the AM/PM designator comes from the
                    // current culture.
                    return DateTime.Today
                        .Add(ConsultationTime)
                        .ToString("hh:mm tt");
                }
            }

            public string ConsultationDateTimeText
            {
                get
                {
                    // Uses the same two formats as the separate date and time properties, joined
                    // by a space.
                    return $"{ConsultationDate:dd/MM/yyyy} {DateTime.Today.Add(ConsultationTime):hh:mm tt}";
                }
            }

            public string? ChiefComplaint { get; set; }

            public string? Symptoms { get; set; }

            public string? Examination { get; set; }

            public string? Diagnosis { get; set; }

            public string? TreatmentPlan { get; set; }

            public string? Advice { get; set; }

            public string? Notes { get; set; }

            /// <summary>
            /// Defaults to an empty string so the page never sees null before Dapper assigns the
            /// column.
            /// </summary>
            public string Status { get; set; } = "";

            public string? PatientCode { get; set; }

            public string? PatientName { get; set; }

            public string? AdmissionNo { get; set; }

            public string? DoctorName { get; set; }

            public string? Specialization { get; set; }
        }
    }
}
