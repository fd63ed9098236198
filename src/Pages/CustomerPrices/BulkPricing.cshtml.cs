/*
 * Lists, adds and deactivates per-customer quantity-tier prices for items, scoped to the company
 * in the signed-in user's claims. Every handler checks a permission through PermissionService and
 * then the company's EnableBulkPricing setting, and redirects to /AccessDenied if either check
 * fails. OnGet loads the currency, active customers and items for the pickers, and one searchable
 * page of active price tiers. OnPostSave validates the posted fields, then checks the customer,
 * the item and range overlap in one transaction before inserting. When validation fails, it calls
 * OnGet to refill the lists before the page is shown again.
 */
using TalriVan.Models;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

using Dapper;

namespace TalriVan.Pages.CustomerPrices
{
    public class BulkPricingModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        /// <summary>
        /// Customers and Items feed the selection lists; OnGet reloads both, including after a
        /// failed save.
        /// </summary>
        public List<Customer> Customers { get; set; } = new();
        public List<Item> Items { get; set; } = new();
        /// <summary>
        /// Holds only the rows of the current page, at most PageSize of them.
        /// </summary>
        public List<BulkPriceVM> Prices { get; set; } = new();

        /// <summary>
        /// Stays empty when no active currency matches the company's country.
        /// </summary>
        public string Currency { get; set; } = "";

        /// <summary>
        /// One-based and bound from the query string on GET; OnGet lowers it to TotalPages when it
        /// is too large.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// Not bound, so every request pages by 10.
        /// </summary>
        public int PageSize { get; set; } = 10;

        public BulkPricingModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        /// <summary>
        /// The bound fields below bind only on POST; zero for CustomerId or ItemId means nothing
        /// was chosen.
        /// </summary>
        [BindProperty]
        public long CustomerId { get; set; }

        [BindProperty]
        public long ItemId { get; set; }

        [BindProperty]
        public decimal MinQuantity { get; set; }

        /// <summary>
        /// Null means the tier has no upper limit.
        /// </summary>
        [BindProperty]
        public decimal? MaxQuantity { get; set; }

        [BindProperty]
        public decimal UnitPrice { get; set; }

        /// <summary>
        /// Binds on GET as well, so the filter is kept across paging requests.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? SearchTerm { get; set; }

        public int TotalPages { get; set; }

        public int TotalRecords { get; set; }

        private string Connection =>
            _config.GetConnectionString("B2BDB");

        /// <summary>
        /// Parsed again on each access; a missing claim or non-numeric value throws rather than
        /// yielding zero.
        /// </summary>
        private long CompanyId =>
            long.Parse(User.FindFirst("CompanyId").Value);

        private long UserId =>
            long.Parse(User.FindFirst(
                System.Security.Claims.ClaimTypes.NameIdentifier).Value);

        /// <summary>
        /// Returns true only when a settings row exists and its value is true; a missing row or
        /// NULL column gives null, which compares as false.
        /// </summary>
        private async Task<bool> IsBulkPricingEnabledAsync()
        {
            using var con = new SqlConnection(Connection);

            var enabled =
                await con.ExecuteScalarAsync<bool?>(@"
                SELECT EnableBulkPricing
                FROM CompanyERPSettings
                WHERE CompanyId=@CompanyId",
                new { CompanyId });

            return enabled == true;
        }

