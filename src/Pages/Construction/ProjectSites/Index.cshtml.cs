/*
 * Razor Pages model that lists the signed-in company's project sites that are not soft-deleted,
 * with text search and paging, and soft-deletes a single site. Both handlers first resolve the
 * company id from user claims, falling back to session, and reject the request when none is found.
 * The GET handler normalises the search text and page number, then loads a count and one page of
 * rows using the same filter. If the page number lies past the end, it loads again. The delete
 * handler checks that the site exists within the company, sets its deleted flag, and redirects
 * with a TempData message. Each database operation opens its own connection.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace TalriVan.Pages.Construction.ProjectSites
{
    /// <summary>
    /// Only checks that the user is authenticated; scoping rows to a company is done separately
    /// through GetCompanyId in each handler.
    /// </summary>
    [Authorize]
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _configuration;

        public List<ProjectSiteVM> ProjectSites { get; set; } = new();

        /// <summary>
        /// Bound from the query string on GET, so it can arrive as zero, negative or past the last
        /// page; OnGetAsync corrects it before and after loading.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// Not marked for binding, so a request cannot change the page size.
        /// </summary>
        public int PageSize { get; set; } = 10;

        public IndexModel(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        public int TotalRecords { get; set; }

        /// <summary>
        /// Ceiling division, so a partial last page still counts; for example, 23 records at 10 per
        /// page gives 3 pages, and 0 records gives 0 pages.
        /// </summary>
        public int TotalPages
        {
            get
            {
                if (TotalRecords > 0)
                {
                    return (int)Math.Ceiling((double)TotalRecords / PageSize);
                }
                return 0;
            }
        }

        /// <summary>
        /// Read on every access and throws if the setting is missing; inside the handlers that
        /// exception is caught and shown as an error message.
        /// </summary>
        private string ConnectionString =>
            _configuration.GetConnectionString("B2BDB")
            ?? throw new InvalidOperationException("B2BDB connection string is not configured.");

        private SqlConnection GetConnection()
        {
            return new SqlConnection(ConnectionString);
        }

        public async Task<IActionResult> OnGetAsync()
        {
            try
            {
                var companyId = GetCompanyId();

                // Zero means no claim or session value parsed as a number; a negative stored value
                // is also rejected here.
                if (companyId <= 0)
                {
                    return Unauthorized();
                }

                Search = Search?.Trim();

                if (PageNumber < 1)
                {
                    PageNumber = 1;
                }

                await LoadProjectSitesAsync(companyId);

                // Needs TotalRecords from the first load. For example, with 23 records and page 5
                // requested, the page becomes 3 and both queries run again. With no records
                // TotalPages is 0, so the page is left unchanged.
                if (TotalPages > 0 && PageNumber > TotalPages)
                {
                    PageNumber = TotalPages;
                    await LoadProjectSitesAsync(companyId);
                }

                return Page();
            }
            catch (Exception ex)
            {
                // The page still renders, with whatever ProjectSites held when the exception
                // occurred, which may be the initial empty list.
                ModelState.AddModelError(string.Empty, "Unable to load project sites: " + ex.Message);
                return Page();
            }
        }

        /// <summary>
        /// Runs a count and then a paged select whose WHERE clauses must stay identical, otherwise
        /// TotalRecords and TotalPages would not match the rows that can be shown.
        /// </summary>
        private async Task LoadProjectSitesAsync(long companyId)
        {
            using var con = GetConnection();
            await con.OpenAsync();

            // A null search becomes an empty string, which makes the @Search = '' branch match
            // every non-deleted site of the company.
            var search = Search?.Trim() ?? string.Empty;

            // Count
            var countSql = @"
                SELECT COUNT(1)
                FROM dbo.ProjectSites ps
                LEFT JOIN dbo.Projects p
                    ON p.ProjectId = ps.ProjectId
                    AND p.CompanyId = ps.CompanyId
                WHERE
                    ps.CompanyId = @CompanyId
                    AND ISNULL(ps.IsDeleted, 0) = 0
                    AND
                    (
                        @Search = ''
                        OR ps.SiteCode LIKE '%' + @Search + '%'
                        OR ps.SiteName LIKE '%' + @Search + '%'
                        OR ISNULL(p.ProjectCode, '') LIKE '%' + @Search + '%'
                        OR ISNULL(p.ProjectName, '') LIKE '%' + @Search + '%'
                        OR ISNULL(ps.City, '') LIKE '%' + @Search + '%'
                        OR ISNULL(ps.State, '') LIKE '%' + @Search + '%'
                        OR ISNULL(ps.CountryCode, '') LIKE '%' + @Search + '%'
                        OR ISNULL(ps.ContactPerson, '') LIKE '%' + @Search + '%'
                    );
            ";

            // Stored before the page query so TotalPages is up to date once this method returns.
            var totalRecords = await con.ExecuteScalarAsync<int>(countSql, new { CompanyId = companyId, Search = search });
            TotalRecords = totalRecords;

            // Data
            var selectSql = @"
                SELECT
                    ps.ProjectSiteId,
                    ps.SiteCode,
                    ps.SiteName,
                    ps.ProjectId,

                    ISNULL(p.ProjectCode, '') AS ProjectCode,
                    ISNULL(p.ProjectName, '') AS ProjectName,

                    ISNULL(ps.Address, '') AS Address,
                    ISNULL(ps.PostalCode, '') AS PostalCode,
                    ISNULL(ps.City, '') AS City,
                    ISNULL(ps.State, '') AS State,
                    ISNULL(ps.CountryCode, '') AS CountryCode,

                    ISNULL(ps.ContactPerson, '') AS ContactPerson,
                    ISNULL(ps.ContactPhone, '') AS ContactPhone,
                    ISNULL(ps.ContactEmail, '') AS ContactEmail,

                    ps.StartDate,
                    ps.EndDate,
                    ps.Status,

                    ISNULL(ps.Description, '') AS Description,
                    ISNULL(ps.Notes, '') AS Notes,

                    ISNULL(ps.IsActive, 0) AS IsActive,
                    ISNULL(ps.IsDeleted, 0) AS IsDeleted,

                    ps.CreatedAt,
                    ps.CreatedBy,
                    ps.UpdatedAt

                FROM dbo.ProjectSites ps

                LEFT JOIN dbo.Projects p
                    ON p.ProjectId = ps.ProjectId
                    AND p.CompanyId = ps.CompanyId

                WHERE
                    ps.CompanyId = @CompanyId
                    AND ISNULL(ps.IsDeleted, 0) = 0
                    AND
                    (
                        @Search = ''
                        OR ps.SiteCode LIKE '%' + @Search + '%'
                        OR ps.SiteName LIKE '%' + @Search + '%'
                        OR ISNULL(p.ProjectCode, '') LIKE '%' + @Search + '%'
                        OR ISNULL(p.ProjectName, '') LIKE '%' + @Search + '%'
                        OR ISNULL(ps.City, '') LIKE '%' + @Search + '%'
                        OR ISNULL(ps.State, '') LIKE '%' + @Search + '%'
                        OR ISNULL(ps.CountryCode, '') LIKE '%' + @Search + '%'
                        OR ISNULL(ps.ContactPerson, '') LIKE '%' + @Search + '%'
                    )

                ORDER BY
                    ps.ProjectSiteId DESC

                OFFSET @Offset ROWS
                FETCH NEXT @PageSize ROWS ONLY;
            ";

            // Relies on PageNumber being at least 1, which OnGetAsync ensures; for example, page 3
            // skips 20 rows.
            var offset = (PageNumber - 1) * PageSize;

            var result = await con.QueryAsync<ProjectSiteVM>(
                selectSql,
                new
                {
                    CompanyId = companyId,
                    Search = search,
                    Offset = offset,
                    PageSize = PageSize
                });

            // Copies the rows into a list so the page can enumerate them after the connection is
            // disposed.
            ProjectSites = result.ToList();
        }

        public async Task<IActionResult> OnPostDeleteAsync(long ProjectSiteId)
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

                var sqlExists = @"
                    SELECT COUNT(1)
                    FROM dbo.ProjectSites
                    WHERE
                        ProjectSiteId = @ProjectSiteId
                        AND CompanyId = @CompanyId
                        AND ISNULL(IsDeleted, 0) = 0;
                ";

                // Filters by company and by the deleted flag, so a site that belongs to another
                // company, or was already deleted, gets the same not-found message.
                var exists = await con.ExecuteScalarAsync<int>(sqlExists, new { ProjectSiteId, CompanyId = companyId });

                if (exists == 0)
                {
                    TempData["ErrorMessage"] = "Project site was not found.";
                    return RedirectToPage();
                }

                var sqlDelete = @"
                    UPDATE dbo.ProjectSites
                    SET
                        IsDeleted = 1,
                        UpdatedAt = SYSUTCDATETIME()
                    WHERE
                        ProjectSiteId = @ProjectSiteId
                        AND CompanyId = @CompanyId;
                ";

                // Also filtered by company; the number of affected rows is not checked, since the
                // existence query has just confirmed the row.
                await con.ExecuteAsync(sqlDelete, new { ProjectSiteId, CompanyId = companyId });

                TempData["SuccessMessage"] = "Project site deleted successfully.";
                // Redirecting after the post means a browser refresh does not resend the delete,
                // and TempData carries the message across the redirect.
                return RedirectToPage();
            }
            catch (Exception ex)
            {
                TempData["ErrorMessage"] = "Unable to delete project site: " + ex.Message;
                return RedirectToPage();
            }
        }

        /// <summary>
        /// The claim names are tried in order and the first claim present wins. If its value is not
        /// numeric, the other claim names are not tried and the code goes straight to session.
        /// Returns 0 when neither source yields a number.
        /// </summary>
        private long GetCompanyId()
        {
            var companyClaim = User.FindFirst("CompanyId")?.Value
                ?? User.FindFirst("company_id")?.Value
                ?? User.FindFirst("CompanyID")?.Value;

            if (long.TryParse(companyClaim, out var companyId))
            {
                return companyId;
            }

            var sessionCompanyId = HttpContext.Session.GetString("CompanyId");

            if (long.TryParse(sessionCompanyId, out companyId))
            {
                return companyId;
            }

            return 0;
        }

        /// <summary>
        /// Dapper fills this by matching column names. Many string columns are wrapped in ISNULL in
        /// the select, so they arrive as empty strings rather than null. IsActive and IsDeleted are
        /// plain bools because their columns are defaulted to 0.
        /// </summary>
        public class ProjectSiteVM
        {
            public long ProjectSiteId { get; set; }
            public string? SiteCode { get; set; }
            public string? SiteName { get; set; }
            public long? ProjectId { get; set; }
            public string? ProjectCode { get; set; }
            public string? ProjectName { get; set; }
            public string? Address { get; set; }
            public string? PostalCode { get; set; }
            public string? City { get; set; }
            public string? State { get; set; }
            public string? CountryCode { get; set; }
            public string? ContactPerson { get; set; }
            public string? ContactPhone { get; set; }
            public string? ContactEmail { get; set; }
            public DateTime? StartDate { get; set; }
            public DateTime? EndDate { get; set; }
            public string? Status { get; set; }
            public string? Description { get; set; }
            public string? Notes { get; set; }
            public bool IsActive { get; set; }
            public bool IsDeleted { get; set; }
            public DateTime? CreatedAt { get; set; }
            public long? CreatedBy { get; set; }
            public DateTime? UpdatedAt { get; set; }
        }
    }
}
