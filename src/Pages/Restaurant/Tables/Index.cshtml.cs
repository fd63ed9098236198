/*
 * Loads the restaurant floor plan and a set of order counters for the company stored in the
 * session on each GET. OnGetAsync opens one SQL connection and first fills Tables with the
 * company's active tables, each with its latest unfinished dining order. It then runs five count
 * queries in turn to set the dashboard numbers.
 */
using TalriVan.Models.Restaurant;
using Dapper;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using System.Data;

namespace TalriVan.Pages.Restaurant.Tables
{
    public class IndexModel : PageModel
    {
        public List<RestaurantTableLayoutVM>
            Tables { get; set; }
                = new();

        // =============================
        // DASHBOARD
        // =============================
        private readonly IConfiguration _config;

        public IndexModel(IConfiguration config)
        {
            _config = config;
        }
        public int ActiveDineIn { get; set; }
        public int ActiveTakeAway { get; set; }
        public int ActiveDelivery { get; set; }

        public int TodayOrders { get; set; }
        public int KitchenOrders { get; set; }

        public async Task OnGetAsync()
        {
            // With no CompanyId in the session, null is sent, and the equality filters match no
            // rows, so Tables ends up empty and every count is zero.
            int? companyId =
                HttpContext.Session
                .GetInt32("CompanyId");

            using var con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB")
                );

            // ROW_NUMBER per TableId, ordered by DiningOrderId descending, keeps one order per
            // table: the newest that is not CANCELLED or CLOSED. A table with open orders 40 and
            // 41 shows 41. Tables with none get null order fields and GuestCount 0.
            var tables =
                await con.QueryAsync<RestaurantTableLayoutVM>(@"

SELECT

    RT.TableId,
    RT.TableNumber,
    RT.Capacity,
    RT.FloorName,
    RT.DisplayOrder,
    RT.Status,
    RT.IsActive,

    ISNULL(DO.GuestCount,0) GuestCount,

    DO.DiningOrderId,
    DO.OrderStatus,
DATEDIFF(
    MINUTE,
    DO.OpenedAt,
    GETUTCDATE()
) AS MinutesOpen,

DO.WaiterName

FROM RestaurantTables RT
LEFT JOIN
(
    SELECT *
    FROM
    (
        SELECT
            D.DiningOrderId,
            D.TableId,
            D.GuestCount,
            D.OrderStatus,
            D.OpenedAt,
            U.FullName AS WaiterName,

            ROW_NUMBER() OVER
            (
                PARTITION BY D.TableId
                ORDER BY D.DiningOrderId DESC
            ) AS RN

        FROM POSDiningOrders D

        LEFT JOIN Users U
            ON D.WaiterUserId = U.UserId

        WHERE D.OrderStatus NOT IN ('CANCELLED','CLOSED')
    ) X

    WHERE RN = 1

) DO
ON RT.TableId = DO.TableId

WHERE
    RT.CompanyId=@CompanyId
AND RT.IsActive=1

ORDER BY
    RT.FloorName,
    RT.DisplayOrder,
    RT.TableNumber

",
new { CompanyId = companyId });

            Tables = tables.ToList();
            // Dine-in and delivery counts include HOLD among active statuses, while the takeaway
            // count below does not.
            ActiveDineIn =
    await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM POSDiningOrders
WHERE CompanyId=@CompanyId
AND OrderType='DINEIN'
AND OrderStatus IN
(
    'OPEN',
    'HOLD',
    'KITCHEN',
    'COOKING',
    'READY'
)",

new { CompanyId = companyId });


            ActiveTakeAway =
await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM POSDiningOrders
WHERE CompanyId=@CompanyId
AND OrderType='TAKEAWAY'
AND OrderStatus IN
(
    'OPEN',
    'KITCHEN',
    'COOKING',
    'READY'
)",
new { CompanyId = companyId });


            ActiveDelivery =
await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM POSDiningOrders
WHERE CompanyId=@CompanyId
AND OrderType='DELIVERY'
AND OrderStatus IN
(
    'OPEN',
    'HOLD',
    'KITCHEN',
    'COOKING',
    'READY'
)",
new { CompanyId = companyId });


            // Dates are compared in UTC, so today begins at UTC midnight, and orders of any status
            // are counted.
            TodayOrders =
 await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM POSDiningOrders
WHERE CompanyId=@CompanyId
AND CAST(OpenedAt AS DATE)=CAST(GETUTCDATE() AS DATE)",
new { CompanyId = companyId });


            // Spans every order type and leaves out HOLD.
            KitchenOrders =
await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM POSDiningOrders
WHERE CompanyId=@CompanyId
AND OrderStatus IN
(
'OPEN',
'KITCHEN',
'COOKING',
'READY'
)",
new { CompanyId = companyId });

        }

    }
}
