/*
 * Lists one company's medical records, filtered by free-text search, an inclusive date range and
 * an exact record type, ten per page. OnGetAsync first reads the company from session and checks
 * the view permission. It then trims the bound query values and rejects a From Date later than the
 * To Date. Next it runs a count query to size the pager and clamp the page number. Last, it runs a
 * select whose joins and WHERE clauses repeat the count query, plus ORDER BY and OFFSET/FETCH. The
 * bound properties carry the normalised filters and paging values back to the page.
 */
using System.Data;

using Dapper;

using TalriVan.Services;

using Microsoft.AspNetCore.Mvc;

using Microsoft.AspNetCore.Mvc.RazorPages;

using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Healthcare.MedicalRecords
{
    /// <summary>
    /// Each request builds a fresh instance, so the filter properties hold only what the current
    /// query string supplied.
    /// </summary>
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

/// <summary>
/// Filled from the paged query; it stays empty when the date-range check fails, because no query
/// runs then.
/// </summary>
public List<MedicalRecordListModel> Records { get; set; } = new();

/// <summary>
/// Bound from the query string on GET. A blank value becomes null and adds no clause; otherwise it
/// is trimmed and wrapped as %term% for the LIKE matches.
/// </summary>
[BindProperty(SupportsGet = true)]
public string? Search { get; set; }

/// <summary>
/// Only the date part is used; records on this date at any time are included.
/// </summary>
[BindProperty(SupportsGet = true)]
public DateTime? FromDate { get; set; }

/// <summary>
/// Inclusive: the SQL compares against the next midnight, so records at any time on this date still
/// match.
/// </summary>
[BindProperty(SupportsGet = true)]
public DateTime? ToDate { get; set; }

[BindProperty(SupportsGet = true)]
public string? RecordType { get; set; }

/// <summary>
/// Taken from the query string, then clamped into 1..TotalPages after counting, so an out-of-range
/// page shows the nearest valid page.
/// </summary>
[BindProperty(SupportsGet = true)]
public int PageNumber { get; set; } = 1;

/// <summary>
/// Not bound, so the page size is fixed at 10 and also drives the offset and the FETCH count.
/// </summary>
public int PageSize { get; set; } = 10;

public int TotalRecords { get; set; }

/// <summary>
/// Never below 1, so a result with zero rows still reports one (empty) page.
/// </summary>
public int TotalPages { get; set; }

public IndexModel(
    IConfiguration config
    ,PermissionService permissionService
) {
    _config = config;
    _permissionService = permissionService;
}

public async Task<IActionResult> OnGetAsync()
{
    // The session company id scopes every table in both queries; without it the user is sent to
    // log in before any database work.
    int? companyId =
        HttpContext.Session.GetInt32("CompanyId");

    if (companyId == null)
    {
        return RedirectToPage("/Login");
    }

    bool hasViewPermission =
        await _permissionService.HasPermission(
            HttpContext,
            "MEDICAL_RECORD_VIEW"
        );

    if (!hasViewPermission)
    {
        return RedirectToPage("/AccessDenied");
    }

    // A missing or blank connection string throws instead of letting SqlConnection fail later with
    // a less clear error.
    string? connectionString =
        _config.GetConnectionString("B2BDB");

    if (string.IsNullOrWhiteSpace(connectionString))
    {
        throw new InvalidOperationException(
            "B2BDB connection string was not found."
        );
    }

    // Opened before the date check, and disposed by await using on every return path, including
    // that early return.
    await using var con =
        new SqlConnection(connectionString);

    await con.OpenAsync();

    // Normalised before building SQL, so the clause check and the %term% parameter both see the
    // trimmed value, e.g. "  fever " becomes "fever".
    Search =
        string.IsNullOrWhiteSpace(Search)
            ? null
            : Search.Trim();

    RecordType =
        string.IsNullOrWhiteSpace(RecordType)
            ? null
            : RecordType.Trim();

    // Compares calendar dates only, so a From Date and To Date on the same day always pass
    // whatever their times. On failure it shows the page with a model error and runs no queries.
    if (
        FromDate.HasValue
        &&
        ToDate.HasValue
        &&
        FromDate.Value.Date > ToDate.Value.Date
    )
    {
        ModelState.AddModelError(
            string.Empty,
            "From Date cannot be later than To Date."
        );

        Records = new();

        return Page();
    }

    // Must keep the same joins and filters as the page query below, or TotalPages will not match
    // the rows that can be paged. The INNER JOIN leaves out records without a patient in the same
    // company.
    string countSql = @"

SELECT COUNT(*)

FROM MedicalRecords M

INNER JOIN Patients P
    ON M.PatientId = P.PatientId
    AND P.CompanyId = M.CompanyId

LEFT JOIN PatientAdmissions PA
    ON M.PatientAdmissionId = PA.PatientAdmissionId
    AND PA.CompanyId = M.CompanyId

LEFT JOIN Doctors D
    ON M.DoctorId = D.DoctorId
    AND D.CompanyId = M.CompanyId

WHERE
    M.CompanyId = @CompanyId

";

    // A row matches if any listed field contains the term. The full name joins the non-empty
    // first, middle and last names with single spaces, so "Ann Lee" matches a patient who has no
    // middle name.
    if (!string.IsNullOrWhiteSpace(Search))
    {
        countSql += @"

AND
(
    ISNULL(P.PatientCode, '') LIKE @Search

    OR ISNULL(P.FirstName, '') LIKE @Search

    OR ISNULL(P.MiddleName, '') LIKE @Search

    OR ISNULL(P.LastName, '') LIKE @Search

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
    )) LIKE @Search

    OR ISNULL(PA.PatientAdmissionNo, '') LIKE @Search

    OR ISNULL(D.DoctorName, '') LIKE @Search

    OR ISNULL(M.RecordType, '') LIKE @Search

    OR ISNULL(M.Title, '') LIKE @Search

    OR ISNULL(M.Diagnosis, '') LIKE @Search

    OR ISNULL(M.Treatment, '') LIKE @Search

    OR ISNULL(M.Advice, '') LIKE @Search

    OR ISNULL(M.Description, '') LIKE @Search
)

";
    }

    if (FromDate.HasValue)
    {
        countSql += @"

AND M.RecordDate >= @FromDate

";
    }

    // DATEADD moves the bound to the following midnight, e.g. To Date 10th gives RecordDate <
    // 11th, which keeps every time on the 10th.
    if (ToDate.HasValue)
    {
        countSql += @"

AND M.RecordDate < DATEADD(DAY, 1, @ToDate)

";
    }

    if (!string.IsNullOrWhiteSpace(RecordType))
    {
        countSql += @"

AND M.RecordType = @RecordType

";
    }

    // Search and RecordType are set to null when unused, and only parameters whose clauses were
    // appended are referenced by the SQL.
    var countParam = new
    {
        CompanyId = companyId.Value,

        Search =
            string.IsNullOrWhiteSpace(Search)
                ? null
                : $"%{Search}%",

        FromDate = FromDate?.Date,

        ToDate = ToDate?.Date,

        RecordType =
            string.IsNullOrWhiteSpace(RecordType)
                ? null
                : RecordType.Trim()
    };

    int totalRecords =
        await con.ExecuteScalarAsync<int>(
            countSql,
            countParam
        );

    TotalRecords = totalRecords;

    // Rounds up so a partial last page counts, e.g. 23 records / 10 = 2.3, giving 3 pages; 0
    // records gives 1.
    TotalPages =
        Math.Max(
            1,
            (int)Math.Ceiling(
                TotalRecords / (double)PageSize
            )
        );

    // The upper clamp runs first and the lower clamp second, so with 3 pages a request for page 9
    // shows page 3, and page 0 or a negative page shows page 1.
    if (PageNumber > TotalPages)
    {
        PageNumber = TotalPages;
    }

    if (PageNumber < 1)
    {
        PageNumber = 1;
    }

    // Page 3 with size 10 skips 20 rows.
    int offset =
        (PageNumber - 1) * PageSize;

    // Repeats the count query's joins and company filter. The ORDER BY appended below puts the
    // newest date and time first, with MedicalRecordId as a tie-breaker, so OFFSET paging keeps a
    // stable order.
    string sql = @"

