/*
 * Runs a Razor page where a company manages per-customer item prices. OnGet loads the bulk-pricing
 * flag, the currency, the customer and item pick lists and one searched, paged slice of prices.
 * OnPostSave validates a posted customer, item and price. Inside one transaction it either copies
 * the old row into the audit table and updates it, or inserts a new row. OnGetPrice and
 * OnGetHistory answer script calls with JSON for one customer/item pair, and each of the four
 * handlers checks a permission before touching the database.
 */
using Dapper;
using TalriVan.Models;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.CustomerPrices
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        /// <summary>
        /// Filled by OnGet with the company's active, non-deleted customers of category CUSTOMER,
        /// sorted by name.
        /// </summary>
        public List<Customer> Customers { get; set; } = new();

        public List<Item> Items { get; set; } = new();

        /// <summary>
        /// Holds only the current page of prices, at most PageSize rows, not the whole filtered
        /// list.
        /// </summary>
        public List<CustomerPriceVM> Prices { get; set; } = new();

        public IndexModel(IConfiguration config,
      PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        /// <summary>
        /// False when the company has no CompanyERPSettings row or the column is null.
        /// </summary>
        public bool EnableBulkPricing { get; set; }
        public string Currency { get; set; } = "";

        /// <summary>
        /// Bound on POST only; 0 means nothing was chosen, and OnPostSave rejects it.
        /// </summary>
        [BindProperty]
        public long CustomerId { get; set; }

        [BindProperty]
        public long ItemId { get; set; }

        [BindProperty]
        public decimal UnitPrice { get; set; }

        /// <summary>
        /// Also bound from the query string so paging links work; OnGet clamps it into
        /// 1..TotalPages.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;
        /// <summary>
        /// Not bound, so every request uses 10 rows per page.
        /// </summary>
        public int PageSize { get; set; } = 10;
        /// <summary>
        /// Matched with LIKE against customer name, item name and SKU.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? SearchTerm { get; set; }

        public int TotalPages { get; set; }
        public int TotalRecords { get; set; }

        string Connection =>
            _config.GetConnectionString("B2BDB");

        /// <summary>
        /// Read from the claim on every access; throws if the claim is missing or not a number, so
        /// every query is scoped to the signed-in user's company.
        /// </summary>
        long CompanyId =>
            long.Parse(User.FindFirst("CompanyId")!.Value);

        /// <summary>
        /// Stored as CreatedBy or UpdatedBy when a price is saved.
        /// </summary>
        long UserId =>
            long.Parse(User.FindFirst(
                System.Security.Claims.ClaimTypes.NameIdentifier)!.Value);

        /// <summary>
        /// OnPostSave also calls this to refill the lists before redisplaying the form with errors.
        /// </summary>
        public async Task<IActionResult> OnGet()
        {
            if (!await _permissionService.HasPermission(
      HttpContext,
      "CUSTOMERS_VIEW"))
            {
                return RedirectToPage("/AccessDenied");
            }

            using SqlConnection con = new SqlConnection(Connection);

            // Reading the scalar as bool? makes a missing row come back as null instead of
            // throwing, and the next line maps that to false.
            var bulkSetting =
        await con.ExecuteScalarAsync<bool?>(@"
    SELECT EnableBulkPricing
    FROM CompanyERPSettings
    WHERE CompanyId = @CompanyId",
        new { CompanyId });

            EnableBulkPricing =
                bulkSetting ?? false;

            var currency = await con.ExecuteScalarAsync<string>(@"
SELECT TOP 1 c.CurrencyCode
FROM Companies comp
JOIN Currencies c 
    ON comp.Country = c.CountryCode
WHERE comp.CompanyId = @CompanyId
AND c.IsActive = 1",
    new { CompanyId });

            // No active currency for the company's country leaves an empty string rather than
            // null.
            Currency = currency ?? "";

            var customers = await con.QueryAsync<Customer>(@"
SELECT CustomerId, CustomerName
FROM Customers
WHERE CompanyId=@CompanyId
AND CustomerCategory='CUSTOMER'
AND Status='ACTIVE'
AND IsDeleted=0
ORDER BY CustomerName",
new { CompanyId });

            Customers = customers.ToList();

            var items = await con.QueryAsync<Item>(@"


SELECT ItemId, ItemName, SKU, CategoryId
FROM Items
WHERE CompanyId=@CompanyId
AND IsActive=1
ORDER BY ItemName",
new { CompanyId });

            Items = items.ToList();

            // The same filter text feeds both the count and the page query, so TotalPages always
            // matches the rows that can be fetched. Only fixed SQL is concatenated; the search
            // value itself travels as the @search parameter.
            string where = "WHERE p.CompanyId=@CompanyId AND p.Status='ACTIVE'";

            if (!string.IsNullOrWhiteSpace(SearchTerm))
            {
                where += @" AND (


c.CustomerName LIKE @search
OR i.ItemName LIKE @search
OR i.SKU LIKE @search
)";
            }

            var countsql = $@"
SELECT COUNT(*)
FROM CustomerItemPrices p
LEFT JOIN Customers c ON p.CustomerId=c.CustomerId
LEFT JOIN Items i ON p.ItemId=i.ItemId
{where}";

            // @search is sent even when the filter doesn't use it; with no SearchTerm it becomes
            // "%%".
            var totalRecords = await con.ExecuteScalarAsync<int>(
                countsql,
                new
                {
                    CompanyId,
                    search = "%" + SearchTerm + "%"
                });


            TotalRecords = totalRecords;
            // For example, 23 matches at 10 per page gives ceil(2.3) = 3 pages, and 0 matches
            // gives 0 pages.
            TotalPages = (int)Math.Ceiling(
                (double)TotalRecords / PageSize);

            // Asking for page 5 of 3 falls back to page 3. With 0 pages this is skipped, and the
            // next check sets page 1.
            if (PageNumber > TotalPages && TotalPages > 0)
            {
                PageNumber = TotalPages;
            }
            if (PageNumber < 1)
            {
                PageNumber = 1;
            }
            // SQL Server needs the ORDER BY for OFFSET/FETCH. LEFT JOINs keep a price row even
            // when its customer, item or category row is missing.
            var sql = $@"


SELECT
p.CustomerItemPriceId,
p.CustomerId,
p.ItemId,
c.CustomerName,
i.SKU,
i.ItemName,
cat.CategoryName,
p.UnitPrice,
p.EffectiveFrom
FROM CustomerItemPrices p
LEFT JOIN Customers c ON p.CustomerId=c.CustomerId
LEFT JOIN Items i ON p.ItemId=i.ItemId
LEFT JOIN Categories cat ON i.CategoryId=cat.CategoryId
{where}
ORDER BY c.CustomerName,i.SKU desc
OFFSET @Offset ROWS
FETCH NEXT @PageSize ROWS ONLY";

            // Page 3 gives Offset (3-1)*10 = 20, so rows 21 to 30 are returned.
            var prices = await con.QueryAsync<CustomerPriceVM>(
                sql,
                new
                {
                    CompanyId,
                    search = "%" + SearchTerm + "%",
                    Offset = (PageNumber - 1) * PageSize,
                    PageSize
                });

            Prices = prices.ToList();

            return Page();
        }

        public async Task<IActionResult> OnPostSave()
        {
            if (!await _permissionService.HasPermission(
      HttpContext,
      "CUSTOMERS_MANAGE"))
            {
                return RedirectToPage("/AccessDenied");
            }

            // Every check runs before ModelState is tested, so the user sees all errors at once.
            if (CustomerId == 0)
                ModelState.AddModelError("", "Please select customer");

            if (ItemId == 0)
                ModelState.AddModelError("", "Please select item");
            if (UnitPrice < 0.01m)
                ModelState.AddModelError(
                    "UnitPrice",
                    "Unit Price must be at least 0.01.");
            if (UnitPrice > 999999999.99m)
                ModelState.AddModelError(
                    "UnitPrice",
                    "Unit Price cannot exceed 999999999.99.");
            // Rejects values with more than two decimals; for example 12.505 rounds to 12.5 or
            // 12.51 and so differs, while 12.5 passes.
            if (decimal.Round(UnitPrice, 2) != UnitPrice)
                ModelState.AddModelError(
                    "UnitPrice",
                    "Unit Price can have a maximum of 2 decimal places.");

            if (!ModelState.IsValid)
            {
                // The lists are not posted back, so OnGet rebuilds them; its own return value is
                // ignored.
                await OnGet();
                return Page();
            }

            using SqlConnection con = new SqlConnection(Connection);

            // BeginTransaction needs an open connection, so it is opened explicitly here.
            await con.OpenAsync();

            using var tran = con.BeginTransaction();

            try
            {
                // Every command below passes tran because SqlClient refuses commands on a
                // connection with a pending transaction unless they are enlisted.
                var existing = await con.QueryFirstOrDefaultAsync(
           @"
SELECT *
FROM CustomerItemPrices
WHERE CompanyId=@CompanyId
AND CustomerId=@CustomerId
AND ItemId=@ItemId",
        new
        {
            CompanyId,
            CustomerId,
            ItemId
        },
        tran);

                // The item and customer ids come from the form, so both are re-checked to be
                // active and to belong to this company.
                var itemExists = await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM Items
WHERE ItemId=@ItemId
AND CompanyId=@CompanyId
AND IsActive=1",
            new { ItemId, CompanyId },
            tran);

                if (itemExists == 0)
                {
                    tran.Rollback();
                    ModelState.AddModelError("", "Invalid item");
                    await OnGet();
                    return Page();
                }
                var customerExists = await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM Customers
WHERE CustomerId=@CustomerId
AND CompanyId=@CompanyId
AND Status='ACTIVE'
AND IsDeleted=0",
            new { CustomerId, CompanyId },
            tran);

                if (customerExists == 0)
                {
                    tran.Rollback();
                    ModelState.AddModelError("", "Invalid customer");
                    await OnGet();
                    return Page();
                }

                // UPDATE EXISTING PRICE
                if (existing != null)
                {
                    // An unchanged price ends the request with no update and no audit row.
                    if (existing.UnitPrice == UnitPrice)
                    {
                        tran.Rollback();
                        return RedirectToPage();
                    }
                    // INSERT OLD RECORD INTO AUDIT TABLE

                    await con.ExecuteAsync(
@"


INSERT INTO CustomerItemPrices_AUD
(
CustomerItemPriceId,
CompanyId,
CustomerId,
ItemId,
UnitPrice,
EffectiveFrom,
EffectiveTo,
Status,
CreatedBy,
CreatedAt,
UpdatedBy,
UpdatedAt
)
SELECT
CustomerItemPriceId,
CompanyId,
CustomerId,
ItemId,
UnitPrice,
EffectiveFrom,
@EffectiveTo,
Status,
CreatedBy,
ISNULL(CreatedAt,@CreatedAt),
UpdatedBy,
UpdatedAt
FROM CustomerItemPrices
WHERE CustomerItemPriceId=@Id",
new
{
    Id = (long)existing.CustomerItemPriceId,
    EffectiveTo = DateTime.UtcNow,
    CreatedAt = DateTime.UtcNow
},
tran);

                    // The new price's EffectiveFrom is taken from a separate UtcNow call, so it
                    // can differ slightly from the audit row's EffectiveTo.
                    await con.ExecuteAsync(
        @"


UPDATE CustomerItemPrices
SET
UnitPrice=@UnitPrice,
EffectiveFrom=@EffectiveFrom,
UpdatedBy=@UserId,
UpdatedAt=@UpdatedAt
WHERE CustomerItemPriceId=@Id",
        new
        {
            Id = existing.CustomerItemPriceId,
            UnitPrice = UnitPrice,
            UserId = UserId,
            EffectiveFrom = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        },
        tran);
                }

                // INSERT NEW RECORD
                else
                {
                    // A first price for the pair starts ACTIVE and writes no audit row, so history
                    // only grows once a price changes.
                    await con.ExecuteAsync(@"
INSERT INTO CustomerItemPrices
(
CompanyId,
CustomerId,
ItemId,
UnitPrice,
EffectiveFrom,
Status,
CreatedBy,
CreatedAt
)
VALUES
(
@CompanyId,
@CustomerId,
@ItemId,
@UnitPrice,
@EffectiveFrom,
'ACTIVE',
@UserId,
@CreatedAt
)",
        new
        {
            CompanyId,
            CustomerId,
            ItemId,
            UnitPrice,
            UserId,
            EffectiveFrom = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        },
        tran);
                }

                tran.Commit();

                // Redirecting after the commit makes a browser refresh issue a GET instead of
                // posting the save again.
                return RedirectToPage();
            }
            catch (SqlException ex)
            {
                tran.Rollback();

                // An overflow reported by the database becomes a form error. Any other
                // SqlException is rethrown after the rollback.
                if (ex.Message.Contains("Arithmetic overflow"))
                {
                    ModelState.AddModelError("", "Unit price exceeds allowed limit");
                    await OnGet();
                    return Page();
                }

                throw;
            }
        }

        /// <summary>
        /// Returns the stored UnitPrice and EffectiveFrom for one pair, or JSON null when none
        /// exists. A failed permission check returns a JSON error object instead of a redirect.
        /// </summary>
        public async Task<IActionResult> OnGetPrice(long customerId, long itemId)
        {
            if (!await _permissionService.HasPermission(
      HttpContext,
      "CUSTOMERS_VIEW"))
            {
                return new JsonResult(new { error = "Access Denied" });
            }

            using SqlConnection con = new SqlConnection(Connection);

            var price = await con.QueryFirstOrDefaultAsync(@"


SELECT UnitPrice,EffectiveFrom
FROM CustomerItemPrices
WHERE CompanyId=@CompanyId
AND CustomerId=@customerId
AND ItemId=@itemId",
new
{
    CompanyId,
    customerId,
    itemId
});

            return new JsonResult(price);
        }
        /// <summary>
        /// Lists only the audit rows, that is, the superseded prices, newest first. The current
        /// price is not among them.
        /// </summary>
        public async Task<IActionResult> OnGetHistory(long customerId, long itemId)
        {
            if (!await _permissionService.HasPermission(
      HttpContext,
      "CUSTOMERS_VIEW"))
            {
                return new JsonResult(new { error = "Access Denied" });
            }

            using SqlConnection con = new SqlConnection(Connection);

            // A missing or unknown session time zone falls back to UTC, because
            // FindSystemTimeZoneById throws for ids it does not recognise.
            var userTimeZoneId =
                HttpContext.Session.GetString("TimeZoneId") ?? "UTC";

            TimeZoneInfo tz;

            try
            {
                tz = TimeZoneInfo.FindSystemTimeZoneById(userTimeZoneId);
            }
            catch
            {
                tz = TimeZoneInfo.Utc;
            }

            var data = await con.QueryAsync(@"
SELECT
    UnitPrice,
    EffectiveFrom,
    EffectiveTo
FROM CustomerItemPrices_AUD
WHERE CompanyId=@CompanyId
AND CustomerId=@customerId
AND ItemId=@itemId
ORDER BY EffectiveFrom DESC",
new
{
    CompanyId,
    customerId,
    itemId
});

            // SQL datetime values come back with Kind Unspecified. Marking them UTC lets
            // ConvertTimeFromUtc shift them into the user's zone, formatted day/month/year on a
            // 12-hour clock with AM/PM.
            var result = data.Select(x => new
            {
                UnitPrice = x.UnitPrice,

                EffectiveFrom =
                    TimeZoneInfo.ConvertTimeFromUtc(
                        DateTime.SpecifyKind(
                            x.EffectiveFrom,
                            DateTimeKind.Utc),
                        tz)
                        .ToString("dd/MM/yyyy hh:mm:ss tt"),

                EffectiveTo =
                    x.EffectiveTo == null
                        ? "Current"
                        : TimeZoneInfo.ConvertTimeFromUtc(
                            DateTime.SpecifyKind(
                                x.EffectiveTo,
                                DateTimeKind.Utc),
                            tz)
                              .ToString("dd/MM/yyyy hh:mm:ss tt")
            });

            return new JsonResult(result);
        }
    }

}
