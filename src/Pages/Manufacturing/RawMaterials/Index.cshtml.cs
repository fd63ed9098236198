/*
 * Lists the session company's raw materials joined to their items, one page at a time, with an
 * optional text search. OnGetAsync picks up a success message left in TempData by a create or edit
 * redirect. LoadRawMaterialsAsync then counts the matching rows, clamps PageNumber to the
 * resulting page range and fetches that page, highest ID first.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using System.ComponentModel.DataAnnotations;

namespace TalriVan.Pages.Manufacturing.RawMaterials;

public class IndexModel : PageModel
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<IndexModel> _logger;

    public IndexModel(
        IConfiguration configuration,
        ILogger<IndexModel> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    public List<RawMaterialListItem> RawMaterials { get; set; } =
        new();

    /// <summary>
    /// Bound from the query string on GET, so search and page survive links and refreshes.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? SearchTerm { get; set; }

    [BindProperty(SupportsGet = true)]
    public int PageNumber { get; set; } = 1;

    public int PageSize { get; set; } = 10;

    public int TotalRecords { get; set; }

    /// <summary>
    /// Rounds up: 25 records at 10 per page give 3 pages, and no records give 0.
    /// </summary>
    public int TotalPages =>
        (int)Math.Ceiling(
            TotalRecords / (double)PageSize);

    public string? ErrorMessage { get; set; }

    public string? SuccessMessage { get; set; }

    public async Task<IActionResult> OnGetAsync()
    {
        try
        {
            var companyId = GetCompanyId();

            if (!companyId.HasValue)
            {
                ErrorMessage =
                    "Company information could not be determined.";

                return Page();
            }

            // Reading TempData marks the entry for removal, so the message shows only once.
            SuccessMessage =
                TempData["SuccessMessage"]?.ToString();

            await LoadRawMaterialsAsync(companyId.Value);

            return Page();
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Error loading Raw Materials");

            ErrorMessage =
                "RAW MATERIALS SQL ERROR: " +
                ex.Message;

            return Page();
        }
    }

    private async Task LoadRawMaterialsAsync(
        int companyId)
    {
        await using var con = new SqlConnection(
            _configuration.GetConnectionString("B2BDB"));

        string countSql = @"
SELECT COUNT(1)

FROM dbo.RawMaterials rm

INNER JOIN dbo.Items i
    ON i.ItemId = rm.ItemId

WHERE rm.CompanyId = @CompanyId
";

        // The same search condition is appended to both the count query and the page query, so
        // TotalRecords matches the rows being paged.
        if (!string.IsNullOrWhiteSpace(SearchTerm))
        {
            countSql += @"
AND
(
       rm.RawMaterialCode LIKE @Search
    OR i.ItemName LIKE @Search
    OR i.SKU LIKE @Search
    OR rm.Description LIKE @Search
)
";
        }

        // With no search term the pattern becomes %%, but it goes unused because the filter was
        // not appended.
        int totalRecords =
            await con.ExecuteScalarAsync<int>(
                countSql,
                new
                {
                    CompanyId = companyId,
                    Search = "%" + SearchTerm?.Trim() + "%"
                });

        TotalRecords = totalRecords;

        // Clamped after counting because the upper bound depends on the count: page 7 with 23
        // records becomes page 3, offset 20. With no records PageNumber stays at least 1 and the
        // page query returns nothing.
        if (PageNumber < 1)
        {
            PageNumber = 1;
        }

        if (TotalPages > 0 && PageNumber > TotalPages)
        {
            PageNumber = TotalPages;
        }

        int offset = (PageNumber - 1) * PageSize;

        string sql = @"
SELECT
    rm.RawMaterialId,
    rm.RawMaterialCode,

    rm.ItemId,

    i.ItemName,
    i.SKU,

    rm.Description,

    rm.ReorderLevel,

    rm.IsActive,

    rm.CreatedDate

FROM dbo.RawMaterials rm

INNER JOIN dbo.Items i
    ON i.ItemId = rm.ItemId

WHERE rm.CompanyId = @CompanyId
";

        if (!string.IsNullOrWhiteSpace(SearchTerm))
        {
            sql += @"
AND
(
       rm.RawMaterialCode LIKE @Search
    OR i.ItemName LIKE @Search
    OR i.SKU LIKE @Search
    OR rm.Description LIKE @Search
)
";
        }

        // SQL Server needs ORDER BY before OFFSET/FETCH, and sorting on RawMaterialId gives a
        // stable order across pages.
        sql += @"
ORDER BY
    rm.RawMaterialId DESC

OFFSET @Offset ROWS
FETCH NEXT @PageSize ROWS ONLY;
";

        // Passing PageSize alone gives the parameter its property name, matching @PageSize.
        var data = await con.QueryAsync<RawMaterialListItem>(
            sql,
            new
            {
                CompanyId = companyId,
                Search = "%" + SearchTerm?.Trim() + "%",
                Offset = offset,
                PageSize
            });

        RawMaterials = data.ToList();
    }

    private int? GetCompanyId()
    {
        return HttpContext
            .Session
            .GetInt32("CompanyId");
    }

    public class RawMaterialListItem
    {
        public long RawMaterialId { get; set; }

        public string RawMaterialCode { get; set; } =
            string.Empty;

        public long ItemId { get; set; }

        public string ItemName { get; set; } =
            string.Empty;

        public string? SKU { get; set; }

        public string? Description { get; set; }

        public decimal ReorderLevel { get; set; }

        public bool IsActive { get; set; }

        public DateTime CreatedDate { get; set; }
    }
}
