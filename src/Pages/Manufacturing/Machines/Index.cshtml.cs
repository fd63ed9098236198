/*
 * Lists the session company's non-deleted machines one page at a time, with an optional search
 * term. OnGet checks the session and MACHINES_VIEW permission, counts the matching rows, works out
 * the page count and clamps PageNumber into range. It then fetches just that page into Machines.
 * The count and the page query use the same WHERE clause, so TotalMachines and TotalPages describe
 * exactly the rows being paged.
 */
using System.Data;
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Manufacturing.Machines
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        /// <summary>
        /// This is bound from the query string. Null or empty turns the filter off; otherwise the
        /// term is matched as a substring of code, name, type, line or description.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        public List<Machine> Machines { get; set; } = new();

        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// This is not bound, so every request pages by 10.
        /// </summary>
        public int PageSize { get; set; } = 10;

        public int TotalMachines { get; set; }
        public int TotalPages { get; set; }

        public IndexModel(IConfiguration config, PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        public async Task<IActionResult> OnGet()
        {
            if (HttpContext.Session.GetInt32("CompanyId") == null)
                return RedirectToPage("/Login");

            if (!await _permissionService.HasPermission(HttpContext, "MACHINES_VIEW"))
                return RedirectToPage("/AccessDenied");

            using var con = new SqlConnection(_config.GetConnectionString("B2BDB")!);

            // The session check at the top of OnGet guarantees a value here.
            int companyId = HttpContext.Session.GetInt32("CompanyId")!.Value;

            // -------- Get Total Records --------
            string countSql = @"
                SELECT COUNT(*)
                FROM Machines
                WHERE CompanyId = @CompanyId
                  AND IsDeleted = 0
                  AND
                  (
                      @Search IS NULL
                      OR @Search = ''
                      OR MachineCode LIKE '%' + @Search + '%'
                      OR MachineName LIKE '%' + @Search + '%'
                      OR MachineType LIKE '%' + @Search + '%'
                      OR ProductionLine LIKE '%' + @Search + '%'
                      OR Description LIKE '%' + @Search + '%'
                  )";

            // A NULL column makes its LIKE test unknown, so only non-null columns can match. A %
            // or _ typed into Search acts as a LIKE wildcard.
            TotalMachines = await con.ExecuteScalarAsync<int>(
                countSql,
                new { CompanyId = companyId, Search });

            // 23 machines give ceil(2.3) = 3 pages. Zero machines still give 1 page, so page 1
            // shows an empty list.
            TotalPages = Math.Max(
                1,
                (int)Math.Ceiling(TotalMachines / (double)PageSize));

            // Out-of-range numbers are pulled back rather than rejected: 0 or -5 becomes 1, and 7
            // with 3 pages becomes 3.
            if (PageNumber < 1)
                PageNumber = 1;

            if (TotalPages > 0 && PageNumber > TotalPages)
                PageNumber = TotalPages;

            // -------- Get Paged Records --------
            int offset = (PageNumber - 1) * PageSize;

            // With PageNumber 3 the offset is 20, so rows 21 to 30 of the ordering are fetched.
            // SQL Server needs the ORDER BY for OFFSET/FETCH, and MachineId DESC puts the highest
            // ids first.
            string sql = @"
                SELECT
                    MachineId,
                    MachineCode,
                    MachineName,
                    MachineType,
                    ProductionLine,
                    Capacity,
                    CapacityUOM,
                    Description,
                    IsActive
                FROM Machines
                WHERE CompanyId = @CompanyId
                  AND IsDeleted = 0
                  AND
                  (
                      @Search IS NULL
                      OR @Search = ''
                      OR MachineCode LIKE '%' + @Search + '%'
                      OR MachineName LIKE '%' + @Search + '%'
                      OR MachineType LIKE '%' + @Search + '%'
                      OR ProductionLine LIKE '%' + @Search + '%'
                      OR Description LIKE '%' + @Search + '%'
                  )
                ORDER BY MachineId DESC
                OFFSET @Offset ROWS
                FETCH NEXT @PageSize ROWS ONLY";

            var result = await con.QueryAsync<Machine>(
                sql,
                new
                {
                    CompanyId = companyId,
                    Search,
                    Offset = offset,
                    PageSize
                });

            Machines = result.ToList();

            return Page();
        }

        /// <summary>
        /// This is one list row. Dapper fills it by column name, so renaming a selected column
        /// breaks the mapping unless the property changes too.
        /// </summary>
        public class Machine
        {
            public int MachineId { get; set; }
            public string MachineCode { get; set; } = "";
            public string MachineName { get; set; } = "";
            public string? MachineType { get; set; }
            public string? ProductionLine { get; set; }
            public decimal? Capacity { get; set; }
            public string? CapacityUOM { get; set; }
            public string? Description { get; set; }
            public bool IsActive { get; set; }
        }
    }
}
