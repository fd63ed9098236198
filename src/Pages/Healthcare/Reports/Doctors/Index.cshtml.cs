/*
 * Builds a per-company doctor report page. OnGetAsync first resolves the company id, returning 401
 * if there is none. It then fills in and truncates the date range, opens a SQL Server connection
 * and hands it to LoadReportAsync. That method runs one Dapper query, which returns the doctors
 * matching the query-string filters, each with appointment and consultation counts for the date
 * range. It then derives the summary totals from those loaded rows. The filter and summary
 * properties are shared state: the defaults must be set before loading, and the totals describe
 * only the filtered rows.
 */
using System.Data;

using Dapper;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Healthcare.Reports.Doctors
{
    public class IndexModel : PageModel
    {
        /// <summary>
        /// Only used to read the "B2BDB" connection string on each GET.
        /// </summary>
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Starts empty and is replaced by LoadReportAsync, so an unauthorized request leaves it
        /// empty.
        /// </summary>
        public List<DoctorReportRow> Rows { get; set; } = new();

        public IndexModel(
            IConfiguration configuration)
        {
            _configuration =
                configuration;
        }

        /* =========================================================
           FILTERS
           ========================================================= */

        [BindProperty(SupportsGet = true)]
        public DateTime? FromDate { get; set; }

        /// <summary>
        /// Inclusive end date. The query receives the following midnight as an exclusive bound, so
        /// rows at any time on this day are counted.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public DateTime? ToDate { get; set; }

        /// <summary>
        /// Blank or whitespace means no filter; otherwise the trimmed text must equal the Gender
        /// column.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Gender { get; set; }

        /// <summary>
        /// Only "Active" or "Inactive" select rows. Any other non-blank value makes every branch of
        /// the SQL condition false and returns no doctors.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Status { get; set; }

        /// <summary>
        /// Same rule as Status, with "Available" or "Unavailable" checked against IsAvailable.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Availability { get; set; }

        /// <summary>
        /// Trimmed text is matched as a substring of code, name, specialization, qualification,
        /// registration number, mobile or email.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        /* =========================================================
           SUMMARY
           ========================================================= */

        public int TotalDoctors { get; set; }

        /// <summary>
        /// Counted over the filtered rows, so with Status set to "Inactive" this is always 0.
        /// </summary>
        public int ActiveDoctors { get; set; }

        /// <summary>
        /// Like ActiveDoctors, counted after filtering, so Availability "Unavailable" yields 0.
        /// </summary>
        public int AvailableDoctors { get; set; }

        /// <summary>
        /// A long, because each ConsultationCount comes from COUNT_BIG and the sum spans all listed
        /// doctors.
        /// </summary>
        public long TotalConsultations { get; set; }

        public async Task<IActionResult>
            OnGetAsync()
        {
            // GetCompanyId only returns null or a positive value.
            long? companyId =
                GetCompanyId();

            if (companyId == null ||
                companyId <= 0)
            {
                // Rejects the request before any date defaults or database work happen.
                return Unauthorized();
            }

            /* =====================================================
               DEFAULT DATE RANGE
               ===================================================== */

            if (!FromDate.HasValue)
            {
                // The default range runs from the first of the current month to today. On the
                // 17th, for example, consultations from the 1st at 00:00 up to the 18th at 00:00
                // (exclusive) are counted.
                DateTime today =
                    DateTime.Today;

                FromDate =
                    new DateTime(
                        today.Year,
                        today.Month,
                        1);
            }

            if (!ToDate.HasValue)
            {
                ToDate =
                    DateTime.Today;
            }

            // Drops any time part of a submitted date, so 15:30 on a day becomes that day's
            // midnight and the whole day stays in range.
            if (FromDate.HasValue)
            {
                FromDate =
                    FromDate.Value.Date;
            }

            if (ToDate.HasValue)
            {
                ToDate =
                    ToDate.Value.Date;
            }

            /* =====================================================
               CONNECTION
               ===================================================== */

            string? connectionString =
                _configuration
                .GetConnectionString(
                    "B2BDB");

            // A missing or blank connection string throws instead of rendering an empty report.
            if (string.IsNullOrWhiteSpace(
                    connectionString))
            {
                throw new InvalidOperationException(
                    "Connection string 'B2BDB' was not found.");
            }

            // Disposed when OnGetAsync returns, after LoadReportAsync has finished using it.
            await using SqlConnection con =
                new(connectionString);

            await con.OpenAsync();

            // LoadReportAsync reads FromDate, ToDate and the filters from properties, so the
            // defaults above must already be applied.
            await LoadReportAsync(
                con,
                companyId.Value);

            return Page();
        }

        /// <summary>
        /// Runs the report query on the given open connection, then sets Rows and the four summary
        /// totals. Blank filters are sent as null, which the SQL treats as "no filter".
        /// ToDateExclusive is ToDate plus one day, and each count subquery is limited to the same
        /// company and doctor as the row.
        /// </summary>
        private async Task
            LoadReportAsync(
            IDbConnection con,
            long companyId)
        {
            /* =====================================================
               SQL
               ===================================================== */

            const string sql = @"

SELECT

    d.DoctorId,

    d.DoctorCode,

    d.DoctorName,

    d.Title,

    d.Specialization,

    d.Qualification,

    d.RegistrationNo,

    d.Gender,

    d.Mobile,

    d.Email,

    d.ConsultationFee,

    d.YearsOfExperience,

    d.IsAvailable,

    d.IsActive,

    d.JoiningDate,

    d.LicenseExpiryDate,

    d.CreatedAt,


    /* =========================================================
       APPOINTMENT COUNT

       Date filter applies to appointments.
       ========================================================= */

    (
        SELECT COUNT_BIG(1)

        FROM dbo.Appointments a

        WHERE a.CompanyId = d.CompanyId

          AND a.DoctorId = d.DoctorId

          AND
          (
              @FromDate IS NULL
              OR a.AppointmentDate >= @FromDate
          )

          AND
          (
              @ToDateExclusive IS NULL
              OR a.AppointmentDate < @ToDateExclusive
          )
    ) AS AppointmentCount,


    /* =========================================================
       CONSULTATION COUNT

       Date filter applies to consultations.
       ========================================================= */

    (
        SELECT COUNT_BIG(1)

        FROM dbo.Consultations c

        WHERE c.CompanyId = d.CompanyId

          AND c.DoctorId = d.DoctorId

          AND
          (
              @FromDate IS NULL
              OR c.ConsultationDate >= @FromDate
          )

          AND
          (
              @ToDateExclusive IS NULL
              OR c.ConsultationDate < @ToDateExclusive
          )
    ) AS ConsultationCount


FROM dbo.Doctors d


/* =============================================================
   COMPANY
   ============================================================= */

WHERE d.CompanyId = @CompanyId


/* =============================================================
   GENDER
   ============================================================= */

AND
(
    @Gender IS NULL
    OR @Gender = ''
    OR d.Gender = @Gender
)


/* =============================================================
   ACTIVE STATUS
   ============================================================= */

AND
(
    @Status IS NULL
    OR @Status = ''

    OR
    (
        @Status = 'Active'
        AND d.IsActive = 1
    )

    OR
    (
        @Status = 'Inactive'
        AND d.IsActive = 0
    )
)


/* =============================================================
   AVAILABILITY
   ============================================================= */

AND
(
    @Availability IS NULL
    OR @Availability = ''

    OR
    (
        @Availability = 'Available'
        AND d.IsAvailable = 1
    )

    OR
    (
        @Availability = 'Unavailable'
        AND d.IsAvailable = 0
    )
)


/* =============================================================
   SEARCH
   ============================================================= */

AND
(
    @Search IS NULL
    OR @Search = ''

    OR d.DoctorCode LIKE '%' + @Search + '%'

    OR d.DoctorName LIKE '%' + @Search + '%'

    OR d.Specialization LIKE '%' + @Search + '%'

    OR d.Qualification LIKE '%' + @Search + '%'

    OR d.RegistrationNo LIKE '%' + @Search + '%'

    OR d.Mobile LIKE '%' + @Search + '%'

    OR d.Email LIKE '%' + @Search + '%'
)


/* =============================================================
   ORDER
   ============================================================= */

ORDER BY

    d.DoctorName ASC,

    d.DoctorId ASC;

";
            /* =====================================================
               PARAMETERS
               ===================================================== */

            var parameters =
                new
                {
                    CompanyId =
                        companyId,

                    FromDate =
                        FromDate?.Date,

                    ToDateExclusive =
                        ToDate?.Date
                            .AddDays(1),

                    Gender =
                        string.IsNullOrWhiteSpace(Gender)
                            ? null
                            : Gender.Trim(),

                    Status =
                        string.IsNullOrWhiteSpace(Status)
                            ? null
                            : Status.Trim(),

                    Availability =
                        string.IsNullOrWhiteSpace(Availability)
                            ? null
                            : Availability.Trim(),

                    Search =
                        string.IsNullOrWhiteSpace(Search)
                            ? null
                            : Search.Trim()
                };

            /* =====================================================
               QUERY
               ===================================================== */

            IEnumerable<DoctorReportRow> rows =
                await con.QueryAsync<
                    DoctorReportRow>(
                    sql,
                    parameters);

            // Materialized once so that the following counts and sum iterate a list rather than
            // the query result.
            Rows = rows.ToList();

            /* =====================================================
               SUMMARY
               ===================================================== */

            TotalDoctors =
                Rows.Count;

            // Counts rows whose IsActive is true among the filtered results.
            ActiveDoctors =
                Rows.Count(
                    x => x.IsActive);

            AvailableDoctors =
                Rows.Count(
                    x => x.IsAvailable);

            // Adds the per-doctor consultation counts; an empty result gives 0.
            TotalConsultations =
                Rows.Sum(
                    x => x.ConsultationCount);
        }

        /// <summary>
        /// Checks the "CompanyId" claim, then the "company_id" claim, then the "CompanyId" session
        /// value, returning the first that parses as a positive long. Missing, non-numeric, zero or
        /// negative values fall through to the next source.
        /// </summary>
        private long? GetCompanyId()
        {
            string? companyClaim =
                User.FindFirst(
                        "CompanyId")?.Value;

            // TryParse returns false for a null string, so an absent claim simply moves on to the
            // next source.
            if (long.TryParse(
                    companyClaim,
                    out long companyId)
                && companyId > 0)
            {
                return companyId;
            }

            string? snakeCaseCompanyClaim =
                User.FindFirst(
                        "company_id")?.Value;

            if (long.TryParse(
                    snakeCaseCompanyClaim,
                    out long claimCompanyId)
                && claimCompanyId > 0)
            {
                return claimCompanyId;
            }

            // Reading HttpContext.Session requires session middleware to be configured for the
            // app.
            string? sessionCompanyId =
                HttpContext.Session
                .GetString(
                    "CompanyId");

            if (long.TryParse(
                    sessionCompanyId,
                    out long sessionCompanyIdValue)
                && sessionCompanyIdValue > 0)
            {
                return sessionCompanyIdValue;
            }

            // Makes OnGetAsync answer with 401.
            return null;
        }

        /// <summary>
        /// Dapper maps each result column onto the property with the same name. The two count
        /// properties are long to hold the bigint values produced by COUNT_BIG.
        /// </summary>
        public class DoctorReportRow
        {
            public long DoctorId { get; set; }

            public string DoctorCode { get; set; }
                = string.Empty;

            public string DoctorName { get; set; }
                = string.Empty;

            public string? Title { get; set; }

            public string? Specialization { get; set; }

            public string? Qualification { get; set; }

            public string? RegistrationNo { get; set; }

            public string? Gender { get; set; }

            public string? Mobile { get; set; }

            public string? Email { get; set; }

            public decimal ConsultationFee { get; set; }

            /// <summary>
            /// Nullable, so a NULL database value maps without error.
            /// </summary>
            public int? YearsOfExperience { get; set; }

            public bool IsAvailable { get; set; }

            public bool IsActive { get; set; }

            /// <summary>
            /// Nullable so that a doctor with no stored joining date maps to null.
            /// </summary>
            public DateTime? JoiningDate { get; set; }

            public DateTime? LicenseExpiryDate { get; set; }

            public DateTime CreatedAt { get; set; }

            /// <summary>
            /// Appointments for this doctor and company whose AppointmentDate falls within the
            /// requested range.
            /// </summary>
            public long AppointmentCount { get; set; }

            /// <summary>
            /// Summed into TotalConsultations, counted with the same date range as
            /// AppointmentCount.
            /// </summary>
            public long ConsultationCount { get; set; }
        }
    }
}
