/*
 * Lists one company's finished-goods records as a searchable, paged table. OnGetAsync reads the
 * company id from session and sends the user to login when it is missing. It then tidies the
 * search term and page number and calls LoadFinishedGoodsAsync. That method runs a count query and
 * a page query that share the same joins and filter, and it clamps the page number between the two
 * runs. SQL errors and other exceptions are logged and shown through ErrorMessage instead of being
 * rethrown, so the page still renders.
 */
using System.Data;
using System.ComponentModel.DataAnnotations;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Manufacturing.FinishedGoods;

public class ExistingFinishedGood
{
    public long FinishedGoodId {
    get;
    set; }

    public long WorkOrderId
    {
        get;
        set;
    }

    public decimal ProducedQuantity
    {
        get;
        set;
    }

    /// <summary>
    /// Starts as "Draft" unless a caller or mapper assigns another value.
    /// </summary>
    public string Status { get; set; } = "Draft";


    public long ProductItemId
    {
        get;
        set;
    }

    /// <summary>
    /// Nullable because a finished good need not belong to a production order.
    /// </summary>
    public long? ProductionOrderId
    {
        get;
        set;
    }
}

/// <summary>
/// Every field except the id is nullable, so rows with missing values map to null instead of
/// failing to convert.
/// </summary>
public class ProductionStockTransaction
{
    public long TransactionId { get; set; }

    public long? ItemId { get; set; }

    public long? WarehouseId { get; set; }

    public decimal? Quantity { get; set; }
}

public class InventoryStockRow
{
    public long InventoryStockId { get; set; }

    public decimal AvailableQty { get; set; }

    public decimal ReservedQty { get; set; }
}

/// <summary>
/// Holds the same available/reserved pair as InventoryStockRow, but its id is an int rather than a
/// long.
/// </summary>
public class FinishedGoodsStockRow
{
    public int FinishedGoodsStockId { get; set; }

    public decimal AvailableQty { get; set; }

