/*
 * Serves a paged, searchable list of the current company's service requests that are not marked
 * deleted. OnGet reads the company id from session and checks a view permission, redirecting if
 * either fails. It then counts matching rows to size the pages and clamps the requested page
 * number. Finally it fetches one page with the same filters and maps the rows onto
 * ServiceRequestListItem. The count query and the data query repeat the same joins and WHERE text,
 * so editing one without the other makes TotalPages disagree with the rows returned.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Services.ServiceRequests
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        public IndexModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Bound from the query string on GET as well as POST. It may arrive null, empty or padded,
        /// and OnGet reduces all blank input to null.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        /// <summary>
        /// Bound from the query string and defaults to 1. Zero, negative or too-large values are
        /// corrected in OnGet only after the count is known.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// Not bound, so callers cannot change it. The same value sizes TotalPages and the FETCH
        /// clause, which keeps them consistent.
        /// </summary>
        public int PageSize { get; set; } = 10;

        /// <summary>
        /// Never below 1, even when nothing matches, so page 1 is always a valid page.
        /// </summary>
        public int TotalPages { get; set; }
        public int TotalCount { get; set; }

        /// <summary>
        /// Starts empty and is replaced only once both queries succeed.
        /// </summary>
        public List<ServiceRequestListItem> ServiceRequests { get; set; }
            = new();

        public async Task<IActionResult> OnGet()
        {
            // The using declaration disposes the connection when the handler returns, including on
            // the redirect paths. Dapper opens the closed connection itself for each query.
            using var con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB")
                );

            // Every query filters on this session value, so one company never sees another
            // company's rows. No value means no signed-in company.
            var companyId =
                HttpContext.Session
                    .GetInt32("CompanyId");

            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            // ===============================
            // PERMISSION CHECK
            // ===============================
            var hasPermission =
                await _permissionService.HasPermission(
                    HttpContext,
                    "SERVICE_REQUESTS_VIEW"
                );

            // Runs only after the session check, so anonymous visitors go to login rather than to
            // access denied.
            if (!hasPermission)
            {
                return RedirectToPage(
                    "/AccessDenied"
                );
            }

            // ===============================
            // NORMALIZE SEARCH
            // ===============================
            Search =
                string.IsNullOrWhiteSpace(Search)
                    ? null
                    : Search.Trim();

            // ===============================
            // COUNT QUERY
            // ===============================
            const string countQuery = @"
                SELECT COUNT(*)
                FROM ServiceRequests sr

                LEFT JOIN Customers c
                    ON sr.CustomerId = c.CustomerId
                    AND c.CompanyId = @CompanyId

                LEFT JOIN Items i
                    ON sr.ItemId = i.ItemId
                    AND i.CompanyId = @CompanyId
LEFT JOIN Users t
    ON sr.TechnicianId = t.UserId
    AND t.CompanyId = @CompanyId
    AND t.Role = 'TECHNICIAN'

                WHERE sr.CompanyId = @CompanyId
                AND sr.IsDeleted = 0
                AND
                (
                    @Search IS NULL
                    OR @Search = ''

                    OR sr.ServiceRequestCode
                        LIKE '%' + @Search + '%'

                    OR c.CustomerName
                        LIKE '%' + @Search + '%'

                    OR c.CustomerCode
                        LIKE '%' + @Search + '%'

                    OR i.ItemName
                        LIKE '%' + @Search + '%'

                    OR i.SKU
                        LIKE '%' + @Search + '%'

                   OR t.FullName
    LIKE '%' + @Search + '%'

                    OR sr.Priority
                        LIKE '%' + @Search + '%'

                    OR sr.Status
                        LIKE '%' + @Search + '%'

                    OR sr.ProblemDescription
                        LIKE '%' + @Search + '%'
                )";

            // A term matches as a substring of any listed column. The company condition sits in
            // the ON clauses, so a customer, item or technician from another company gives NULL
            // columns instead of dropping the request. Such a request is still counted but cannot
            // match the search on those columns. A user whose Role is not TECHNICIAN is treated
            // the same way.
            TotalCount =
                await con.ExecuteScalarAsync<int>(
                    countQuery,
                    new
                    {
                        CompanyId = companyId.Value,
                        Search
                    }
                );

            // Example: 23 rows give 23 / 10 = 2.3, which rounds up to 3 pages. With 0 rows the
            // ceiling is 0 and Math.Max raises it to 1.
            TotalPages =
                Math.Max(
                    1,
                    (int)Math.Ceiling(
                        (double)TotalCount / PageSize
                    )
                );

            // Zero or negative becomes 1. A value above the range then drops to the last page, for
            // example 7 becomes 3 when there are 3 pages.
            PageNumber =
                Math.Max(1, PageNumber);

            if (PageNumber > TotalPages)
            {
                PageNumber = TotalPages;
            }

            // Example: page 3 gives an offset of 20, so the FETCH returns rows 21 to 30, or only
            // rows 21 to 23 when there are 23 in total.
            var offset =
                (PageNumber - 1) * PageSize;

            // ===============================
            // DATA QUERY
            // ===============================
            const string query = @"
                SELECT
                    sr.ServiceRequestId,
                    sr.ServiceRequestCode,

                    sr.CustomerId,
                    c.CustomerCode,
                    c.CustomerName,

                    sr.ItemId,
                    i.SKU,
                    i.ItemName,

                sr.TechnicianId,
t.UserId AS TechnicianUserId,
t.FullName AS TechnicianName,

                    sr.RequestDate,
                    sr.Priority,
                    sr.ProblemDescription,
                    sr.Status,

                    sr.CreatedAt,
                    sr.UpdatedAt,

                    u1.FullName AS CreatedByName,
                    u2.FullName AS UpdatedByName

                FROM ServiceRequests sr

                LEFT JOIN Customers c
                    ON sr.CustomerId = c.CustomerId
                    AND c.CompanyId = @CompanyId

                LEFT JOIN Items i
                    ON sr.ItemId = i.ItemId
                    AND i.CompanyId = @CompanyId

                LEFT JOIN Users t
    ON sr.TechnicianId = t.UserId
    AND t.CompanyId = @CompanyId
    AND t.Role = 'TECHNICIAN'

                LEFT JOIN Users u1
                    ON sr.CreatedBy = u1.UserId

                LEFT JOIN Users u2
                    ON sr.UpdatedBy = u2.UserId

                WHERE sr.CompanyId = @CompanyId
                AND sr.IsDeleted = 0
                AND
                (
                    @Search IS NULL
                    OR @Search = ''

                    OR sr.ServiceRequestCode
                        LIKE '%' + @Search + '%'

                    OR c.CustomerName
                        LIKE '%' + @Search + '%'

                    OR c.CustomerCode
                        LIKE '%' + @Search + '%'

                    OR i.ItemName
                        LIKE '%' + @Search + '%'

                    OR i.SKU
                        LIKE '%' + @Search + '%'

                 OR t.FullName
    LIKE '%' + @Search + '%'

                    OR sr.Priority
                        LIKE '%' + @Search + '%'

                    OR sr.Status
                        LIKE '%' + @Search + '%'

                    OR sr.ProblemDescription
                        LIKE '%' + @Search + '%'
                )

                ORDER BY sr.ServiceRequestId DESC

                OFFSET @Offset ROWS
                FETCH NEXT @PageSize ROWS ONLY";

            // The result is sorted by ServiceRequestId descending, so higher ids come first and
            // the page order is fixed. SQL Server requires an ORDER BY before OFFSET and FETCH.
            // Columns map to properties by name, and TechnicianUserId has no matching property.
            // The creator and updater joins carry no company condition.
            var data =
                await con.QueryAsync<ServiceRequestListItem>(
                    query,
                    new
                    {
                        CompanyId = companyId.Value,
                        Search,
                        Offset = offset,
                        PageSize
                    }
                );

            // Turns the query result into a list, so the page reads a fixed collection.
            ServiceRequests =
                data.ToList();

            return Page();
        }

        /// <summary>
        /// One row of the list query. The nullable properties cover columns that come from LEFT
        /// JOINs and can therefore be NULL.
        /// </summary>
        public class ServiceRequestListItem
        {
            public int ServiceRequestId { get; set; }

            public string ServiceRequestCode { get; set; } = "";

            public int CustomerId { get; set; }
            public string? CustomerCode { get; set; }
            public string? CustomerName { get; set; }

            /// <summary>
            /// Nullable, unlike CustomerId, so a request can exist without an item.
            /// </summary>
            public int? ItemId { get; set; }
            public string? SKU { get; set; }
            public string? ItemName { get; set; }

            public int? TechnicianId { get; set; }
            public string? TechnicianName { get; set; }

            public DateTime RequestDate { get; set; }

            public string Priority { get; set; } = "MEDIUM";

            public string? ProblemDescription { get; set; }

            public string Status { get; set; } = "NEW";

            public DateTime CreatedAt { get; set; }

            /// <summary>
            /// Null when the request has never been updated, and UpdatedByName then usually has no
            /// value either.
            /// </summary>
            public DateTime? UpdatedAt { get; set; }

            public string? CreatedByName { get; set; }

            public string? UpdatedByName { get; set; }
        }
    }
}
