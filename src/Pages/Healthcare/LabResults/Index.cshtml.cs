/*
 * Shows a company's lab results as a filtered, paged list. OnGetAsync gets the company from the
 * session or a claim and checks the LABRESULT_VIEW permission. It then normalizes the query-string
 * filters and builds two SQL statements that share the same joins and WHERE clauses: a COUNT that
 * sizes the pagination, and a page query ordered newest first with OFFSET/FETCH. Both run through
 * Dapper on one open connection. The count has to run first, because the page number is clamped
 * against the total pages before the offset is computed. Rows map into the nested
 * LabResultListModel, which also supplies formatted date and time text for display.
 */
using System;

using System.Collections.Generic;

using System.Data;

using System.Linq;

using System.Threading.Tasks;

using Dapper;

using TalriVan.Services;

using Microsoft.AspNetCore.Http;

using Microsoft.AspNetCore.Mvc;

using Microsoft.AspNetCore.Mvc.RazorPages;

using Microsoft.Data.SqlClient;

using Microsoft.Extensions.Configuration;



namespace TalriVan.Pages.Healthcare.LabResults;



/// <summary>
/// The filter properties and PageNumber bind from the query string on GET requests, so links and
/// the filter form carry state in the URL; PageSize has no BindProperty and is never read from the
/// request.
/// </summary>
public class IndexModel : PageModel

{

    /// <summary>
    /// Read only for the "B2BDB" connection string used by both queries.
    /// </summary>
    private readonly IConfiguration _configuration;

    /// <summary>
    /// Asked once per request, with the current HttpContext, whether the user holds LABRESULT_VIEW.
    /// </summary>
    private readonly PermissionService _permissionService;



    public IndexModel(

        IConfiguration configuration,

        PermissionService permissionService)

    {

        _configuration = configuration;

        _permissionService = permissionService;

    }



    // ============================================================
    // FILTERS
    // ============================================================

    [BindProperty(SupportsGet = true)]
    public string Search { get; set; }

    /// <summary>
    /// Inclusive lower bound; only the date part is sent to SQL, so any time component typed or
    /// bound here is ignored.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public DateTime? FromDate { get; set; }

    /// <summary>
    /// Inclusive upper bound covering the whole day, because the SQL compares against midnight of
    /// the following day.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public DateTime? ToDate { get; set; }

    /// <summary>
    /// Matched exactly against ResultStatus after trimming, not with LIKE.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string Status { get; set; }



    // ============================================================
    // PAGINATION
    // ============================================================

    [BindProperty(SupportsGet = true)]
    public int PageNumber { get; set; } = 1;

    /// <summary>
    /// Fixed rows per page; it drives both the TotalPages division and the FETCH NEXT size.
    /// </summary>
    public int PageSize { get; set; } = 10;

    /// <summary>
    /// Set from the count query, or forced to 0 when the date range is rejected.
    /// </summary>
    public int TotalRecords { get; set; }

    /// <summary>
    /// Never below 1, even when there are no records, so the view can always show "page X of Y".
    /// </summary>
    public int TotalPages { get; set; }



    // ============================================================
    // DATA
    // ============================================================

    public List<LabResultListModel> LabResults { get; set; }
        = new();



    // ============================================================
    // MAIN LOAD
    // ============================================================

