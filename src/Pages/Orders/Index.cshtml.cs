/*
 * Serves the order list for the signed-in user's company, with optional text search and fixed-size
 * paging, plus two POST handlers that cancel or delete one order. Each handler checks a named
 * permission through PermissionService and redirects to the access-denied page if that check
 * fails, before any connection opens. Every SQL statement filters on the company id taken from the
 * user's "CompanyId" claim. OnGet runs a count query and then a page query built from the same
 * WHERE fragment, so the page count and the rows describe the same filtered set.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Orders
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;
        public List<OrderVM> Orders { get; set; } = new();
        /// <summary>
        /// Bound from the query string on GET and one-based, so page 1 skips no rows.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;
        /// <summary>
        /// Not bound from the request, so a page holds at most 10 rows.
        /// </summary>
        public int PageSize { get; set; } = 10;
        public IndexModel(IConfiguration config, PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        private string Connection => _config.GetConnectionString("B2BDB");

        [BindProperty(SupportsGet = true)]
        public string SearchTerm { get; set; }
        public int TotalPages { get; set; }
        public int TotalRecords { get; set; }

        /// <summary>
        /// Throws when the claim is absent or not numeric; there is no default company.
        /// </summary>
        private long GetCompanyId()
        {
            return long.Parse(User.FindFirst("CompanyId").Value);
        }
        public async Task<IActionResult> OnGet()
        {

            bool allowed = await _permissionService.HasPermission(
            HttpContext,
            "ORDERS_VIEW");

            if (!allowed)
            {
                return RedirectToPage("/AccessDenied");
            }

            using var con = new SqlConnection(Connection);

            try
            {

                long companyId = GetCompanyId();
                // The search clause is appended only when a term is present, so without a term the
                // @search value is sent but never referenced.
                string where = " AND o.CompanyId = @CompanyId";

                if (!string.IsNullOrWhiteSpace(SearchTerm))
                {
                    where +=
                    @" AND (o.OrderNumber LIKE @search 
                             OR c.CustomerName LIKE @search)";
                }
                string countSql =
                            @"

SELECT COUNT(*)
FROM OrderHeaders o
JOIN Customers c
ON o.CustomerId = c.CustomerId
WHERE 1=1 " +
                            where;

                // Uses the same joins as the page query, so an order without a matching customer
                // row is left out of both.
                TotalRecords =
                await con.ExecuteScalarAsync<int>(
                    countSql,
                    new
                    {
                        CompanyId = companyId,
                        search = "%" + SearchTerm + "%"
                    });

                // Rounds up so a partial page counts: 23 records at 10 per page gives 2.3, which
                // becomes 3 pages; zero records gives 0 pages.
                TotalPages =
                (int)Math.Ceiling(
                    (double)TotalRecords / PageSize);
                // SalesPerson prefers the full name of the user who created the linked quote and
                // falls back to the order's own SalesPerson text when there is no quote or no
                // matching user. OFFSET/FETCH needs the ORDER BY, which puts the highest order ids
                // first.
                string sql =
                    @"

SELECT
o.OrderId,
o.OrderNumber,
o.OrderDate,
o.Status,
o.QuoteId,
c.CustomerName,
o.CustomerPO,
o.DeliveryTerms,
q.QuoteNumber,
cur.CurrencyCode AS Currency,
o.ExpectedDeliveryDate,
o.PaymentStatus,
o.GrandTotal,
COALESCE(u.FullName, o.SalesPerson) AS SalesPerson
FROM OrderHeaders o
JOIN Customers c
ON o.CustomerId = c.CustomerId
LEFT JOIN QuoteHeaders q
ON o.QuoteId = q.QuoteId
LEFT JOIN Users u
ON q.CreatedBy = u.UserId
LEFT JOIN Currencies cur
ON o.Currency = cur.CurrencyCode
WHERE 1=1 " + where + @"
ORDER BY o.OrderId DESC
OFFSET @Offset ROWS
FETCH NEXT @PageSize ROWS ONLY";

                // Page 3 with a page size of 10 skips (3 - 1) * 10 = 20 rows and fetches rows 21
                // to 30.
                var data =
                    await con.QueryAsync<OrderVM>(
                        sql,
                        new
                        {
                            CompanyId = companyId,
                            search = "%" + SearchTerm + "%",
                            Offset =
                                (PageNumber - 1)
                                * PageSize,
                            PageSize
                        });

                Orders = data.ToList();

                return Page();
            }
            finally
            {
                con?.Dispose();
            }
        }

        /// <summary>
        /// Cancels only an order of the user's company that is still NEW or CONFIRMED and has
        /// either no invoice or one whose PaymentStatus is UNPAID. An order failing any condition
        /// is left unchanged, and the handler redirects back to the list either way, which reloads
        /// it through OnGet.
        /// </summary>
        public async Task<IActionResult> OnPostCancelAsync(long id)
        {
            bool allowed = await _permissionService.HasPermission(
                               HttpContext,
                               "ORDERS_EDIT");

            if (!allowed)
            {
                return RedirectToPage("/AccessDenied");
            }
            using var con = new SqlConnection(Connection);

            try
            {

                long companyId = GetCompanyId();

                string sql =
                    @"

UPDATE o
SET o.Status = 'CANCELLED'
FROM OrderHeaders o
LEFT JOIN InvoiceHeaders i ON o.OrderId = i.OrderId
WHERE o.OrderId = @Id
AND o.CompanyId = @CompanyId
AND o.Status IN ('NEW', 'CONFIRMED')
AND (i.InvoiceId IS NULL OR i.PaymentStatus = 'UNPAID')";

                await con.ExecuteAsync(

                    sql,
                    new
                    {
                        Id = id,
                        CompanyId = companyId
                    }
                );

                return RedirectToPage();
            }
            finally
            {
                con?.Dispose();
            }
        }

        /// <summary>
        /// Deletes only a NEW order that was not created from a quote; otherwise nothing changes
        /// and the redirect is the same.
        /// </summary>
        public async Task<IActionResult> OnPostDeleteAsync(long id)
        {
            bool allowed = await _permissionService.HasPermission(
                               HttpContext,
                               "ORDERS_EDIT");

            if (!allowed)
            {
                return RedirectToPage("/AccessDenied");
            }
            using var con = new SqlConnection(Connection);

            try
            {
                long companyId = GetCompanyId();

                string sql =
                    @"

DELETE FROM OrderHeaders
WHERE OrderId = @Id
AND CompanyId = @CompanyId
AND Status = 'NEW'
AND QuoteId IS NULL";

                await con.ExecuteAsync(

                    sql,
                    new
                    {
                        Id = id,
                        CompanyId = companyId
                    }
                );

                return RedirectToPage();
            }
            finally
            {
                con?.Dispose();
            }
        }
    }

    /// <summary>
    /// Dapper fills this by matching column names, which is why the page query aliases CurrencyCode
    /// as Currency and the coalesced name as SalesPerson.
    /// </summary>
    public class OrderVM
    {
        public long OrderId { get; set; }
        public string OrderNumber { get; set; } = "";
        public string Status { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public DateTime OrderDate { get; set; }
        public long? QuoteId { get; set; }
        public string? CustomerPO { get; set; }
        public string? DeliveryTerms { get; set; }
        public string QuoteNumber { get; set; }
        public string SalesPerson { get; set; }
        public string Currency { get; set; }
        public DateTime? ExpectedDeliveryDate { get; set; }
        public string PaymentStatus { get; set; }
        public decimal GrandTotal { get; set; }
    }
}
