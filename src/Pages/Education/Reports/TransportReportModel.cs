/*
 * Builds a filterable transport-assignment report for the company whose CompanyId is in the
 * session. OnGetAsync sends the user to the login page when the session has no CompanyId.
 * Otherwise it fills the five dropdown lists and then runs the report query. All filters come from
 * query-string binding, so each request re-reads the lists and the report through Dapper on the
 * B2BDB connection. LoadReport maps the rows into TransportReportRow and then works out the
 * summary counts and fee totals in memory from those same rows, so the totals match the rows
 * shown.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Education.Reports
{
    public class TransportReportModel : PageModel
    {
        /// <summary>
        /// Supplies the B2BDB connection string; each loader opens and disposes its own connection.
        /// </summary>
        private readonly IConfiguration _configuration;

        public List<SelectListItem> Students { get; set; } = new();

        public List<SelectListItem> TransportItems { get; set; } = new();

        public List<SelectListItem> Drivers { get; set; } = new();

        public List<SelectListItem> Routes { get; set; } = new();

        public List<SelectListItem> Stops { get; set; } = new();

        /// <summary>
        /// Set by LoadReport; every summary property below is computed from this list after it is
        /// filled.
        /// </summary>
        public List<TransportReportRow> ReportRows { get; set; } = new();

        public TransportReportModel(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Each bound filter is null when it is absent from the query string, and a null value
        /// switches off the matching WHERE clause in LoadReport.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long? StudentId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? TransportItemId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? DriverCustomerId { get; set; }

        /// <summary>
        /// Holds a TransportDriverId picked from Routes; the report filters on that row's
        /// RouteName, not on the id itself.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long? RouteCustomerId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? StopCustomerId { get; set; }

        /// <summary>
        /// Compared by equality in SQL; null or an empty string turns the status filter off.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Status { get; set; }

        /// <summary>
        /// FromDate and ToDate both test only the date part of EffectiveFrom, and both bounds are
        /// inclusive, so setting both to the same day returns the assignments that start on that
        /// day.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public DateTime? FromDate { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime? ToDate { get; set; }

        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        public int TotalAssignments { get; set; }

        public int ActiveAssignments { get; set; }

        public int InactiveAssignments { get; set; }

        public int UniqueStudents { get; set; }

        public int UniqueRoutes { get; set; }

        public decimal TotalMonthlyFee { get; set; }

        public decimal ActiveMonthlyFee { get; set; }

        public async Task<IActionResult> OnGetAsync()
        {
            // The session stores the id as an int; it widens to long when passed to the loaders.
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            // The dropdowns load even when the report comes back empty, so the filter form can
            // always be drawn again.
            await LoadDropdowns(companyId.Value);

            await LoadReport(companyId.Value);

            return Page();
        }

        private async Task LoadDropdowns(long companyId)
        {
            using var con = new SqlConnection(
                _configuration.GetConnectionString("B2BDB"));

            // Text takes the form "AdmissionNo - FirstName LastName"; ISNULL drops the space as
            // well when LastName is null, so no trailing space is left.
            Students = (await con.QueryAsync<SelectListItem>(@"

SELECT
    CAST(s.StudentId AS varchar(20)) AS Value,

    a.AdmissionNo + ' - ' +
    a.FirstName +
    ISNULL(' ' + a.LastName, '') AS Text

FROM Students s

INNER JOIN Admissions a
    ON s.AdmissionId = a.AdmissionId

WHERE s.CompanyId = @CompanyId

ORDER BY
    a.FirstName,
    a.LastName

",
            new { CompanyId = companyId }))
                .ToList();

            TransportItems = (await con.QueryAsync<SelectListItem>(@"

SELECT
    CAST(i.ItemId AS varchar(20)) AS Value,
    i.ItemName AS Text

FROM Items i

WHERE i.CompanyId = @CompanyId

ORDER BY
    i.ItemName

",
            new { CompanyId = companyId }))
                .ToList();

            // Drivers, Routes and Stops all list the company's TransportDrivers rows (driver, route
            // and stop live on one row), each by its own name.
            Drivers = (await con.QueryAsync<SelectListItem>(@"

SELECT
    CAST(c.TransportDriverId AS varchar(20)) AS Value,
    c.DriverName AS Text

FROM TransportDrivers c

WHERE c.CompanyId = @CompanyId
AND c.DriverName IS NOT NULL

ORDER BY
    c.DriverName

",
            new { CompanyId = companyId }))
                .ToList();

            // Value is the row's TransportDriverId, so two rows with the same RouteName show up as
            // two entries with different values; either one filters to the same route name in
            // LoadReport.
            Routes = (await con.QueryAsync<SelectListItem>(@"

SELECT
    CAST(c.TransportDriverId AS varchar(20)) AS Value,
    c.RouteName AS Text

FROM TransportDrivers c

WHERE c.CompanyId = @CompanyId
AND c.RouteName IS NOT NULL

ORDER BY
    c.RouteName

",
            new { CompanyId = companyId }))
                .ToList();

            Stops = (await con.QueryAsync<SelectListItem>(@"

SELECT
    CAST(c.TransportDriverId AS varchar(20)) AS Value,
    c.StopName AS Text

FROM TransportDrivers c

WHERE c.CompanyId = @CompanyId
AND c.StopName IS NOT NULL

ORDER BY
    c.StopName

",
            new { CompanyId = companyId }))
                .ToList();
        }

        private async Task LoadReport(long companyId)
        {
            using var con = new SqlConnection(
                _configuration.GetConnectionString("B2BDB"));

            // The inner joins keep only assignments whose student has an admission record. The
            // left joins keep assignments whose item or driver row is missing, and those names
            // come back null. TransportDriverId is selected three times so that it fills the
            // driver, route and stop id properties. Search matches substrings in the admission
            // number, first, last and joined full name, item, driver, route, stop and remarks.
            var sql = @"

SELECT

    t.StudentTransportId,

    t.StudentId,

    t.TransportItemId,

    t.TransportDriverId AS DriverCustomerId,

    t.TransportDriverId AS RouteCustomerId,

    t.TransportDriverId AS StopCustomerId,

    a.AdmissionNo,

    a.FirstName +
        ISNULL(' ' + a.LastName, '') AS StudentName,

    i.ItemName AS TransportItemName,

    d.DriverName AS DriverName,

    d.RouteName AS RouteName,

    d.StopName AS StopName,

    t.MonthlyFee,

    t.EffectiveFrom,

    t.EffectiveTo,

    t.Status,

    t.Remarks

FROM TransportAssignments t

INNER JOIN Students s
    ON t.StudentId = s.StudentId

INNER JOIN Admissions a
    ON s.AdmissionId = a.AdmissionId

LEFT JOIN Items i
    ON t.TransportItemId = i.ItemId

LEFT JOIN TransportDrivers d
    ON t.TransportDriverId = d.TransportDriverId

WHERE t.CompanyId = @CompanyId

AND
(
    @StudentId IS NULL
    OR t.StudentId = @StudentId
)

AND
(
    @TransportItemId IS NULL
    OR t.TransportItemId = @TransportItemId
)

AND
(
    @DriverCustomerId IS NULL
    OR t.TransportDriverId = @DriverCustomerId
)

AND
(
    @RouteCustomerId IS NULL
    OR d.RouteName = (SELECT RouteName FROM TransportDrivers WHERE TransportDriverId = @RouteCustomerId)
)

AND
(
    @StopCustomerId IS NULL
    OR d.StopName = (SELECT StopName FROM TransportDrivers WHERE TransportDriverId = @StopCustomerId)
)

AND
(
    @Status IS NULL
    OR @Status = ''
    OR t.Status = @Status
)

AND
(
    @FromDate IS NULL
    OR CAST(t.EffectiveFrom AS date) >= @FromDate
)

AND
(
    @ToDate IS NULL
    OR CAST(t.EffectiveFrom AS date) <= @ToDate
)

AND
(
    @Search IS NULL
    OR @Search = ''

    OR a.AdmissionNo LIKE '%' + @Search + '%'

    OR a.FirstName LIKE '%' + @Search + '%'

    OR a.LastName LIKE '%' + @Search + '%'

    OR
    (
        a.FirstName + ' ' +
        ISNULL(a.LastName, '')
    ) LIKE '%' + @Search + '%'

    OR i.ItemName LIKE '%' + @Search + '%'

    OR d.DriverName LIKE '%' + @Search + '%'

    OR d.RouteName LIKE '%' + @Search + '%'

    OR d.StopName LIKE '%' + @Search + '%'

    OR t.Remarks LIKE '%' + @Search + '%'
)

ORDER BY
    a.FirstName,
    a.LastName,
    t.EffectiveFrom DESC;

";

            // Each filter property is passed as it is; a null becomes SQL NULL, which the IS NULL
            // checks treat as no filter.
            var rows = await con.QueryAsync<TransportReportRow>(
    sql,
    new
    {
        CompanyId = companyId,

        StudentId = StudentId,

        TransportItemId = TransportItemId,

        DriverCustomerId = DriverCustomerId,

        RouteCustomerId = RouteCustomerId,

        StopCustomerId = StopCustomerId,

        Status = Status,

        FromDate = FromDate,

        ToDate = ToDate,

        Search = Search
    });

            ReportRows = rows.ToList();

            TotalAssignments = ReportRows.Count;

            // The status test here ignores case, so "Active" and "ACTIVE" both count.
            ActiveAssignments = ReportRows.Count(x =>
                string.Equals(
                    x.Status,
                    "ACTIVE",
                    StringComparison.OrdinalIgnoreCase));

            // Any status other than ACTIVE, including an empty one, counts as inactive: 10 rows
            // with 7 ACTIVE give 3 inactive.
            InactiveAssignments = TotalAssignments - ActiveAssignments;

            UniqueStudents = ReportRows
                .Select(x => x.StudentId)
                .Distinct()
                .Count();

            // RouteCustomerId holds the TransportDriverId, so this counts distinct driver rows
            // that have a value, not distinct route names. Two rows that share RouteName "North"
            // with ids 4 and 9 count as 2.
            UniqueRoutes = ReportRows
                .Where(x => x.RouteCustomerId.HasValue)
                .Select(x => x.RouteCustomerId!.Value)
                .Distinct()
                .Count();

            // Sums fees across all statuses. ActiveMonthlyFee below uses the same case-insensitive
            // ACTIVE test, so fees of 100 and 150 (ACTIVE) and 50 (INACTIVE) give a total of 300
            // and an active total of 250.
            TotalMonthlyFee = ReportRows.Sum(x => x.MonthlyFee);

            ActiveMonthlyFee = ReportRows
                .Where(x => string.Equals(
                    x.Status,
                    "ACTIVE",
                    StringComparison.OrdinalIgnoreCase))
                .Sum(x => x.MonthlyFee);
        }

        /// <summary>
        /// One report line, filled by Dapper from the query's column aliases; a property fills only
        /// when its name matches an alias.
        /// </summary>
        public class TransportReportRow
        {
            public long StudentTransportId { get; set; }

            public long StudentId { get; set; }

            public long TransportItemId { get; set; }

            /// <summary>
            /// These three id properties all receive the same TransportDriverId value from the
            /// query.
            /// </summary>
            public long? DriverCustomerId { get; set; }

            public long? RouteCustomerId { get; set; }

            public long? StopCustomerId { get; set; }

            public string AdmissionNo { get; set; }

            public string StudentName { get; set; } = "";

            public string TransportItemName { get; set; } = "";

            public string DriverName { get; set; } = "";

            public string RouteName { get; set; } = "";

            public string StopName { get; set; } = "";

            public decimal MonthlyFee { get; set; }

            public DateTime EffectiveFrom { get; set; }

            /// <summary>
            /// Null when the assignment has no end date; the date filters never read this column.
            /// </summary>
            public DateTime? EffectiveTo { get; set; }

            public string Status { get; set; } = "";

            public string? Remarks { get; set; }
        }
    }
}
