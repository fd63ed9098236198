/*
 * Serves a paged, filterable list of library book copies for the company held in session, plus a
 * JSON handler that returns the items of one category. The main GET checks the session and the
 * LIBRARY_VIEW permission. It then uses one connection to load the currency code, the library
 * category and item dropdowns, a count of matching copies and one page of rows. The count sets
 * TotalRecords, which drives TotalPages and the clamping of PageNumber before the page offset is
 * computed, so the count must run before the grid query. Filters arrive as query-string-bound
 * properties that both queries share.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Education.Library.BookCopies
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _configuration;
        private readonly PermissionService _permissionService;

        /// <summary>
        /// Bound from the query string on GET; values below 1 or past the last page are corrected
        /// in OnGetAsync once the count is known.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;
        /// <summary>
        /// Has no BindProperty, so a request cannot change it and it stays 10.
        /// </summary>
        public int PageSize { get; set; } = 10;

        public List<SelectListItem> Categories { get; set; } = new();
        public List<SelectListItem> Items { get; set; } = new();
        public List<BookCopyVM> BookCopies { get; set; } = new();

        /// <summary>
        /// Holds the company's currency code, or an empty string when no active currency matches
        /// the company's country.
        /// </summary>
        public string Currency { get; set; } = "";

        public IndexModel(
            IConfiguration configuration,
            PermissionService permissionService)
        {
            _configuration = configuration;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Null means no category filter, because the SQL treats a null parameter as matching every
        /// row.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long? CategoryId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? ItemId { get; set; }

        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        public int TotalRecords { get; set; }

        /// <summary>
        /// Rounds up, so 23 records at 10 per page gives 2.3 and then 3 pages, while zero records
        /// gives 0 pages.
        /// </summary>
        public int TotalPages =>
            (int)Math.Ceiling(
            (double)TotalRecords / PageSize);


        /* ============================================================
           ON GET
        ============================================================ */

        public async Task<IActionResult> OnGetAsync()
        {
            // Without a CompanyId in session the user is sent to login before any permission check
            // or database work.
            int? companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            if (!await _permissionService.HasPermission(
                    HttpContext,
                    "LIBRARY_VIEW"))
                return RedirectToPage("/AccessDenied");

            using SqlConnection con =
                new(_configuration
                    .GetConnectionString("B2BDB"));

            /* CURRENCY */

            string? currencyCode =
                await con.ExecuteScalarAsync<string>(
@"
    SELECT TOP 1 c.CurrencyCode
    FROM Companies comp
    JOIN Currencies c
        ON comp.Country = c.CountryCode
    WHERE comp.CompanyId = @CompanyId
      AND c.IsActive = 1",
new
{
    CompanyId = companyId.Value
});

            Currency = currencyCode ?? "";

            /* CATEGORIES */

            var cats =
                await con.QueryAsync<SelectListItem>(
@"

SELECT
    CAST(CategoryId AS NVARCHAR(20)) AS Value,
    CategoryName AS Text

FROM Categories

WHERE CompanyId = @CompanyId
AND IsActive = 1
AND UPPER(CategoryName) LIKE 'LIBRARY%'

ORDER BY CategoryName",

new
{
    CompanyId = companyId.Value
});

            // These are the company's active categories whose names start with LIBRARY in any
            // letter case; the id is cast to text because SelectListItem.Value is a string.
            Categories = cats.ToList();

            /* =================================================
               ITEMS (FILTERED BY CATEGORY)
            ================================================= */

            var items =
                await con.QueryAsync<SelectListItem>(
@"

SELECT
    CAST(i.ItemId AS NVARCHAR(20)) AS Value,
    i.ItemName AS Text

FROM Items i

INNER JOIN Categories c
    ON c.CategoryId = i.CategoryId
    AND c.CompanyId = i.CompanyId

WHERE i.CompanyId = @CompanyId
AND i.IsActive = 1
AND i.IsDeleted = 0
AND c.IsActive = 1
AND UPPER(c.CategoryName) LIKE 'LIBRARY%'
AND (
    @CategoryId IS NULL
    OR i.CategoryId = @CategoryId
)

ORDER BY i.ItemName",

new
{
    CompanyId = companyId.Value,
    CategoryId
});

            // Items are active, non-deleted entries in those library categories, narrowed to
            // CategoryId when one was chosen, so the item dropdown follows the category filter.
            Items = items.ToList();

            /* COUNT */

            int total =
                await con.ExecuteScalarAsync<int>(
@"

SELECT COUNT(1)

FROM LibraryBookCopies bc

INNER JOIN Items i
    ON bc.ItemId = i.ItemId
    AND i.CompanyId = bc.CompanyId

INNER JOIN Categories c
    ON i.CategoryId = c.CategoryId
    AND c.CompanyId = i.CompanyId

WHERE bc.CompanyId = @CompanyId

AND
(
    @CategoryId IS NULL
    OR c.CategoryId = @CategoryId
)

AND
(
    @ItemId IS NULL
    OR i.ItemId = @ItemId
)

AND
(
    @Search IS NULL
    OR @Search = ''
    OR bc.CopyNumber LIKE '%' + @Search + '%'
    OR ISNULL(bc.Barcode,'') LIKE '%' + @Search + '%'
    OR ISNULL(bc.Shelf,'') LIKE '%' + @Search + '%'
    OR ISNULL(bc.Rack,'') LIKE '%' + @Search + '%'
    OR i.ItemName LIKE '%' + @Search + '%'
)

",

new
{
    CompanyId = companyId.Value,
    CategoryId,
    ItemId,
    Search
});

            // The count applies the same WHERE filters as the grid query. A null or empty Search
            // matches everything; otherwise it is matched as a substring of copy number, barcode,
            // shelf, rack or item name, with null columns treated as empty.
            TotalRecords = total;

            if (PageNumber < 1)
                PageNumber = 1;

            // Clamping happens only when there is at least one page. With zero records TotalPages
            // is 0, PageNumber stays 1 and the offset is 0; PageNumber 5 with 3 pages becomes 3.
            if (TotalPages > 0 &&
                PageNumber > TotalPages)

                PageNumber = TotalPages;

            // For example, page 3 at 10 per page skips 20 rows, and OFFSET/FETCH then takes rows
            // 21 to 30 in item-name, copy-number order.
            int offset =
                (PageNumber - 1) * PageSize;
            /* GRID */

            var data =
                await con.QueryAsync<BookCopyVM>(
@"

SELECT

bc.BookCopyId,
bc.CopyNumber,
bc.Barcode,
bc.Shelf,
bc.Rack,
bc.PurchasePrice,
bc.Status,

i.ItemName,

c.CategoryId,
c.CategoryName

FROM LibraryBookCopies bc

INNER JOIN Items i
ON bc.ItemId=i.ItemId

INNER JOIN Categories c
ON i.CategoryId=c.CategoryId

WHERE bc.CompanyId=@CompanyId

AND
(
    @CategoryId IS NULL
    OR c.CategoryId=@CategoryId
)

AND
(
    @ItemId IS NULL
    OR i.ItemId=@ItemId
)

AND
(
    @Search IS NULL
    OR @Search=''
    OR bc.CopyNumber LIKE '%' + @Search + '%'
    OR ISNULL(bc.Barcode,'') LIKE '%' + @Search + '%'
    OR ISNULL(bc.Shelf,'') LIKE '%' + @Search + '%'
    OR ISNULL(bc.Rack,'') LIKE '%' + @Search + '%'
    OR i.ItemName LIKE '%' + @Search + '%'
)

ORDER BY
i.ItemName,
bc.CopyNumber

OFFSET @Offset ROWS
FETCH NEXT @PageSize ROWS ONLY",
new
{
    CompanyId = companyId.Value,
    CategoryId,
    ItemId,
    Search,
    Offset = offset,
    PageSize
});

            // Dapper maps each selected column onto the BookCopyVM property of the same name.
            BookCopies = data.ToList();

            return Page();
        }

        /// <summary>
        /// A named page handler reached with handler=ItemsByCategory that answers with JSON rather
        /// than a rendered page.
        /// </summary>
        public async Task<IActionResult> OnGetItemsByCategoryAsync(long categoryId)
        {
            int? companyId =
                HttpContext.Session.GetInt32("CompanyId");

            // Returns 401 rather than a login redirect when no company is in session.
            if (companyId == null)
                return Unauthorized();

            using SqlConnection con =
                new(_configuration
                    .GetConnectionString("B2BDB"));

            // Uses the same item filter as the main page's dropdown, except that the category is
            // required here, so it never returns an all-categories list.
            var items =
                await con.QueryAsync<SelectListItem>(
@"

SELECT
    CAST(i.ItemId AS NVARCHAR(20)) AS Value,
    i.ItemName AS Text

FROM Items i

INNER JOIN Categories c
    ON c.CategoryId = i.CategoryId
    AND c.CompanyId = i.CompanyId

WHERE i.CompanyId = @CompanyId
AND i.CategoryId = @CategoryId
AND i.IsActive = 1
AND i.IsDeleted = 0
AND c.IsActive = 1
AND UPPER(c.CategoryName) LIKE 'LIBRARY%'

ORDER BY i.ItemName",

new
{
    CompanyId = companyId.Value,
    CategoryId = categoryId
});

            // JsonResult serializes each SelectListItem with its Value and Text.
            return new JsonResult(items);
        }
        /// <summary>
        /// One grid row, where Barcode, Shelf and Rack are nullable to match the columns the search
        /// wraps in ISNULL.
        /// </summary>
        public class BookCopyVM
        {
            public long BookCopyId { get; set; }
            public long CategoryId { get; set; }

            public string CopyNumber { get; set; } = "";
            public string ItemName { get; set; } = "";

            public string CategoryName { get; set; } = "";

            public string? Barcode { get; set; }

            public string? Shelf { get; set; }

            public string? Rack { get; set; }

            public decimal PurchasePrice { get; set; }

            public string Status { get; set; } = "";
        }
    }
}
