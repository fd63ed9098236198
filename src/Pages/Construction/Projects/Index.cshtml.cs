/*
 * Lists the signed-in user's company's projects that are not marked deleted, with an optional text
 * search and page-by-page display. OnGetAsync first checks the PROJECT_VIEW permission, then reads
 * the company id from the user's claims. It then runs two queries on one connection: a count and a
 * page fetch that share the same company, deletion and search filter. The count sets TotalPages
 * and may pull PageNumber back into range, so it must run before the page offset is computed. The
 * view reads the results from the public properties.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;

using Dapper;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using TalriVan.Services;

namespace TalriVan.Pages.Construction.Projects
{
    public class IndexModel : PageModel
    {

        //==============================================
        // FIELDS
        //==============================================
        private readonly IConfiguration _config;
        /// <summary>
        /// Answers whether the current request holds a named permission; OnGetAsync consults it
        /// before touching the database.
        /// </summary>
        private readonly PermissionService _permissionService;


        //==============================================
        // PROPERTIES
        //==============================================

        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// Not bound from the request, so it stays at 10. It is the divisor for TotalPages and the
        /// FETCH size of the page query.
        /// </summary>
        public int PageSize { get; set; } = 10;

        /// <summary>
        /// Starts empty and is replaced only after the page query succeeds.
        /// </summary>
        public List<ProjectRow> Projects { get; set; } = new();


        //==============================================
        // CONSTRUCTOR
        //==============================================

        public IndexModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }


        //==============================================
        // CONNECTION
        //==============================================

        private string Connection =>
           _config.GetConnectionString("B2BDB")
           ?? throw new InvalidOperationException(
              "B2BDB connection string is not configured.");


        //==============================================
        // GET COMPANY ID
        //==============================================

        private long GetCompanyId()
        {
            // The company id comes only from this claim. Every query filters on it, and the joined
            // customer and user rows must match it too.
            var claim = User.FindFirst("CompanyId");

            // A missing or blank claim throws instead of redirecting, so the request fails as an
            // unhandled error.
            if (claim == null ||
                string.IsNullOrWhiteSpace(claim.Value))
            {
                throw new InvalidOperationException(
                    "CompanyId claim was not found.");
            }

            // long.Parse throws FormatException for a non-numeric value and OverflowException for
            // one outside the long range.
            return long.Parse(claim.Value);
        }


        //==============================================
        // SEARCH
        //==============================================

        [BindProperty(SupportsGet = true)]
        public string Search { get; set; }


        //==============================================
        // DASHBOARD METRICS
        //==============================================

        public int TotalRecords { get; set; }

        /// <summary>
        /// Stays 0 when no rows match, because the ceiling of 0 divided by PageSize is 0.
        /// </summary>
        public int TotalPages { get; set; }

        /// <summary>
        /// Holds the filtered count, the same number as TotalRecords, not a count of all the
        /// company's projects.
        /// </summary>
        public int ProjectCount { get; set; }


        //==============================================
        // CLASS: PROJECT ROW
        //==============================================

        public class ProjectRow
        {
            /// <summary>
            /// Dapper fills this type by matching column names to property names. The page query
            /// aliases CustomerName and ProjectManagerName so those two joined columns land here.
            /// </summary>
            public long ProjectId { get; set; }

            public string ProjectCode { get; set; } = "";

            public string ProjectName { get; set; } = "";

            public long? CustomerId { get; set; }

            /// <summary>
            /// Null when the LEFT JOIN finds no customer with this id in the same company.
            /// </summary>
            public string CustomerName { get; set; }

            public string ProjectType { get; set; }

            public string Description { get; set; }

            public DateTime? StartDate { get; set; }

            public DateTime? EndDate { get; set; }

            public string Status { get; set; } = "Planning";

            public long? ProjectManagerId { get; set; }

            /// <summary>
            /// Null when the LEFT JOIN finds no user with this id in the same company.
            /// </summary>
            public string ProjectManagerName { get; set; }

            public string Address { get; set; }

            public string City { get; set; }

            public string State { get; set; }

            public string PostalCode { get; set; }

            public string CountryCode { get; set; }

            public string CurrencyCode { get; set; }

            public string TimeZoneId { get; set; }

            public decimal? EstimatedValue { get; set; }

            public string Notes { get; set; }

            public bool IsActive { get; set; }

            public bool IsDeleted { get; set; }

            public DateTime CreatedAt { get; set; }

            public long CreatedBy { get; set; }

            public DateTime? UpdatedAt { get; set; }

            public long? UpdatedBy { get; set; }
        }


        //==============================================
        // ON GET
        //==============================================

        public async Task<IActionResult> OnGetAsync()
        {
            //----------------------------------------
            // AUTHORIZATION
            //----------------------------------------
            bool hasPermission =
                await _permissionService.HasPermission(
                    HttpContext,
                    "PROJECT_VIEW");

            // The permission check runs before the claim is read, so a user without PROJECT_VIEW
            // is redirected even if the CompanyId claim is missing.
            if (!hasPermission)
            {
                return RedirectToPage("/AccessDenied");
            }

            long companyId = GetCompanyId();

            // Lower clamp only. A requested page of 0 or -3 becomes 1, so the offset is never
            // negative.
            if (PageNumber < 1)
            {
                PageNumber = 1;
            }


            //==============================================
            // CONNECTION
            //==============================================

            using var con =
                new SqlConnection(Connection);

            // A null Search becomes "" and whitespace is trimmed away. A value of "   " therefore
            // hits the @Search = '' branch in both queries and applies no text filter.
            string search =
                Search?.Trim() ?? "";


            //==============================================
            // TOTAL COUNT
            //==============================================

            int total =
                await con.ExecuteScalarAsync<int>(

                    @"
                SELECT COUNT(*)
                FROM dbo.Projects p

                LEFT JOIN dbo.Customers c
                    ON c.CustomerId = p.CustomerId
                    AND c.CompanyId = p.CompanyId

                LEFT JOIN dbo.Users u
                    ON u.UserId = p.ProjectManagerId
                    AND u.CompanyId = p.CompanyId

                WHERE
                    p.CompanyId = @CompanyId

                    AND p.IsDeleted = 0

                    AND
                    (
                        @Search = ''

                        OR p.ProjectCode
                            LIKE '%' + @Search + '%'

                        OR p.ProjectName
                            LIKE '%' + @Search + '%'

                        OR ISNULL(p.ProjectType, '')
                            LIKE '%' + @Search + '%'

                        OR ISNULL(p.Description, '')
                            LIKE '%' + @Search + '%'

                        OR ISNULL(p.Status, '')
                            LIKE '%' + @Search + '%'

                        OR ISNULL(p.City, '')
                            LIKE '%' + @Search + '%'

                        OR ISNULL(p.State, '')
                            LIKE '%' + @Search + '%'

                        OR ISNULL(c.CustomerName, '')
                            LIKE '%' + @Search + '%'

                        OR ISNULL(u.FullName, '')
                            LIKE '%' + @Search + '%'
                    );
            ",

                    new
                    {
                        CompanyId = companyId,
                        Search = search
                    }
                );

            // The count uses the same joins as the page query because the search also matches
            // customer name and manager full name. Without the joins the count and the listed rows
            // could disagree.
            TotalRecords = total;

            // Example: 25 records divided by 10 gives 2.5, and the ceiling gives 3 pages. Exactly
            // 20 records gives 2 pages.
            TotalPages = (int)
                Math.Ceiling(
                    TotalRecords /
                    (double)PageSize
                );

            // Upper clamp. With 25 records, a request for page 7 becomes page 3, so the offset is
            // 20 and the last 5 rows are shown. When nothing matches, TotalPages is 0, PageNumber
            // is left as is, and the page query simply returns no rows.
            if (TotalPages > 0 &&
                PageNumber > TotalPages)
            {
                PageNumber = TotalPages;
            }


            //==============================================
            // LOAD DATA
            //==============================================

            var rows =
                await con.QueryAsync<ProjectRow>(

                    @"

                SELECT

                    p.ProjectId,

                    p.ProjectCode,

                    p.ProjectName,

                    p.CustomerId,

                    c.CustomerName AS CustomerName,

                    p.ProjectType,

                    p.Description,

                    p.StartDate,

                    p.EndDate,

                    p.Status,

                    p.ProjectManagerId,

                    u.FullName AS ProjectManagerName,

                    p.Address,

                    p.City,

                    p.State,

                    p.PostalCode,

                    p.CountryCode,

                    p.CurrencyCode,

                    p.TimeZoneId,

                    p.EstimatedValue,

                    p.Notes,

                    p.IsActive,

                    p.IsDeleted,

                    p.CreatedAt,

                    p.CreatedBy,

                    p.UpdatedAt,

                    p.UpdatedBy

                FROM dbo.Projects p

                LEFT JOIN dbo.Customers c
                    ON c.CustomerId = p.CustomerId
                    AND c.CompanyId = p.CompanyId

                LEFT JOIN dbo.Users u
                    ON u.UserId = p.ProjectManagerId
                    AND u.CompanyId = p.CompanyId

                WHERE

                    p.CompanyId = @CompanyId

                    AND p.IsDeleted = 0

                    AND
                    (
                        @Search = ''

                        OR p.ProjectCode
                            LIKE '%' + @Search + '%'

                        OR p.ProjectName
                            LIKE '%' + @Search + '%'

                        OR ISNULL(p.ProjectType, '')
                            LIKE '%' + @Search + '%'

                        OR ISNULL(p.Description, '')
                            LIKE '%' + @Search + '%'

                        OR ISNULL(p.Status, '')
                            LIKE '%' + @Search + '%'

                        OR ISNULL(p.City, '')
                            LIKE '%' + @Search + '%'

                        OR ISNULL(p.State, '')
                            LIKE '%' + @Search + '%'

                        OR ISNULL(c.CustomerName, '')
                            LIKE '%' + @Search + '%'

                        OR ISNULL(u.FullName, '')
                            LIKE '%' + @Search + '%'
                    )

                ORDER BY
                    p.ProjectId DESC

                OFFSET @Offset ROWS

                FETCH NEXT @PageSize ROWS ONLY;
            ",

                    new
                    {
                        CompanyId = companyId,

                        Search = search,

                        Offset =
                            (PageNumber - 1) * PageSize,

                        PageSize = PageSize
                    }
                );

            // The rows come back ordered by ProjectId descending, then OFFSET skips (PageNumber -
            // 1) * PageSize rows and FETCH takes at most PageSize. Page 3 skips 20 rows and takes
            // up to 10. The order is needed for stable paging: without it, OFFSET and FETCH could
            // return overlapping or missing rows between pages.
            Projects = rows.AsList();

            // This copies the same filtered total into the property the view uses for its metric.
            ProjectCount = TotalRecords;

            // Renders the page with PageNumber as it stands after both clamps, so the view shows
            // the page that was actually loaded.
            return Page();
        }
    }
}
