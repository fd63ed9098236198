/*
 * Lists the session company's restaurant POS orders one page at a time, with an optional text
 * search. OnGetAsync reads the currency, builds one shared search clause, counts the matching
 * orders, then loads the requested page, newest first. If the requested page lies past the end, it
 * moves PageNumber to the last page and loads that page instead. Search and PageNumber come from
 * the query string, and TotalPages is derived from the count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using TalriVan.Models.Restaurant;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Restaurant.Orders
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;
        public IndexModel(
            IConfiguration config)
        {
            _config = config;
        }

        private string Connection =>
       _config.GetConnectionString("B2BDB")!;

        /// <summary>
        /// Bound on GET, so the search term survives paging links that carry it in the query
        /// string.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }


        public int TotalRecords { get; set; }

        /// <summary>
        /// Rounds up: 23 records at 10 per page gives 2.3, so 3 pages; no records gives 0.
        /// </summary>
        public int TotalPages =>
            (int)Math.Ceiling((double)TotalRecords / PageSize);
        public async Task OnGetAsync()
        {

            // Nullable; without a company in session every query compares against NULL and returns
            // no rows.
            var companyId =
HttpContext.Session.GetInt32("CompanyId");
            using var con =
                new SqlConnection(Connection);


            Currency =
    await con.ExecuteScalarAsync<string>(
        @"

SELECT TOP 1 C.CurrencyCode
FROM Companies CO
INNER JOIN Countries CN
    ON CO.Country = CN.CountryCode
INNER JOIN Currencies C
    ON CN.CountryCode = C.CountryCode
WHERE CO.CompanyId = @CompanyId

",
        new
        {
            CompanyId = companyId
        }) ?? "";



            // Fixed SQL text only; the user's term reaches the database solely through the @Search
            // parameter. ISNULL lets orders without a table, waiter or dining row still match on
            // other columns.
            string searchCondition = "";

            if (!string.IsNullOrWhiteSpace(Search))
            {

                searchCondition = @"
                    AND (
                        PH.POSNumber LIKE @Search
                        OR ISNULL(RT.TableNumber, '') LIKE @Search
                        OR ISNULL(U.FullName, '') LIKE @Search
                        OR ISNULL(DO.OrderType, '') LIKE @Search
                        OR ISNULL(DO.OrderStatus, '') LIKE @Search
                    )";

            }


            // Search is wrapped as "%term%" for a contains match. Offset skips earlier pages: page
            // 3 at size 10 gives an offset of 20.
            var parameters = new
            {
                CompanyId = companyId,
                Search = $"%{Search?.Trim()}%",
                Offset = (PageNumber - 1) * PageSize,
                PageSize
            };

 
            // Uses the same joins and search clause as the page query, so TotalRecords counts
            // exactly the rows that paging walks through.
            var countSql = $@"

SELECT COUNT(*)

FROM POSHeaders PH

LEFT JOIN POSDiningOrders DO
    ON PH.DiningOrderId = DO.DiningOrderId

LEFT JOIN RestaurantTables RT
    ON DO.TableId = RT.TableId

LEFT JOIN Users U
    ON DO.WaiterUserId = U.UserId

WHERE
    PH.CompanyId = @CompanyId

{searchCondition}

";

            TotalRecords =
                await con.ExecuteScalarAsync<int>(
                    countSql,
                    parameters);



            // In SQL Server, NULL OpenedAt values (orders without a dining row) sort last under
            // DESC.
            var sql = $@"

SELECT

    PH.POSId,
    PH.POSNumber,

    RT.TableNumber,

    DO.GuestCount,

    U.FullName AS WaiterName,

    DO.OrderType,

    DO.OrderStatus,

    PH.SubTotal,
    PH.TaxAmount,
    PH.DiscountAmount,
    PH.GrandTotal,

    DO.OpenedAt

FROM POSHeaders PH

LEFT JOIN POSDiningOrders DO
    ON PH.DiningOrderId = DO.DiningOrderId

LEFT JOIN RestaurantTables RT
    ON DO.TableId = RT.TableId
LEFT JOIN Users U
    ON DO.WaiterUserId = U.UserId

WHERE
    PH.CompanyId = @CompanyId

{searchCondition}

ORDER BY
    DO.OpenedAt DESC

OFFSET @Offset ROWS
FETCH NEXT @PageSize ROWS ONLY

";

            var data =
                await con.QueryAsync<RestaurantOrderVM>(
                    sql,
                    parameters);

            Orders = data.ToList();

            // Happens when records were removed or the search narrowed after the link was built.
            // For example, page 5 with 23 records moves to page 3, offset 20, which shows the last
            // 3 rows.
            if (PageNumber > 1 &&
                !Orders.Any() &&
                TotalRecords > 0)
            {
                PageNumber = TotalPages;

                // Rebuilt so the offset matches the corrected PageNumber.
                parameters = new
                {
                    CompanyId = companyId,
                    Search = $"%{Search?.Trim()}%",
                    Offset = (PageNumber - 1) * PageSize,
                    PageSize
                };





                var recoverSql = $@"

SELECT

    PH.POSId,
    PH.POSNumber,

    RT.TableNumber,

    DO.GuestCount,

    U.FullName AS WaiterName,

    DO.OrderType,

    DO.OrderStatus,

    PH.SubTotal,
    PH.TaxAmount,
    PH.DiscountAmount,
    PH.GrandTotal,

    DO.OpenedAt

FROM POSHeaders PH

LEFT JOIN POSDiningOrders DO
    ON PH.DiningOrderId = DO.DiningOrderId

LEFT JOIN RestaurantTables RT
    ON DO.TableId = RT.TableId

LEFT JOIN Users U
    ON DO.WaiterUserId = U.UserId

WHERE
    PH.CompanyId = @CompanyId

{searchCondition}

ORDER BY
    DO.OpenedAt DESC

OFFSET @Offset ROWS
FETCH NEXT @PageSize ROWS ONLY

";

                var recoverData = await con.QueryAsync<RestaurantOrderVM>(
                    recoverSql,
                    parameters);

                Orders = recoverData.ToList();
            }
        }
        
        public List<RestaurantOrderVM> Orders { get; set; } = new();

        public string Currency { get; set; } = "";

        /// <summary>
        /// Bound on GET, and may be overwritten by the recovery step above before the page renders.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        public int PageSize { get; set; } = 10;
    }
}
