/*
 * Lists the session company's transport drivers one page at a time, with an optional text search.
 * OnGetAsync trims the search and runs a count query, then a page query with the same filter.
 * Between the two it clamps PageNumber to the range 1 to the last page, using the count. The rows
 * returned carry each driver's vehicle name. PageNumber and Search bind from the query string.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Education.Transport.Drivers
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _configuration;
        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;
        
        /// <summary>
        /// Not bound, so each page holds 10 rows.
        /// </summary>
        public int PageSize { get; set; } = 10;

        public IndexModel(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public List<DriverVM> Drivers { get; set; } = new();

        public class DriverVM
        {
            public long TransportDriverId { get; set; }
            public string DriverCode { get; set; } = "";
            public string DriverName { get; set; } = "";
            public string? VehicleName { get; set; }
            public string? Phone { get; set; }
            public string? LicenseNo { get; set; }
            public DateTime? LicenseExpiryDate { get; set; }
            public string? RouteName { get; set; }
            public string? StopName { get; set; }
            public string Status { get; set; } = "";
        }

        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }
        public int TotalDrivers { get; set; }
        /// <summary>
        /// Rounds up: 23 drivers at 10 per page give 3 pages, and no drivers give 0.
        /// </summary>
        public int TotalPages =>(int)Math.Ceiling((double)TotalDrivers / PageSize);
        
        public async Task<IActionResult> OnGetAsync()
        {
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");
            
            // Trimming turns a space-only search into an empty one, which the SQL treats as no
            // filter.
            Search = Search?.Trim();
            if (PageNumber < 1)
                PageNumber = 1;
            using SqlConnection con =
                new(_configuration.GetConnectionString("B2BDB"));
            // The LEFT JOIN keeps drivers with no vehicle or whose item belongs to another
            // company, leaving the vehicle name null. ISNULL makes each missing value compare as
            // empty text.
            TotalDrivers = (await
                    con.ExecuteScalarAsync<int>("""

SELECT COUNT(*)

FROM TransportDrivers td

LEFT JOIN Items i
    ON td.TransportItemId = i.ItemId
    AND i.CompanyId = td.CompanyId

WHERE td.CompanyId = @CompanyId

AND
(
    @Search IS NULL
    OR @Search = ''

    OR td.DriverCode LIKE '%' + @Search + '%'

    OR td.DriverName LIKE '%' + @Search + '%'

    OR ISNULL(i.ItemName, '') LIKE '%' + @Search + '%'

    OR ISNULL(td.Phone, '') LIKE '%' + @Search + '%'

    OR ISNULL(td.LicenseNo, '') LIKE '%' + @Search + '%'

    OR ISNULL(td.RouteName, '') LIKE '%' + @Search + '%'

    OR ISNULL(td.StopName, '') LIKE '%' + @Search + '%'
)

""", new
                    {
                        CompanyId = companyId,
                        Search
                    }));

            // Clamping uses the count just taken, so a request for page 5 when there are 3 pages
            // shows page 3. With no matches, TotalPages is 0 and PageNumber stays 1.
            if (TotalPages > 0 && PageNumber > TotalPages)
                PageNumber = TotalPages;
            // Uses the same filter as the count so the totals agree. OFFSET for page 3 is (3 - 1)
            // * 10 = 20, skipping the first 20 drivers ordered by name.
            var drivers =
                await con.QueryAsync<DriverVM>("""

SELECT

    td.TransportDriverId,

    td.DriverCode,

    td.DriverName,

    i.ItemName AS VehicleName,

    td.Phone,

    td.LicenseNo,

    td.LicenseExpiryDate,

    td.RouteName,

    td.StopName,

    td.Status

FROM TransportDrivers td

LEFT JOIN Items i
    ON td.TransportItemId = i.ItemId
    AND i.CompanyId = td.CompanyId

WHERE td.CompanyId = @CompanyId

AND
(
    @Search IS NULL
    OR @Search = ''

    OR td.DriverCode LIKE '%' + @Search + '%'

    OR td.DriverName LIKE '%' + @Search + '%'

    OR ISNULL(i.ItemName, '') LIKE '%' + @Search + '%'

    OR ISNULL(td.Phone, '') LIKE '%' + @Search + '%'

    OR ISNULL(td.LicenseNo, '') LIKE '%' + @Search + '%'

    OR ISNULL(td.RouteName, '') LIKE '%' + @Search + '%'

    OR ISNULL(td.StopName, '') LIKE '%' + @Search + '%'
)

ORDER BY
    td.DriverName

OFFSET @Offset ROWS

FETCH NEXT @PageSize ROWS ONLY

""", new
                {
                    CompanyId = companyId,
                    Search,
                    Offset = (PageNumber - 1) * PageSize,
                    PageSize
                });

            Drivers = drivers.ToList();

            return Page();
        }
    }
}
