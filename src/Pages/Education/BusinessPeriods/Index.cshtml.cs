/*
 * Shows a searchable, paged list of business periods for the company stored in session. OnGet
 * requires a CompanyId in session and the BUSINESSPERIODS_VIEW permission, then trims the search
 * text. It first counts the matching rows to derive TotalPages and clamp PageNumber, then fetches
 * only that page's rows. Both queries use the same company and search filter, so the count and the
 * page agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Dapper;

using TalriVan.Services;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

using Microsoft.Data.SqlClient;

using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Education.BusinessPeriods
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;

        private readonly PermissionService
            _permissionService;

        public IndexModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config =
                config;

            _permissionService =
                permissionService;
        }

        /// <summary>
        /// SupportsGet lets the search text come from the query string on an ordinary GET request.
        /// </summary>
        [BindProperty(
            SupportsGet = true)]
        public string? Search
        {
            get;
            set;
        }

        public List<BusinessPeriod>
            BusinessPeriods
        { get; set; }
            = new();

        /// <summary>
        /// Taken from the query string and 1 when absent; any value is accepted here and clamped
        /// into range once the page count is known.
        /// </summary>
        [BindProperty(
            SupportsGet = true)]
        public int PageNumber { get; set; }
            = 1;

        /// <summary>
        /// Not bound, so every page holds 10 rows.
        /// </summary>
        public int PageSize { get; set; }
            = 10;

        public int TotalRecords { get; set; }

        public int TotalPages { get; set; }

        public async Task<IActionResult>
            OnGet()
        {
            using SqlConnection con =
                new SqlConnection(
                    _config.GetConnectionString(
                        "B2BDB"));

            int? companyId =
                HttpContext.Session.GetInt32(
                    "CompanyId");

            if (companyId == null)
            {
                return
                    RedirectToPage("/Login");
            }

            bool hasPermission =
                await _permissionService
                    .HasPermission(
                        HttpContext,
                        "BUSINESSPERIODS_VIEW");

            if (!hasPermission)
            {
                return
                    RedirectToPage(
                        "/AccessDenied");
            }

            // Leading and trailing spaces are trimmed, and input that is only whitespace becomes
            // an empty string, which the SQL treats as no filter. A null search stays null.
            Search =
                Search?.Trim();

            // Matches the search text as a substring of any of five columns. Because the text goes
            // inside a LIKE pattern, % and _ typed by the user act as wildcards.
            string countQuery = @"
                SELECT COUNT(*)
                FROM BusinessPeriods bp
                WHERE bp.CompanyId = @CompanyId
                AND
                (
                    @Search IS NULL
                    OR @Search = ''
                    OR bp.PeriodCode LIKE '%' + @Search + '%'
                    OR bp.PeriodName LIKE '%' + @Search + '%'
                    OR bp.PeriodType LIKE '%' + @Search + '%'
                    OR bp.Status LIKE '%' + @Search + '%'
                    OR bp.Remarks LIKE '%' + @Search + '%'
                )";

            int totalRecords =
                await con.ExecuteScalarAsync<int>(
                    countQuery,
                    new
                    {
                        CompanyId =
                            companyId,

                        Search
                    });

            TotalRecords =
                totalRecords;

            // Rounds up so a partial page still counts: 23 rows at 10 per page gives 2.3, so 3
            // pages, and 0 rows gives 0 pages.
            TotalPages =
                (int)Math.Ceiling(
                    (double)TotalRecords / PageSize);

            // Page 0 or a negative page from the query string becomes page 1.
            if (PageNumber < 1)
            {
                PageNumber = 1;
            }

            // The TotalPages > 0 guard keeps PageNumber at 1 when nothing matches, rather than
            // setting it to 0 and producing a negative offset. With 3 pages, a request for page 7
            // becomes page 3.
            if (TotalPages > 0 &&
                PageNumber > TotalPages)
            {
                PageNumber = TotalPages;
            }

            // Page 3 at 10 rows per page skips 20 rows.
            int offset =
                (PageNumber - 1) * PageSize;

            // OFFSET/FETCH requires an ORDER BY. Sorting on BusinessPeriodId, highest first, gives
            // a fixed order, so consecutive pages neither overlap nor skip rows.
            string query = @"
                SELECT
                    bp.BusinessPeriodId,
                    bp.CompanyId,
                    bp.PeriodCode,
                    bp.PeriodName,
                    bp.PeriodType,
                    bp.StartDate,
                    bp.EndDate,
                    bp.IsCurrent,
                    bp.Status,
                    bp.Remarks
                FROM BusinessPeriods bp

                WHERE bp.CompanyId = @CompanyId
                AND
                (
                    @Search IS NULL
                    OR @Search = ''
                    OR bp.PeriodCode LIKE '%' + @Search + '%'
                    OR bp.PeriodName LIKE '%' + @Search + '%'
                    OR bp.PeriodType LIKE '%' + @Search + '%'
                    OR bp.Status LIKE '%' + @Search + '%'
                    OR bp.Remarks LIKE '%' + @Search + '%'
                )

                ORDER BY bp.BusinessPeriodId DESC

                OFFSET @Offset ROWS
                FETCH NEXT @PageSize ROWS ONLY;";

            // Dapper maps each selected column onto the BusinessPeriod property of the same name.
            var data =
                await con.QueryAsync<
                    BusinessPeriod>(
                        query,
                        new
                        {
                            CompanyId =
                                companyId,

                            Search,

                            Offset = offset,

                            PageSize
                        });

            // When the clamped page has no rows, the list is empty rather than null.
            BusinessPeriods =
                data.ToList();

            return Page();
        }
    }
}
