/*
 * Builds a filtered report of student transport assignments for a Razor page, with dropdown
 * options and summary totals. On a GET request the bound filter properties are read and the
 * dropdown lists are filled from students, transport items, transport staff, routes and stops. A
 * single parameterised SQL query then returns the matching assignment rows as ReportRows. The
 * summary counts and fee totals are computed in memory from those rows, so they describe exactly
 * the rows shown. Students and transport items are read through Entity Framework, while the other
 * lists and the report use raw SQL on connections opened from the context's connection string.
 */
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;

namespace TalriVan.Pages.Education.Reports
{
    /// <summary>
    /// Each filter property is passed to the report query, and any filter left null switches its
    /// condition off, so a request with no filters returns every assignment that has a matching
    /// student row.
    /// </summary>
    public class TransportReportModel : PageModel
    {
        /// <summary>
        /// Used both for Entity Framework queries and as the source of the connection string for
        /// the raw SqlConnection queries.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly ILogger<TransportReportModel> _logger;

        public TransportReportModel(
            ApplicationDbContext context,
            ILogger<TransportReportModel> logger)
        {
            _context = context;
            _logger = logger;
        }

        // =====================================================
        // FILTERS
        // =====================================================

        [BindProperty(SupportsGet = true)]
        public long? StudentId { get; set; }

        /// <summary>
        /// Like the other filters here, bound from the query string on GET; a null value is sent as
        /// SQL NULL, which disables its WHERE condition.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long? TransportItemId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? DriverCustomerId { get; set; }

        /// <summary>
        /// Despite its name, this is compared against the assignment's RouteId, and its options
        /// come from Routes, whose values are route ids.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long? RouteCustomerId { get; set; }

        /// <summary>
        /// Compared against the assignment's RouteStopId, with options taken from Stops.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long? StopCustomerId { get; set; }

        /// <summary>
        /// Matched by plain equality in SQL, so case handling depends on the database collation,
        /// while the summary compares "ACTIVE" ignoring case.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Status { get; set; }

        /// <summary>
        /// Keeps assignments whose EffectiveFrom is on or after this date.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        [DataType(DataType.Date)]
        public DateTime? FromDate { get; set; }

        /// <summary>
        /// Keeps assignments whose EffectiveTo is on or before this date; a NULL EffectiveTo never
        /// satisfies the comparison, so open-ended assignments drop out whenever this filter is
        /// set.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        [DataType(DataType.Date)]
        public DateTime? ToDate { get; set; }

        /// <summary>
        /// Matched as a substring with LIKE against student name, admission number, driver, route
        /// and stop names, so "North" matches a route named "North Loop"; a % or _ typed here acts
        /// as a SQL wildcard.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        // =====================================================
        // DROPDOWNS
        // =====================================================

        public List<SelectListItem> Students { get; set; } = new();

        /// <summary>
        /// Option values are ids rendered as strings, so a selected option binds back to the
        /// matching long? filter.
        /// </summary>
        public List<SelectListItem> TransportItems { get; set; } = new();

        public List<SelectListItem> Drivers { get; set; } = new();

        public List<SelectListItem> Routes { get; set; } = new();

        public List<SelectListItem> Stops { get; set; } = new();

        // =====================================================
        // REPORT DATA
        // =====================================================

        public List<TransportReportRow> ReportRows { get; set; } = new();

        // =====================================================
        // SUMMARY
        // =====================================================

        public int TotalAssignments { get; set; }

        /// <summary>
        /// Counts rows whose Status equals "ACTIVE", ignoring case.
        /// </summary>
        public int ActiveAssignments { get; set; }

        /// <summary>
        /// Counts every row not counted as active, including those with an empty status, so
        /// ActiveAssignments plus InactiveAssignments always equals TotalAssignments.
        /// </summary>
        public int InactiveAssignments { get; set; }

        public int UniqueStudents { get; set; }

