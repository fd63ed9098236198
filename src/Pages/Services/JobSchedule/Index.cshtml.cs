/*
 * Lists one company's non-deleted job schedules for a Razor page, with optional text search and
 * paging. OnGetAsync first takes the company id from session and checks a permission. It then runs
 * a count query and a page query that share the same joins, WHERE fragment and search parameter,
 * so the total and the listed rows agree. The count must come first: it sets TotalPages, which
 * clamps PageNumber before the row offset is computed. Rows are mapped by column name onto
 * JobScheduleRow.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Services.JobSchedule
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;

        private readonly PermissionService _permissionService;

        public List<JobScheduleRow> JobSchedules { get; set; } = new();

        /// <summary>
        /// Bound from the query string on GET requests, so it can arrive as zero, negative or past
        /// the last page; OnGetAsync clamps it before use.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// Fixed at 10 rows; it drives both the TotalPages division and the FETCH NEXT size.
        /// </summary>
        public int PageSize { get; set; } = 10;

        public IndexModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        public int TotalCount { get; set; }

        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        public int TotalPages { get; set; }

        public async Task<IActionResult> OnGetAsync()
        {

            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            // Without a company in session the request stops here, before the permission check or
            // any database work.
            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }
            // The user needs the JOB_SCHEDULE_MANAGE permission even to view the list; otherwise
            // they are sent to the access-denied page.
            var hasPermission =
await _permissionService
    .HasPermission(
        HttpContext,
        "JOB_SCHEDULE_MANAGE"
    );

            if (!hasPermission)
            {

                return RedirectToPage("/AccessDenied");

            }

            using var con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

            await con.OpenAsync();

            // Trimmed so surrounding spaces don't end up inside the LIKE pattern; text that is
            // only whitespace counts as no search below.
            var search = Search?.Trim();

            // Scopes both queries to the session company and hides soft-deleted rows; with no
            // search text this is the whole filter.
            var whereClause = @"
                WHERE js.CompanyId = @CompanyId
                  AND js.IsDeleted = 0
            ";

            if (!string.IsNullOrWhiteSpace(search))
            {
                // Each listed column is matched against the same @Search pattern. Columns from
                // left joins are NULL when nothing matched, so those comparisons are never true
                // and only the other columns can match.
                whereClause += @"
                    AND
                    (
                        js.JobScheduleCode LIKE @Search

                        OR wo.WorkOrderCode LIKE @Search

                        OR c.CustomerCode LIKE @Search

                        OR c.CustomerName LIKE @Search

                        OR i.SKU LIKE @Search

                        OR i.ItemName LIKE @Search

                     OR t.Email LIKE @Search
OR t.FullName LIKE @Search

                        OR js.Priority LIKE @Search

                        OR js.Status LIKE @Search

                        OR js.Description LIKE @Search

                        OR js.CompletionNotes LIKE @Search
                    )
                ";
            }

            // The inner joins drop schedules whose work order or customer is missing or belongs to
            // another company, so such rows are neither counted nor listed. The technician join
            // only picks up active users with the TECHNICIAN role; otherwise the row stays and the
            // technician columns are NULL.
            var countSql = @"

                SELECT COUNT(1)

                FROM dbo.JobSchedules js

                INNER JOIN dbo.WorkOrders wo
                    ON js.WorkOrderId = wo.WorkOrderId
                    AND wo.CompanyId = js.CompanyId

                INNER JOIN dbo.Customers c
                    ON js.CustomerId = c.CustomerId
                    AND c.CompanyId = js.CompanyId

                LEFT JOIN dbo.Items i
                    ON js.ItemId = i.ItemId
                    AND i.CompanyId = js.CompanyId

           LEFT JOIN dbo.Users t
    ON js.TechnicianId = t.UserId
    AND t.CompanyId = js.CompanyId
    AND t.Role = 'TECHNICIAN'
    AND t.Status = 'ACTIVE'

                " + whereClause + @";

            ";

            // Search is wrapped as %text% for a contains match. It is null when there is no search
            // text, because the fragment that uses it is then absent.
            TotalCount =
                await con.ExecuteScalarAsync<int>(
                    countSql,
                    new
                    {
                        CompanyId = companyId.Value,
                        Search = string.IsNullOrWhiteSpace(search)
                            ? null
                            : $"%{search}%"
                    });

            // Rounds up so a partial page still counts, e.g. 23 rows / 10 = 2.3 gives 3 pages; 0
            // rows gives 0 pages.
            TotalPages =
                (int)Math.Ceiling(
                    TotalCount / (double)PageSize);

            if (PageNumber < 1)
                PageNumber = 1;

            // Clamps to the last page only when there are any pages. With 0 rows PageNumber stays
            // at 1, so the offset is 0 and the query returns an empty list.
            if (PageNumber > TotalPages &&
                TotalPages > 0)
                PageNumber = TotalPages;

            // Rows skipped before this page, e.g. page 3 gives (3 - 1) * 10 = 20, so rows 21–30
            // are shown.
            int offset =
                (PageNumber - 1) * PageSize;

            // Newest ids come first, and the ORDER BY also gives OFFSET/FETCH a stable row order
            // across pages. Creator and updater names come from left joins and are NULL when the
            // user id matches no user.
            var sql = @"

                SELECT

                    js.JobScheduleId,

                    js.CompanyId,

                    js.JobScheduleCode,

                    js.WorkOrderId,

                    wo.WorkOrderCode,

                    js.CustomerId,

                    c.CustomerCode,

                    c.CustomerName,

                    js.ItemId,

                    i.SKU,

                    i.ItemName,

                  js.TechnicianId,

t.FullName AS TechnicianName,

                    js.ScheduledStart,

                    js.ScheduledEnd,

                    js.ActualStart,

                    js.CompletedAt,

                    js.Priority,

                    js.Description,

                    js.CompletionNotes,

                    js.Status,

                    js.IsDeleted,

                    js.CreatedAt,

                    js.CreatedBy,

                    u1.FullName AS CreatedByName,

                    js.UpdatedAt,

                    js.UpdatedBy,

                    u2.FullName AS UpdatedByName

                FROM dbo.JobSchedules js

                INNER JOIN dbo.WorkOrders wo
                    ON js.WorkOrderId = wo.WorkOrderId
                    AND wo.CompanyId = js.CompanyId

                INNER JOIN dbo.Customers c
                    ON js.CustomerId = c.CustomerId
                    AND c.CompanyId = js.CompanyId

                LEFT JOIN dbo.Items i
                    ON js.ItemId = i.ItemId
                    AND i.CompanyId = js.CompanyId
LEFT JOIN dbo.Users t
    ON js.TechnicianId = t.UserId
    AND t.CompanyId = js.CompanyId
    AND t.Role = 'TECHNICIAN'
    AND t.Status = 'ACTIVE'

                LEFT JOIN dbo.Users u1
                    ON js.CreatedBy = u1.UserId

                LEFT JOIN dbo.Users u2
                    ON js.UpdatedBy = u2.UserId

                " + whereClause + @"

            ORDER BY
      js.JobScheduleId DESC

OFFSET @Offset ROWS
FETCH NEXT @PageSize ROWS ONLY;

            ";

            // Same parameters as the count query, plus the offset and page size for OFFSET/FETCH.
            var result =
                await con.QueryAsync<JobScheduleRow>(
                    sql,
                    new
                    {
                        CompanyId = companyId.Value,
                        Search = string.IsNullOrWhiteSpace(search)
                            ? null
                            : $"%{search}%",
                        Offset = offset,
                        PageSize = PageSize
                    });

            JobSchedules =
                result.ToList();

            return Page();

        }

        /// <summary>
        /// Dapper maps the result columns onto these properties by name, including the aliases
        /// TechnicianName, CreatedByName and UpdatedByName. The nullable members line up with
        /// left-joined or optional columns.
        /// </summary>
        public class JobScheduleRow
        {

            public int JobScheduleId { get; set; }

            public int CompanyId { get; set; }

            public string JobScheduleCode { get; set; } = "";

            public int WorkOrderId { get; set; }

            public string WorkOrderCode { get; set; } = "";

            public long CustomerId { get; set; }

            public string CustomerCode { get; set; } = "";

            public string CustomerName { get; set; } = "";

            public long? ItemId { get; set; }

            public string? SKU { get; set; }

            public string? ItemName { get; set; }

            public int? TechnicianId { get; set; }

            public string? TechnicianName { get; set; }

            public DateTime ScheduledStart { get; set; }

            public DateTime? ScheduledEnd { get; set; }

            public DateTime? ActualStart { get; set; }

            public DateTime? CompletedAt { get; set; }

            /// <summary>
            /// These initial values only stand when the object is built without a mapped value; a
            /// value read from the query replaces them.
            /// </summary>
            public string Priority { get; set; } = "MEDIUM";

            public string Description { get; set; } = "";

            public string Status { get; set; } = "SCHEDULED";

            public string? CompletionNotes { get; set; }

            public bool IsDeleted { get; set; }

            public DateTime CreatedAt { get; set; }

            public int? CreatedBy { get; set; }

            public string? CreatedByName { get; set; }

            public DateTime? UpdatedAt { get; set; }

            public int? UpdatedBy { get; set; }

            public string? UpdatedByName { get; set; }

        }
    }
}
