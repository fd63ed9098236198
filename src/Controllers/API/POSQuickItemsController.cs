/*
 * Serves a point-of-sale screen with active categories and paged quick-sale items for the caller's
 * company, read through Dapper from the B2BDB connection. Both actions take CompanyId from the
 * user's claims, return 401 when that claim is absent, and limit every query to that company.
 */
using Dapper;

using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;

namespace TalriVan.Controllers.API;

[ApiController]
[Route("api/pos/quickitems")]
public class POSQuickItemsController : ControllerBase
{
    private readonly IConfiguration _config;

    public POSQuickItemsController(IConfiguration config)
    {
        _config = config;
    }

    // ======================================================
    // CATEGORIES
    // ======================================================
    [HttpGet("categories")]
    public async Task<IActionResult> GetCategories()
    {
        using var con = new SqlConnection(_config.GetConnectionString("B2BDB"));

        var companyIdClaim =
            User.FindFirst("CompanyId");

        if (companyIdClaim == null)
            return Unauthorized();

        // long.Parse throws if the claim value is not a number, so a malformed claim fails the
        // request instead of returning 401.
        long companyId =
            long.Parse(companyIdClaim.Value);

        var categories = await con.QueryAsync(@"
SELECT
    CategoryId,
    CategoryName
FROM Categories
WHERE CompanyId = @CompanyId
AND IsActive = 1
ORDER BY CategoryName",
            new
            {
                CompanyId = companyId
            });

        return Ok(categories);
    }

    // ======================================================
    // QUICK ITEMS
    // ======================================================
    [HttpGet]
    public async Task<IActionResult> GetQuickItems(
        long? categoryId = null,
        int page = 1)
    {
        using var con = new SqlConnection(_config.GetConnectionString("B2BDB"));

        var companyIdClaim =
            User.FindFirst("CompanyId");

        if (companyIdClaim == null)
            return Unauthorized();

        long companyId =
            long.Parse(companyIdClaim.Value);

        // Page size is fixed at 12; for example, page 3 skips (3-1)*12 = 24 rows and takes the
        // next 12.
        const int pageSize = 12;

        // Pages below 1 are raised to 1 so the computed offset is never negative.
        if (page < 1)
            page = 1;

        // When categoryId is null, the IS NULL branch matches every row, so quick items from all
        // categories are returned; ORDER BY ItemName gives OFFSET/FETCH the order it needs for
        // paging.
        var items = await con.QueryAsync(@"
SELECT
    ItemId,
    ItemName,
    DefaultPrice,
    TaxPercent,
    DiscountPercent,
    ImageUrl,
    CategoryId
FROM Items
WHERE CompanyId = @CompanyId
AND IsActive = 1
AND IsQuickItem = 1
AND
(
    @CategoryId IS NULL
    OR CategoryId = @CategoryId
)
ORDER BY ItemName
OFFSET @Skip ROWS
FETCH NEXT @Take ROWS ONLY",
            new
            {
                CompanyId = companyId,
                CategoryId = categoryId,
                Skip = (page - 1) * pageSize,
                Take = pageSize
            });

        return Ok(items);
    }
}
