/*
 * Lists the signed-in company's doctors in pages of ten, with an optional search across code,
 * name, mobile, email, specialization and department name. OnGetAsync checks DOCTORS_VIEW, reads
 * the CompanyId claim and counts the matching rows. It then clamps the requested page into range
 * and fetches that page ordered by name. The count and list queries share one filter, so
 * TotalPages agrees with the rows the list query can return.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using TalriVan.Services;

using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Healthcare.Doctors
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        public List<DoctorDto> Doctors { get; set; }
            = new List<DoctorDto>();

        /// <summary>
        /// Bound from the query string on GET and trimmed before use.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string Search { get; set; }

        /// <summary>
        /// Taken from the query string and clamped into 1..TotalPages once the count is known.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// Used both to compute TotalPages and as the FETCH NEXT size.
        /// </summary>
        public int PageSize { get; set; } = 10;

        public int TotalCount { get; set; }

        public int TotalPages { get; set; }

        public IndexModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        public async Task<IActionResult> OnGetAsync()
        {
            bool hasPermission = await _permissionService.HasPermission(HttpContext, "DOCTORS_VIEW");

            if (!hasPermission)
            {
                return RedirectToPage("/AccessDenied");
            }

            var companyClaim =
                User.FindFirst("CompanyId");

            if (companyClaim == null)
            {
                return RedirectToPage("/Login");
            }

            long companyId =
                long.Parse(companyClaim.Value);

            using SqlConnection con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

            // After trimming, a search of only spaces counts as no search and is sent to SQL as
            // null.
            Search = Search?.Trim();

            // LEFT JOIN keeps doctors with no matching department item; their ItemName is null, so
            // only the other columns can match the search.
            string countSql = @"

SELECT COUNT(*)

FROM Doctors d

LEFT JOIN Items i
    ON d.DepartmentId = i.ItemId

WHERE d.CompanyId = @CompanyId

AND
(
    @Search IS NULL
    OR @Search = ''
    OR d.DoctorCode LIKE '%' + @Search + '%'
    OR d.DoctorName LIKE '%' + @Search + '%'
    OR d.Mobile LIKE '%' + @Search + '%'
    OR d.Email LIKE '%' + @Search + '%'
    OR d.Specialization LIKE '%' + @Search + '%'
    OR i.ItemName LIKE '%' + @Search + '%'
)";

            // With a null search the first condition is true, so the count covers every doctor of
            // the company.
            TotalCount =
                await con.ExecuteScalarAsync<int>(
                    countSql,
                    new
                    {
                        CompanyId = companyId,
                        Search = string.IsNullOrWhiteSpace(Search)
                                    ? null
                                    : Search
                    });

            // Example: 23 matching rows at 10 per page gives ceiling(2.3) = 3 pages; 0 rows gives
            // 0 pages.
            TotalPages =
                (int)Math.Ceiling(
                    (double)TotalCount / PageSize);

            // Clamping happens after the count because the upper bound needs TotalPages. With no
            // rows, PageNumber stays 1 and the offset is 0.
            if (PageNumber < 1)
            {
                PageNumber = 1;
            }

            // Example: PageNumber 7 with 3 pages becomes 3, so a stale link still shows the last
            // page.
            if (TotalPages > 0 && PageNumber > TotalPages)
            {
                PageNumber = TotalPages;
            }

            // Example: page 3 gives offset 20, and FETCH NEXT 10 then returns rows 21–23 of the
            // 23.
            int offset = (PageNumber - 1) * PageSize;

            // SQL Server requires ORDER BY for OFFSET/FETCH; ordering by name keeps page
            // boundaries the same between requests for the same data.
            string listSql = @"

SELECT

    d.DoctorId,
    d.DoctorCode,
    d.DoctorName,
    i.ItemName AS DepartmentName,
    d.Specialization,
    d.Mobile,
    d.Email,
    d.ConsultationFee,
    d.IsAvailable,
    d.IsActive

FROM Doctors d

LEFT JOIN Items i
    ON d.DepartmentId = i.ItemId

WHERE d.CompanyId = @CompanyId

AND
(
    @Search IS NULL
    OR @Search = ''
    OR d.DoctorCode LIKE '%' + @Search + '%'
    OR d.DoctorName LIKE '%' + @Search + '%'
    OR d.Mobile LIKE '%' + @Search + '%'
    OR d.Email LIKE '%' + @Search + '%'
    OR d.Specialization LIKE '%' + @Search + '%'
    OR i.ItemName LIKE '%' + @Search + '%'
)

ORDER BY d.DoctorName

OFFSET @Offset ROWS

FETCH NEXT @PageSize ROWS ONLY
";

            var result =
                await con.QueryAsync<DoctorDto>(
                    listSql,
                    new
                    {
                        CompanyId = companyId,
                        Search = string.IsNullOrWhiteSpace(Search)
                                    ? null
                                    : Search,
                        Offset = offset,
                        PageSize
                    });

            Doctors = result.ToList();

            return Page();
        }

        /// <summary>
        /// One row per list entry; DepartmentName comes from the joined item and is null when no
        /// department matches.
        /// </summary>
        public class DoctorDto
        {
            public long DoctorId { get; set; }

            public string DoctorCode { get; set; } = "";

            public string DoctorName { get; set; } = "";

            public string? DepartmentName { get; set; }

            public string? Specialization { get; set; }

            public string? Mobile { get; set; }

            public string? Email { get; set; }

            public decimal ConsultationFee { get; set; }

            public bool IsAvailable { get; set; }

            public bool IsActive { get; set; }
        }
    }
}
