/*
 * Lists the session company's class-subject assignments one page at a time, with an optional text
 * search over period, class and subject names. After the CLASSSUBJECTS_VIEW check it builds one
 * WHERE clause. That clause is used first in a COUNT that sizes the pager and clamps PageNumber,
 * then in the paged SELECT, so the total and the rows shown come from the same filter. Rows of
 * every Status are listed.
 */
using System.Security.Claims;
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Education.ClassSubjects;

public class IndexModel : PageModel
{
    private readonly IConfiguration _configuration;
    private readonly PermissionService _permissionService;

    public IndexModel(IConfiguration configuration,
        PermissionService permissionService)
    {
        _configuration = configuration;
        _permissionService = permissionService;
    }
    public List<ClassSubjectVM> ClassSubjects { get; set; } = new();

    /// <summary>
    /// Search and PageNumber bind from the query string on GET, so paging and filter links carry
    /// them.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string Search { get; set; } = "";

    [BindProperty(SupportsGet = true)]
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 10;
    public int TotalRecords { get; set; }
    public int TotalPages { get; set; }

    public async Task<IActionResult> OnGetAsync()
    {
        bool allowed = await _permissionService.HasPermission(HttpContext, "CLASSSUBJECTS_VIEW");
        if (!allowed)
            return RedirectToPage("/AccessDenied");

        int? companyId = HttpContext.Session.GetInt32("CompanyId");
        if (companyId == null)
            return RedirectToPage("/Login");

        using SqlConnection con = new SqlConnection(
            _configuration.GetConnectionString("B2BDB"));

        // Shared by the count and the page query; only fixed text is appended to it, and the
        // search term travels as a parameter.
        string where = @"
WHERE cs.CompanyId=@CompanyId";

        if (!string.IsNullOrWhiteSpace(Search))
        {
            where += @"
AND
(
      bp.PeriodName LIKE @Search
    OR c.ClassName LIKE @Search
    OR s.SubjectName LIKE @Search
)";
        }
        string countSql = @"
SELECT COUNT(*)
FROM ClassSubjects cs
INNER JOIN BusinessPeriods bp
    ON cs.BusinessPeriodId=bp.BusinessPeriodId
INNER JOIN Classes c
    ON cs.ClassId=c.ClassId
INNER JOIN Subjects s
    ON cs.SubjectId=s.SubjectId
" + where;

        // The term is trimmed and wrapped in %, e.g. " Math " becomes "%Math%"; with no search the
        // parameter is still sent, but no clause uses it.
        TotalRecords = await con.ExecuteScalarAsync<int>(
            countSql,
            new { CompanyId = companyId, Search = "%" + Search?.Trim() + "%" });

        // For 23 records at 10 per page, Ceiling(2.3) gives 3 pages, and a requested page 5 is
        // clamped to 3. With no records TotalPages is forced to 1, so PageNumber ends at 1; zero
        // or negative pages also become 1.
        TotalPages = (int)Math.Ceiling(TotalRecords / (double)PageSize);
        if (TotalPages == 0) TotalPages = 1;
        if (PageNumber > TotalPages) PageNumber = TotalPages;
        if (PageNumber < 1) PageNumber = 1;

        // The inner joins drop assignments whose period, class or subject row is missing, in both
        // queries alike. OFFSET/FETCH needs the ORDER BY, which puts the newest period first, then
        // orders by class, assignment and subject display order.
        string sql = @"
SELECT
    cs.ClassSubjectId,
 bp.PeriodName AS BusinessPeriod,
   c.ClassName AS ClassName,
  s.SubjectName AS SubjectName,
    cs.IsMandatory,
    cs.DisplayOrder,
    cs.Status
FROM ClassSubjects cs
INNER JOIN BusinessPeriods bp
    ON cs.BusinessPeriodId=bp.BusinessPeriodId
INNER JOIN Classes c
    ON cs.ClassId=c.ClassId
INNER JOIN Subjects s
    ON cs.SubjectId=s.SubjectId
" + where + @"
ORDER BY
    bp.StartDate DESC,
    c.DisplayOrder,
    cs.DisplayOrder,
    s.DisplayOrder
OFFSET @Offset ROWS
FETCH NEXT @PageSize ROWS ONLY";

        // Offset is (PageNumber - 1) * PageSize, e.g. page 3 skips 20 rows and fetches rows 21 to
        // 23 of 23.
        var items = await con.QueryAsync<ClassSubjectVM>(
            sql,
            new
            {
                CompanyId = companyId,
                Search = "%" + Search?.Trim() + "%",
                Offset = (PageNumber - 1) * PageSize,
                PageSize
            });

        ClassSubjects = items.ToList();

        return Page();
    }

    /// <summary>
    /// Flat row for the table; BusinessPeriod, ClassName and SubjectName are filled from the column
    /// aliases in the SELECT.
    /// </summary>
    public class ClassSubjectVM
    {
        public long ClassSubjectId { get; set; }
        public string BusinessPeriod { get; set; } = "";
        public string ClassName { get; set; } = "";
        public string SubjectName { get; set; } = "";
        public bool IsMandatory { get; set; }
        public int DisplayOrder { get; set; }
        public string Status { get; set; } = "";
    }
}
