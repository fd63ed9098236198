/*
 * Shows one wholesale order of the user's company with its customer, its latest invoice and all of
 * its lines. After the WHOLESALE_ORDERS_VIEW permission check, the handler loads the header and
 * returns not found when no matching order exists. It then looks up the invoice and loads the
 * lines, all on one connection that Dapper opens and closes for each query.
 */
using System.Security.Claims;
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Wholesale.Orders;

public class DetailsModel : PageModel
{
    private readonly IConfiguration _config;

    private readonly PermissionService _permissionService;

    public WholesaleOrderHeaderVM Order { get; set; }
        = new();

    public List<WholesaleOrderDetailVM> Lines { get; set; }
        = new();

    public DetailsModel(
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

    public async Task<IActionResult> OnGetAsync(long id)
    {
        var allowed =
            await _permissionService.HasPermission(
                HttpContext,
                "WHOLESALE_ORDERS_VIEW");

        if (!allowed)
        {
            return RedirectToPage("/AccessDenied");
        }

        using var con =
            new SqlConnection(Connection);

        // ================= ORDER HEADER =================

        var order =
            await con.QueryFirstOrDefaultAsync<WholesaleOrderHeaderVM>(@"
SELECT
    o.OrderId,
    o.OrderNumber,
    o.OrderDate,
    o.ExpectedDeliveryDate,
    o.Status,
    o.Currency,
    o.GrandTotal,
    c.CustomerName
FROM OrderHeaders o
INNER JOIN Customers c
    ON c.CustomerId = o.CustomerId
WHERE o.OrderId = @Id
AND o.CompanyId = @CompanyId",
                new
                {
                    Id = id,
                    CompanyId
                });

        Order = order;

        // Because of the INNER JOIN on Customers, an order with no matching customer is also
        // treated as not found.
        if (Order == null)
        {
            return NotFound();
        }

        // ================= INVOICE CHECK =================

        Order.InvoiceId =
            await con.ExecuteScalarAsync<long?>(@"
SELECT TOP 1 InvoiceId
FROM InvoiceHeaders
WHERE OrderId = @OrderId
AND CompanyId = @CompanyId
ORDER BY InvoiceId DESC",
                new
                {
                    OrderId = Order.OrderId,
                    CompanyId
                });

        // InvoiceId holds the highest-numbered invoice for the order, or null when
        // ExecuteScalarAsync finds no row; InvoiceExists only mirrors that.
        Order.InvoiceExists =
            Order.InvoiceId.HasValue;

        // ================= DETAILS =================

        var details =
            await con.QueryAsync<WholesaleOrderDetailVM>(@"
SELECT
    i.SKU,
    i.ItemName,
    ISNULL(w.WarehouseName,'') AS WarehouseName,
    ol.Quantity,
    ol.DeliveredQty,
    ol.UnitPrice,
    ol.LineTotal
FROM OrderLines ol

INNER JOIN OrderHeaders oh
    ON oh.OrderId = ol.OrderId
    AND oh.CompanyId = @CompanyId

INNER JOIN Items i
    ON i.ItemId = ol.ItemId

LEFT JOIN Warehouses w
    ON w.WarehouseId = ol.WarehouseId
    AND w.CompanyId = @CompanyId

WHERE ol.OrderId = @Id

ORDER BY i.ItemName",
                new
                {
                    Id = id,
                    CompanyId
                });

        // Unlike the delivery page, the lines include fully delivered ones, sorted by item name.
        // The OrderHeaders join repeats the company check. Because the warehouse join is filtered
        // by company and wrapped in ISNULL, a missing warehouse or one from another company shows
        // as an empty name.
        Lines = details.ToList();

        return Page();
    }
}

// ================= VIEW MODELS =================

public class WholesaleOrderHeaderVM
{
    public long OrderId { get; set; }

    public string OrderNumber { get; set; } = "";

    public DateTime OrderDate { get; set; }

    public DateTime ExpectedDeliveryDate { get; set; }

    public string CustomerName { get; set; } = "";

    public string Status { get; set; } = "";

    public string Currency { get; set; } = "";

    public decimal GrandTotal { get; set; }

    /// <summary>
    /// Set from InvoiceId after loading, not by the header query.
    /// </summary>
    public bool InvoiceExists { get; set; }

    public long? InvoiceId { get; set; }
}

public class WholesaleOrderDetailVM
{
    public string SKU { get; set; } = "";

    public string ItemName { get; set; } = "";

    public string WarehouseName { get; set; } = "";

    public decimal Quantity { get; set; }

    public decimal DeliveredQty { get; set; }

    public decimal UnitPrice { get; set; }

    public decimal LineTotal { get; set; }
}