        public async Task<IActionResult> OnGet()
        {
            var permission = await _permissionService.HasPermission(
                 HttpContext,
                 "CUSTOMERS_VIEW");

            if (!permission)
            {
                return RedirectToPage("/AccessDenied");
            }
            var enabled = await IsBulkPricingEnabledAsync();

            if (!enabled)
            {
                return RedirectToPage("/AccessDenied");
            }

            using var con = new SqlConnection(Connection);

            // TOP 1 takes a single row when several active currencies share the company's country.
            var cur = await con.ExecuteScalarAsync<string?>(@"
                SELECT TOP 1 c.CurrencyCode
                FROM Companies comp
                JOIN Currencies c
                    ON comp.Country = c.CountryCode
                WHERE comp.CompanyId=@CompanyId
                AND c.IsActive=1",
                new { CompanyId });

            Currency = cur ?? "";

            var customersQuery = @"
                SELECT CustomerId, CustomerName
                FROM Customers
                WHERE CompanyId=@CompanyId
                AND CustomerCategory='CUSTOMER'
                AND Status='ACTIVE'
                AND IsDeleted=0
                ORDER BY CustomerName";

            Customers = (await con.QueryAsync<Customer>(
                customersQuery,
                new { CompanyId })).ToList();

            var itemsQuery = @"
                SELECT ItemId, ItemName, SKU, CategoryId
                FROM Items
                WHERE CompanyId=@CompanyId
                AND IsActive=1
                ORDER BY ItemName";

            Items = (await con.QueryAsync<Item>(
                itemsQuery,
                new { CompanyId })).ToList();

            // The count query and the page query share this filter, so TotalRecords describes the
            // same rows that are paged.
            string where = @"
                WHERE p.CompanyId=@CompanyId
                AND p.Status='ACTIVE'";

            // The search parameter is always sent, but it is referenced only when this block adds
            // the LIKE conditions.
            if (!string.IsNullOrWhiteSpace(SearchTerm))
            {
                where += @"
                    AND (
                        c.CustomerName LIKE @search
                        OR i.ItemName LIKE @search
                        OR i.SKU LIKE @search
                    )";
            }

            // Uses the same LEFT JOINs as the page query, so tiers whose customer or item row is
            // missing are counted just as they are listed.
            var countSql = @"
                SELECT COUNT(*)
                FROM CustomerItemBulkPrices p
                LEFT JOIN Customers c
                    ON p.CustomerId=c.CustomerId
                LEFT JOIN Items i
                    ON p.ItemId=i.ItemId
                " + where;

            TotalRecords =
                await con.ExecuteScalarAsync<int>(
                    countSql,
                    new
                    {
                        CompanyId,
                        search = $"%{SearchTerm}%"
                    });

            // For example, 23 records with a page size of 10 give Ceiling(2.3) = 3 pages, and 0
            // records give 0 pages.
            TotalPages =
                (int)Math.Ceiling(
                    (double)TotalRecords / PageSize);

            // Requesting page 5 when there are 3 pages shows page 3; with no records the number is
            // left unchanged.
            if (PageNumber > TotalPages && TotalPages > 0)
                PageNumber = TotalPages;

            // Sorting by customer, SKU and MinQuantity puts one item's tiers together in ascending
            // order; SQL Server requires ORDER BY for OFFSET and FETCH.
            var pricingQuery = @"
                SELECT
                    p.CustomerItemBulkPriceId,
                    p.CustomerId,
                    p.ItemId,
                    c.CustomerName,
                    i.SKU,
                    i.ItemName,
                    cat.CategoryName,
                    p.MinQuantity,
                    p.MaxQuantity,
                    p.UnitPrice,
                    p.EffectiveFrom
                FROM CustomerItemBulkPrices p
                LEFT JOIN Customers c
                    ON p.CustomerId=c.CustomerId
                LEFT JOIN Items i
                    ON p.ItemId=i.ItemId
                LEFT JOIN Categories cat
                    ON i.CategoryId=cat.CategoryId
                " + where + @"
                ORDER BY
                    c.CustomerName,
                    i.SKU,
                    p.MinQuantity
                OFFSET @Offset ROWS
                FETCH NEXT @PageSize ROWS ONLY";

            // Page 3 skips (3 - 1) * 10 = 20 rows and returns the next 10.
            Prices = (await con.QueryAsync<BulkPriceVM>(
                pricingQuery,
                new
                {
                    CompanyId,
                    search = $"%{SearchTerm}%",
                    Offset = (PageNumber - 1) * PageSize,
                    PageSize
                })).ToList();

            return Page();
        }

