/*
 * Serves a paged, filterable list of one company's exams, after checking that the caller holds the
 * EXAM_VIEW permission. OnGet loads the active business periods for the filter dropdown and builds
 * the exam type list in code. It then builds one WHERE clause from the bound filters and uses it
 * for both a row count and a page of rows, so the two always agree. Finally it shifts each
 * CreatedAt into the session's time zone and fills in exam type names.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Education.Examinations;

public class IndexModel : PageModel
{
    private readonly IConfiguration _config;
    private readonly PermissionService _permissionService;
    public List<ExamVM> Exams { get; set; } = new();
    public List<SelectListItem> BusinessPeriods { get; set; } = new();
    public List<SelectListItem> ExamTypes { get; set; } = new();
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 10;


    public IndexModel(

        IConfiguration config, PermissionService permissionService)
    {
        _config = config;
        _permissionService = permissionService;

    }

    private string Connection =>
        _config.GetConnectionString("B2BDB")!;

    /// <summary>
    /// Read from the CompanyId claim on every access; every query below is scoped to this value.
    /// </summary>
    private long CompanyId =>
        long.Parse(User.FindFirst("CompanyId")!.Value);

    /// <summary>
    /// Both this and Status add a condition on e.Status, so when both are given a row must match
    /// both.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? StatusFilter { get; set; }

    [BindProperty(SupportsGet = true)]
    public long? BusinessPeriodId { get; set; }

    [BindProperty(SupportsGet = true)]
    public long? ExamTypeItemId { get; set; }

    [BindProperty(SupportsGet = true)]
    public string? Status { get; set; }


    public int TotalPages { get; set; }
    public int TotalCount { get; set; }


    public async Task<IActionResult> OnGet(int pageNumber = 1)
    {
        var hasAccess = await _permissionService.HasPermission(HttpContext, "EXAM_VIEW");
        if (!hasAccess)
            return RedirectToPage("/AccessDenied");

        // Values below 1 become 1 here; values past the end are clamped once the count is known.
        PageNumber = pageNumber < 1 ? 1 : pageNumber;

        using var con =
        new SqlConnection(Connection);

        /* LOAD BUSINESS PERIODS */

        BusinessPeriods =
            (await con.QueryAsync<SelectListItem>(@"
SELECT
PeriodName AS Text,
CAST(BusinessPeriodId AS nvarchar(20)) AS Value
FROM BusinessPeriods
WHERE CompanyId=@CompanyId
AND Status='Active'
ORDER BY StartDate DESC",
new { CompanyId }
            )).ToList();

        // These ids must stay in step with the switch that names exam types further down.
        ExamTypes =
        new List<SelectListItem>
        {
            new SelectListItem { Value = "1", Text = "Unit Test" },
            new SelectListItem { Value = "2", Text = "Weekly Test" },
            new SelectListItem { Value = "3", Text = "Monthly Test" },
            new SelectListItem { Value = "4", Text = "Quarterly" },
            new SelectListItem { Value = "5", Text = "Half Yearly" },
            new SelectListItem { Value = "6", Text = "Annual" },
            new SelectListItem { Value = "7", Text = "Practical" },
            new SelectListItem { Value = "8", Text = "Viva" }
        };

        // Only fixed SQL fragments are appended here; filter values travel as Dapper parameters.
        var where = @"
WHERE e.CompanyId=@CompanyId";
        if (!string.IsNullOrWhiteSpace(StatusFilter))
        {
            where += " AND e.Status = @StatusFilter";
        }
        if (BusinessPeriodId.HasValue)
        {
            where += " AND e.BusinessPeriodId=@BusinessPeriodId";
        }

        if (ExamTypeItemId.HasValue)
        {
            where += " AND e.ExamTypeItemId=@ExamTypeItemId";
        }

        if (!string.IsNullOrWhiteSpace(Status))
        {
            where += " AND e.Status=@Status";
        }

        /* COUNT */

        var total =
            await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM Exams e
