/*
 * Shows one company's work orders a page at a time, with an optional text search. OnGetAsync takes
 * the company id from session and sends the user to login when it is missing. It then cleans up
 * the search text and page number and runs two queries on one connection: a count and a page of
 * rows, both using the same joins and filter. The count fills TotalCount, from which TotalPages is
 * worked out, and the rows are mapped into WorkOrderRow by column name or alias. Database and
 * other errors are logged and stored in TempData, and the page is still rendered.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace TalriVan.Pages.Manufacturing.WorkOrders;

public class IndexModel : PageModel
{
    private readonly IConfiguration           _configuration;
    private readonly ILogger<IndexModel> _logger;

    public List<WorkOrderRow> WorkOrders { get; set; } = new();

    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 10;

    public IndexModel(
        IConfiguration configuration,
        ILogger<IndexModel> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// B2BDB is tried first, then DefaultConnection. This property is first read inside the try in
    /// OnGetAsync, so its exception is caught by the general catch and shown as a load error.
    /// </summary>
    private string ConnectionString =>
        _configuration.GetConnectionString("B2BDB")
        ?? _configuration.GetConnectionString("DefaultConnection")
        ?? throw new InvalidOperationException(
            "B2BDB / DefaultConnection connection string was not found.");

    public string? Search { get; set; }
    public int TotalCount { get; set; }
    /// <summary>
    /// A zero count still reports one page so the pager has something to show. With 25 matches and
    /// PageSize 10, 25 / 10.0 = 2.5 rounds up to 3.
    /// </summary>
    public int TotalPages =>
        TotalCount == 0
        ? 1
        : (int)Math.Ceiling(
            TotalCount / (double)PageSize);

    public async Task<IActionResult> OnGetAsync(
        string? search,
        int page = 1)
    {
        var companyId =
            HttpContext.Session.GetInt32(
                "CompanyId");

        if (companyId == null)
            return RedirectToPage("/Login");

        // Blank or whitespace-only input becomes null, which matches the @Search IS NULL branch in
        // both queries, so every work order of the company is listed.
        Search =
            string.IsNullOrWhiteSpace(search)
            ? null
            : search.Trim();

        // Only the lower bound is enforced. A page past TotalPages gives an empty list while
        // TotalCount still holds the full match count.
        PageNumber =
            page < 1
            ? 1
            : page;

        // Rows to skip before the page starts, for example page 3 gives (3 - 1) * 10 = 20.
        int offset =
            (PageNumber - 1) * PageSize;

        try
        {
            await using var con =
                new SqlConnection(
                    ConnectionString);

            await con.OpenAsync();

            // The joins and WHERE clause here must match the page query below, or TotalPages will
            // not agree with the rows actually returned. The INNER JOIN drops work orders whose
            // production order is missing or deleted. The LEFT JOINs keep work orders with no
            // item, line or BOM; for those rows, the LIKE tests on the NULL joined columns are
            // never true.
            int c = await con.ExecuteScalarAsync<int>(
            @"
SELECT COUNT(1)
FROM dbo.WorkOrders wo

INNER JOIN dbo.ProductionOrders po
    ON po.ProductionOrderId = wo.ProductionOrderId
   AND po.CompanyId = wo.CompanyId
   AND po.IsDeleted = 0

LEFT JOIN dbo.Items i
    ON i.ItemId = wo.ProductItemId
   AND i.CompanyId = wo.CompanyId

LEFT JOIN dbo.ProductionLines pl
    ON pl.ProductionLineId = wo.ProductionLineId
   AND pl.CompanyId = wo.CompanyId

LEFT JOIN dbo.BOMs bom
    ON bom.BOMId = wo.BOMId
   AND bom.CompanyId = wo.CompanyId

WHERE wo.CompanyId = @CompanyId
  AND wo.IsDeleted = 0
  AND
  (
        @Search IS NULL
        OR @Search = ''

        OR wo.WorkOrderCode LIKE '%' + @Search + '%'

        OR po.ProductionOrderCode LIKE '%' + @Search + '%'

        OR i.ItemName LIKE '%' + @Search + '%'

        OR i.SKU LIKE '%' + @Search + '%'

        OR wo.OperationName LIKE '%' + @Search + '%'

        OR pl.ProductionLineName LIKE '%' + @Search + '%'

        OR bom.BOMCode LIKE '%' + @Search + '%'

        OR wo.Status LIKE '%' + @Search + '%'

        OR wo.Priority LIKE '%' + @Search + '%'
  );
",
            new
            {
                CompanyId =
                    companyId.Value,

                Search
            });

            // The count is stored before the page query runs, so it stays set even if that second
            // query fails.
            TotalCount = c;

            // Ordering by WorkOrderId DESC puts the newest ids first and gives OFFSET/FETCH a
            // fixed order, so pages neither overlap nor skip rows. The anonymous object takes
            // Search and PageSize from the properties of the same name.
            var rows = await con.QueryAsync<WorkOrderRow>(
    @"
SELECT

    wo.WorkOrderId,

    wo.WorkOrderCode,

    -- -------------------------------------------------------------
    -- PRODUCTION ORDER
    -- -------------------------------------------------------------

    wo.ProductionOrderId,

    po.ProductionOrderCode
        AS ProductionOrderCode,

    -- -------------------------------------------------------------
    -- PRODUCT
    -- -------------------------------------------------------------

    wo.ProductItemId,

    i.ItemName
        AS ProductName,

    i.SKU
        AS ProductSKU,

    -- -------------------------------------------------------------
    -- PRODUCTION LINE
    -- -------------------------------------------------------------

    wo.ProductionLineId,

    pl.ProductionLineName
        AS ProductionLineName,

    -- -------------------------------------------------------------
    -- BOM
    -- -------------------------------------------------------------

    wo.BOMId,

    bom.BOMCode
        AS BOMCode,

    -- -------------------------------------------------------------
    -- OPERATION
    -- -------------------------------------------------------------

    wo.OperationSequence,

    wo.OperationName,

    -- -------------------------------------------------------------
    -- QUANTITY
    -- -------------------------------------------------------------

    wo.PlannedQuantity,

    wo.UOM,

    -- -------------------------------------------------------------
    -- DATES
    -- -------------------------------------------------------------

    wo.PlannedStartDate,

    wo.PlannedEndDate,

    -- -------------------------------------------------------------
    -- STATUS
    -- -------------------------------------------------------------

    wo.Status,

    wo.Priority,

    wo.Description,

    wo.IsActive

FROM dbo.WorkOrders wo

INNER JOIN dbo.ProductionOrders po
    ON po.ProductionOrderId = wo.ProductionOrderId
   AND po.CompanyId = wo.CompanyId
   AND po.IsDeleted = 0

LEFT JOIN dbo.Items i
    ON i.ItemId = wo.ProductItemId
   AND i.CompanyId = wo.CompanyId

LEFT JOIN dbo.ProductionLines pl
    ON pl.ProductionLineId = wo.ProductionLineId
   AND pl.CompanyId = wo.CompanyId

LEFT JOIN dbo.BOMs bom
    ON bom.BOMId = wo.BOMId
   AND bom.CompanyId = wo.CompanyId

WHERE wo.CompanyId = @CompanyId
  AND wo.IsDeleted = 0

  AND
  (
        @Search IS NULL
        OR @Search = ''

        OR wo.WorkOrderCode LIKE '%' + @Search + '%'

        OR po.ProductionOrderCode LIKE '%' + @Search + '%'

        OR i.ItemName LIKE '%' + @Search + '%'

        OR i.SKU LIKE '%' + @Search + '%'

        OR wo.OperationName LIKE '%' + @Search + '%'

        OR pl.ProductionLineName LIKE '%' + @Search + '%'

        OR bom.BOMCode LIKE '%' + @Search + '%'

        OR wo.Status LIKE '%' + @Search + '%'

        OR wo.Priority LIKE '%' + @Search + '%'
  )

ORDER BY
    wo.WorkOrderId DESC

OFFSET @Offset ROWS
FETCH NEXT @PageSize ROWS ONLY;
",
    new
    {
        CompanyId =
            companyId.Value,

        Search,
        Offset = offset,
       PageSize
    });
            // The deferred Dapper result is turned into a List for the page to enumerate.
            WorkOrders = rows.AsList();

            return Page();
        }
        catch (SqlException ex)
        {
            // Only the company id goes into the structured log with the exception, not the search
            // text.
            _logger.LogError(
                ex,
                "SQL error loading Work Orders. CompanyId={CompanyId}",
                companyId.Value);

            // The message goes into TempData, and the page is returned with whatever WorkOrders
            // and TotalCount were set before the failure.
            TempData["Error"] =
                "Unable to load Work Orders: " +
                ex.Message;

            return Page();
        }
        catch (Exception ex)
        {
            // Handles everything that is not a SqlException, including the missing connection
            // string error.
            _logger.LogError(
                ex,
                "Error loading Work Orders. CompanyId={CompanyId}",
                companyId.Value);

            TempData["Error"] =
                "Unable to load Work Orders: " +
                ex.Message;

            return Page();
        }
    }

    /// <summary>
    /// Dapper fills these properties by matching the query's column names and aliases, for example
    /// ItemName AS ProductName. The nullable id and name pairs correspond to the LEFT JOIN tables,
    /// whose columns may come back NULL.
    /// </summary>
    public class WorkOrderRow
{
    public long WorkOrderId { get; set; }
    public string WorkOrderCode { get; set; } = "";

    // Production Order
    public long ProductionOrderId { get; set; }
    public string ProductionOrderCode { get; set; } = "";

    // Product
    public long ProductItemId { get; set; }
    public string ProductName { get; set; } = "";
    public string? ProductSKU { get; set; }

    // Production Line
    public long? ProductionLineId { get; set; }
    public string? ProductionLineName { get; set; }

    // BOM
    public long? BOMId { get; set; }
    public string? BOMCode { get; set; }

    // Operation
    public int OperationSequence { get; set; }
    public string OperationName { get; set; } = "";

    // Quantity
    public decimal PlannedQuantity { get; set; }
    public string UOM { get; set; } = "";

    // Dates
    public DateTime? PlannedStartDate { get; set; }
    public DateTime? PlannedEndDate { get; set; }

    // Status
    public string Status { get; set; } = "Draft";
    public string Priority { get; set; } = "Normal";

    public string? Description { get; set; }

    public bool IsActive { get; set; }
}
}