        /// <summary>
        /// Saving requires CUSTOMERS_MANAGE rather than the view permission that OnGet checks.
        /// </summary>
        public async Task<IActionResult> OnPostSave()
        {
            var permission = await _permissionService.HasPermission(
                HttpContext,
               "CUSTOMERS_MANAGE");

            if (!permission)
            {
                return RedirectToPage("/AccessDenied");
            }

            var enabled = await IsBulkPricingEnabledAsync();

            if (!enabled)
            {
                return RedirectToPage("/AccessDenied");
            }

            // All field checks run before IsValid is tested, so every error is reported at once.
            if (CustomerId == 0)
                ModelState.AddModelError("",
                    "Please select customer");

            if (ItemId == 0)
                ModelState.AddModelError("",
                    "Please select item");

            if (MinQuantity <= 0)
                ModelState.AddModelError("",
                    "Minimum quantity must be greater than 0");

            // Equal minimum and maximum values are allowed, which makes a tier for a single
            // quantity.
            if (MaxQuantity.HasValue &&
                MaxQuantity.Value < MinQuantity)
                ModelState.AddModelError("",
                    "Maximum quantity must be greater than or equal to minimum quantity");


            // Together with the next check, this keeps the price between 0.01 and 999999999.99
            // inclusive.
            if (UnitPrice < 0.01M)
            {
                ModelState.AddModelError("UnitPrice", "Unit Price must be at least 0.01.");
            }

            if (UnitPrice > 999999999.99M)
            {
                ModelState.AddModelError(
                    "UnitPrice",
                    "Unit Price cannot exceed 999999999.99.");
            }

            // A price of 1.005 rounds to 1.00 and is rejected, while 1.50 equals its rounded value
            // and passes.
            if (Math.Round(UnitPrice, 2) != UnitPrice)
            {
                ModelState.AddModelError(
                    "UnitPrice",
                    "Unit Price can have a maximum of 2 decimal places.");
            }

            if (!ModelState.IsValid)
            {
                // OnGet repeats its own checks and fills the lists and the price page; its return
                // value is discarded so the posted values and errors are rendered.
                await OnGet();
                return Page();
            }

            using var con = new SqlConnection(Connection);

            // The connection is opened explicitly because BeginTransaction needs an open
            // connection, unlike Dapper calls that open it themselves.
            await con.OpenAsync();

            using var tran =
                con.BeginTransaction();

            try
            {
                // Each query passes tran, because SqlClient requires commands on a connection with
                // an active transaction to be enlisted in it.
                var customerExists =
                   await con.ExecuteScalarAsync<int>(@"
                        SELECT COUNT(*)
                        FROM Customers
                        WHERE CustomerId=@CustomerId
                        AND CompanyId=@CompanyId
                        AND CustomerCategory='CUSTOMER'
                        AND Status='ACTIVE'
                        AND IsDeleted=0",
                        new
                        {
                            CustomerId,
                            CompanyId
                        },
                        tran);

                if (customerExists == 0)
                {
                    // The rollback happens before OnGet runs; OnGet reads through its own separate
                    // connection.
                    tran.Rollback();

                    ModelState.AddModelError("",
                        "Invalid customer");

                    await OnGet();
                    return Page();
                }

                var itemExists =
                    await con.ExecuteScalarAsync<int>(@"
                        SELECT COUNT(*)
                        FROM Items
                        WHERE ItemId=@ItemId
                        AND CompanyId=@CompanyId
                        AND IsActive=1",
                        new
                        {
                            ItemId,
                            CompanyId
                        },
                        tran);

                if (itemExists == 0)
                {
                    tran.Rollback();

                    ModelState.AddModelError("",
                        "Invalid item");

                    await OnGet();
                    return Page();
                }

                // Two ranges overlap when each starts at or before the other's end, and a missing
                // maximum counts as 999999999999. Against an existing 10–50 tier, a new 50–100
                // range overlaps because the bounds are inclusive, 51–100 passes, and an
                // open-ended range from 60 passes because 60 > 50.
                var overlapExists =
                    await con.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(*)
                    FROM CustomerItemBulkPrices
                    WHERE CompanyId=@CompanyId
                    AND CustomerId=@CustomerId
                    AND ItemId=@ItemId
                    AND Status='ACTIVE'
                    AND
                    (
                        @MinQuantity <= ISNULL(MaxQuantity, 999999999999)
                        AND
                        ISNULL(@MaxQuantity, 999999999999) >= MinQuantity
                    )",
                    new
                    {
                        CompanyId,
                        CustomerId,
                        ItemId,
                        MinQuantity,
                        MaxQuantity
                    },
                    tran);

                if (overlapExists > 0)
                {
                    tran.Rollback();

                    ModelState.AddModelError("",
                        "This quantity range overlaps an existing bulk price range.");

                    await OnGet();
                    return Page();
                }

                // Only ACTIVE tiers were checked for overlap, so ranges that match inactive tiers
                // can still be inserted.
                await con.ExecuteAsync(@"
                    INSERT INTO CustomerItemBulkPrices
                    (
                        CompanyId,
                        CustomerId,
                        ItemId,
                        MinQuantity,
                        MaxQuantity,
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
                        @MinQuantity,
                        @MaxQuantity,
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
                        MinQuantity,
                        MaxQuantity,
                        UnitPrice,
                        EffectiveFrom = DateTime.UtcNow,
                        UserId,
                        CreatedAt = DateTime.UtcNow
                    },
                    tran);

                tran.Commit();

                // Redirecting to this page after commit means a browser refresh repeats the GET
                // rather than the insert.
                return RedirectToPage();
            }
            catch
            {
                // Rolls back on any failure in the block, then rethrows the original exception
                // unchanged.
                tran.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Soft-deletes a tier by marking it INACTIVE. Matching on CompanyId limits the change to
        /// the user's own company; an unknown id updates no rows and still redirects without an
        /// error.
        /// </summary>
        public async Task<IActionResult> OnPostDelete(long id)
        {
            var permission = await _permissionService.HasPermission(
                HttpContext,
               "CUSTOMERS_MANAGE");

            if (!permission)
            {
                return RedirectToPage("/AccessDenied");
            }

            var enabled = await IsBulkPricingEnabledAsync();
            if (!enabled)
            {
                return RedirectToPage("/AccessDenied");
            }

            using var con =
                new SqlConnection(Connection);

            await con.ExecuteAsync(@"
                UPDATE CustomerItemBulkPrices
                SET
                    Status='INACTIVE',
                    UpdatedBy=@UserId,
                    UpdatedAt=@UpdatedAt
                WHERE CustomerItemBulkPriceId=@Id
                AND CompanyId=@CompanyId",
                new
                {
                    Id = id,
                    CompanyId,
                    UserId,
                    UpdatedAt = DateTime.UtcNow
                });

            return RedirectToPage();
        }
    }

    /// <summary>
    /// One row of the price list; property names match the selected column names so Dapper maps
    /// them by name.
    /// </summary>
    public class BulkPriceVM
    {
        public long CustomerItemBulkPriceId { get; set; }

        public long CustomerId { get; set; }

        public long ItemId { get; set; }

        public string CustomerName { get; set; } = "";

        public string SKU { get; set; } = "";

        public string ItemName { get; set; } = "";

        public string CategoryName { get; set; } = "";

        public decimal MinQuantity { get; set; }

        /// <summary>
        /// Null for tiers that have no upper quantity limit.
        /// </summary>
        public decimal? MaxQuantity { get; set; }

        public decimal UnitPrice { get; set; }

        public DateTime EffectiveFrom { get; set; }
    }
}