        /// <summary>
        /// Assignments with no fee contribute 0, because the query replaces a NULL fee with 0.
        /// </summary>
        public decimal TotalMonthlyFee { get; set; }

        public decimal ActiveMonthlyFee { get; set; }

        public int UniqueRoutes { get; set; }

        // =====================================================
        // GET
        // =====================================================

        public async Task<IActionResult> OnGetAsync()
        {
            // The dropdowns do not depend on the filters, so every option is listed whatever is
            // currently selected.
            await LoadFiltersAsync();

            ReportRows =
                await GetTransportReportAsync();

            // Must run after ReportRows is assigned, since every summary value is computed from
            // that list; run earlier, it would count an empty list and report zeros.
            CalculateSummary();

            return Page();
        }

        // =====================================================
        // FILTERS
        // =====================================================

        private async Task LoadFiltersAsync()
        {
            // =====================================================
            // STUDENTS
            // =====================================================

            Students =
                await _context.Students
                    .OrderBy(x => x.FullName)
                    .Select(x => new SelectListItem
                    {
                        Value = x.StudentId.ToString(),

                        Text =
                            x.FullName! +
                            (string.IsNullOrWhiteSpace(x.AdmissionNo)
                                ? ""
                                : " (" + x.AdmissionNo + ")")
                    })
                    .ToListAsync();

            // =====================================================
            // TRANSPORT ITEMS
            // =====================================================

            TransportItems =
                await _context.TransportItems
                    .OrderBy(x => x.Name)
                    .Select(x => new SelectListItem
                    {
                        Value = x.TransportItemId.ToString(),
                        Text = x.Name!
                    })
                    .ToListAsync();

            // =====================================================
            // DRIVERS
            // Transport-specific staff only
            // HR employees must be excluded
            // =====================================================

            using var conn =
                new SqlConnection(_context.Database.GetConnectionString());

            // This one connection serves the driver, route and stop commands in turn.
            await conn.OpenAsync();

            // Lists customers flagged as transport staff, but leaves out any who have an HR
            // employee row that is active through either IsActive = 1 or EmploymentStatus
            // 'ACTIVE'. A customer whose HR rows are all inactive still appears.
            using var driverCmd =
                new SqlCommand(@"

SELECT

    c.CustomerId,

    LTRIM(RTRIM(c.CustomerName)) AS Name

FROM Customer c

WHERE

    -- transport staff only
    c.IsTransportStaff = 1

    AND

    -- fallback protection if legacy data exists
    NOT EXISTS
    (
        SELECT 1

        FROM HREmployee e

        WHERE

            e.CustomerId = c.CustomerId

            AND

            (
                e.IsActive = 1
                OR
                e.EmploymentStatus =
                    'ACTIVE'
            )
    )

ORDER BY Name;

",
                    conn);

            using var driverReader =
                await driverCmd.ExecuteReaderAsync();

            // Built locally and assigned to Drivers only after the reader has been read to the
            // end.
            var driverList = new List<SelectListItem>();

            while (await driverReader.ReadAsync())
            {
                // Names are trimmed in SQL, and ToString on a NULL name yields an empty string, so
                // such an option shows blank text rather than null.
                driverList.Add(new SelectListItem
                {
                    Value =
                        driverReader["CustomerId"]
                        .ToString()!,

                    Text =
                        driverReader["Name"]
                        .ToString()!
                });
            }

            Drivers = driverList;

            // =====================================================
            // ROUTES
            // =====================================================

            using var routeCmd =
                new SqlCommand(@"

SELECT

    RouteId,

    LTRIM(RTRIM(RouteName)) AS RouteName

FROM TransportRoute

ORDER BY RouteName;

",
                    conn);

            using var routeReader =
                await routeCmd.ExecuteReaderAsync();

            var routeList = new List<SelectListItem>();

            while (await routeReader.ReadAsync())
            {
                // The option value is RouteId, which is the column that RouteCustomerId is
                // compared against in the report query.
                routeList.Add(new SelectListItem
                {
                    Value =
                        routeReader["RouteId"]
                        .ToString()!,

                    Text =
                        routeReader["RouteName"]
                        .ToString()!
                });
            }

            Routes = routeList;

            // =====================================================
            // STOPS
            // =====================================================

            using var stopCmd =
                new SqlCommand(@"

SELECT

    RouteStopId,

    LTRIM(RTRIM(StopName)) AS StopName

FROM TransportRouteStop

ORDER BY StopName;

",
                    conn);

            using var stopReader =
                await stopCmd.ExecuteReaderAsync();

            var stopList = new List<SelectListItem>();

            while (await stopReader.ReadAsync())
            {
                // The option value is RouteStopId, which the report matches against
                // StopCustomerId.
                stopList.Add(new SelectListItem
                {
                    Value =
                        stopReader["RouteStopId"]
                        .ToString()!,

                    Text =
                        stopReader["StopName"]
                        .ToString()!
                });
            }

            Stops = stopList;
        }

