/*
 * Lists the company's wholesale orders a page at a time, newest OrderId first, with an optional
 * text filter over order number, customer name and status. After the WHOLESALE_ORDERS_VIEW check,
 * the handler counts the matching orders and clamps the requested page to the available range. It
 * then fetches that page with each order's ordered and delivered totals. Search and PageNumber are
 * bound from the query string.
 */
using System.Security.Claims;
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Wholesale.Orders;

public class IndexModel : PageModel
{
    private readonly IConfiguration _config;

    private readonly PermissionService _permissionService;

    public List<WholesaleOrderVM> Orders { get; set; }
        = new();

    [BindProperty(SupportsGet = true)]
    public string? Search { get; set; }

    [BindProperty(SupportsGet = true)]
    public int PageNumber { get; set; } = 1;

    /// <summary>
    /// Fixed at 10 and not bound, so a request cannot change the page size.
    /// </summary>
    public int PageSize { get; set; } = 10;

    public int TotalRecords { get; set; }

    public int TotalPages { get; set; }

    public IndexModel(
        IConfiguration config,
        PermissionService permissionService)
    {
        _config = config;

        _permissionService = permissionService;
    }

    private string Connection =>
        _config.GetConnectionString("B2BDB")!;

    /// <summary>
    /// Parsed from the CompanyId claim on each access and throws if the claim is absent or not a
    /// number.
    /// </summary>
    private long CompanyId =>
        long.Parse(User.FindFirst("CompanyId")!.Value);

    public async Task<IActionResult> OnGetAsync()
    {
        var allowed =
            await _permissionService.HasPermission(
                HttpContext,
                "WHOLESALE_ORDERS_VIEW");

        if (!allowed)
        {
            return RedirectToPage("/AccessDenied");
        }

        // Trimming turns a whitespace-only search into an empty string, which the SQL treats the
        // same as no search.
        Search = Search?.Trim();

        using var con =
            new SqlConnection(Connection);

        // ================= TOTAL COUNT =================

        var countSql = @"
SELECT COUNT(DISTINCT o.OrderId)

FROM OrderHeaders o

INNER JOIN Customers c
    ON c.CustomerId = o.CustomerId

INNER JOIN OrderLines ol
    ON ol.OrderId = o.OrderId

WHERE o.CompanyId = @CompanyId

AND (
       @Search IS NULL
       OR @Search = ''
       OR o.OrderNumber LIKE '%' + @Search + '%'
       OR c.CustomerName LIKE '%' + @Search + '%'
       OR o.Status LIKE '%' + @Search + '%'
   )";

        // COUNT(DISTINCT) is needed because the join to OrderLines yields one row per line. The
        // INNER JOIN leaves orders with no lines out of both the count and the list, so the two
        // agree.
        TotalRecords =
            await con.ExecuteScalarAsync<int>(countSql,
                new
                {
                    CompanyId,
                    Search
                });

        // Example: 23 matches at 10 per page give 2.3, rounded up to 3 pages.
        TotalPages =
            (int)Math.Ceiling(
                TotalRecords / (double)PageSize);

        // A page below 1 becomes 1, and a page past the end becomes the last page. With no matches
        // TotalPages is 0, so the page stays 1 and the offset is 0.
        if (PageNumber < 1)
            PageNumber = 1;

        if (TotalPages > 0 &&
            PageNumber > TotalPages)
        {
            PageNumber = TotalPages;
        }

        // Example: page 3 skips (3 - 1) * 10 = 20 rows.
        var offset =
            (PageNumber - 1) * PageSize;

        // ================= ORDERS =================

        var sql = @"
SELECT
    o.OrderId,
    o.OrderNumber,
    o.OrderDate,
    o.Status,
    o.Currency,
    o.GrandTotal,
    c.CustomerName,

    ISNULL(SUM(ol.Quantity), 0) AS TotalQty,
    ISNULL(SUM(ol.DeliveredQty), 0) AS DeliveredQty

FROM OrderHeaders o

INNER JOIN Customers c
    ON c.CustomerId = o.CustomerId

INNER JOIN OrderLines ol
    ON ol.OrderId = o.OrderId

WHERE o.CompanyId = @CompanyId

AND (
       @Search IS NULL
       OR @Search = ''
       OR o.OrderNumber LIKE '%' + @Search + '%'
       OR c.CustomerName LIKE '%' + @Search + '%'
       OR o.Status LIKE '%' + @Search + '%'
   )

GROUP BY
    o.OrderId,
    o.OrderNumber,
    o.OrderDate,
    o.Status,
    o.Currency,
    o.GrandTotal,
    c.CustomerName

ORDER BY o.OrderId DESC

OFFSET @Offset ROWS
FETCH NEXT @PageSize ROWS ONLY";

        var orders =
            await con.QueryAsync<WholesaleOrderVM>(
                sql,
                new
                {
                    CompanyId,
                    Search,
                    Offset = offset,
                    PageSize
                });

        // TotalQty and DeliveredQty are sums over each order's lines, produced by the GROUP BY.
        Orders = orders.ToList();

        return Page();
    }
}

public class WholesaleOrderVM
{
    public long OrderId { get; set; }

    public string OrderNumber { get; set; } = "";

    public DateTime OrderDate { get; set; }

    public string CustomerName { get; set; } = "";

    public string Currency { get; set; } = "";

    public string Status { get; set; } = "";

    public decimal GrandTotal { get; set; }

    public decimal TotalQty { get; set; }

    public decimal DeliveredQty { get; set; }

    /// <summary>
    /// Computed from the two sums rather than read from SQL; e.g. 15 ordered and 9 delivered gives
    /// 6.
    /// </summary>
    public decimal PendingQty
        => TotalQty - DeliveredQty;
}
