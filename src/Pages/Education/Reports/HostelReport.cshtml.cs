/*
 * Builds a filtered hostel-assignment report for the company stored in the session. The report
 * also fills the student, building, floor and room dropdowns. On GET, the bound query-string
 * filters go to one parameterised SQL query through Dapper. The summary totals are then computed
 * in memory from the returned rows, so the totals always match exactly what the table shows.
 */
using Dapper;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;

using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Education.Reports
{
    /// <summary>
    /// Razor page model whose bound filter properties are read by LoadReport after OnGetAsync has
    /// confirmed a company in the session.
    /// </summary>
    public class HostelReportModel : PageModel
    {
        /// <summary>
        /// Used only to read the "B2BDB" connection string, which opens a new SqlConnection per
        /// loader method.
        /// </summary>
        private readonly IConfiguration _configuration;

        public List<SelectListItem> Students { get; set; } =
            new List<SelectListItem>();

        public List<SelectListItem> Buildings { get; set; } =
            new List<SelectListItem>();

        public List<SelectListItem> Floors { get; set; } =
            new List<SelectListItem>();

        public List<SelectListItem> Rooms { get; set; } =
            new List<SelectListItem>();

        public List<HostelReportRow> ReportRows { get; set; } =
            new List<HostelReportRow>();

        public HostelReportModel(
            IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Every filter binds from the query string on GET; a null value makes its matching SQL
        /// predicate pass every row.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long? StudentId { get; set; }

        /// <summary>
        /// Despite its name, this is compared with HostelAssignments.BuildingCategoryId, which
        /// holds a CategoryId from the Buildings dropdown.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long? BuildingCustomerId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? FloorCustomerId { get; set; }

        /// <summary>
        /// Assignments store the room as text, so this id only matches through the Items row whose
        /// ItemName equals RoomNo for the same company.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long? RoomItemId { get; set; }

        /// <summary>
        /// Both null and an empty string disable the status filter, so an empty "all" option needs
        /// no special handling.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Status { get; set; }

        /// <summary>
        /// Both date bounds test only the date part of EffectiveFrom, so ToDate includes
        /// assignments starting at any time on that day.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public DateTime? FromDate { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime? ToDate { get; set; }

        /// <summary>
        /// Matched as a substring against admission number, first, last and full name, building,
        /// floor, room, bed and remarks.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        // SUMMARY

        public int TotalAssignments { get; set; }

        /// <summary>
        /// Counts rows whose Status equals "ACTIVE" ignoring case, so "active" and "Active" also
        /// count.
        /// </summary>
        public int ActiveAssignments { get; set; }

        /// <summary>
        /// Holds every row that is not ACTIVE, including blank or unrecognised statuses.
        /// </summary>
        public int InactiveAssignments { get; set; }

        /// <summary>
        /// Students with several assignments in the result are counted once.
        /// </summary>
        public int UniqueStudents { get; set; }

        public decimal TotalMonthlyFee { get; set; }

        public decimal ActiveMonthlyFee { get; set; }

        /// <summary>
        /// Without a session CompanyId, the user is sent to login before any query runs. Otherwise
        /// the dropdowns and the report load, each on its own connection.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            await LoadDropdowns(companyId.Value);

            await LoadReport(companyId.Value);

            return Page();
        }

        /// <summary>
        /// Each list maps the casted id to Value and a display string to Text, so Dapper can fill
        /// SelectListItem directly.
        /// </summary>
        private async Task LoadDropdowns(long companyId)
        {
            using SqlConnection con =
                new SqlConnection(
                    _configuration.GetConnectionString("B2BDB"));

            // STUDENTS

            var students =
                await con.QueryAsync<SelectListItem>(
                @"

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
                new
                {
                    CompanyId = companyId
                });

            Students = students.ToList();

            // BUILDINGS

            var buildings =
                await con.QueryAsync<SelectListItem>(
                @"

SELECT
    CAST(CategoryId AS varchar(20)) AS Value,
    CategoryName AS Text

FROM Categories

WHERE CompanyId = @CompanyId
AND UPPER(LTRIM(RTRIM(CategoryName))) LIKE 'BUILDING%'

ORDER BY CategoryName

",
                new
                {
                    CompanyId = companyId
                });

            // Buildings are the categories whose trimmed name starts with BUILDING, compared in
            // upper case.
            Buildings = buildings.ToList();

            // FLOORS

            var floors =
                await con.QueryAsync<SelectListItem>(
                @"

SELECT
    CAST(ItemId AS varchar(20)) AS Value,
    ItemName AS Text

FROM Items

WHERE CompanyId = @CompanyId
AND CategoryId IN (SELECT CategoryId FROM Categories WHERE UPPER(LTRIM(RTRIM(CategoryName))) LIKE 'BUILDING%')

ORDER BY ItemName

",
                new
                {
                    CompanyId = companyId
                });

            // Floors are the items in those same BUILDING categories, so their Value is an ItemId,
            // matching FloorItemId in the report filter.
            Floors = floors.ToList();

            // ROOMS

            var rooms =
                await con.QueryAsync<SelectListItem>(
                @"

SELECT
    CAST(ItemId AS varchar(20)) AS Value,
    ItemName AS Text

FROM Items

WHERE CompanyId = @CompanyId

AND CategoryId IN
(
    SELECT CategoryId
    FROM Categories
    WHERE CategoryName = 'HOSTEL'
)

ORDER BY ItemName

",
                new
                {
                    CompanyId = companyId
                });

            // Rooms come only from the category named exactly HOSTEL, and their ItemId is what
            // RoomItemId is matched against.
            Rooms = rooms.ToList();
        }

        private async Task LoadReport(long companyId)
        {
            using SqlConnection con =
                new SqlConnection(
                    _configuration.GetConnectionString("B2BDB"));

            // The building, floor and room joins are LEFT joins, so assignments missing any of
            // them still appear unless a filter needs that join.
            var sql =
                @"

SELECT

    h.StudentHostelId,

    h.StudentId,

    a.AdmissionNo,

    a.FirstName +
        ISNULL(' ' + a.LastName, '') AS StudentName,

    b.CategoryName AS BuildingName,

    f.ItemName AS FloorName,

    h.RoomNo AS RoomName,

    h.BedNo,

    h.MonthlyFee,

    h.EffectiveFrom,

    h.EffectiveTo,

    h.Status,

    h.Remarks

FROM HostelAssignments h

INNER JOIN Students s
    ON h.StudentId = s.StudentId

INNER JOIN Admissions a
    ON s.AdmissionId = a.AdmissionId

LEFT JOIN Categories b
    ON h.BuildingCategoryId = b.CategoryId

LEFT JOIN Items f
    ON h.FloorItemId = f.ItemId

LEFT JOIN Items i
    ON h.RoomNo = i.ItemName AND i.CompanyId = h.CompanyId

WHERE h.CompanyId = @CompanyId

AND (@StudentId IS NULL
     OR h.StudentId = @StudentId)

AND (@BuildingCustomerId IS NULL
     OR h.BuildingCategoryId = @BuildingCustomerId)

AND (@FloorCustomerId IS NULL
     OR h.FloorItemId = @FloorCustomerId)

AND (@RoomItemId IS NULL
     OR i.ItemId = @RoomItemId)

AND (@Status IS NULL
     OR @Status = ''
     OR h.Status = @Status)

AND (@FromDate IS NULL
     OR CAST(h.EffectiveFrom AS date) >= @FromDate)

AND (@ToDate IS NULL
     OR CAST(h.EffectiveFrom AS date) <= @ToDate)

AND
(
    @Search IS NULL
    OR @Search = ''

    OR a.AdmissionNo LIKE '%' + @Search + '%'

    OR a.FirstName LIKE '%' + @Search + '%'

    OR a.LastName LIKE '%' + @Search + '%'

    OR (a.FirstName + ' ' +
        ISNULL(a.LastName, '')) LIKE '%' + @Search + '%'

    OR b.CategoryName LIKE '%' + @Search + '%'

    OR f.ItemName LIKE '%' + @Search + '%'

    OR i.ItemName LIKE '%' + @Search + '%'

    OR h.BedNo LIKE '%' + @Search + '%'

    OR h.Remarks LIKE '%' + @Search + '%'
)

ORDER BY
    a.FirstName,
    a.LastName,
    h.EffectiveFrom DESC;

";

            // Each filter is passed as a parameter, including nulls, so the SQL decides which
            // predicates apply.
            var rows =
                await con.QueryAsync<HostelReportRow>(
                    sql,
                    new
                    {
                        CompanyId = companyId,

                        StudentId = StudentId,

                        BuildingCustomerId = BuildingCustomerId,

                        FloorCustomerId = FloorCustomerId,

                        RoomItemId = RoomItemId,

                        Status = Status,

                        FromDate = FromDate,

                        ToDate = ToDate,

                        Search = Search
                    });

            ReportRows = rows.ToList();

            // SUMMARY

            TotalAssignments =
                ReportRows.Count;

            ActiveAssignments =
                ReportRows.Count(x =>
                    string.Equals(x.Status, "ACTIVE", StringComparison.OrdinalIgnoreCase));

            // Example: 5 rows, of which 3 are "ACTIVE", 1 is "active" and 1 is "LEFT", give
            // ActiveAssignments 4 and InactiveAssignments 1.
            InactiveAssignments =
                TotalAssignments -
                ActiveAssignments;

            UniqueStudents =
                ReportRows
                    .Select(x => x.StudentId)
                    .Distinct()
                    .Count();

            // Example: fees of 1000 and 1500 on active rows plus 800 on an inactive row give
            // TotalMonthlyFee 3300 and ActiveMonthlyFee 2500.
            TotalMonthlyFee =
                ReportRows
                    .Sum(x => x.MonthlyFee);

            // Uses the same case-insensitive ACTIVE test as ActiveAssignments, so the fee and
            // count summaries agree.
            ActiveMonthlyFee =
                ReportRows
                    .Where(x => string.Equals(x.Status, "ACTIVE", StringComparison.OrdinalIgnoreCase))
                    .Sum(x => x.MonthlyFee);
        }

        /// <summary>
        /// Property names match the SELECT aliases, such as StudentName, BuildingName, FloorName
        /// and RoomName, which is how Dapper maps each column.
        /// </summary>
        public class HostelReportRow
        {
            public long StudentHostelId { get; set; }

            public long StudentId { get; set; }

            public string? AdmissionNo { get; set; }

            public string StudentName { get; set; } = "";

            public string BuildingName { get; set; } = "";

            public string FloorName { get; set; } = "";

            public string RoomName { get; set; } = "";

            public string BedNo { get; set; } = "";

            public decimal MonthlyFee { get; set; }

            public DateTime EffectiveFrom { get; set; }

            public DateTime? EffectiveTo { get; set; }

            public string Status { get; set; } = "";

            public string? Remarks { get; set; }
        }
    }
}
