/*
 * Builds the restaurant dashboard figures for one company and exposes them as properties for the
 * Razor page to render. OnGetAsync first checks the dashboard permission, then reads the company
 * id from session, then runs a series of Dapper queries one after another on a single SQL
 * connection. Each scalar query fills one counter or total. Two grouped queries then fill the
 * seven-day chart series. The status and payment chart lists are built last from counters already
 * set, so they must stay after the queries that load those counters.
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
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
namespace TalriVan.Pages.Restaurant
{
    public class DashboardModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;
        /// <summary>
        /// SalesChartLabels, SalesChartData, BillsChartData and GuestsChartData start empty and are
        /// filled with Add, one entry per day. Entries at the same index refer to the same day.
        /// </summary>
        public List<string> SalesChartLabels { get; set; }
    = new List<string>();

public List<decimal> SalesChartData { get; set; }
    = new List<decimal>();

public List<int> BillsChartData { get; set; }
    = new List<int>();

public List<int> GuestsChartData { get; set; }
    = new List<int>();

/// <summary>
/// Unlike the day series, the order-status and payment chart lists are replaced with new lists at
/// the end of OnGetAsync.
/// </summary>
public List<string> OrderStatusLabels { get; set; }
    = new List<string>();

public List<int> OrderStatusData { get; set; }
    = new List<int>();

public List<string> PaymentChartLabels { get; set; }
    = new List<string>();

public List<decimal> PaymentChartData { get; set; }
    = new List<decimal>();
        public DashboardModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config =
                config;

            _permissionService =
                permissionService;
        }

        public int TotalTables
        {
            get;
            set;
        }

        public int AvailableTables
        {
            get;
            set;
        }

        public int OccupiedTables
        {
            get;
            set;
        }

        public int ReservedTables
        {
            get;
            set;
        }

        public int CleaningTables
        {
            get;
            set;
        }

        /// <summary>
        /// OccupancyPercent stays 0 when the company has no active tables.
        /// </summary>
        public int OccupancyPercent
        {
            get;
            set;
        }

        public int OpenOrders
        {
            get;
            set;
        }

        public int PreparingOrders
        {
            get;
            set;
        }

        public int ReadyOrders
        {
            get;
            set;
        }

        public int ServedOrders
        {
            get;
            set;
        }

        /// <summary>
        /// CompletedOrders counts paid POS headers from every date, not just today.
        /// </summary>
        public int CompletedOrders
        {
            get;
            set;
        }

        public int TodayBills
        {
            get;
            set;
        }

        public int TodayGuests
        {
            get;
            set;
        }

        public decimal TodaySales
        {
            get;
            set;
        }

        public decimal AverageBill
        {
            get;
            set;
        }

        /// <summary>
        /// PendingPayments is read from invoices rather than POS headers.
        /// </summary>
        public int PendingPayments
        {
            get;
            set;
        }

        public decimal CashSales
        {
            get;
            set;
        }

        public decimal CardSales
        {
            get;
            set;
        }

        public decimal OtherSales
        {
            get;
            set;
        }

        public async Task<IActionResult>
            OnGetAsync()
        {
            // The permission check runs before the session check. A user without the permission
            // goes to AccessDenied even when no company is set.
            bool hasPermission =
    await _permissionService.HasPermission(
        HttpContext,
        "RS_ADMIN_DASHBOARD_VIEW");

if (!hasPermission)
{
    return RedirectToPage(
        "/AccessDenied");
}

            // Every query below filters by this session value. Without it the user is sent to
            // Login.
            var companyId =

                HttpContext.Session
                    .GetInt32("CompanyId");

            if (!companyId.HasValue)
            {
                return RedirectToPage(
                    "/Login");
            }

            // All queries run in sequence on this one connection, which is disposed when the
            // method returns.
            using var con =
                new SqlConnection(

                    _config.GetConnectionString(
                        "B2BDB"));

            // TotalTables counts active tables of any status. Tables whose status is none of the
            // four named below are in the total but not in those counts, so the four counts need
            // not add up to it.
            TotalTables =

                await con.ExecuteScalarAsync<int>(

@"
SELECT COUNT(*)
FROM RestaurantTables
WHERE CompanyId=@CompanyId
AND IsActive=1",

new
{
    CompanyId =
        companyId.Value
});

            AvailableTables =

                await con.ExecuteScalarAsync<int>(

@"
SELECT COUNT(*)
FROM RestaurantTables
WHERE CompanyId=@CompanyId
AND Status='Available'
AND IsActive=1",

new
{
    CompanyId =
        companyId.Value
});

            OccupiedTables =

                await con.ExecuteScalarAsync<int>(

@"
SELECT COUNT(*)
FROM RestaurantTables
WHERE CompanyId=@CompanyId
AND Status='Occupied'
AND IsActive=1",

new
{
    CompanyId =
        companyId.Value
});

            ReservedTables =

                await con.ExecuteScalarAsync<int>(

@"
SELECT COUNT(*)
FROM RestaurantTables
WHERE CompanyId=@CompanyId
AND Status='Reserved'
AND IsActive=1",

new
{
    CompanyId =
        companyId.Value
});

            CleaningTables =

                await con.ExecuteScalarAsync<int>(

@"
SELECT COUNT(*)
FROM RestaurantTables
WHERE CompanyId=@CompanyId
AND Status='Cleaning'
AND IsActive=1",

new
{
    CompanyId =
        companyId.Value
});

            if (TotalTables > 0)
            {
                // Integer division truncates. For example, 7 occupied of 20 gives 700 / 20 = 35,
                // and 1 of 3 gives 33.
                OccupancyPercent =

                    OccupiedTables *
                    100 /
                    TotalTables;
            }

            // The order counts read OrderStatus from dining orders of every date.
            OpenOrders =

                await con.ExecuteScalarAsync<int>(

@"
SELECT COUNT(*)
FROM POSDiningOrders
WHERE CompanyId=@CompanyId
AND OrderStatus='OPEN'",

new
{
    CompanyId =
        companyId.Value
});

            PreparingOrders =

                await con.ExecuteScalarAsync<int>(

@"
SELECT COUNT(*)
FROM POSDiningOrders
WHERE CompanyId=@CompanyId
AND OrderStatus='PREPARING'",

new
{
    CompanyId =
        companyId.Value
});

            ReadyOrders =

                await con.ExecuteScalarAsync<int>(

@"
SELECT COUNT(*)
FROM POSDiningOrders
WHERE CompanyId=@CompanyId
AND OrderStatus='READY'",

new
{
    CompanyId =
        companyId.Value
});

            ServedOrders =

                await con.ExecuteScalarAsync<int>(

@"
SELECT COUNT(*)
FROM POSDiningOrders
WHERE CompanyId=@CompanyId
AND OrderStatus='SERVED'",

new
{
    CompanyId =
        companyId.Value
});

            CompletedOrders =

                await con.ExecuteScalarAsync<int>(

@"
SELECT COUNT(*)
FROM POSHeaders
WHERE CompanyId=@CompanyId
AND Status='PAID'",

new
{
    CompanyId =
        companyId.Value
});

            // Today means the UTC date from the database clock, compared with POSDate after
            // casting away its time. ISNULL turns the empty sum into 0 when nothing is paid today.
            TodaySales =

                await con.ExecuteScalarAsync<decimal>(

@"
SELECT ISNULL(SUM(GrandTotal),0)
FROM POSHeaders
WHERE CompanyId=@CompanyId
AND Status='PAID'
AND CAST(POSDate AS DATE)
    = CAST(SYSUTCDATETIME() AS DATE)",

new
{
    CompanyId =
        companyId.Value
});

            TodayBills =

                await con.ExecuteScalarAsync<int>(

@"
SELECT COUNT(*)
FROM POSHeaders
WHERE CompanyId=@CompanyId
AND Status='PAID'
AND CAST(POSDate AS DATE)
    = CAST(SYSUTCDATETIME() AS DATE)",

new
{
    CompanyId =
        companyId.Value
});

            // AVG runs over the same rows as TodaySales and TodayBills. For example, bills of 10,
            // 20 and 30 give 20. The result is 0 when there are none.
            AverageBill =

                await con.ExecuteScalarAsync<decimal>(

@"
SELECT ISNULL(AVG(GrandTotal),0)
FROM POSHeaders
WHERE CompanyId=@CompanyId
AND Status='PAID'
AND CAST(POSDate AS DATE)
    = CAST(SYSUTCDATETIME() AS DATE)",

new
{
    CompanyId =
        companyId.Value
});

            // Guests are selected by the dining order's OpenedAt date, not the POS date. The inner
            // join leaves out orders whose POSId has no header row.
            TodayGuests =

                await con.ExecuteScalarAsync<int>(

@"
SELECT ISNULL(SUM(DO.GuestCount),0)
FROM POSDiningOrders DO
INNER JOIN POSHeaders PH
    ON DO.POSId=PH.POSId
WHERE DO.CompanyId=@CompanyId
AND PH.Status='PAID'
AND CAST(DO.OpenedAt AS DATE)
    = CAST(SYSUTCDATETIME() AS DATE)",

new
{
    CompanyId =
        companyId.Value
});

            // The three payment queries split today's paid sales by exact MethodName. The inner
            // join drops headers whose PaymentMethodId has no matching method, so Cash + Card +
            // Other can be less than TodaySales.
            CashSales =

    await con.ExecuteScalarAsync<decimal>(

@"
SELECT ISNULL(SUM(PH.GrandTotal),0)
FROM POSHeaders PH
INNER JOIN PaymentMethods PM
    ON PH.PaymentMethodId=PM.PaymentMethodId
WHERE PH.CompanyId=@CompanyId
AND PH.Status='PAID'
AND CAST(PH.POSDate AS DATE)
    = CAST(SYSUTCDATETIME() AS DATE)
AND PM.MethodName='Cash'",

new
{
    CompanyId =
        companyId.Value
});


            CardSales =

    await con.ExecuteScalarAsync<decimal>(

@"
SELECT ISNULL(SUM(PH.GrandTotal),0)
FROM POSHeaders PH
INNER JOIN PaymentMethods PM
    ON PH.PaymentMethodId=PM.PaymentMethodId
WHERE PH.CompanyId=@CompanyId
AND PH.Status='PAID'
AND CAST(PH.POSDate AS DATE)
    = CAST(SYSUTCDATETIME() AS DATE)
AND PM.MethodName='Credit/Debit Card'",

new
{
    CompanyId =
        companyId.Value
});


            OtherSales =

    await con.ExecuteScalarAsync<decimal>(

@"
SELECT ISNULL(SUM(PH.GrandTotal),0)
FROM POSHeaders PH
INNER JOIN PaymentMethods PM
    ON PH.PaymentMethodId=PM.PaymentMethodId
WHERE PH.CompanyId=@CompanyId
AND PH.Status='PAID'
AND CAST(PH.POSDate AS DATE)
    = CAST(SYSUTCDATETIME() AS DATE)
AND PM.MethodName NOT IN
(
    'Cash',
    'Credit/Debit Card'
)",

new
{
    CompanyId =
        companyId.Value
});


            // PendingPayments has no date filter. Rows whose PaymentStatus is NULL fail the <>
            // test and are not counted.
            PendingPayments =

                await con.ExecuteScalarAsync<int>(

@"
SELECT COUNT(*)
FROM InvoiceHeaders
WHERE CompanyId=@CompanyId
AND PaymentStatus <> 'PAID'",

new
{
    CompanyId =
        companyId.Value
});

//
// DAILY SALES TREND
//

var salesData =

    await con.QueryAsync(

@"
SELECT
    CAST(POSDate AS DATE) AS SaleDate,
    ISNULL(SUM(GrandTotal),0) AS Sales,
    COUNT(*) AS Bills
FROM POSHeaders
WHERE CompanyId=@CompanyId
AND Status='PAID'
AND CAST(POSDate AS DATE)
    BETWEEN
        DATEADD(DAY,-6,CAST(SYSUTCDATETIME() AS DATE))
        AND CAST(SYSUTCDATETIME() AS DATE)
GROUP BY CAST(POSDate AS DATE)
ORDER BY CAST(POSDate AS DATE)",

new
{
    CompanyId =
        companyId.Value
});


// GROUP BY gives one row per date, so the keys are unique. The dynamic columns are cast to
// concrete types here so later lookups are typed.
var salesDict =
    salesData.ToDictionary(

        x =>
            ((DateTime)x.SaleDate).Date,

        x =>
            new
            {
                Sales =
                    (decimal)x.Sales,

                Bills =
                    (int)x.Bills
            });


// Counting i down from 6 to 0 puts the oldest day first and today last. Days with no paid bills
// get 0, so each series always holds seven entries. For example, if the UTC date is 10 Mar, the
// labels run from 04 Mar to 10 Mar.
for(int i = 6; i >= 0; i--)
{
    // The UTC date with its time removed matches the .Date keys built from the query rows.
    DateTime date =

        DateTime.UtcNow
            .Date
            .AddDays(-i);

    // "dd MMM" uses the current culture's short month names.
    SalesChartLabels.Add(

        date.ToString("dd MMM"));


    // A missing key means no paid bills on that day in the query window.
    if(salesDict.TryGetValue(
        date,
        out var sale))
    {
        SalesChartData.Add(
            sale.Sales);

        BillsChartData.Add(
            sale.Bills);
    }
    else
    {
        SalesChartData.Add(0);
        BillsChartData.Add(0);
    }
}




// This uses the same seven-day window as the sales trend but groups guests by the dining order's
// OpenedAt date.
var guestsData =

    await con.QueryAsync(

@"
SELECT
    CAST(DO.OpenedAt AS DATE) AS SaleDate,
    ISNULL(SUM(DO.GuestCount),0) AS Guests
FROM POSDiningOrders DO
INNER JOIN POSHeaders PH
    ON DO.POSId=PH.POSId
WHERE DO.CompanyId=@CompanyId
AND PH.Status='PAID'
AND CAST(DO.OpenedAt AS DATE)
    BETWEEN
        DATEADD(DAY,-6,CAST(SYSUTCDATETIME() AS DATE))
        AND CAST(SYSUTCDATETIME() AS DATE)
GROUP BY CAST(DO.OpenedAt AS DATE)
ORDER BY CAST(DO.OpenedAt AS DATE)",

new
{
    CompanyId =
        companyId.Value
});


var guestsDict =
    guestsData.ToDictionary(

        x =>
            ((DateTime)x.SaleDate).Date,

        x =>
            (int)x.Guests);


// This loop produces the same seven dates in the same order, so GuestsChartData lines up by index
// with SalesChartLabels.
for(int i = 6; i >= 0; i--)
{
    DateTime date =

        DateTime.UtcNow
            .Date
            .AddDays(-i);


    if(guestsDict.TryGetValue(
        date,
        out int guests))
    {
        GuestsChartData.Add(
            guests);
    }
    else
    {
        GuestsChartData.Add(0);
    }
}




// The labels pair by index with OrderStatusData below. CompletedOrders is not part of this chart.
OrderStatusLabels =
    new List<string>
    {
        "Open",
        "Preparing",
        "Ready",
        "Served"
    };

OrderStatusData =
    new List<int>
    {
        OpenOrders,
        PreparingOrders,
        ReadyOrders,
        ServedOrders
    };

// The labels pair by index with CashSales, CardSales and OtherSales in PaymentChartData.
PaymentChartLabels =
    new List<string>
    {
        "Cash",
        "Card",
        "Other"
    };


PaymentChartData =
    new List<decimal>
    {
        CashSales,
        CardSales,
        OtherSales
    };

// The page renders using the properties set above.
return Page();
        }
    }
}
