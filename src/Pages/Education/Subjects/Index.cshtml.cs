/*
 * Serves a paged, searchable list of subjects for the company stored in the session. The GET
 * handler checks the SUBJECTS_VIEW permission and then the session company id, redirecting when
 * either is missing. It builds one WHERE clause that both a count query and a page query use, so
 * both see the same filter. The count runs first because it sets TotalPages and clamps PageNumber
 * before the offset is computed. Rows map onto the nested SubjectVM by column name.
 */
using Dapper;
using TalriVan.Services;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Education.Subjects;

public class IndexModel : PageModel
{
    private readonly IConfiguration _configuration;
    private readonly PermissionService _permissionService;

    public List<SubjectVM> Subjects { get; set; } = new();

    /// <summary>
    /// Bound from the query string on GET; when blank or whitespace, the LIKE filter is left out of
    /// the WHERE clause entirely.
    /// </summary>
    [BindProperty(SupportsGet = true)]
public string Search { get; set; } = string.Empty;

    [BindProperty(SupportsGet = true)]
    public int PageNumber { get; set; } = 1;

    public int PageSize { get; set; } = 10;

    public IndexModel(
    IConfiguration configuration,
    PermissionService permissionService)
    {
        _configuration = configuration;
        _permissionService = permissionService;
    }

    public int TotalRecords { get; set; }
    public int TotalPages { get; set; }

    public async Task<IActionResult> OnGetAsync()
    {
        var hasPermission =
            await _permissionService.HasPermission(
                HttpContext,
                "SUBJECTS_VIEW"
            );

        if (!hasPermission)
            return RedirectToPage("/AccessDenied");

        var companyId = HttpContext.Session.GetInt32("CompanyId");

        if (companyId == null)
            return RedirectToPage("/Login");

        using var con =
            new SqlConnection(
                _configuration.GetConnectionString("B2BDB")
            );

        /* ========================================
           COMMON WHERE CLAUSE
        ======================================== */

        var where = @"
WHERE CompanyId=@CompanyId";

        // The user text only reaches SQL through the @Search parameter, not the string itself;
        // ISNULL lets rows with a null ShortName still match on code or name.
        if (!string.IsNullOrWhiteSpace(Search))
        {
            where += @"
AND
(
       SubjectCode LIKE @Search
    OR SubjectName LIKE @Search
    OR ISNULL(ShortName,'') LIKE @Search
)";
        }

        /* ========================================
           GET TOTAL COUNT
        ======================================== */

        var countSql = $@"
SELECT COUNT(*)
FROM Subjects
{where}";

        TotalRecords =
            await con.ExecuteScalarAsync<int>(
                countSql,
                new
                {
                    CompanyId = companyId,
                    Search = $"%{Search?.Trim()}%"
                }
            );

        // Example: 23 records at PageSize 10 gives ceiling(2.3) = 3 pages.
        TotalPages = (int)Math.Ceiling(
            (double)TotalRecords / PageSize
        );

        // With no matching rows TotalPages would be 0; forcing 1 keeps PageNumber at 1 so the
        // offset stays 0 instead of going negative.
        if (TotalPages == 0)
            TotalPages = 1;

        // Upper bound is applied before lower, so page 7 of 3 shows page 3, and page 0 or below
        // shows page 1.
        if (PageNumber > TotalPages)
            PageNumber = TotalPages;

        if (PageNumber < 1)
            PageNumber = 1;

        /* ========================================
           GET PAGE DATA
        ======================================== */

        var sql = $@"
SELECT
    SubjectId,
    SubjectCode,
    SubjectName,
    ShortName,
    IsOptional,
    DisplayOrder,
    Status
FROM Subjects
{where}
ORDER BY
    DisplayOrder,
    SubjectName
OFFSET @Offset ROWS
FETCH NEXT @PageSize ROWS ONLY";



        // Example: PageNumber 3 at PageSize 10 skips 20 rows and fetches at most 10; Search is
        // passed even when the filter is absent.
        var result =
    await con.QueryAsync<SubjectVM>(
        sql,
        new
        {
            CompanyId = companyId,
            Search = $"%{Search?.Trim()}%",
            Offset = (PageNumber - 1) * PageSize,
            PageSize = PageSize
        }
    );

        Subjects = result.ToList();

        return Page();
    }

    public class SubjectVM
    {
        public long SubjectId { get; set; }
        public string SubjectCode { get; set; } = "";
        public string SubjectName { get; set; } = "";
        public string? ShortName { get; set; }
        public bool IsOptional { get; set; }
        public int DisplayOrder { get; set; }
        public string Status { get; set; } = "";
    }
}