    public async Task<IActionResult> OnGetAsync()
    {
        // Returns 0 when neither the session nor the claim yields a positive id, which is treated
        // as not signed in.
        var companyId = GetCompanyId();

        // Runs before the permission check, so a request without a company goes to login rather
        // than to access denied.
        if (companyId <= 0)
            return RedirectToPage("/Login");

        var hasPermission =
            await _permissionService.HasPermission(
                HttpContext,
                "LABRESULT_VIEW");

        if (!hasPermission)
            return RedirectToPage("/AccessDenied");


        // ========================================================
        // FILTER NORMALIZATION
        // ========================================================

        Search =
            string.IsNullOrWhiteSpace(Search)
                ? null
                : Search.Trim();

        // Whitespace-only input becomes null so the status filter is skipped entirely; a value
        // like " Final " is trimmed before the exact match.
        Status =
            string.IsNullOrWhiteSpace(Status)
                ? null
                : Status.Trim();


        // ========================================================
        // DATE VALIDATION
        // ========================================================

        if (FromDate.HasValue &&
            ToDate.HasValue &&
            FromDate.Value.Date > ToDate.Value.Date)
        {
            // The comparison uses date parts only, so both dates on the same day with different
            // times still pass.
            ModelState.AddModelError(
                string.Empty,
                "From Date cannot be later than To Date.");

            // The page is rendered without touching the database; these resets make the view show
            // an empty list as page 1 of 1.
            LabResults = new();

            TotalRecords = 0;
            TotalPages = 1;
            PageNumber = 1;

            return Page();
        }


        // Looked up only after validation, so an invalid date range never needs the connection
        // string.
        var connectionString =
            _configuration.GetConnectionString("B2BDB");

        if (string.IsNullOrWhiteSpace(connectionString))
        {
            // A missing or blank connection string throws and ends the request instead of
            // rendering an empty list.
            throw new InvalidOperationException(
                "B2BDB connection string was not found.");
        }


        // await using disposes the connection when the method returns, after both the count and
        // the list queries have used it.
        await using SqlConnection con =
            new(connectionString);

        await con.OpenAsync();

        // The joins must stay identical to the list query so TotalRecords matches the rows that
        // can be paged. The INNER JOIN drops results whose patient is missing for the same
        // company, and every join also matches CompanyId so no other company's rows can join in.
        string countSql = @"

SELECT COUNT(*)

FROM LabResults lr

INNER JOIN Patients p
    ON p.PatientId = lr.PatientId
    AND p.CompanyId = lr.CompanyId

LEFT JOIN PatientAdmissions pa
    ON pa.PatientAdmissionId = lr.PatientAdmissionId
    AND pa.CompanyId = lr.CompanyId

LEFT JOIN Doctors d
    ON d.DoctorId = lr.DoctorId
    AND d.CompanyId = lr.CompanyId

LEFT JOIN Items i
    ON i.ItemId = lr.ItemId
    AND i.CompanyId = lr.CompanyId

WHERE

    lr.CompanyId = @CompanyId

";


        // ========================================================
        // SEARCH FILTER
        // ========================================================

        if (!string.IsNullOrWhiteSpace(Search))
        {
            // One @Search value, wrapped in % on both sides, is matched across patient, admission,
            // doctor, test and result columns. ISNULL turns null columns into empty strings so
            // each OR branch stays true or false rather than unknown. The composed full name skips
            // blank parts: FirstName "Ana", MiddleName "  ", LastName "Cruz" gives "Ana Cruz", so
            // a search for "Ana Cruz" matches even though no single column holds it.
            countSql += @"

AND
(
       ISNULL(p.PatientCode, '') LIKE @Search

    OR ISNULL(p.FirstName, '') LIKE @Search

    OR ISNULL(p.MiddleName, '') LIKE @Search

    OR ISNULL(p.LastName, '') LIKE @Search

    OR LTRIM(RTRIM(
        ISNULL(p.FirstName, '') +

        CASE
            WHEN NULLIF(LTRIM(RTRIM(p.MiddleName)), '') IS NOT NULL
                THEN ' ' + LTRIM(RTRIM(p.MiddleName))
            ELSE ''
        END +

        CASE
            WHEN NULLIF(LTRIM(RTRIM(p.LastName)), '') IS NOT NULL
                THEN ' ' + LTRIM(RTRIM(p.LastName))
            ELSE ''
        END
    )) LIKE @Search

    OR ISNULL(pa.PatientAdmissionNo, '') LIKE @Search

    OR ISNULL(d.DoctorName, '') LIKE @Search

    OR ISNULL(i.ItemName, '') LIKE @Search

    OR ISNULL(i.SKU, '') LIKE @Search

    OR ISNULL(lr.ResultValue, '') LIKE @Search

    OR ISNULL(lr.Unit, '') LIKE @Search
)

";
        }


        // ========================================================
        // FROM DATE FILTER
        // ========================================================

        if (FromDate.HasValue)
        {
            // Compares against midnight of FromDate, so every result on that day is included.
            countSql += @"

AND lr.ResultDate >= @FromDate

";
        }


        // ========================================================
        // TO DATE FILTER
        // ========================================================

        if (ToDate.HasValue)
        {
            // Half-open bound: results up to but not including midnight after ToDate are kept, so
            // rows whose ResultDate carries a time later that day still match.
            countSql += @"

AND lr.ResultDate < DATEADD(DAY, 1, @ToDate)

";
        }


        // ========================================================
        // STATUS FILTER
        // ========================================================

        if (!string.IsNullOrWhiteSpace(Status))
        {
            // Appended only when Status is non-blank, matching the null parameter value below.
            countSql += @"

AND lr.ResultStatus = @Status

";
        }


        // ========================================================
        // PARAMETERS
        // ========================================================

        var countParameters = new

        {
            CompanyId = companyId,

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
        };


        // Must run before pagination because TotalPages and the clamped PageNumber depend on it.
        TotalRecords =
            await con.ExecuteScalarAsync<int>(
                countSql,
                countParameters);


        // ========================================================
        // PAGINATION
        // ========================================================

        TotalPages =
            (int)System.Math.Ceiling(
                TotalRecords / (double)PageSize);

        // With 23 records and PageSize 10, Ceiling(2.3) gives 3 pages. With 0 records the result
        // is 0, raised here to 1 so the clamps below give page 1 and offset 0.
        if (TotalPages < 1)
            TotalPages = 1;

        // Zero or negative page numbers from the query string fall back to the first page.
        if (PageNumber < 1)
            PageNumber = 1;

        // A page past the end shows the last page instead of an empty one: PageNumber 7 with 3
        // pages becomes 3.
        if (PageNumber > TotalPages)
            PageNumber = TotalPages;

        // Rows to skip: page 3 with PageSize 10 gives offset 20, so rows 21 to 30 are fetched.
        int offset =
            (PageNumber - 1) * PageSize;


        // ========================================================
        // LIST QUERY
        // ========================================================

        string sql = @"

SELECT

    lr.LabResultId,

    lr.ResultDate,

    lr.ResultTime,

    lr.ResultValue,

    lr.Unit,

    lr.ResultStatus,


    -- ============================================================
    -- PATIENT
    -- ============================================================

    p.PatientId,

    p.PatientCode,

    LTRIM(RTRIM(
        ISNULL(p.FirstName, '') +

        CASE
            WHEN NULLIF(LTRIM(RTRIM(p.MiddleName)), '') IS NOT NULL
                THEN ' ' + LTRIM(RTRIM(p.MiddleName))
            ELSE ''
        END +

        CASE
            WHEN NULLIF(LTRIM(RTRIM(p.LastName)), '') IS NOT NULL
                THEN ' ' + LTRIM(RTRIM(p.LastName))
            ELSE ''
        END
    )) AS PatientName,


    -- ============================================================
    -- ADMISSION
    -- ============================================================

    pa.PatientAdmissionNo AS AdmissionNo,


    -- ============================================================
    -- DOCTOR
    -- ============================================================

    d.DoctorName,


    -- ============================================================
    -- LAB TEST
    -- ============================================================

    i.ItemName AS TestName,

    i.SKU AS TestCode


FROM LabResults lr


-- ================================================================
-- PATIENT
-- ================================================================

INNER JOIN Patients p
    ON p.PatientId = lr.PatientId
    AND p.CompanyId = lr.CompanyId


-- ================================================================
-- ADMISSION
-- ================================================================

LEFT JOIN PatientAdmissions pa
    ON pa.PatientAdmissionId = lr.PatientAdmissionId
    AND pa.CompanyId = lr.CompanyId


-- ================================================================
-- DOCTOR
-- ================================================================

LEFT JOIN Doctors d
    ON d.DoctorId = lr.DoctorId
    AND d.CompanyId = lr.CompanyId


-- ================================================================
-- LAB TEST
-- ================================================================

LEFT JOIN Items i
    ON i.ItemId = lr.ItemId
    AND i.CompanyId = lr.CompanyId


-- ================================================================
-- COMPANY ISOLATION
-- ================================================================

WHERE

    lr.CompanyId = @CompanyId

";


        // ========================================================
        // SEARCH FILTER
        // ========================================================

        if (!string.IsNullOrWhiteSpace(Search))
        {
            // Same search clause as the count query; a change to one must be made to the other, or
            // the total and the listed rows disagree.
            sql += @"

AND
(
       ISNULL(p.PatientCode, '') LIKE @Search

    OR ISNULL(p.FirstName, '') LIKE @Search

    OR ISNULL(p.MiddleName, '') LIKE @Search

    OR ISNULL(p.LastName, '') LIKE @Search

    OR LTRIM(RTRIM(
        ISNULL(p.FirstName, '') +

        CASE
            WHEN NULLIF(LTRIM(RTRIM(p.MiddleName)), '') IS NOT NULL
                THEN ' ' + LTRIM(RTRIM(p.MiddleName))
            ELSE ''
        END +

        CASE
            WHEN NULLIF(LTRIM(RTRIM(p.LastName)), '') IS NOT NULL
                THEN ' ' + LTRIM(RTRIM(p.LastName))
            ELSE ''
        END
    )) LIKE @Search

    OR ISNULL(pa.PatientAdmissionNo, '') LIKE @Search

    OR ISNULL(d.DoctorName, '') LIKE @Search

    OR ISNULL(i.ItemName, '') LIKE @Search

    OR ISNULL(i.SKU, '') LIKE @Search

    OR ISNULL(lr.ResultValue, '') LIKE @Search

    OR ISNULL(lr.Unit, '') LIKE @Search
)

";
        }


        // ========================================================
        // FROM DATE FILTER
        // ========================================================

        if (FromDate.HasValue)
        {
            // Mirrors the count query's FromDate clause.
            sql += @"

AND lr.ResultDate >= @FromDate

";
        }


        // ========================================================
        // TO DATE FILTER
        // ========================================================

        if (ToDate.HasValue)
        {
            // Mirrors the count query's ToDate clause.
            sql += @"

AND lr.ResultDate < DATEADD(DAY, 1, @ToDate)

";
        }


        // ========================================================
        // STATUS FILTER
        // ========================================================

        if (!string.IsNullOrWhiteSpace(Status))
        {
            // Mirrors the count query's Status clause; the ORDER BY that follows breaks ties on
            // date and time with LabResultId, so paging stays stable when several results share a
            // timestamp.
            sql += @"

AND lr.ResultStatus = @Status

";
        }


        // ========================================================
        // ORDERING + PAGINATION
        // ========================================================

        sql += @"

ORDER BY

    lr.ResultDate DESC,

    lr.ResultTime DESC,

    lr.LabResultId DESC

OFFSET @Offset ROWS

FETCH NEXT @PageSize ROWS ONLY;

";


        // ========================================================
        // PARAMETERS
        // ========================================================
        var listParameters = new

        {
            CompanyId = companyId,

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

            Offset = offset,

            PageSize = PageSize
        };

        // Dapper maps columns to properties by name, which is why the SQL aliases AdmissionNo,
        // TestName and TestCode match the model's property names.
        var data =
            await con.QueryAsync<LabResultListModel>(
                sql,
                listParameters);

        // Materialized so the view can enumerate the rows after the connection is disposed.
        LabResults =
            data.ToList();

        return Page();
    }



