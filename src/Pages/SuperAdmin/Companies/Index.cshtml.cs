/*
 * Lists companies ten per page, newest id first, with an optional text search over name, email and
 * UEN. Any company that has a system-admin user (IsSystemAdmin = 1) is left out. A count query
 * runs first so the page number can be clamped to the real page range. The page query then reads
 * the rows along with a user count and a phone number formatted with the country's dial code.
 * Access needs the session value "IsSystemAdmin" to be "1".
 */
using Dapper;
using TalriVan.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.SuperAdmin.Companies
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;

        public IndexModel(IConfiguration config)
        {
            _config = config;
        }

        public List<Company> Companies { get; set; } = new();

        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        public int TotalCompanies { get; set; }
        public int TotalPages { get; set; }

        private const int PageSize = 10;

        public async Task<IActionResult> OnGetAsync()
        {
            if (HttpContext.Session.GetString("IsSystemAdmin") != "1")
                return RedirectToPage("/Dashboard");

            if (PageNumber < 1)
                PageNumber = 1;

            // A blank search becomes null so the SQL's "@Search IS NULL" branch matches every
            // company.
            if (string.IsNullOrWhiteSpace(Search))
                Search = null;

            int offset = (PageNumber - 1) * PageSize;

            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            // This uses the same filters as the page query, so TotalPages agrees with the rows
            // that can be fetched.
            string countSql = @"
SELECT COUNT(*)
FROM Companies c
WHERE NOT EXISTS
(
    SELECT 1
    FROM Users su
    WHERE su.CompanyId = c.CompanyId
    AND su.IsSystemAdmin = 1
)
AND
(
    @Search IS NULL
    OR c.CompanyName LIKE '%' + @Search + '%'
    OR c.Email LIKE '%' + @Search + '%'
    OR c.UEN LIKE '%' + @Search + '%'
)";

            TotalCompanies = await con.ExecuteScalarAsync<int>(
                countSql,
                new { Search }
            );

            // For example, 23 matches gives 23 / 10.0 = 2.3, which rounds up to 3 pages.
            TotalPages =
                (int)Math.Ceiling(TotalCompanies / (double)PageSize);

            // Asking for page 5 of 3 shows page 3. With no matches TotalPages is 0, the page
            // number is kept, and the query returns no rows.
            if (PageNumber > TotalPages && TotalPages > 0)
                PageNumber = TotalPages;

            // The offset is worked out again because the page number may have just been clamped.
            offset = (PageNumber - 1) * PageSize;

            // The phone is shown as dial code, a space, then the local number, with a copy of the
            // dial code or a single leading 0 removed. With "+65", "+6591234567" and "091234567"
            // both become "+65 91234567". With no country match the code is empty, so the result
            // starts with a space. COUNT(u.UserId) gives 0 when no user row joins, and PhoneCode
            // is grouped because the select uses it.
            string sql = @"
SELECT 
    c.CompanyId,
    c.CompanyCode,
    c.CompanyName,
    c.UEN,
    c.Country,
    c.Email,

    -- ✅ FIX HERE
 (ISNULL(co.PhoneCode, '') + ' ' + 
    CASE 
        WHEN c.Phone LIKE co.PhoneCode + '%' THEN 
            SUBSTRING(c.Phone, LEN(co.PhoneCode) + 1, LEN(c.Phone))
        WHEN LEFT(c.Phone,1) = '0' THEN 
            SUBSTRING(c.Phone,2,LEN(c.Phone))
        ELSE 
            c.Phone
    END
) AS Phone,
    c.Status,
    c.CreatedAt,
    COUNT(u.UserId) AS TotalUsers

FROM Companies c

LEFT JOIN Countries co
    ON co.CountryCode = c.Country

LEFT JOIN Users u
    ON c.CompanyId = u.CompanyId
    AND u.IsSystemAdmin in ( 0,2)

WHERE NOT EXISTS
(
    SELECT 1
    FROM Users su
    WHERE su.CompanyId = c.CompanyId
    AND su.IsSystemAdmin = 1
)

AND
(
    @Search IS NULL
    OR c.CompanyName LIKE '%' + @Search + '%'
    OR c.Email LIKE '%' + @Search + '%'
    OR c.UEN LIKE '%' + @Search + '%'
)

GROUP BY
    c.CompanyId,
    c.CompanyCode,
    c.CompanyName,
    c.UEN,
    c.Country,
    c.Email,
    c.Phone,
    c.Status,
    c.CreatedAt,
    co.PhoneCode   -- ✅ ADD THIS

ORDER BY c.CompanyId DESC

OFFSET @offset ROWS
FETCH NEXT @pageSize ROWS ONLY
";

            var companies = await con.QueryAsync<Company>(
                sql,
                new { Search, offset, pageSize = PageSize }
            );

            Companies = companies.ToList();

            return Page();
        }
    }
}