SELECT

    M.MedicalRecordId,

    M.PatientId,

    P.PatientCode,


    -- ========================================================
    -- FULL PATIENT NAME
    -- ========================================================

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


    -- ========================================================
    -- ADMISSION
    -- ========================================================

    M.PatientAdmissionId,

    PA.PatientAdmissionNo AS AdmissionNo,


    -- ========================================================
    -- RELATED RECORDS
    -- ========================================================

    M.ConsultationId,

    M.PrescriptionId,

    M.DischargeId,


    -- ========================================================
    -- DOCTOR
    -- ========================================================

    M.DoctorId,

    D.DoctorName,


    -- ========================================================
    -- RECORD DATE / TIME
    -- ========================================================

    M.RecordDate,

    M.RecordTime,


    -- ========================================================
    -- RECORD INFORMATION
    -- ========================================================

    M.RecordType,

    M.Title,

    M.Description,

    M.Diagnosis,

    M.Treatment,

    M.Advice


FROM MedicalRecords M


-- ================================================================
-- PATIENT
-- ================================================================

INNER JOIN Patients P

    ON M.PatientId = P.PatientId

    AND P.CompanyId = M.CompanyId


-- ================================================================
-- ADMISSION
-- ================================================================

LEFT JOIN PatientAdmissions PA

    ON M.PatientAdmissionId =
       PA.PatientAdmissionId

    AND PA.CompanyId = M.CompanyId


-- ================================================================
-- DOCTOR
-- ================================================================

LEFT JOIN Doctors D

    ON M.DoctorId = D.DoctorId

    AND D.CompanyId = M.CompanyId


-- ================================================================
-- COMPANY ISOLATION
-- ================================================================

WHERE

    M.CompanyId = @CompanyId