    // ============================================================
    // COMPANY ID HELPER
    // ============================================================

    private long GetCompanyId()
    {
        // The session value is preferred; a missing, zero or negative value falls through to the
        // claim.
        var sessionValue =
            HttpContext.Session.GetInt32("CompanyId");

        if (sessionValue.HasValue &&
            sessionValue.Value > 0)
        {
            return sessionValue.Value;
        }


        // The claim is read as text and parsed as long, so a claim value can exceed the int range
        // that the session value is limited to.
        var claimValue =
            User.FindFirst("CompanyId")?.Value;

        // TryParse fails on a missing claim or non-numeric text, and zero or negative ids are
        // rejected, so both cases reach the fallback.
        if (long.TryParse(
            claimValue,
            out var claimCompanyId) &&
            claimCompanyId > 0)
        {
            return claimCompanyId;
        }


        // Zero is the "no company" signal that OnGetAsync turns into a login redirect.
        return 0;
    }



    // ============================================================
    // VIEW MODEL
    // ============================================================

    public class LabResultListModel
    {
        // ================================================================
        // LAB RESULT IDENTITY
        // ================================================================

        public long LabResultId { get; set; }


        // ================================================================
        // DATE + TIME
        // ================================================================

        public DateTime ResultDate { get; set; }

        /// <summary>
        /// Time of day held separately from ResultDate; both are also ORDER BY keys.
        /// </summary>
        public TimeSpan ResultTime { get; set; }