        // =====================================================
        // REPORT
        // =====================================================

        private async Task<List<TransportReportRow>> GetTransportReportAsync()
        {
            // Stays empty when no assignment matches, and every summary value is then zero.
            var result =
                new List<TransportReportRow>();

            // This connection is separate from the one in LoadFiltersAsync, which is disposed when
            // that method returns.
            using var conn =
                new SqlConnection(_context.Database.GetConnectionString());

            await conn.OpenAsync();

            // The INNER JOIN to Student drops any assignment without a student row. The LEFT JOINs
            // keep assignments whose item, driver, route or stop is missing and show '-' for those
            // names. Each filter takes the form "@X IS NULL OR column = @X", so one fixed query
            // covers any combination of filters. Rows come back with the newest EffectiveFrom
            // first.
            using var cmd =
                new SqlCommand(@"

SELECT

    sta.StudentTransportAssignmentId,
    sta.StudentId,

    LTRIM(RTRIM(s.FullName)) AS StudentName,

    s.AdmissionNo,

    sta.TransportItemId,

    ISNULL(
        LTRIM(RTRIM(ti.Name)),
        '-'
    ) AS TransportItemName,

    sta.DriverCustomerId,

    ISNULL(
        LTRIM(RTRIM(c.CustomerName)),
        '-'
    ) AS DriverName,

    sta.RouteId,

    ISNULL(
        LTRIM(RTRIM(r.RouteName)),
        '-'
    ) AS RouteName,

    sta.RouteStopId,

    ISNULL(
        LTRIM(RTRIM(st.StopName)),
        '-'
    ) AS StopName,

    ISNULL(
        sta.MonthlyFee,
        0
    ) AS MonthlyFee,

    sta.EffectiveFrom,

    sta.EffectiveTo,

    sta.Status,

    ISNULL(
        LTRIM(RTRIM(sta.Remarks)),
        '-'
    ) AS Remarks

FROM StudentTransportAssignment sta

INNER JOIN Student s
    ON s.StudentId = sta.StudentId

LEFT JOIN TransportItem ti
    ON ti.TransportItemId = sta.TransportItemId

LEFT JOIN Customer c
    ON c.CustomerId = sta.DriverCustomerId

LEFT JOIN TransportRoute r
    ON r.RouteId = sta.RouteId

LEFT JOIN TransportRouteStop st
    ON st.RouteStopId = sta.RouteStopId

WHERE

    (@StudentId IS NULL OR sta.StudentId = @StudentId)

    AND

    (@TransportItemId IS NULL OR sta.TransportItemId = @TransportItemId)

    AND

    (@DriverCustomerId IS NULL OR sta.DriverCustomerId = @DriverCustomerId)

    AND

    (@RouteCustomerId IS NULL OR sta.RouteId = @RouteCustomerId)

    AND

    (@StopCustomerId IS NULL OR sta.RouteStopId = @StopCustomerId)

    AND

    (@Status IS NULL OR sta.Status = @Status)

    AND

    (@FromDate IS NULL OR sta.EffectiveFrom >= @FromDate)

    AND

    (@ToDate IS NULL OR sta.EffectiveTo <= @ToDate)

    AND

    (
        @Search IS NULL

        OR LTRIM(RTRIM(s.FullName)) LIKE '%' + @Search + '%'

        OR LTRIM(RTRIM(ISNULL(s.AdmissionNo,''))) LIKE '%' + @Search + '%'

        OR LTRIM(RTRIM(ISNULL(c.CustomerName,''))) LIKE '%' + @Search + '%'

        OR LTRIM(RTRIM(ISNULL(r.RouteName,''))) LIKE '%' + @Search + '%'

        OR LTRIM(RTRIM(ISNULL(st.StopName,''))) LIKE '%' + @Search + '%'
    )

ORDER BY sta.EffectiveFrom DESC;

",
                    conn);

            // Casting to object? lets ?? choose between the boxed value and DBNull.Value, and
            // DBNull.Value is what makes the parameter SQL NULL so that the IS NULL branch
            // applies.
            cmd.Parameters.AddWithValue(
                "@StudentId",
                (object?)StudentId ?? DBNull.Value);

            cmd.Parameters.AddWithValue(
                "@TransportItemId",
                (object?)TransportItemId ?? DBNull.Value);

            cmd.Parameters.AddWithValue(
                "@DriverCustomerId",
                (object?)DriverCustomerId ?? DBNull.Value);

            cmd.Parameters.AddWithValue(
                "@RouteCustomerId",
                (object?)RouteCustomerId ?? DBNull.Value);

            cmd.Parameters.AddWithValue(
                "@StopCustomerId",
                (object?)StopCustomerId ?? DBNull.Value);

            cmd.Parameters.AddWithValue(
                "@Status",
                (object?)Status ?? DBNull.Value);

            cmd.Parameters.AddWithValue(
                "@FromDate",
                (object?)FromDate ?? DBNull.Value);

            cmd.Parameters.AddWithValue(
                "@ToDate",
                (object?)ToDate ?? DBNull.Value);

            cmd.Parameters.AddWithValue(
                "@Search",
                (object?)Search ?? DBNull.Value);

            // Columns are read by position for the two ids and by alias for the rest, so those
            // aliases must stay in step with the SELECT list.
            using var reader =
                await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                // The two GetInt64 calls read by ordinal, so StudentTransportAssignmentId and
                // StudentId must remain the first two columns and be bigint. Nullable id columns
                // are read with ToString, which turns DBNull into an empty string: a row with no
                // driver gets DriverCustomerId "" and DriverName "-". EffectiveTo alone keeps a
                // database NULL as null.
                result.Add(new TransportReportRow
                {
                    StudentTransportAssignmentId =
                        reader.GetInt64(0),

                    StudentId =
                        reader.GetInt64(1),

                    StudentName =
                        reader["StudentName"]
                        .ToString()!,

                    AdmissionNo =
                        reader["AdmissionNo"]
                        .ToString()!,

                    TransportItemId =
                        reader["TransportItemId"]
                        .ToString()!,

                    TransportItemName =
                        reader["TransportItemName"]
                        .ToString()!,

                    DriverCustomerId =
                        reader["DriverCustomerId"]
                        .ToString()!,

                    DriverName =
                        reader["DriverName"]
                        .ToString()!,

                    RouteId =
                        reader["RouteId"]
                        .ToString()!,

                    RouteName =
                        reader["RouteName"]
                        .ToString()!,

                    RouteStopId =
                        reader["RouteStopId"]
                        .ToString()!,

                    StopName =
                        reader["StopName"]
                        .ToString()!,

                    MonthlyFee =
                        Convert.ToDecimal(
                            reader["MonthlyFee"]),

                    EffectiveFrom =
                        Convert.ToDateTime(
                            reader["EffectiveFrom"]),

                    EffectiveTo =
                        reader["EffectiveTo"] == DBNull.Value
                            ? null
                            : Convert.ToDateTime(
                                reader["EffectiveTo"]),

                    Status =
                        reader["Status"]
                        .ToString()!,

                    Remarks =
                        reader["Remarks"]
                        .ToString()!
                });
            }

