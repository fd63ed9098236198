/*
 * Builds a laboratory results report for the company of the signed-in user. OnGetAsync resolves
 * the company id from the session or a claim, fills in a default date range, and opens one SQL
 * connection. It then loads the doctor, patient and test option lists, and the filtered report
 * rows, one after another through Dapper. Filters arrive from the query string on GET and become
 * SQL parameters; blank text filters are sent as null so the query skips them. The summary counts
 * are computed in memory from the loaded rows.
 */
using Dapper;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

using Microsoft.Data.SqlClient;

using Microsoft.Extensions.Configuration;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace TalriVan.Pages.Healthcare.Reports.Laboratory
{
    /// <summary>
    /// Razor page model whose filter properties are bound on GET and whose lists and counts are
    /// filled during OnGetAsync for the view to render.
    /// </summary>
    public class IndexModel : PageModel
    {
        /// <summary>
        /// Used only to read the "B2BDB" connection string in OnGetAsync.
        /// </summary>
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Starts as an empty list so it is never null, even before LoadDoctorsAsync replaces it.
        /// </summary>
        public List<DoctorOption> Doctors { get; set; } =
            new();

        public List<PatientOption> Patients { get; set; } =
            new();

        public List<LaboratoryTestOption>
        LaboratoryTests { get; set; } = new();

        public List<LabReportRow> Rows { get; set; } =
            new();

        public IndexModel(
            IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Inclusive lower bound on ResultDate, compared by date only; when the query string omits
        /// it, OnGetAsync sets it to the first day of the current month.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public DateTime? FromDate { get; set; }

        /// <summary>
        /// Inclusive upper bound on ResultDate; defaults to today when absent.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public DateTime? ToDate { get; set; }

        /// <summary>
        /// Trimmed and matched exactly against lr.ResultStatus; null or whitespace means any
        /// status.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? ResultStatus { get; set; }

        /// <summary>
        /// Null disables the doctor filter; the same null-means-all rule applies to PatientId and
        /// ItemId.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long? DoctorId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? PatientId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? ItemId { get; set; }

        /// <summary>
        /// Substring match across patient code and name parts, item name, SKU, doctor name and
        /// code, and result status; a row passes if any one of them contains the trimmed text.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        /// <summary>
        /// Separate substring filter applied only to the result value text, combined with Search by
        /// AND.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? ResultSearch { get; set; }

        /// <summary>
        /// Count of rows after every filter, set by LoadReportAsync.
        /// </summary>
        public int TotalResults { get; set; }

        /// <summary>
        /// Rows whose status, trimmed and compared case-insensitively, equals "Completed"; for
        /// example " completed " counts.
        /// </summary>
        public int CompletedResults
        { get; set; }

        public int PendingResults
        { get; set; }

        public int UniquePatients
        { get; set; }

        /// <summary>
        /// The order matters: company check, then default dates, then connection, then the four
        /// loads, so the report query sees the defaulted dates.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {
            long? companyId = GetCompanyId();

            // A missing company returns 401 before any database work, so no company-less query can
            // run.
            if (companyId == null ||
                companyId <= 0)
            {
                return Unauthorized();
            }

            if (!FromDate.HasValue)
            {
                // Example: on the 17th of a month the range starts on the 1st of that same month.
                FromDate = new DateTime(

                    DateTime.Today.Year,
                    DateTime.Today.Month,
                    1
                );
            }

            if (!ToDate.HasValue)
            {
                ToDate = DateTime.Today;
            }

            // A missing or blank connection string throws instead of returning a page.
            string? cs =
                _configuration
                    .GetConnectionString(
                        "B2BDB");

            if (string.IsNullOrWhiteSpace(cs))
            {
                throw new InvalidOperationException(

                    "B2BDB connection string was not found.");
            }

            // await using disposes the connection when OnGetAsync exits, after all four loads have
            // finished.
            await using SqlConnection con =
                new(cs);

            // Opened once and shared; the loaders run one at a time because they all use this
            // single connection.
            await con.OpenAsync();

            await LoadDoctorsAsync(
                con,
                companyId.Value
            );

            await LoadPatientsAsync(
                con,
                companyId.Value
            );

            await LoadLaboratoryTestsAsync(
                con,
                companyId.Value
            );

            await LoadReportAsync(
                con,
                companyId.Value
            );

            return Page();
        }

        // --------------------------------------------------
        // LOAD REPORT
        // --------------------------------------------------

        private async Task LoadReportAsync(

            IDbConnection con,

            long companyId)
        {
            // Patients, doctors and items are inner-joined on both id and CompanyId, so a result
            // whose patient, doctor or item has no row in the same company is left out. Admissions
            // are left-joined, so PatientAdmissionNo can be null. Each optional filter has the
            // form "parameter IS NULL OR condition", so a null parameter turns that clause off.
            // PatientName joins the non-empty name parts with single spaces: "First", null, "Last"
            // gives "First Last", and all nulls give an empty string. Rows sort newest date first,
            // then newest time, then highest LabResultId to break ties.
            var result =
                await con.QueryAsync<
                    LabReportRow>(

#region SQL

"""

SELECT

    lr.LabResultId,

    lr.ResultDate,

    lr.ResultTime,

    lr.ResultValue,

    lr.Unit,

    lr.ReferenceRange,

    lr.ResultStatus,

    lr.Remarks,


    /* ---------------------------------------------------------
       PATIENT
       --------------------------------------------------------- */

    p.PatientId,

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


    /* ---------------------------------------------------------
       ADMISSION
       --------------------------------------------------------- */

    pa.PatientAdmissionNo,


    /* ---------------------------------------------------------
       DOCTOR
       --------------------------------------------------------- */

    d.DoctorId,

    d.DoctorCode,

    d.DoctorName,

    d.Specialization,


    /* ---------------------------------------------------------
       LABORATORY TEST
       --------------------------------------------------------- */

    i.ItemId,

    i.ItemName,

    i.SKU,

    i.UnitOfMeasure


FROM dbo.LabResults lr


INNER JOIN dbo.Patients p

    ON p.PatientId = lr.PatientId

    AND p.CompanyId = lr.CompanyId


LEFT JOIN dbo.PatientAdmissions pa

    ON pa.PatientAdmissionId =
       lr.PatientAdmissionId

    AND pa.CompanyId = lr.CompanyId


INNER JOIN dbo.Doctors d

    ON d.DoctorId = lr.DoctorId

    AND d.CompanyId = lr.CompanyId


INNER JOIN dbo.Items i

    ON i.ItemId = lr.ItemId

    AND i.CompanyId = lr.CompanyId


WHERE

    lr.CompanyId = @CompanyId


    /* ---------------------------------------------------------
       DATE
       --------------------------------------------------------- */

    AND
    (
        @FromDate IS NULL
        OR lr.ResultDate >= @FromDate
    )


    AND
    (
        @ToDate IS NULL
        OR lr.ResultDate <= @ToDate
    )


    /* ---------------------------------------------------------
       STATUS
       --------------------------------------------------------- */

    AND
    (
        @ResultStatus IS NULL
        OR @ResultStatus = ''
        OR lr.ResultStatus = @ResultStatus
    )


    /* ---------------------------------------------------------
       DOCTOR
       --------------------------------------------------------- */

    AND
    (
        @DoctorId IS NULL
        OR lr.DoctorId = @DoctorId
    )


    /* ---------------------------------------------------------
       PATIENT
       --------------------------------------------------------- */

    AND
    (
        @PatientId IS NULL
        OR lr.PatientId = @PatientId
    )


    /* ---------------------------------------------------------
       TEST
       --------------------------------------------------------- */

    AND
    (
        @ItemId IS NULL
        OR lr.ItemId = @ItemId
    )


    /* ---------------------------------------------------------
       GENERAL SEARCH
       --------------------------------------------------------- */

    AND
    (
        @Search IS NULL
        OR @Search = ''

        OR p.PatientCode LIKE '%' + @Search + '%'

        OR p.FirstName LIKE '%' + @Search + '%'

        OR p.MiddleName LIKE '%' + @Search + '%'

        OR p.LastName LIKE '%' + @Search + '%'

        OR i.ItemName LIKE '%' + @Search + '%'

        OR i.SKU LIKE '%' + @Search + '%'

        OR d.DoctorName LIKE '%' + @Search + '%'

        OR d.DoctorCode LIKE '%' + @Search + '%'

        OR lr.ResultStatus LIKE '%' + @Search + '%'
    )


    /* ---------------------------------------------------------
       RESULT VALUE SEARCH
       --------------------------------------------------------- */

    AND
    (
        @ResultSearch IS NULL
        OR @ResultSearch = ''

        OR lr.ResultValue LIKE '%' + @ResultSearch + '%'
    )


ORDER BY

    lr.ResultDate DESC,

    lr.ResultTime DESC,

    lr.LabResultId DESC;


""",

#endregion SQL

                    new
                    {
                        CompanyId =
                            companyId,

                        FromDate =
                            FromDate?
                            .Date,

                        ToDate =
                            ToDate?
                            .Date,

                        ResultStatus =

                            string.IsNullOrWhiteSpace(ResultStatus)

                                ? null

                                : ResultStatus.Trim(),

                        DoctorId,

                        PatientId,

                        ItemId,

                        Search =

                            string.IsNullOrWhiteSpace(Search)

                                ? null

                                : Search.Trim(),

                        ResultSearch =

                            string.IsNullOrWhiteSpace(ResultSearch)

                                ? null

                                : ResultSearch.Trim()
                    }
                );

            // Materialised once; every summary count below works over this same filtered list.
            Rows =
                result
                    .ToList();

            // SUMMARY

            TotalResults =
                Rows.Count;

            // Same trim and case-insensitive comparison as PendingResults; statuses matching
            // neither word count only toward TotalResults.
            CompletedResults =
                Rows.Count(x =>

                    string.Equals(

                        x.ResultStatus?.Trim(),

                        "Completed",

                        StringComparison
                            .OrdinalIgnoreCase
                    )
                );

            // Counts "Pending" rows; a null status yields null after ?.Trim and matches nothing.
            PendingResults =
                Rows.Count(x =>

                    string.Equals(

                        x.ResultStatus?.Trim(),

                        "Pending",

                        StringComparison
                            .OrdinalIgnoreCase
                    )
                );

            // Example: rows for patients 5, 5 and 9 give 2.
            UniquePatients =
                Rows
                    .Select(x => x.PatientId)
                    .Distinct()
                    .Count();
        }

        // --------------------------------------------------
        // LOAD DOCTORS
        // --------------------------------------------------

        private async Task LoadDoctorsAsync(

            IDbConnection con,

            long companyId)
        {
            // Only active doctors of the company, sorted by name. The report query does not check
            // IsActive, so results from an inactive doctor can still appear in Rows.
            var result =
                await con.QueryAsync<DoctorOption>("""

SELECT

    DoctorId,

    DoctorCode,

    DoctorName,

    Specialization

FROM dbo.Doctors

WHERE CompanyId = @CompanyId

  AND IsActive = 1

ORDER BY DoctorName;

""",

                    new
                    {
                        CompanyId =
                            companyId
                    }
                );

            // Replaces the initial empty list with the query result.
            Doctors =
                result
                    .ToList();
        }

        // --------------------------------------------------
        // LOAD PATIENTS
        // --------------------------------------------------

        private async Task LoadPatientsAsync(

            IDbConnection con,

            long companyId)
        {
            // Builds PatientName with the same expression as the report query, but sorts by
            // FirstName then LastName rather than by the built name.
            var result =
                await con.QueryAsync<PatientOption>("""

SELECT

    PatientId,

    PatientCode,

    LTRIM(RTRIM(
        ISNULL(FirstName, '') +
        CASE
            WHEN ISNULL(MiddleName, '') <> ''
                THEN ' ' + MiddleName
            ELSE ''
        END +
        CASE
            WHEN ISNULL(LastName, '') <> ''
                THEN ' ' + LastName
            ELSE ''
        END
    )) AS PatientName

FROM dbo.Patients

WHERE CompanyId = @CompanyId

  AND IsActive = 1

ORDER BY

    FirstName,

    LastName;

""",

                    new
                    {
                        CompanyId =
                            companyId
                    }
                );

            Patients =
                result
                    .ToList();
        }

        // --------------------------------------------------
        // LOAD LAB TEST ITEMS
        // --------------------------------------------------

        private async Task
            LoadLaboratoryTestsAsync(

                IDbConnection con,

                long companyId)
        {
            // Lists every active, undeleted item of the company; IsDeleted is checked here but not
            // for doctors or patients.
            var result =
                await con.QueryAsync<

                    LaboratoryTestOption>("""

SELECT

    ItemId,

    ItemName,

    SKU,

    UnitOfMeasure

FROM dbo.Items

WHERE CompanyId = @CompanyId

  AND IsActive = 1

  AND IsDeleted = 0

ORDER BY

    ItemName;

""",

                    new
                    {
                        CompanyId =
                            companyId
                    }
                );

            LaboratoryTests =
                result
                    .ToList();
        }

        // --------------------------------------------------
        // COMPANY CONTEXT
        // --------------------------------------------------

        private long? GetCompanyId()
        {
            // The session value is tried first; the claim is used only when the session value is
            // missing, non-numeric or not positive.
            var sessionValue =
                HttpContext.Session
                    .GetString("CompanyId");

            // TryParse fails on null or text without throwing, so a missing key simply falls
            // through.
            if (long.TryParse(
                    sessionValue,
                    out var sessionCompanyId)

                && sessionCompanyId > 0)
            {
                return sessionCompanyId;
            }

            // The claim lookup is null-conditional, so a user without the claim yields null and
            // TryParse fails.
            var claimValue =
                User.FindFirst(
                    "CompanyId")?.Value;

            if (long.TryParse(
                    claimValue,
                    out var claimCompanyId)

                && claimCompanyId > 0)
            {
                return claimCompanyId;
            }

            // Null makes OnGetAsync return Unauthorized.
            return null;
        }

        // --------------------------------------------------
        // VIEW MODELS
        // --------------------------------------------------

        public class DoctorOption
        {
            /// <summary>
            /// Read from the DoctorId column of the doctors query.
            /// </summary>
            public long DoctorId { get; set; }

            public string? DoctorCode
            { get; set; }

            /// <summary>
            /// Defaults to empty so a missing value does not leave the property null.
            /// </summary>
            public string DoctorName { get; set; }
                = string.Empty;

            public string? Specialization
            { get; set; }
        }

        /// <summary>
        /// Dapper maps the query columns onto these properties by name; PatientName comes from the
        /// SQL expression, not from a stored column.
        /// </summary>
        public class PatientOption
        {
            public long PatientId { get; set; }

            public string PatientCode { get; set; }
                = string.Empty;

            public string PatientName { get; set; }
                = string.Empty;
        }

        /// <summary>
        /// Holds one row of the items query; SKU and UnitOfMeasure are nullable and may be empty.
        /// </summary>
        public class LaboratoryTestOption
        {
            public long ItemId { get; set; }

            public string ItemName { get; set; }
                = string.Empty;

            public string? SKU
            { get; set; }

            public string? UnitOfMeasure
            { get; set; }
        }

        /// <summary>
        /// Every column selected by the report query has a property of the same name here, which is
        /// what lets Dapper fill each row.
        /// </summary>
        public class LabReportRow
        {
            public long LabResultId { get; set; }

            /// <summary>
            /// The field the date-range filter compares and the first sort key.
            /// </summary>
            public DateTime ResultDate
            { get; set; }

            /// <summary>
            /// Time of day, used as the second sort key after ResultDate.
            /// </summary>
            public TimeSpan ResultTime
            { get; set; }

            // Patient

            public long PatientId { get; set; }

            public string PatientCode { get; set; }
                = string.Empty;

            public string PatientName { get; set; }
                = string.Empty;

            /// <summary>
            /// Null when the result has no matching admission, because of the left join.
            /// </summary>
            public string? PatientAdmissionNo
            { get; set; }

            // Doctor

            public long DoctorId { get; set; }

            public string? DoctorCode
            { get; set; }

            public string DoctorName { get; set; }
                = string.Empty;

            public string? Specialization
            { get; set; }

            // Test

            public long ItemId { get; set; }

            public string ItemName { get; set; }
                = string.Empty;

            public string? SKU
            { get; set; }

            public string? UnitOfMeasure
            { get; set; }

            // Lab Result

            public string? ResultValue
            { get; set; }

            public string? Unit
            { get; set; }

            public string? ReferenceRange
            { get; set; }

            /// <summary>
            /// Defaults to empty; the summary counts trim it before comparing.
            /// </summary>
            public string ResultStatus { get; set; }
                = string.Empty;

            public string? Remarks
            { get; set; }
        }
    }
}
