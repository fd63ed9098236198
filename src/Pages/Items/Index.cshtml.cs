/*
 * Lists the session company's non-deleted items one page at a time, with an optional search over
 * name, SKU and description. OnGet checks the session and ITEMS_VIEW permission, then loads the
 * currency and business type for display. It counts matching rows to get the page count and clamps
 * the requested page into range. Finally it fetches that page, newest ItemId first. The count
 * query and the page query use the same filter, so the totals match the rows shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using TalriVan.Models;
using TalriVan.Services;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Items
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;
        /// <summary>
        /// Falls back to SGD when the company's country has no currency row.
        /// </summary>
        public string CurrencyCode { get; set; } = "SGD";
        public IndexModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        public List<Item> Items { get; set; } = new();

        public string BusinessType { get; set; } = "B2B";

        /// <summary>
        /// Read from the query string. Null or empty disables the filter in both SQL queries.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        // PAGINATION
        public int PageSize { get; set; } = 10;

        /// <summary>
        /// Read from the query string and clamped in OnGet before it is used for the offset.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        public int TotalItems { get; set; }

        public int TotalPages { get; set; }

        public async Task<IActionResult> OnGet()
        {
            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB")
            );

            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            var hasPermission = await _permissionService
                .HasPermission(HttpContext, "ITEMS_VIEW");

            if (!hasPermission)
                return RedirectToPage("/AccessDenied");

            var currency = await con.ExecuteScalarAsync<string>(@"
SELECT c.CurrencyCode
FROM Companies co
JOIN Currencies c
    ON c.CountryCode = co.Country
WHERE co.CompanyId = @CompanyId",
new { CompanyId = companyId.Value });

            CurrencyCode = currency ?? "SGD";


            var businessType = await con.ExecuteScalarAsync<string>(@"
SELECT BusinessType
FROM Companies
WHERE CompanyId = @CompanyId",
new { CompanyId = companyId.Value });

            BusinessType = businessType ?? "B2B";

            // TOTAL COUNT
            var countSql = @"
                SELECT COUNT(*)
                FROM Items i
                WHERE i.CompanyId = @CompanyId
                AND i.IsDeleted = 0
                AND (
                        @Search IS NULL
                        OR @Search = ''
                        OR i.ItemName LIKE '%' + @Search + '%'
                        OR i.SKU LIKE '%' + @Search + '%'
OR i.Description LIKE '%' + @Search + '%'

                    )";

            // A substring match on any of the three columns counts the row. Example: "ab" matches
            // "Cable".
            var totalItems =
                await con.ExecuteScalarAsync<int>(
                    countSql,
                    new
                    {
                        CompanyId = companyId.Value,
                        Search
                    });

            TotalItems = totalItems;

            // Example: 23 items at 10 per page gives 3 pages. Zero items still gives 1 page, so
            // TotalPages is never below 1.
            TotalPages =
                Math.Max(
                    1,
                    (int)Math.Ceiling(
                        (double)TotalItems / PageSize));

            // Example: page 0 becomes 1, and page 7 with 3 pages becomes 3, so an out-of-range
            // page shows the nearest real page.
            if (PageNumber < 1)
                PageNumber = 1;

            if (TotalPages > 0 && PageNumber > TotalPages)
                PageNumber = TotalPages;

            // Example: page 3 gives offset 20, so rows 21–30 are returned.
            var offset =
    (PageNumber - 1) * PageSize;

            // The LEFT JOIN keeps items with no category, which show a null CategoryName. The join
            // is limited to the same company, and SQL Server needs ORDER BY for OFFSET/FETCH to
            // work.
            var sql = @"
   
SELECT
    i.ItemId,
    i.SKU,
    i.Barcode,
    i.ItemName,
    i.ItemType,
    i.UnitOfMeasure,
    i.DefaultPrice,
    i.TaxPercent,
    i.DiscountPercent,
    i.IsActive,
    c.CategoryName,
    i.Description

                FROM Items i

                LEFT JOIN Categories c
                    ON i.CategoryId = c.CategoryId
                    AND c.CompanyId = @CompanyId

                WHERE i.CompanyId = @CompanyId
                AND i.IsDeleted = 0
                AND (
                        @Search IS NULL
                        OR @Search = ''
                        OR i.ItemName LIKE '%' + @Search + '%'
                        OR i.SKU LIKE '%' + @Search + '%'
OR i.Description LIKE '%' + @Search + '%'
                    )

                ORDER BY i.ItemId DESC
                OFFSET @Offset ROWS
                FETCH NEXT @PageSize ROWS ONLY";

            var items = await con.QueryAsync<Item>(
                sql,
                new
                {
                    CompanyId = companyId.Value,
                    Search,
                    Offset = offset,
                    PageSize = PageSize
                });

            Items = items.ToList();

            return Page();
        }
    }
}