            return result;
        }

        // =====================================================
        // SUMMARY
        // =====================================================

        private void CalculateSummary()
        {
            TotalAssignments =
                ReportRows.Count;

            // Example: statuses "Active", "ACTIVE", "Inactive" and "" give 2 active here and 2
            // inactive below.
            ActiveAssignments =
                ReportRows.Count(x =>
                    string.Equals(
                        x.Status,
                        "ACTIVE",
                        StringComparison.OrdinalIgnoreCase));

            InactiveAssignments =
                ReportRows.Count(x =>
                    !string.Equals(
                        x.Status,
                        "ACTIVE",
                        StringComparison.OrdinalIgnoreCase));

            // A student with two assignments in the result is counted once.
            UniqueStudents =
                ReportRows
                    .Select(x => x.StudentId)
                    .Distinct()
                    .Count();

            TotalMonthlyFee =
                ReportRows.Sum(x => x.MonthlyFee);

            // Same case-insensitive test as ActiveAssignments. Example: fees 100 (ACTIVE), 50
            // (inactive) and a NULL fee read as 0 (ACTIVE) give 150 in total and 100 active.
            ActiveMonthlyFee =
                ReportRows
                    .Where(x =>
                        string.Equals(
                            x.Status,
                            "ACTIVE",
                            StringComparison.OrdinalIgnoreCase))
                    .Sum(x => x.MonthlyFee);

            // A NULL route id arrives as an empty string and is skipped. Example: RouteIds "3",
            // "3", "" and "5" give 2.
            UniqueRoutes =
                ReportRows
                    .Where(x => !string.IsNullOrWhiteSpace(x.RouteId) && x.RouteId != "-")
                    .Select(x => x.RouteId)
                    .Distinct()
                    .Count();
        }