" + where,
new
{
    CompanyId,
    StatusFilter,
    BusinessPeriodId,
    ExamTypeItemId,
    Status
});

        TotalCount = total;
        // For example, 23 rows with PageSize 10 gives 2.3, which rounds up to 3 pages.
        TotalPages =
            (int)Math.Ceiling(
                (double)TotalCount / PageSize);

        // With no rows this keeps one empty page, so PageNumber stays 1 and the offset stays 0.
        if (TotalPages == 0)
            TotalPages = 1;

        // A request past the end, such as page 9 of 3, shows the last page instead.
        if (PageNumber > TotalPages)
            PageNumber = TotalPages;

        /* DATA */

        var data =
            await con.QueryAsync<ExamVM>(@"

SELECT

e.ExamId,
e.ExamName,

bp.PeriodName AS BusinessPeriod,

e.ExamTypeItemId,

e.StartDate,
e.EndDate,
e.ResultDate,

e.Status,

e.QuestionPaperName,

u.FullName AS CreatedBy,

e.CreatedAt

FROM Exams e

INNER JOIN BusinessPeriods bp
ON bp.BusinessPeriodId=e.BusinessPeriodId

LEFT JOIN Users u
ON u.UserId=e.CreatedBy

" + where + @"

ORDER BY e.ExamId DESC

OFFSET @Offset ROWS
FETCH NEXT @PageSize ROWS ONLY",

new
{
    // The page query gets the same filter parameters as the count, plus paging. For example, page
    // 3 skips (3-1)*10 = 20 rows.
    CompanyId,
    StatusFilter,
    BusinessPeriodId,
    ExamTypeItemId,
    Status,
    Offset = (PageNumber - 1) * PageSize,
    PageSize
});

        Exams = data.ToList();
        TimeZoneInfo userTz;

        // A missing session value falls back to the id "UTC". Any id the system cannot resolve
        // falls back to TimeZoneInfo.Utc.
        try
        {
            userTz = TimeZoneInfo.FindSystemTimeZoneById(
                HttpContext.Session.GetString("TimeZoneId") ?? "UTC");
        }
        catch
        {
            userTz = TimeZoneInfo.Utc;
        }

        /* EXAM TYPE DECODE */

        foreach (var x in Exams)
        {
            // Stored times are treated as UTC. SpecifyKind tags them so ConvertTimeFromUtc will
            // accept them.
            x.CreatedAt = TimeZoneInfo.ConvertTimeFromUtc(
                DateTime.SpecifyKind(x.CreatedAt, DateTimeKind.Utc), userTz);
            // Any id outside 1 to 8 is shown as "Unknown".
            x.ExamType =
                x.ExamTypeItemId switch
                {
                    1 => "Unit Test",
                    2 => "Weekly Test",
                    3 => "Monthly Test",
                    4 => "Quarterly",
                    5 => "Half Yearly",
                    6 => "Annual",
                    7 => "Practical",
                    8 => "Viva",
                    _ => "Unknown"
                };
        }

        return Page();
    }
}

/// <summary>
/// Dapper fills this by column name, using the BusinessPeriod and CreatedBy aliases. ExamType is
/// never read from SQL and is filled in afterward.
/// </summary>
public class ExamVM
{
    public long ExamId { get; set; }

    public long ExamTypeItemId { get; set; }

    public string ExamName { get; set; } = "";

    public string ExamType { get; set; } = "";

    public string BusinessPeriod { get; set; } = "";

    public DateTime StartDate { get; set; }

    public DateTime EndDate { get; set; }

    /// <summary>
    /// Null when the exam has no result date.
    /// </summary>
    public DateTime? ResultDate { get; set; }

    public string Status { get; set; } = "";

    public string QuestionPaperName { get; set; }

    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Stays null when the LEFT JOIN finds no matching user.
    /// </summary>
    public string CreatedBy { get; set; }
}
