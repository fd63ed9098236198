/*
 * Lists a company's customers one page at a time, with an optional search term. OnGet needs a
 * CompanyId in session and the CUSTOMERS_VIEW permission. It runs a COUNT with the same filter as
 * the list query to work out TotalPages, clamps the requested page into range, and then fetches
 * only that page's rows, with the country and user names joined in.
 */
using System.ComponentModel.DataAnnotations;
using System.Data;
using TalriVan.Models;
using TalriVan.Services;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Customers
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        public IndexModel(IConfiguration config, PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        public List<Customer> Customers { get; set; } = new();

        /// <summary>
        /// Bound from the query string; values outside 1 to TotalPages are clamped in OnGet.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// Fixed at ten rows; it is not bound, so the query string cannot change it.
        /// </summary>
        public int PageSize { get; set; } = 10;

        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        public int TotalPages { get; set; }
        public int TotalCount { get; set; }

        public async Task<IActionResult> OnGet()
        {
            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            int? companyId =
                HttpContext.Session.GetInt32("CompanyId");

            // The session check runs first, so a caller with no company in session goes to Login
            // rather than AccessDenied.
            if (companyId == null)
                return RedirectToPage("/Login");

            bool hasPermission = await _permissionService.HasPermission(HttpContext, "CUSTOMERS_VIEW");

            if (!hasPermission)
            {
                return RedirectToPage("/AccessDenied");
            }

            // Whitespace-only input becomes null, which the "@Search IS NULL" branch treats as no
            // filter; other terms are trimmed.
            Search = string.IsNullOrWhiteSpace(Search)
    ? null : Search.Trim();

            // Counts only rows with CustomerCategory 'CUSTOMER' that are not soft-deleted; a term
            // matches as a substring of the name, code, contact person, email or phone. This WHERE
            // clause must stay identical to the one in listSql, or TotalPages will not match the
            // rows listed.
            string countSql = @"
                SELECT COUNT(*)
                FROM Customers c
                WHERE c.CompanyId = @CompanyId
AND c.CustomerCategory = 'CUSTOMER'
                AND c.IsDeleted = 0
                AND
                (
                    @Search IS NULL
                    OR @Search = ''
                    OR c.CustomerName LIKE '%' + @Search + '%'
                    OR c.CustomerCode LIKE '%' + @Search + '%'
                    OR c.ContactPerson LIKE '%' + @Search + '%'
                    OR c.Email LIKE '%' + @Search + '%'
                    OR c.Phone LIKE '%' + @Search + '%'
                )";

            TotalCount =
                await con.ExecuteScalarAsync<int>(
                    countSql, new { CompanyId = companyId.Value, Search });

            // With 23 matches and PageSize 10, Ceiling(2.3) gives 3 pages; zero matches still give
            // 1 page, so the clamp below always has a valid target.
            TotalPages =
                Math.Max(1, (int)Math.Ceiling(
                    TotalCount / (double)PageSize));

            // A requested page 0 becomes 1, and page 7 of 3 becomes 3, which gives an offset of (3
            // - 1) * 10 = 20.
            PageNumber = Math.Max(1, PageNumber);

            if (PageNumber > TotalPages)
                PageNumber = TotalPages;

            int offset = (PageNumber - 1) * PageSize;

            // In SQL Server, OFFSET and FETCH need the ORDER BY; sorting by CustomerId descending
            // puts the highest ids first.
            string listSql = @"
                SELECT
                    c.CustomerId,
                    c.CustomerCode,
                    c.CustomerName,
                    c.ContactPerson,
                    c.Email,
                    c.Phone,
                    c.Country,
                    co.CountryName,
                    c.PaymentTerms,
                    c.Status,
                    c.CreatedAt,
                    c.UpdatedAt,
                    u1.FullName AS CreatedByName,
                    u2.FullName AS UpdatedByName

                FROM Customers c

                LEFT JOIN Countries co
                    ON c.Country = co.CountryCode

                LEFT JOIN Users u1
                    ON c.CreatedBy = u1.UserId

                LEFT JOIN Users u2
                    ON c.UpdatedBy = u2.UserId

                WHERE c.CompanyId = @CompanyId
AND c.CustomerCategory = 'CUSTOMER'
                AND c.IsDeleted = 0
                AND
                (
                    @Search IS NULL
                    OR @Search = ''
                    OR c.CustomerName LIKE '%' + @Search + '%'
                    OR c.CustomerCode LIKE '%' + @Search + '%'
                    OR c.ContactPerson LIKE '%' + @Search + '%'
                    OR c.Email LIKE '%' + @Search + '%'
                    OR c.Phone LIKE '%' + @Search + '%'
                )

                ORDER BY c.CustomerId DESC

                OFFSET @Offset ROWS
                FETCH NEXT @PageSize ROWS ONLY";

            var result =
                await con.QueryAsync<Customer>(
                    listSql,
                    new
                    {
                        CompanyId = companyId.Value,
                        Search,
                        Offset = offset,
                        PageSize
                    });

            // Replaces the empty default list with this page's rows, at most PageSize of them.
            Customers = result.ToList();

            return Page();
        }
    }
}