        // =====================================================
        // REPORT MODEL
        // =====================================================

        public class TransportReportRow
        {
            public long StudentTransportAssignmentId { get; set; }

            public long StudentId { get; set; }

            public string StudentName { get; set; } = null!;

            /// <summary>
            /// An empty string when the student has no admission number, because the query applies
            /// no ISNULL to this column.
            /// </summary>
            public string AdmissionNo { get; set; } = null!;

            /// <summary>
            /// Kept as a string, like the other id columns of the row; it is an empty string when
            /// the assignment has no transport item.
            /// </summary>
            public string TransportItemId { get; set; } = null!;

            public string TransportItemName { get; set; } = null!;

            public string DriverCustomerId { get; set; } = null!;

            public string DriverName { get; set; } = null!;

            /// <summary>
            /// An empty string for assignments without a route, which UniqueRoutes excludes.
            /// </summary>
            public string RouteId { get; set; } = null!;

            public string RouteName { get; set; } = null!;

            public string RouteStopId { get; set; } = null!;

            public string StopName { get; set; } = null!;

            /// <summary>
            /// 0 when the stored fee is NULL.
            /// </summary>
            public decimal MonthlyFee { get; set; }

            public DateTime EffectiveFrom { get; set; }

            /// <summary>
            /// Null marks an assignment with no end date; such rows are excluded whenever ToDate is
            /// set.
            /// </summary>
            public DateTime? EffectiveTo { get; set; }

            /// <summary>
            /// An empty string when the stored status is NULL, and such a row is counted as
            /// inactive in the summary.
            /// </summary>
            public string Status { get; set; } = null!;

            /// <summary>
            /// Trimmed remarks, or '-' when none are stored.
            /// </summary>
            public string Remarks { get; set; } = null!;
        }
    }
}
