/*
 * Lists a company's non-deleted material requests with text search and paging, and soft-deletes a
 * request together with its items. OnGetAsync resolves the company id, normalizes PageSize and
 * PageNumber, then calls LoadMaterialRequests. That method runs a count query and a paged query
 * with the same filter, filling TotalRecords and MaterialRequests, which the computed paging
 * properties read. OnPostDeleteAsync checks that the request exists and that its status allows
 * deletion, flags it and its items as deleted, and redirects back with the paging and search
 * values kept. Errors are caught and turned into model errors or TempData messages instead of
 * being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
namespace TalriVan.Pages.Construction.MaterialRequests

{
    /// <summary>
    /// Only signed-in users reach the handlers; the company check inside each handler is a separate
    /// gate.
    /// </summary>
    [Authorize]
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Stays empty until LoadMaterialRequests runs, so the error path renders a page with no
        /// rows.
        /// </summary>
        public List<MaterialRequestVM> MaterialRequests { get; set; } = new();

        /// <summary>
        /// Bound from the query string on GET; OnGetAsync raises values below 1 to 1 and lowers
        /// values past the last page.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// OnGetAsync replaces any value other than 10, 25, 50 or 100 before it reaches the query.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int PageSize { get; set; } = 10;

        public IndexModel(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        public int TotalRecords { get; set; }

        /// <summary>
        /// Example: 23 records at size 10 gives ceil(2.3) = 3. Zero records gives 1, so the clamp
        /// in OnGetAsync never sets PageNumber to 0.
        /// </summary>
        public int TotalPages =>
            TotalRecords != 0
                ? (int)Math.Ceiling((double)TotalRecords / PageSize)
                : 1;

        /// <summary>
        /// Example: page 3 at size 10 starts at record 21; with no records it shows 0.
        /// </summary>
        public int StartRecord =>
            TotalRecords != 0
                ? (PageNumber - 1) * PageSize + 1
                : 0;

        /// <summary>
        /// Example: page 3 at size 10 with 23 records gives min(30, 23) = 23; with no records it
        /// gives 0.
        /// </summary>
        public int EndRecord =>
            Math.Min(PageNumber * PageSize, TotalRecords);

        /// <summary>
        /// Returns an unopened connection; each caller opens it and disposes it with a using
        /// declaration.
        /// </summary>
        private SqlConnection GetConnection()
        {
            var connectionString = _configuration.GetConnectionString("B2BDB");

            if (string.IsNullOrWhiteSpace(connectionString))
                throw new InvalidOperationException("B2BDB connection string is not configured.");

            return new SqlConnection(connectionString);
        }

        public async Task<IActionResult> OnGetAsync()
        {
            try
            {
                var companyId = GetCompanyId();

                // A result of 0 means neither a claim nor the session held a parsable id.
                if (companyId <= 0)
                {
                    return Unauthorized();
                }

                // Whitelisting caps the rows fetched per request; for example, 7 or 1000 becomes
                // 10.
                PageSize = PageSize switch
                {
                    10 => 10,
                    25 => 25,
                    50 => 50,
                    100 => 100,
                    _ => 10
                };

                if (PageNumber < 1)
                {
                    PageNumber = 1;
                }

                // TotalRecords is only known after this first load, so the upper bound on
                // PageNumber can only be checked afterwards.
                await LoadMaterialRequests(companyId);

                // Example: 23 records with PageNumber 5 gives TotalPages 3, so the page is
                // reloaded at 3. This costs a second round of both queries.
                if (PageNumber > TotalPages)
                {
                    PageNumber = TotalPages;
                    await LoadMaterialRequests(companyId);
                }

                return Page();
            }
            catch (Exception ex)
            {
                // The exception text appears in the page's validation summary, and the page
                // renders with whatever was loaded before the failure.
                ModelState.AddModelError(
                    string.Empty,
                    $"Unable to load material requests: {ex.Message}");

                return Page();
            }
        }

        private async Task LoadMaterialRequests(long companyId)
        {
            using var con = GetConnection();
            await con.OpenAsync();

            // A null or blank search becomes '', which the SQL's @Search = '' branch treats as no
            // filter.
            var searchValue = Search?.Trim() ?? string.Empty;

            // Must keep the same joins and WHERE as the page query below, or the pager's totals
            // will disagree with the rows shown. The joins also match on CompanyId, so project or
            // site text from another company cannot satisfy the search.
            var totalRecords = await con.ExecuteScalarAsync<int>(
                @"
SELECT COUNT(1)
FROM dbo.MaterialRequests mr
LEFT JOIN dbo.Projects p
    ON p.ProjectId = mr.ProjectId
    AND p.CompanyId = mr.CompanyId
LEFT JOIN dbo.ProjectSites ps
    ON ps.ProjectSiteId = mr.ProjectSiteId
    AND ps.CompanyId = mr.CompanyId
WHERE
    mr.CompanyId = @CompanyId
    AND ISNULL(mr.IsDeleted, 0) = 0
    AND
    (
        @Search = ''
        OR mr.RequestNo LIKE '%' + @Search + '%'
        OR ISNULL(p.ProjectCode, '') LIKE '%' + @Search + '%'
        OR ISNULL(p.ProjectName, '') LIKE '%' + @Search + '%'
        OR ISNULL(ps.SiteCode, '') LIKE '%' + @Search + '%'
        OR ISNULL(ps.SiteName, '') LIKE '%' + @Search + '%'
        OR ISNULL(mr.Status, '') LIKE '%' + @Search + '%'
        OR ISNULL(mr.Priority, '') LIKE '%' + @Search + '%'
    );",
                new
                {
                    CompanyId = companyId,
                    Search = searchValue
                });

            TotalRecords = totalRecords;

            // Example: page 3 at size 10 skips 20 rows.
            var offset = (PageNumber - 1) * PageSize;

            // Sorting by MaterialRequestId after RequestDate gives a fixed order when dates tie,
            // so rows do not shift between pages. Column aliases match MaterialRequestVM property
            // names for Dapper's mapping. Null Priority and Status display as NORMAL and DRAFT,
            // but the search matches them as ''.
            var data = await con.QueryAsync<MaterialRequestVM>(
                @"
SELECT
    mr.MaterialRequestId,
    mr.RequestNo,

    mr.ProjectId,
    ISNULL(p.ProjectCode, '') AS ProjectCode,
    ISNULL(p.ProjectName, '') AS ProjectName,

    mr.ProjectSiteId,
    ISNULL(ps.SiteCode, '') AS SiteCode,
    ISNULL(ps.SiteName, '') AS SiteName,

    mr.RequestDate,
    mr.RequiredDate,

    ISNULL(mr.Priority, 'NORMAL') AS Priority,
    ISNULL(mr.Status, 'DRAFT') AS Status,

    mr.RequestedBy,
    mr.ApprovedBy,
    mr.ApprovedAt,

    mr.Remarks,

    mr.CreatedAt,
    mr.UpdatedAt

FROM dbo.MaterialRequests mr

LEFT JOIN dbo.Projects p
    ON p.ProjectId = mr.ProjectId
    AND p.CompanyId = mr.CompanyId

LEFT JOIN dbo.ProjectSites ps
    ON ps.ProjectSiteId = mr.ProjectSiteId
    AND ps.CompanyId = mr.CompanyId

WHERE
    mr.CompanyId = @CompanyId
    AND ISNULL(mr.IsDeleted, 0) = 0
    AND
    (
        @Search = ''
        OR mr.RequestNo LIKE '%' + @Search + '%'
        OR ISNULL(p.ProjectCode, '') LIKE '%' + @Search + '%'
        OR ISNULL(p.ProjectName, '') LIKE '%' + @Search + '%'
        OR ISNULL(ps.SiteCode, '') LIKE '%' + @Search + '%'
        OR ISNULL(ps.SiteName, '') LIKE '%' + @Search + '%'
        OR ISNULL(mr.Status, '') LIKE '%' + @Search + '%'
        OR ISNULL(mr.Priority, '') LIKE '%' + @Search + '%'
    )

ORDER BY
    mr.RequestDate DESC,
    mr.MaterialRequestId DESC

OFFSET @Offset ROWS
FETCH NEXT @PageSize ROWS ONLY;",
                new
                {
                    CompanyId = companyId,
                    Search = searchValue,
                    Offset = offset,
                    PageSize
                });

            MaterialRequests = data.ToList();
        }

        /// <summary>
        /// Parameter names match the page's properties, so the redirects carry the list state
        /// posted from the form back into the GET.
        /// </summary>
        public async Task<IActionResult> OnPostDeleteAsync(long MaterialRequestId, int PageNumber = 1, int PageSize = 10, string? Search = null)
        {
            try
            {
                var companyId = GetCompanyId();

                if (companyId <= 0)
                {
                    return Unauthorized();
                }

                using var con = GetConnection();
                await con.OpenAsync();

                // Scoped to the caller's company and to rows not yet deleted, so an id from
                // another company reads as not found.
                var exists = await con.ExecuteScalarAsync<int>(
                    @"
SELECT COUNT(1)
FROM dbo.MaterialRequests
WHERE
    MaterialRequestId = @MaterialRequestId
    AND CompanyId = @CompanyId
    AND ISNULL(IsDeleted, 0) = 0;",
                    new
                    {
                        MaterialRequestId,
                        CompanyId = companyId
                    });

                if (exists == 0)
                {
                    TempData["ErrorMessage"] =
                        "Material request was not found.";

                    return RedirectToPage(new
                    {
                        PageNumber,
                        PageSize,
                        Search
                    });
                }

                // A null Status reads as DRAFT, so only an explicitly stored blocking status stops
                // deletion.
                var currentStatus = await con.ExecuteScalarAsync<string?>(
                    @"
SELECT ISNULL(Status, 'DRAFT')
FROM dbo.MaterialRequests
WHERE
    MaterialRequestId = @MaterialRequestId
    AND CompanyId = @CompanyId
    AND ISNULL(IsDeleted, 0) = 0;",
                    new
                    {
                        MaterialRequestId,
                        CompanyId = companyId
                    });

                if (!string.IsNullOrWhiteSpace(currentStatus))
                {
                    // Normalized before comparing; for example, " ordered " becomes "ORDERED", and
                    // the message then says "already ordered".
                    var status = currentStatus.Trim().ToUpperInvariant();

                    if (status == "ORDERED" || status == "PO_CREATED" || status == "COMPLETED")
                    {
                        TempData["ErrorMessage"] =
                            $"This material request cannot be deleted because it is already {status.ToLowerInvariant()}.";

                        return RedirectToPage(new
                        {
                            PageNumber,
                            PageSize,
                            Search
                        });
                    }
                }

                // A soft delete: the row stays but is flagged, which hides it from the list
                // queries and from the checks above.
                await con.ExecuteAsync(
                    @"
UPDATE dbo.MaterialRequests
SET
    IsDeleted = 1,
    UpdatedAt = SYSUTCDATETIME()
WHERE
    MaterialRequestId = @MaterialRequestId
    AND CompanyId = @CompanyId;",
                    new
                    {
                        MaterialRequestId,
                        CompanyId = companyId
                    });

                // Filters only by request id; the company check on the parent row above is what
                // scopes this update.
                await con.ExecuteAsync(
                    @"
UPDATE dbo.MaterialRequestItems
SET
    IsDeleted = 1,
    UpdatedAt = SYSUTCDATETIME()
WHERE
    MaterialRequestId = @MaterialRequestId;",
                    new
                    {
                        MaterialRequestId
                    });

                TempData["SuccessMessage"] =
                    "Material request deleted successfully.";

                return RedirectToPage(new
                {
                    PageNumber,
                    PageSize,
                    Search
                });
            }
            catch (Exception ex)
            {
                // Reports the failure after the redirect; an exception thrown between the two
                // updates leaves the header flagged but not its items.
                TempData["ErrorMessage"] =
                    $"Unable to delete material request: {ex.Message}";

                return RedirectToPage(new
                {
                    PageNumber,
                    PageSize,
                    Search
                });
            }
        }

        /// <summary>
        /// Claims are tried in the order CompanyId, company_id, CompanyID, and the first one
        /// present wins. Because ?? skips only nulls, a present but non-numeric claim is never
        /// replaced by a later claim and goes straight to the session fallback. Returns 0 when
        /// nothing parses.
        /// </summary>
        private long GetCompanyId()
        {
            var claimValue =
                User.FindFirst("CompanyId")?.Value
                ?? User.FindFirst("company_id")?.Value
                ?? User.FindFirst("CompanyID")?.Value;

            if (long.TryParse(claimValue, out var id))
                return id;

            var sessionValue = HttpContext.Session.GetString("CompanyId");

            if (long.TryParse(sessionValue, out id))
                return id;

            return 0;
        }

        /// <summary>
        /// Row shape for the list; project and site fields are nullable because they come from left
        /// joins.
        /// </summary>
        public class MaterialRequestVM
        {
            public long MaterialRequestId { get; set; }
            /// <summary>
            /// Assumed non-null as read from the column; no default is set.
            /// </summary>
            public string RequestNo { get; set; } = null!;

            public long? ProjectId { get; set; }
            public string? ProjectCode { get; set; }
            public string? ProjectName { get; set; }

            public long? ProjectSiteId { get; set; }
            public string? SiteCode { get; set; }
            public string? SiteName { get; set; }

            public DateTime? RequestDate { get; set; }
            public DateTime? RequiredDate { get; set; }

            public string? Priority { get; set; }
            public string? Status { get; set; }

            public long? RequestedBy { get; set; }
            public long? ApprovedBy { get; set; }
            public DateTime? ApprovedAt { get; set; }

            public string? Remarks { get; set; }

            public DateTime? CreatedAt { get; set; }
            public DateTime? UpdatedAt { get; set; }
        }
    }
}