";


    //--------------------------------------------------
    // SEARCH
    //--------------------------------------------------

    if (!string.IsNullOrWhiteSpace(Search))
{

        // Must stay identical to the count query's search clause so the totals agree with the
        // listed rows.
        sql += @"

AND
(
       -- Patient Code
       ISNULL(P.PatientCode, '') LIKE @Search


    -- First Name
    OR ISNULL(P.FirstName, '') LIKE @Search


    -- Middle Name
    OR ISNULL(P.MiddleName, '') LIKE @Search


    -- Last Name
    OR ISNULL(P.LastName, '') LIKE @Search


    -- ========================================================
    -- FULL PATIENT NAME
    -- ========================================================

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
    )) LIKE @Search


    -- Admission
    OR ISNULL(PA.PatientAdmissionNo, '') LIKE @Search


    -- Doctor
    OR ISNULL(D.DoctorName, '') LIKE @Search


    -- Record Type
    OR ISNULL(M.RecordType, '') LIKE @Search


    -- Title
    OR ISNULL(M.Title, '') LIKE @Search


    -- Diagnosis
    OR ISNULL(M.Diagnosis, '') LIKE @Search


    -- Treatment
    OR ISNULL(M.Treatment, '') LIKE @Search


    -- Advice
    OR ISNULL(M.Advice, '') LIKE @Search


    -- Description
    OR ISNULL(M.Description, '') LIKE @Search
)

";
    }


    //--------------------------------------------------
    // FROM DATE
    //--------------------------------------------------

    if (FromDate.HasValue)
    {
        // Same lower bound as the count query, on the date-only parameter.
        sql += @"

AND M.RecordDate >= @FromDate

";
    }


    //--------------------------------------------------
    // TO DATE
    //--------------------------------------------------

    if (ToDate.HasValue)
    {
        // Same next-midnight upper bound as the count query.
        sql += @"

AND M.RecordDate < DATEADD(DAY, 1, @ToDate)

";
    }


    //--------------------------------------------------
    // RECORD TYPE
    //--------------------------------------------------

    if (!string.IsNullOrWhiteSpace(RecordType))
{

        // Exact match on the trimmed type, unlike the partial LIKE match of the search term.
        sql += @"

AND M.RecordType = @RecordType

";
    }


    //--------------------------------------------------
    // ORDER + PAGINATION
    //--------------------------------------------------

    sql += @"

ORDER BY

    M.RecordDate DESC,

    M.RecordTime DESC,

    M.MedicalRecordId DESC

OFFSET @Offset ROWS

FETCH NEXT @PageSize ROWS ONLY;

";

        // Same values as countParam, plus Offset and PageSize for the OFFSET/FETCH clause.
        var param = new
        {
            CompanyId = companyId.Value,

            Search =
                string.IsNullOrWhiteSpace(Search)
                    ? null
                    : $"%{Search}%",

            FromDate =
                FromDate?.Date,

            ToDate =
                ToDate?.Date,

            RecordType =
                string.IsNullOrWhiteSpace(RecordType)
                    ? null
                    : RecordType.Trim(),

            Offset = offset,

            PageSize = PageSize
        };

        // Dapper maps columns to properties by name, which is why PatientAdmissionNo is aliased to
        // AdmissionNo.
        var result =
            await con.QueryAsync<MedicalRecordListModel>(
                sql,
                param
            );

        Records = result.ToList();

        return Page();
    }

    //======================================================
    // VIEW MODEL
    //======================================================

        public class MedicalRecordListModel
{
    public long MedicalRecordId { get; set; }

    public long PatientId { get; set; }

    public string PatientCode { get; set; } = "";

    public string PatientName { get; set; } = "";

    public long? PatientAdmissionId { get; set; }

    public string? AdmissionNo { get; set; }

    public long? ConsultationId { get; set; }

    public long? PrescriptionId { get; set; }

    public long? DischargeId { get; set; }

    public long? DoctorId { get; set; }

    public string? DoctorName { get; set; }

    public DateTime RecordDate { get; set; }

    public TimeSpan RecordTime { get; set; }

/// <summary>
/// Day first with two-digit day and month, e.g. day 7 of month 3 shows as 07/03/ followed by the
/// year.
/// </summary>
public string RecordDateText =>
    RecordDate.ToString("dd/MM/yyyy");

/// <summary>
/// Adds the time of day to today's midnight so it can be formatted on a 12-hour clock, e.g. 14:30
/// gives "02:30 PM"; the AM/PM text follows the current culture.
/// </summary>
public string RecordTimeText =>
    DateTime.Today
        .Add(RecordTime)
        .ToString("hh:mm tt");

/// <summary>
/// Joins the date and time formats above with a single space between them.
/// </summary>
public string RecordDateTimeText =>
    $"{RecordDate:dd/MM/yyyy} {DateTime.Today.Add(RecordTime):hh:mm tt}";

    public string RecordType { get; set; } = "";

    public string? Title { get; set; }

    public string? Description { get; set; }

    public string? Diagnosis { get; set; }

    public string? Treatment { get; set; }

    public string? Advice { get; set; }
}
}
}
