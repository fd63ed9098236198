/*
 * Shows, for one project site and one item, the posted stock issues sent to that site, newest
 * first. OnGetAsync runs its checks in a fixed order: company claim, INVENTORY_VIEW permission,
 * query values, connection string. It then loads the site header with Dapper, the item header
 * through the EF context, and the history rows with Dapper on the same SqlConnection. Every lookup
 * is filtered by the caller's company. Any failed check returns a redirect or error status before
 * the later queries run.
 */
using TalriVan.Data;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;
using Dapper;

namespace TalriVan.Pages.Inventory.SiteInventory
{
    public class HistoryModel : PageModel
    {
        private readonly ApplicationDbContext _db;
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        public HistoryModel(
            ApplicationDbContext db,
            IConfiguration config,
            PermissionService permissionService)
        {
            _db = db;
            _config = config;
            _permissionService = permissionService;
        }

        // ==========================================
        // QUERY
        // ==========================================

        [BindProperty(SupportsGet = true)]
        public long ProjectSiteId { get; set; }

        /// <summary>
        /// Bound from the query string on GET; a missing or unparsable value leaves it at 0, which
        /// the range check in OnGetAsync rejects.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long ItemId { get; set; }


        // ==========================================
        // VIEW DATA
        // ==========================================

        public string SiteCode { get; set; } = "";
        public string SiteName { get; set; } = "";

        public string ItemCode { get; set; } = "";
        public string ItemName { get; set; } = "";


        /// <summary>
        /// Starts as an empty list, so the view can loop over it even when the page returns early.
        /// </summary>
        public List<SiteHistoryRow> History { get; set; }
            = new();


        // ==========================================
        // COMPANY
        // ==========================================

        private long CompanyId =>
            long.TryParse(
                User.FindFirst("CompanyId")?.Value,
                out var companyId)
            ? companyId
            : 0;


        // ==========================================
        // GET
        // ==========================================

        public async Task<IActionResult> OnGetAsync()
        {
            // CompanyId is 0 when the claim is absent or not numeric, so such users are sent to
            // login before any permission or database work.
            if (CompanyId <= 0)
                return RedirectToPage("/Login");

            bool allowed = await _permissionService.HasPermission(
            HttpContext,
            "INVENTORY_VIEW"
            );

            if (!allowed)
            {
                return RedirectToPage("/AccessDenied");
            }

            // Both ids must be positive; for example ProjectSiteId=5 with no ItemId binds ItemId
            // to 0 and gives 400.
            if (ProjectSiteId <= 0 || ItemId <= 0)
                return BadRequest(
                    "Invalid Project Site or Item.");

            var connectionString =
                _config.GetConnectionString("B2BDB");

            if (string.IsNullOrWhiteSpace(connectionString))
                return StatusCode(
                    500,
                    "Database connection string not found.");

            // Disposed when the method returns, on every early-return path too; Dapper opens the
            // closed connection for each query and closes it again.
            await using var connection =
                new SqlConnection(connectionString);


            // ==========================================
            // GET SITE INFO
            // ==========================================

            var site =
                await connection.QueryFirstOrDefaultAsync<SiteInfo>(
                    @"
SELECT
    ProjectSiteId,
    SiteCode,
    SiteName
FROM ProjectSites
WHERE
    ProjectSiteId = @ProjectSiteId
    AND CompanyId = @CompanyId
    AND IsActive = 1
    AND IsDeleted = 0;
",
                    new
                    {
                        ProjectSiteId,
                        CompanyId
                    });

            // A site that belongs to another company, or is inactive or deleted, gives the same
            // 404 as one that does not exist.
            if (site == null)
                return NotFound(
                    "Project site not found.");

            // Null columns become empty strings so the view never shows null.
            SiteCode = site.SiteCode ?? "";
            SiteName = site.SiteName ?? "";


            // ==========================================
            // GET ITEM INFO
            // ==========================================

            var item =
                await _db.Items
                    .AsNoTracking()
                    .Where(x =>
                        x.ItemId == ItemId &&
                        x.CompanyId == CompanyId &&
                        x.IsActive &&
                        !x.IsDeleted)
                    .Select(x => new
                    {
                        ItemCode = x.SKU ?? "",
                        x.ItemName
                    })
                    .FirstOrDefaultAsync();

            // The item must match the same company and be active and not deleted, mirroring the
            // site check.
            if (item == null)
                return NotFound(
                    "Item not found.");

            // The item code shown is the SKU, or empty when the SKU is null.
            ItemCode = item.ItemCode;
            ItemName = item.ItemName;


            // ==========================================
            // GET SITE HISTORY
            // ==========================================

            var data =
                await connection.QueryAsync<SiteHistoryRow>(
                    @"
SELECT

    h.IssueDate AS Date,

    'Stock Issue' AS TransactionType,

    h.IssueNumber AS ReferenceNo,

    ISNULL(w.WarehouseName, '') AS WarehouseName,

    l.Quantity AS QtyIn,

    CAST(0 AS decimal(18,3)) AS QtyOut,

    ISNULL(u.FullName, '') AS UserName,

    ISNULL(
        NULLIF(l.Remarks, ''),
        NULLIF(h.Remarks, '')
    ) AS Remarks

FROM StockIssueHeaders h

INNER JOIN StockIssueLines l
    ON h.StockIssueId = l.StockIssueId

LEFT JOIN Warehouses w
    ON h.WarehouseId = w.WarehouseId

INNER JOIN Items i
    ON l.ItemId = i.ItemId

LEFT JOIN Users u
    ON h.CreatedBy = u.UserId

WHERE

    h.CompanyId = @CompanyId

    AND h.Status = 'POSTED'

    AND l.ItemId = @ItemId

    AND h.IssuedToType = 'Project Site'

    AND h.IssuedToId = @ProjectSiteId

    AND i.CompanyId = @CompanyId

ORDER BY

    h.IssueDate DESC,
    h.StockIssueId DESC;
",
                    new
                    {
                        CompanyId,
                        ProjectSiteId,
                        ItemId
                    });

            // Each row is one line of a posted issue of this item to this site. Its quantity
            // counts as QtyIn at the site and QtyOut is a fixed 0. Remarks take the line's text
            // and fall back to the header's when the line's is empty, e.g. line '' and header
            // 'urgent' gives 'urgent'. Rows are ordered by date, then by issue id, both
            // descending.
            History = data.ToList();
            return Page();
        }

        // ==========================================
        // MODELS
        // ==========================================

        public class SiteInfo
        {
            /// <summary>
            /// Holds the site row read by Dapper, which maps columns to these properties by name.
            /// </summary>
            public long ProjectSiteId { get; set; }

            public string SiteCode { get; set; } = "";

            public string SiteName { get; set; } = "";
        }

        /// <summary>
        /// Properties match the column aliases in the history query, which is how Dapper fills
        /// them.
        /// </summary>
        public class SiteHistoryRow
        {
            public DateTime Date { get; set; }

            public string TransactionType { get; set; } = "";

            public string ReferenceNo { get; set; } = "";

            public string WarehouseName { get; set; } = "";

            /// <summary>
            /// Quantity issued to the site on that line, so stock entering the site.
            /// </summary>
            public decimal QtyIn { get; set; }

            /// <summary>
            /// The query lists only stock issues, so this is always 0.
            /// </summary>
            public decimal QtyOut { get; set; }

            public string UserName { get; set; } = "";

            public string Remarks { get; set; } = "";
        }
    }
}