        // ================================================================
        // DISPLAY HELPERS
        // ================================================================

        public string ResultDateText =>
            ResultDate
                .ToString("dd/MM/yyyy");


        /// <summary>
        /// Adds the time to today's date only so it can be formatted as a 12-hour clock, e.g. 14:05
        /// gives "02:05 PM". The AM/PM designator comes from the current culture.
        /// </summary>
        public string ResultTimeText =>
            DateTime.Today
                .Add(ResultTime)
                .ToString("hh:mm tt");


        /// <summary>
        /// Combines the two formats above into one string, e.g. "05/03/2024 02:05 PM" style, day
        /// first.
        /// </summary>
        public string ResultDateTimeText =>
            $"{ResultDate:dd/MM/yyyy} " +
            $"{DateTime.Today.Add(ResultTime):hh:mm tt}";



        // ================================================================
        // PATIENT INFO
        // ================================================================

        public long PatientId { get; set; }

        /// <summary>
        /// Always present, because the patient comes through an INNER JOIN.
        /// </summary>
        public string PatientCode { get; set; }

        /// <summary>
        /// Built in SQL from trimmed name parts joined by single spaces; it can be an empty string
        /// when all parts are blank.
        /// </summary>
        public string PatientName { get; set; }


        // ================================================================
        // ADMISSION
        // ================================================================

        public string AdmissionNo { get; set; }


        // ================================================================
        // DOCTOR
        // ================================================================

        public string DoctorName { get; set; }


        // ================================================================
        // LAB TEST
        // ================================================================

        public string TestName { get; set; }

        /// <summary>
        /// Taken from the item's SKU; null when the LEFT JOIN finds no matching item, as is
        /// TestName.
        /// </summary>
        public string TestCode { get; set; }


        // ================================================================
        // RESULT
        // ================================================================

        public string ResultValue { get; set; }

        /// <summary>
        /// Plain text copied from the lab result row and also searched by the LIKE filter.
        /// </summary>
        public string Unit { get; set; }


        // ================================================================
        // STATUS
        // ================================================================

        public string ResultStatus { get; set; }
    }
}
