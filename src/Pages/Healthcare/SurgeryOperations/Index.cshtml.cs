/*
 * Lists surgeries for the signed-in company as a filtered, paged table. OnGetAsync gets the
 * company id from GetCompanyId, which reads the session and then the user claim; with no id it
 * returns before any query. It then trims the filters and rejects a reversed date range. Next it
 * runs a count query and a page query that share the same joins, filter clauses and parameters.
 * The count sets TotalPages and clamps PageNumber before the page offset is computed. Dapper maps
 * each result row to SurgeryListModel by column name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

using Microsoft.Extensions.Configuration;

using Microsoft.Data.SqlClient;

using Dapper;

namespace TalriVan.Pages.Healthcare.SurgeryOperations
{
    public class IndexModel : PageModel
    {
        /// <summary>
        /// Read from the query string, so it can be zero, negative or past the last page until
        /// OnGetAsync clamps it after the count query.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// Not bound from the request, so every page holds 10 rows; it drives both TotalPages and
        /// FETCH NEXT.
        /// </summary>
        public int PageSize { get; set; } = 10;

        /// <summary>
        /// Starts empty so the page still gets an empty list when OnGetAsync returns early on a
        /// missing company id or a bad date range.
        /// </summary>
        public List<SurgeryListModel> Surgeries { get; set; }
            = new();

        private readonly IConfiguration _configuration;

        public IndexModel(
            IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Trimmed in OnGetAsync, and blank input becomes null, which leaves out the whole search
        /// clause.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string Search { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime? FromDate { get; set; }

        /// <summary>
        /// Compared as a whole day; the query keeps rows before midnight of the following day.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public DateTime? ToDate { get; set; }

        /// <summary>
        /// Matched exactly against s.Status after trimming, with no wildcards.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string Status { get; set; }

        public int TotalRecords { get; set; }

        /// <summary>
        /// Stays 0 when no company id is found, because OnGetAsync returns before computing it.
        /// </summary>
        public int TotalPages { get; set; }

        public async Task OnGetAsync()
        {
            var companyId =
                GetCompanyId();

            // GetCompanyId returns 0 when neither session nor claim holds a positive number, so
            // nothing is queried.
            if (companyId <= 0)
                return;

            var connectionString =
                _configuration
                    .GetConnectionString("B2BDB");

            // A missing or blank B2BDB entry is a configuration error and throws instead of
            // showing an empty list.
            if (string.IsNullOrWhiteSpace(
                connectionString))
            {
                throw new
                    InvalidOperationException(
                        "B2BDB connection string " +
                        "was not found.");
            }

            await using var con =
                new SqlConnection(
                    connectionString);

            await con.OpenAsync();

            Search =
                string.IsNullOrWhiteSpace(Search)
                ? null
                : Search.Trim();

            Status =
                string.IsNullOrWhiteSpace(Status)
                ? null
                : Status.Trim();

            // Only the date parts are compared, so both bounds on the same day are accepted
            // whatever their times.
            if (FromDate.HasValue &&
                ToDate.HasValue &&
                FromDate.Value.Date >
                ToDate.Value.Date)
            {
                // The empty key makes this a model-level error rather than one tied to a single
                // field.
                ModelState.AddModelError(
                    string.Empty,
                    "From Date cannot be later than To Date.");

                Surgeries =
                    new List<SurgeryListModel>();

                TotalRecords = 0;
                TotalPages = 1;
                PageNumber = 1;

                return;
            }

            // =========================================================
            // TOTAL RECORDS
            // =========================================================

            var countSql = @"
SELECT COUNT(*)

FROM Surgeries s

INNER JOIN Patients p
    ON p.PatientId = s.PatientId
    AND p.CompanyId = s.CompanyId

LEFT JOIN PatientAdmissions pa
    ON pa.PatientAdmissionId = s.PatientAdmissionId
    AND pa.CompanyId = s.CompanyId

LEFT JOIN Doctors d
    ON d.DoctorId = s.SurgeonId
    AND d.CompanyId = s.CompanyId

WHERE s.CompanyId = @CompanyId
";

            // The data query below appends the same clauses in the same order; if the two differ,
            // TotalRecords and the paged rows stop matching.
            if (!string.IsNullOrWhiteSpace(Search))
            {
                // ISNULL turns missing values into empty strings so a NULL column does not spoil
                // the OR chain. The built full name also lets a query that spans first and last
                // name match.
                countSql += @"

AND
(
       ISNULL(s.SurgeryNo, '') LIKE @Search
    OR ISNULL(p.PatientCode, '') LIKE @Search
    OR ISNULL(p.FirstName, '') LIKE @Search
    OR ISNULL(p.MiddleName, '') LIKE @Search
    OR ISNULL(p.LastName, '') LIKE @Search

    OR LTRIM(RTRIM(
        ISNULL(p.FirstName, '') +

        CASE
            WHEN ISNULL(p.MiddleName, '') <> ''
                THEN ' ' + p.MiddleName
            ELSE ''
        END +

        CASE
            WHEN ISNULL(p.LastName, '') <> ''
                THEN ' ' + p.LastName
            ELSE ''
        END
    )) LIKE @Search

    OR ISNULL(pa.PatientAdmissionNo, '') LIKE @Search
    OR ISNULL(d.DoctorName, '') LIKE @Search
    OR ISNULL(s.ProcedureName, '') LIKE @Search
    OR ISNULL(s.Diagnosis, '') LIKE @Search
    OR ISNULL(s.OperationTheatre, '') LIKE @Search
)
";
            }

            if (FromDate.HasValue)
            {
                // FromDate is sent as its date part, so the bound is midnight at the start of that
                // day.
                countSql += @"

AND s.SurgeryDate >= @FromDate
";
            }

            if (ToDate.HasValue)
            {
                // Comparing against midnight of the next day keeps rows with any time on the
                // ToDate itself; using <= ToDate would drop rows after midnight.
                countSql += @"

AND s.SurgeryDate < DATEADD(DAY, 1, @ToDate)
";
            }

            if (!string.IsNullOrWhiteSpace(Status))
            {
                countSql += @"

AND s.Status = @Status
";
            }

            // Search is wrapped in % so LIKE finds it anywhere in a column. Parameters whose
            // clause was not appended are still sent and are simply unused.
            var totalRecords =
                await con.ExecuteScalarAsync<int>(

                    countSql,

                    new
                    {
                        CompanyId =
                            companyId,

                        Search =
                            string.IsNullOrWhiteSpace(Search)
                            ? null
                            : "%" + Search + "%",

                        FromDate =
                            FromDate?.Date,

                        ToDate =
                            ToDate?.Date,

                        Status =
                            string.IsNullOrWhiteSpace(Status)
                            ? null
                            : Status.Trim()
                    });

            TotalRecords = totalRecords;

            // For example, 23 records give ceiling(2.3) = 3 pages. Zero records still give 1 page
            // so the clamping below never sets PageNumber to 0.
            TotalPages =
                Math.Max(
                    1,
                    (int)Math.Ceiling(
                        TotalRecords /
                        (double)PageSize));

            if (PageNumber < 1)
                PageNumber = 1;

            // For example, a request for page 5 with 3 pages becomes page 3, giving an offset of
            // 20.
            if (PageNumber > TotalPages)
                PageNumber = TotalPages;

            // OFFSET skips this many rows, so page 1 starts at row 0.
            var offset =
                (PageNumber - 1) * PageSize;

            // =========================================================
            // DATA
            // =========================================================

            var sql = @"
SELECT

    s.SurgeryId,

    s.SurgeryNo,

    s.SurgeryDate,

    s.StartTime,

    s.EndTime,

    s.PatientId,

    p.PatientCode,

    LTRIM(RTRIM(
        ISNULL(p.FirstName, '') +

        CASE
            WHEN ISNULL(p.MiddleName, '') <> ''
                THEN ' ' + p.MiddleName
            ELSE ''
        END +

        CASE
            WHEN ISNULL(p.LastName, '') <> ''
                THEN ' ' + p.LastName
            ELSE ''
        END
    )) AS PatientName,

    s.PatientAdmissionId,

    pa.PatientAdmissionNo AS AdmissionNo,

    s.SurgeonId,

    d.DoctorName AS SurgeonName,

    s.ProcedureName,

    s.Diagnosis,

    s.AnaesthesiaType,

    s.OperationTheatre,

    s.Status,

    s.PreOpNotes,

    s.OperationNotes,

    s.PostOpNotes,

    s.CreatedAt,

    s.UpdatedAt

FROM Surgeries s

INNER JOIN Patients p
    ON p.PatientId = s.PatientId
    AND p.CompanyId = s.CompanyId

LEFT JOIN PatientAdmissions pa
    ON pa.PatientAdmissionId = s.PatientAdmissionId
    AND pa.CompanyId = s.CompanyId

LEFT JOIN Doctors d
    ON d.DoctorId = s.SurgeonId
    AND d.CompanyId = s.CompanyId

WHERE s.CompanyId = @CompanyId
";

            if (!string.IsNullOrWhiteSpace(Search))
            {
                sql += @"

AND
(
       ISNULL(s.SurgeryNo, '') LIKE @Search
    OR ISNULL(p.PatientCode, '') LIKE @Search
    OR ISNULL(p.FirstName, '') LIKE @Search
    OR ISNULL(p.MiddleName, '') LIKE @Search
    OR ISNULL(p.LastName, '') LIKE @Search

    OR LTRIM(RTRIM(
        ISNULL(p.FirstName, '') +

        CASE
            WHEN ISNULL(p.MiddleName, '') <> ''
                THEN ' ' + p.MiddleName
            ELSE ''
        END +

        CASE
            WHEN ISNULL(p.LastName, '') <> ''
                THEN ' ' + p.LastName
            ELSE ''
        END
    )) LIKE @Search

    OR ISNULL(pa.PatientAdmissionNo, '') LIKE @Search
    OR ISNULL(d.DoctorName, '') LIKE @Search
    OR ISNULL(s.ProcedureName, '') LIKE @Search
    OR ISNULL(s.Diagnosis, '') LIKE @Search
    OR ISNULL(s.OperationTheatre, '') LIKE @Search
)
";
            }

            if (FromDate.HasValue)
            {
                sql += @"

AND s.SurgeryDate >= @FromDate
";
            }

            if (ToDate.HasValue)
            {
                sql += @"

AND s.SurgeryDate < DATEADD(DAY, 1, @ToDate)
";
            }

            if (!string.IsNullOrWhiteSpace(Status))
            {
                sql += @"

AND s.Status = @Status
";
            }

            // SQL Server requires an ORDER BY with OFFSET/FETCH. SurgeryId is the last tiebreaker
            // so rows with equal dates and times keep a fixed order and do not repeat or skip
            // between pages.
            sql += @"

ORDER BY
    s.SurgeryDate DESC,
    s.StartTime DESC,
    s.SurgeryId DESC

OFFSET @Offset ROWS
FETCH NEXT @PageSize ROWS ONLY;
";

            // Columns map to SurgeryListModel properties by name, which is why PatientName,
            // AdmissionNo and SurgeonName are aliased in the SELECT.
            Surgeries =
                (
                    await con.QueryAsync<SurgeryListModel>(

                        sql,

                        new
                        {
                            CompanyId =
                                companyId,

                            Search =
                                string.IsNullOrWhiteSpace(Search)
                                ? null
                                : "%" + Search + "%",

                            FromDate =
                                FromDate?.Date,

                            ToDate =
                                ToDate?.Date,

                            Status =
                                string.IsNullOrWhiteSpace(Status)
                                ? null
                                : Status.Trim(),

                            Offset =
                                offset,

                            PageSize =
                                PageSize
                        })
                ).ToList();
        }

        /// <summary>
        /// The session value wins over the "CompanyId" claim. A value that does not parse or is not
        /// positive falls through to the next source, and 0 means no company.
        /// </summary>
        private long GetCompanyId() {

            var sessionCompanyId =
                HttpContext.Session
                    .GetString("CompanyId");

            if (long.TryParse(
                sessionCompanyId,
                out var sessionCompanyIdValue)
                && sessionCompanyIdValue > 0)
            {
                return sessionCompanyIdValue;
            }


            var claimCompanyId =
                User.FindFirst(
                        "CompanyId"
                    )?.Value;

            if (long.TryParse(
                claimCompanyId,
                out var claimCompanyIdValue)
                && claimCompanyIdValue > 0)
            {
                return claimCompanyIdValue;
            }


            return 0;
        }

        /// <summary>
        /// Shape of one row in the page query. AdmissionNo and SurgeonName come from LEFT JOINs and
        /// are null when the surgery has no matching admission or doctor.
        /// </summary>
        public class SurgeryListModel
        {
            public long SurgeryId { get; set; }

            public string? SurgeryNo { get; set; }

            /// <summary>
            /// Non-nullable because the filters and ordering rely on every surgery having a date.
            /// </summary>
            public DateTime SurgeryDate { get; set; }

            /// <summary>
            /// Nullable, so rows without a start time still load; they are the second ordering key.
            /// </summary>
            public TimeSpan? StartTime { get; set; }

            public TimeSpan? EndTime { get; set; }

            public long PatientId { get; set; }

            public string? PatientCode { get; set; }

            public string? PatientName { get; set; }

            public long? PatientAdmissionId { get; set; }

            public string? AdmissionNo { get; set; }

            public long? SurgeonId { get; set; }

            public string? SurgeonName { get; set; }

            public string? ProcedureName { get; set; }

            public string? Diagnosis { get; set; }

            public string? AnaesthesiaType { get; set; }

            public string? OperationTheatre { get; set; }

            public string? PreOpNotes { get; set; }

            public string? OperationNotes { get; set; }

            public string? PostOpNotes { get; set; }

            public string? Status { get; set; }

            /// <summary>
            /// Audit timestamps passed through from the Surgeries table for display.
            /// </summary>
            public DateTime? CreatedAt { get; set; }

            public DateTime? UpdatedAt { get; set; }
        }
    }
}
