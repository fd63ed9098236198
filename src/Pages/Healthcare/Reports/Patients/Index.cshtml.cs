/*
 * Builds a per-company patient report for a Razor page, filtered by creation date range, gender,
 * active status and free-text search. OnGetAsync resolves the company from the user's claims or
 * session and rejects the request when none is found. It fills in default dates, opens a SQL
 * Server connection and passes it to LoadReportAsync. LoadReportAsync runs one Dapper query that
 * filters and orders the rows, then computes the summary counts in memory from the returned rows.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Dapper;
using System.Data;
using System.Security.Claims;

namespace TalriVan.Pages.Healthcare.Reports.Patients
{
    public class IndexModel(IConfiguration configuration) : PageModel
    {
        private readonly IConfiguration _configuration = configuration;

        /// <summary>
        /// Filters bind from the query string on GET, so the report URL carries its own filter
        /// state; a missing or blank value disables that filter.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public DateTime? FromDate { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime? ToDate { get; set; }

        [BindProperty(SupportsGet = true)]
        public string? Gender { get; set; }

        [BindProperty(SupportsGet = true)]
        public string? Status { get; set; }

        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        /// <summary>
        /// Filled only by LoadReportAsync; the four totals below are counted from these rows, so
        /// they reflect the active filters rather than the whole company.
        /// </summary>
        public List<PatientReportRow> Rows { get; set; } = [];

        public int TotalPatients { get; set; }

        public int ActivePatients { get; set; }

        public int MalePatients { get; set; }

        public int FemalePatients { get; set; }

        public async Task<IActionResult> OnGetAsync()
        {
            var companyId = GetCompanyId();

            // A parsed id of zero or below is treated the same as no id at all.
            if (!companyId.HasValue || companyId.Value <= 0)
            {
                return Unauthorized();
            }

            // With no FromDate, the range starts on the first day of the current month, so an
            // unfiltered visit shows this month's registrations.
            if (!FromDate.HasValue)
            {
                var today = DateTime.Today;

                FromDate = new DateTime(today.Year, today.Month, 1);
            }

            // ToDate is a whole day; LoadReportAsync turns it into an exclusive upper bound one
            // day later, so patients created at any time today are included.
            if (!ToDate.HasValue)
            {
                ToDate = DateTime.Today;
            }

            var connectionString =
                _configuration.GetConnectionString("B2BDB");

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new InvalidOperationException(
                    "Connection string 'B2BDB' was not found.");
            }

            // The connection is disposed when the handler returns; Rows is fully materialized
            // before that, so the page can render without it.
            await using var con =
                new SqlConnection(connectionString);

            await con.OpenAsync();

            await LoadReportAsync(
                con,
                companyId.Value);

            return Page();
        }

        /// <summary>
        /// Expects an open connection and the date defaults already applied by OnGetAsync; it sets
        /// Rows and all four totals.
        /// </summary>
        private async Task LoadReportAsync(
            IDbConnection con,
            long companyId)
        {
            // PatientName joins title, first, middle and last name, adding the middle and last
            // name only when non-empty, then trims. DATEDIFF(YEAR) counts year boundaries crossed,
            // so Age subtracts one when this year's birthday is still ahead. For example, someone
            // born in October, checked in June of the year they turn 24, gets a DATEDIFF of 24;
            // adding 24 years to the birth date lands after today, so Age is 23. Each count
            // subquery is scoped by both company and patient.
            const string sql =
            """
            SELECT
                p.PatientId,

                p.PatientCode,

                LTRIM(RTRIM(
                    CONCAT(
                        ISNULL(p.Title + ' ', ''),
                        p.FirstName,
                        CASE
                            WHEN NULLIF(p.MiddleName, '') IS NOT NULL
                                THEN ' ' + p.MiddleName
                            ELSE ''
                        END,
                        CASE
                            WHEN NULLIF(p.LastName, '') IS NOT NULL
                                THEN ' ' + p.LastName
                            ELSE ''
                        END
                    )
                )) AS PatientName,

                p.PreferredName,

                p.Gender,

                p.DateOfBirth,

                DATEDIFF(
                    YEAR,
                    p.DateOfBirth,
                    CAST(GETDATE() AS date)
                )
                -
                CASE
                    WHEN DATEADD(
                        YEAR,
                        DATEDIFF(
                            YEAR,
                            p.DateOfBirth,
                            CAST(GETDATE() AS date)
                        ),
                        p.DateOfBirth
                    ) > CAST(GETDATE() AS date)
                    THEN 1
                    ELSE 0
                END AS Age,

                p.BloodGroup,

                p.MobileNo,

                p.Email,

                p.IsActive,

                p.CreatedAt,

                (
                    SELECT COUNT_BIG(1)
                    FROM dbo.Appointments a
                    WHERE a.CompanyId = p.CompanyId
                      AND a.PatientId = p.PatientId
                ) AS AppointmentCount,

                (
                    SELECT COUNT_BIG(1)
                    FROM dbo.Consultations c
                    WHERE c.CompanyId = p.CompanyId
                      AND c.PatientId = p.PatientId
                ) AS ConsultationCount,

                (
                    SELECT COUNT_BIG(1)
                    FROM dbo.LabResults lr
                    WHERE lr.CompanyId = p.CompanyId
                      AND lr.PatientId = p.PatientId
                ) AS LabResultCount,

                (
                    SELECT COUNT_BIG(1)
                    FROM dbo.Prescriptions pr
                    WHERE pr.CompanyId = p.CompanyId
                      AND pr.PatientId = p.PatientId
                ) AS PrescriptionCount

            FROM dbo.Patients p

            WHERE p.CompanyId = @CompanyId

              AND
              (
                  @FromDate IS NULL
                  OR p.CreatedAt >= @FromDate
              )

              AND
              (
                  @ToDateExclusive IS NULL
                  OR p.CreatedAt < @ToDateExclusive
              )

              AND
              (
                  @Gender IS NULL
                  OR @Gender = ''
                  OR p.Gender = @Gender
              )

              AND
              (
                  @Status IS NULL
                  OR @Status = ''
                  OR
                  (
                      @Status = 'Active'
                      AND p.IsActive = 1
                  )
                  OR
                  (
                      @Status = 'Inactive'
                      AND p.IsActive = 0
                  )
              )

              AND
              (
                  @Search IS NULL
                  OR @Search = ''
                  OR p.PatientCode LIKE '%' + @Search + '%'
                  OR p.FirstName LIKE '%' + @Search + '%'
                  OR p.MiddleName LIKE '%' + @Search + '%'
                  OR p.LastName LIKE '%' + @Search + '%'
                  OR p.PreferredName LIKE '%' + @Search + '%'
                  OR p.MobileNo LIKE '%' + @Search + '%'
                  OR p.Email LIKE '%' + @Search + '%'
              )

            ORDER BY
                p.CreatedAt DESC,
                p.PatientId DESC;
            """;

            // Blank filters are sent as null so that each SQL condition short-circuits to true.
            // FromDate is cut to midnight, and ToDateExclusive is midnight of the following day: a
            // ToDate on the 10th becomes "< the 11th 00:00". Status matches only the exact text
            // "Active" or "Inactive"; any other non-blank value matches no rows. Search is matched
            // as a substring of the code, each name part, mobile number or email. Results come
            // newest first, with PatientId breaking ties.
            var rows = await con.QueryAsync<PatientReportRow>(
                sql,
                new
                {
                    CompanyId = companyId,

                    FromDate = FromDate?.Date,

                    ToDateExclusive =
                        ToDate?.Date.AddDays(1),

                    Gender =
                        string.IsNullOrWhiteSpace(Gender)
                            ? null
                            : Gender.Trim(),

                    Status =
                        string.IsNullOrWhiteSpace(Status)
                            ? null
                            : Status.Trim(),

                    Search =
                        string.IsNullOrWhiteSpace(Search)
                            ? null
                            : Search.Trim()
                });

            // Materialized once so the total and the counts below iterate a list instead of
            // re-enumerating the query result.
            Rows = rows.ToList();

            TotalPatients = Rows.Count;

            ActivePatients = Rows.Count(x =>
                x.IsActive);

            // Gender is compared case-insensitively. Patients whose gender is neither Male nor
            // Female count only toward TotalPatients.
            MalePatients = Rows.Count(x =>
                string.Equals(
                    x.Gender,
                    "Male",
                    StringComparison.OrdinalIgnoreCase));

            FemalePatients = Rows.Count(x =>
                string.Equals(
                    x.Gender,
                    "Female",
                    StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Tries the "CompanyId" claim, then the "company_id" claim, then the "CompanyId" session
        /// value, and returns the first that parses as a long. A value that is missing or does not
        /// parse falls through to the next source, and null means no source held a number.
        /// </summary>
        private long? GetCompanyId()
        {
            var companyIdClaim =
                User.FindFirst("CompanyId")?.Value;

            if (long.TryParse(
                companyIdClaim,
                out var companyIdFromClaim))
            {
                return companyIdFromClaim;
            }

            var snakeCaseCompanyClaim =
                User.FindFirst("company_id")?.Value;

            if (long.TryParse(
                snakeCaseCompanyClaim,
                out var snakeCaseCompanyId))
            {
                return snakeCaseCompanyId;
            }

            var companyIdSession =
                HttpContext.Session.GetString("CompanyId");

            if (long.TryParse(
                companyIdSession,
                out var companyIdFromSession))
            {
                return companyIdFromSession;
            }

            return null;
        }

        /// <summary>
        /// Dapper maps each result column to the property whose name matches the SQL alias. The
        /// four counts are long because COUNT_BIG returns bigint, and Age is int to match the
        /// integer result of the DATEDIFF expression.
        /// </summary>
        public class PatientReportRow
        {
            public long PatientId { get; set; }

            public string PatientCode { get; set; } = string.Empty;

            public string PatientName { get; set; } = string.Empty;

            public string? PreferredName { get; set; }

            public string Gender { get; set; } = string.Empty;

            public DateTime DateOfBirth { get; set; }

            public int Age { get; set; }

            public string? BloodGroup { get; set; }

            public string MobileNo { get; set; } = string.Empty;

            public string? Email { get; set; }

            public bool IsActive { get; set; }

            public DateTime CreatedAt { get; set; }

            public long AppointmentCount { get; set; }

            public long ConsultationCount { get; set; }

            public long LabResultCount { get; set; }

            public long PrescriptionCount { get; set; }
        }
    }
}
