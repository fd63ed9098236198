/*
 * Lists one company's work orders that are not deleted, a page at a time, with an optional
 * free-text filter. The GET handler reads the company from session and checks the view permission,
 * then runs two queries that share the same joins and search predicate. The first is a count that
 * sets the page totals and clamps the requested page. The second fetches only that page's rows,
 * which Dapper maps by column name onto WorkOrderListItem.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

using TalriVan.Services;

namespace TalriVan.Pages.Services.WorkOrders;

/// <summary>
/// Search and PageNumber bind from the query string on GET, so a request like
/// ?Search=pump&amp;PageNumber=2 fills them before OnGetAsync runs and the view can echo them back.
/// </summary>
public class IndexModel : PageModel
{
    private readonly PermissionService _permissionService;

    private readonly IConfiguration _config;

    public IndexModel(
        IConfiguration config,
        PermissionService permissionService)
    {
        _config = config;

        _permissionService = permissionService;
    }

    // ==========================================
    // MODELS
    // ==========================================
    public class WorkOrderListItem
    {
        public int WorkOrderId { get; set; }

        public int CompanyId { get; set; }

        public string WorkOrderCode { get; set; } = "";

        public int? ServiceRequestId { get; set; }
        /// <summary>
        /// Null when the work order has no request, or when the request row belongs to another
        /// company, because the join also matches on sr.CompanyId.
        /// </summary>
        public string? ServiceRequestCode { get; set; }

        public long CustomerId { get; set; }
        public string? CustomerCode { get; set; }
        /// <summary>
        /// CustomerCode and CustomerName come from a company-scoped left join, so a customer of
        /// another company leaves both null.
        /// </summary>
        public string? CustomerName { get; set; }

        public long? ItemId { get; set; }
        public string? SKU { get; set; }
        public string? ItemName { get; set; }

        public int? TechnicianId { get; set; }
        /// <summary>
        /// Null whenever the joined user is not an ACTIVE TECHNICIAN of the same company, even if
        /// TechnicianId holds a value.
        /// </summary>
        public string? TechnicianName { get; set; }

        public DateTime WorkOrderDate { get; set; }

        public string Priority { get; set; } = "MEDIUM";
        public string? Description { get; set; }

        public string Status { get; set; } = "OPEN";

        public bool IsDeleted { get; set; }

        public DateTime CreatedAt { get; set; }
        public int? CreatedBy { get; set; }

        public DateTime? UpdatedAt { get; set; }
        public int? UpdatedBy { get; set; }

        /// <summary>
        /// These names come from Users joined only on UserId, with no company or role condition,
        /// unlike the technician join.
        /// </summary>
        public string? CreatedByName { get; set; }
        public string? UpdatedByName { get; set; }
    }

    // ==========================================
    // DATA
    // ==========================================
    public List<WorkOrderListItem> WorkOrders { get; set; }
        = new();

    // ==========================================
    // FILTERS
    // ==========================================
    [BindProperty(SupportsGet = true)]
    public string? Search { get; set; }

    // ==========================================
    // PAGINATION
    // ==========================================
    [BindProperty(SupportsGet = true)]
    public int PageNumber { get; set; } = 1;

    /// <summary>
    /// PageSize is not bound from the request. It drives both the TotalPages division and FETCH
    /// NEXT, so changing it keeps the two consistent.
    /// </summary>
    public int PageSize { get; set; } = 10;

    /// <summary>
    /// Kept at a minimum of 1 so that an empty result still renders as page 1 of 1.
    /// </summary>
    public int TotalPages { get; set; }

    public int TotalCount { get; set; }

    // ==========================================
    // GET
    // ==========================================
    public async Task<IActionResult> OnGetAsync()
    {
        // A missing CompanyId in session is treated as not signed in. Every later query is scoped
        // by this value.
        var companyId =
            HttpContext.Session.GetInt32("CompanyId");

        if (companyId == null)
        {
            return RedirectToPage("/Login");
        }

        // PERMISSION
        var hasPermission =
            await _permissionService.HasPermission(
                HttpContext,
                "WORK_ORDERS_VIEW");

        // The permission check runs before any database work, so a denied user triggers no
        // queries.
        if (!hasPermission)
        {
            return RedirectToPage("/AccessDenied");
        }

        // Dapper opens this connection itself if it is closed. The using declaration disposes it
        // when the handler returns.
        using var con =
            new SqlConnection(
                _config.GetConnectionString("B2BDB"));

        // Whitespace-only input becomes null, which makes the SQL "@Search IS NULL" branch switch
        // the filter off. Other input is trimmed so that surrounding spaces do not become part of
        // the LIKE pattern.
        Search =
            string.IsNullOrWhiteSpace(Search)
                ? null
                : Search.Trim();

        // ==========================================
        // COUNT
        // ==========================================
        var countSql = @"
                SELECT COUNT(*)
                FROM WorkOrders wo

                LEFT JOIN ServiceRequests sr
                    ON wo.ServiceRequestId = sr.ServiceRequestId
                    AND sr.CompanyId = @CompanyId

                LEFT JOIN Customers c
                    ON wo.CustomerId = c.CustomerId
                    AND c.CompanyId = @CompanyId

                LEFT JOIN Items i
                    ON wo.ItemId = i.ItemId
                    AND i.CompanyId = @CompanyId

              LEFT JOIN Users t
    ON wo.TechnicianId = t.UserId
    AND t.CompanyId = @CompanyId
    AND t.Role = 'TECHNICIAN'
    AND t.Status = 'ACTIVE'

                WHERE wo.CompanyId = @CompanyId
                  AND wo.IsDeleted = 0

                  AND
                  (
                      @Search IS NULL
                      OR @Search = ''

                      OR wo.WorkOrderCode
                            LIKE '%' + @Search + '%'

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

OR t.Email
    LIKE '%' + @Search + '%'

                      OR wo.Priority
                            LIKE '%' + @Search + '%'

                      OR wo.Status
                            LIKE '%' + @Search + '%'

                      OR wo.Description
                            LIKE '%' + @Search + '%'
                  )";

        // Takes the same CompanyId and Search as the data query, whose FROM, JOIN and WHERE text
        // it repeats. If the two diverge, the page count stops matching the rows that are
        // returned.
        TotalCount =
            await con.ExecuteScalarAsync<int>(
                countSql,
                new
                {
                    CompanyId = companyId.Value,
                    Search
                });

        // For example, 23 rows give 23 / 10.0 = 2.3, which rounds up to 3 pages. Zero rows give 0,
        // and Math.Max lifts that to 1.
        TotalPages =
            Math.Max(
                1,
                (int)Math.Ceiling(
                    TotalCount /
                    (double)PageSize));

        // Out-of-range page numbers are clamped instead of rejected. For example, 0 or -4 becomes
        // 1, and 7 with 3 total pages becomes 3.
        PageNumber =
            Math.Max(1, PageNumber);

        if (PageNumber > TotalPages)
        {
            PageNumber = TotalPages;
        }

        // Page 3 at size 10 skips 20 rows and shows rows 21 to 30. Because PageNumber is clamped
        // to at least 1, skip is never negative.
        var skip =
            (PageNumber - 1) *
            PageSize;

        // ==========================================
        // DATA QUERY
        // ==========================================
        var sql = @"
                SELECT

                    wo.WorkOrderId,
                    wo.CompanyId,
                    wo.WorkOrderCode,

                    wo.ServiceRequestId,
                    sr.ServiceRequestCode,

                    wo.CustomerId,
                    c.CustomerCode,
                    c.CustomerName,

                    wo.ItemId,
                    i.SKU,
                    i.ItemName,

                  wo.TechnicianId,
t.FullName AS TechnicianName,

                    wo.WorkOrderDate,
                    wo.Priority,

                    wo.Description,

                    wo.Status,

                    wo.IsDeleted,

                    wo.CreatedAt,
                    wo.CreatedBy,

                    wo.UpdatedAt,
                    wo.UpdatedBy,

                    u1.FullName AS CreatedByName,
                    u2.FullName AS UpdatedByName

                FROM WorkOrders wo

                LEFT JOIN ServiceRequests sr
                    ON wo.ServiceRequestId = sr.ServiceRequestId
                    AND sr.CompanyId = @CompanyId

                LEFT JOIN Customers c
                    ON wo.CustomerId = c.CustomerId
                    AND c.CompanyId = @CompanyId

                LEFT JOIN Items i
                    ON wo.ItemId = i.ItemId
                    AND i.CompanyId = @CompanyId

             LEFT JOIN Users t
    ON wo.TechnicianId = t.UserId
    AND t.CompanyId = @CompanyId
    AND t.Role = 'TECHNICIAN'
    AND t.Status = 'ACTIVE'

                LEFT JOIN Users u1
                    ON wo.CreatedBy = u1.UserId

                LEFT JOIN Users u2
                    ON wo.UpdatedBy = u2.UserId

                WHERE wo.CompanyId = @CompanyId
                  AND wo.IsDeleted = 0

                  AND
                  (
                      @Search IS NULL
                      OR @Search = ''

                      OR wo.WorkOrderCode
                            LIKE '%' + @Search + '%'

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

OR t.Email
    LIKE '%' + @Search + '%'

                      OR wo.Priority
                            LIKE '%' + @Search + '%'

                      OR wo.Status
                            LIKE '%' + @Search + '%'

                      OR wo.Description
                            LIKE '%' + @Search + '%'
                  )

                ORDER BY wo.WorkOrderId DESC

                OFFSET @Offset ROWS

                FETCH NEXT @PageSize ROWS ONLY";

        // Rows are ordered by WorkOrderId descending, so the newest ids come first. OFFSET/FETCH
        // in SQL Server requires that ORDER BY. The aliases TechnicianName, CreatedByName and
        // UpdatedByName match the model's property names so Dapper can map them.
        var items =
            await con.QueryAsync<WorkOrderListItem>(
                sql,
                new
                {
                    CompanyId = companyId.Value,
                    Search,
                    Offset = skip,
                    PageSize
                });

        // The result is materialized into a list here, so the view iterates loaded data rather
        // than a query that could run again.
        WorkOrders =
            items.ToList();

        // The page renders with WorkOrders, TotalCount, TotalPages and the clamped PageNumber
        // already set for the view's pager.
        return Page();
    }
}