    public decimal ReservedQty { get; set; }
}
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

    /// <summary>
    /// SupportsGet binds the search term and page number from the query string on GET, so paging
    /// and search links can carry them.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? SearchTerm { get; set; }

    [BindProperty(SupportsGet = true)]
    public int PageNumber { get; set; } = 1;

    /// <summary>
    /// Set by LoadFinishedGoodsAsync; TotalPages is at least 1 even when nothing matches.
    /// </summary>
    public int TotalRows { get; set; }

    public int TotalPages { get; set; }

    /// <summary>
    /// Not bound, so a request cannot change the page size; it drives both the page count and the
    /// OFFSET/FETCH window.
    /// </summary>
    public int PageSize { get; set; } = 10;

    public string? ErrorMessage { get; set; }

    public string? SuccessMessage { get; set; }

    public List<FinishedGoodListItem> FinishedGoods { get; set; } = new();

    public async Task<IActionResult> OnGetAsync()
    {
        try
        {
            // A null id means no company in session; the redirect happens before any database
            // work.
            var companyId = GetCompanyId();

            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            // Reading TempData consumes the entry, so a message left by a redirecting page shows
            // only once.
            SuccessMessage = TempData["SuccessMessage"]?.ToString();

            // Whitespace-only input becomes null, which makes the SQL test "@Search IS NULL" true
            // and turns the filter off.
            SearchTerm = string.IsNullOrWhiteSpace(SearchTerm)
                ? null
                : SearchTerm.Trim();

            // Only the lower bound is fixed here; the upper bound needs the row count, so it is
            // clamped inside LoadFinishedGoodsAsync.
            if (PageNumber < 1)
            {
                PageNumber = 1;
            }

            await LoadFinishedGoodsAsync(companyId.Value);

            return Page();
        }
        catch (SqlException sqlEx)
        {
            // This handler must come before the general one, because SqlException is also an
            // Exception; FinishedGoods stays an empty list when loading fails.
            _logger.LogError(
                sqlEx,
                "SQL error loading Finished Goods.");

            ErrorMessage =
                "FINISHED GOODS SQL ERROR: "
                + sqlEx.Message;

            return Page();
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Error loading Finished Goods.");

            ErrorMessage =
                "Unable to load Finished Goods: "
                + ex.Message;

            return Page();
        }
    }

    /// <summary>
    /// Opens one connection for both queries, then sets TotalRows, TotalPages, PageNumber and
    /// FinishedGoods in that order.
    /// </summary>
    private async Task LoadFinishedGoodsAsync(int companyId)
    {
        await using var con = new SqlConnection(
            _configuration.GetConnectionString("B2BDB"));

        await con.OpenAsync();

        // The joins and WHERE must match the page query exactly, or the totals will disagree with
        // the listed rows. The inner joins drop finished goods whose work order is deleted or
        // whose item is missing. The left joins keep rows that have no production order or line;
        // for those rows the po and pl LIKE tests yield NULL, so only the other conditions can
        // match them.
        const string countSql = @"
                SELECT COUNT(*)

                FROM dbo.FinishedGoods fg

                INNER JOIN dbo.WorkOrders wo
                    ON wo.WorkOrderId = fg.WorkOrderId
                   AND wo.CompanyId = fg.CompanyId
                   AND wo.IsDeleted = 0

                INNER JOIN dbo.Items i
                    ON i.ItemId = fg.ProductItemId
                   AND i.CompanyId = fg.CompanyId

                LEFT JOIN dbo.ProductionOrders po
                    ON po.ProductionOrderId =
                       fg.ProductionOrderId
                   AND po.CompanyId = fg.CompanyId
                   AND po.IsDeleted = 0

                LEFT JOIN dbo.ProductionLines pl
                    ON pl.ProductionLineId =
                       fg.ProductionLineId
                   AND pl.CompanyId = fg.CompanyId
                   AND pl.IsDeleted = 0

                WHERE fg.CompanyId = @CompanyId

                  AND
                  (
                        @Search IS NULL

                        OR fg.FinishedGoodCode
                           LIKE '%' + @Search + '%'

                        OR wo.WorkOrderCode
                           LIKE '%' + @Search + '%'

                        OR po.ProductionOrderCode
                           LIKE '%' + @Search + '%'

                        OR i.ItemName
                           LIKE '%' + @Search + '%'

                        OR i.SKU
                           LIKE '%' + @Search + '%'

                        OR pl.ProductionLineName
                           LIKE '%' + @Search + '%'

                        OR fg.Status
                           LIKE '%' + @Search + '%'
                  );
            ";

        TotalRows = await con.ExecuteScalarAsync<int>(
            countSql,
            new
            {
                CompanyId = companyId,
                Search = SearchTerm
            });

        // With 23 rows and a page size of 10, Math.Ceiling(2.3) gives 3 pages. With zero rows the
        // result is 1, so page 1 stays valid and the offset stays 0.
        TotalPages =
            TotalRows == 0
                ? 1
                : (int)Math.Ceiling(
                    TotalRows / (double)PageSize);

        // If a query string asks for page 7 but there are only 3 pages, PageNumber becomes 3 and
        // the offset becomes 20, which fetches rows 21 to 23.
        if (PageNumber > TotalPages)
        {
            PageNumber = TotalPages;
        }

        var offset =
            (PageNumber - 1) * PageSize;

        // SQL Server requires ORDER BY for OFFSET/FETCH. Sorting by FinishedGoodId descending puts
        // the highest ids first and gives each page a stable set of rows.
        const string sql = @"
                SELECT

                    fg.FinishedGoodId,

                    fg.FinishedGoodCode,

                    fg.WorkOrderId,

                    wo.WorkOrderCode,

                    fg.ProductionOrderId,

                    po.ProductionOrderCode,

                    fg.ProductItemId,

                    i.ItemName AS ProductName,

                    i.SKU,

                    fg.ProductionLineId,

                    pl.ProductionLineName,

                    fg.ReceiptDate,

                    fg.PlannedQuantity,

                    fg.ProducedQuantity,

                    fg.RejectedQuantity,

                    fg.UOM,

                    fg.Status,

                    fg.Description

                FROM dbo.FinishedGoods fg

                INNER JOIN dbo.WorkOrders wo
                    ON wo.WorkOrderId =
                       fg.WorkOrderId

                   AND wo.CompanyId =
                       fg.CompanyId

                   AND wo.IsDeleted = 0

                INNER JOIN dbo.Items i
                    ON i.ItemId =
                       fg.ProductItemId

                   AND i.CompanyId =
                       fg.CompanyId

                LEFT JOIN dbo.ProductionOrders po
                    ON po.ProductionOrderId =
                       fg.ProductionOrderId

                   AND po.CompanyId =
                       fg.CompanyId

                   AND po.IsDeleted = 0

                LEFT JOIN dbo.ProductionLines pl
                    ON pl.ProductionLineId =
                       fg.ProductionLineId

                   AND pl.CompanyId =
                       fg.CompanyId

                   AND pl.IsDeleted = 0

                WHERE fg.CompanyId =
                      @CompanyId

                  AND
                  (
                        @Search IS NULL

                        OR fg.FinishedGoodCode
                           LIKE '%' + @Search + '%'

                        OR wo.WorkOrderCode
                           LIKE '%' + @Search + '%'

                        OR po.ProductionOrderCode
                           LIKE '%' + @Search + '%'

                        OR i.ItemName
                           LIKE '%' + @Search + '%'

                        OR i.SKU
                           LIKE '%' + @Search + '%'

                        OR pl.ProductionLineName
                           LIKE '%' + @Search + '%'

                        OR fg.Status
                           LIKE '%' + @Search + '%'
                  )

                ORDER BY
                    fg.FinishedGoodId DESC

                OFFSET @Offset ROWS

                FETCH NEXT @PageSize ROWS ONLY;
            ";

        // Dapper maps result columns to FinishedGoodListItem properties by name, which is why
        // ItemName is aliased as ProductName. The anonymous member PageSize takes its name from
        // the property and fills @PageSize.
        var rows =
            await con.QueryAsync<FinishedGoodListItem>(
                sql,
                new
                {
                    CompanyId = companyId,
                    Search = SearchTerm,
                    Offset = offset,
                    PageSize
                });

        FinishedGoods = rows.ToList();
    }

    /// <summary>
    /// GetInt32 returns null when the key is absent, and OnGetAsync treats that as not logged in.
    /// </summary>
    private int? GetCompanyId()
    {
        return HttpContext.Session.GetInt32(
            "CompanyId");
    }

    /// <summary>
    /// One row of the page query; the nullable members match the left-joined production order and
    /// line columns and the nullable SKU and Description.
    /// </summary>
    public class FinishedGoodListItem
    {
        public long FinishedGoodId
        {
            get;
            set;
        }

        public string FinishedGoodCode
        {
            get; set;
        } = string.Empty;

        public long WorkOrderId
        {
            get;
            set;
        }

        public string WorkOrderCode
        {
            get; set;
        } = string.Empty;

        public long? ProductionOrderId
        {
            get;
            set;
        }

        public string? ProductionOrderCode
        {
            get;
            set;
        }

        public long ProductItemId
        {
            get;
            set;
        }

        public string ProductName
        {
            get; set;
        } = string.Empty;

        public string? SKU
        {
            get;
            set;
        }

        public long? ProductionLineId
        {
            get;
            set;
        }

        public string? ProductionLineName
        {
            get;
            set;
        }

        public DateTime ReceiptDate
        {
            get;
            set;
        }

        public decimal PlannedQuantity
        {
            get;
            set;
        }

        public decimal ProducedQuantity
        {
            get;
            set;
        }

        public decimal RejectedQuantity
        {
            get;
            set;
        }

        public string UOM
        {
            get; set;
        } = string.Empty;

        /// <summary>
        /// The query always selects fg.Status, so Dapper replaces this default with the stored
        /// value.
        /// </summary>
        public string Status
        {
            get; set;
        } = "Draft";

        public string? Description
        {
            get;
            set;
        }
    }
}
