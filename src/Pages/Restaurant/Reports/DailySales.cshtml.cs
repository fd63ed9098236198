/*
 * Builds a per-day summary of paid bills for the company held in the session, over a local date
 * range taken from the query string. OnGetAsync reads the company's currency and resolves its time
 * zone. It then turns the date range into a half-open local window, converts that window to UTC,
 * and has SQL Server group the matching bills by local calendar day. The page totals are summed in
 * memory from the returned day rows, so they match the table. Days without a paid bill produce no
 * row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Dapper;

namespace TalriVan.Pages.Restaurant.Reports
{
    public class DailySalesModel : PageModel
    {
        private readonly IConfiguration _config;

        public DailySalesModel(IConfiguration config)
        {
            _config = config;
        }

        private string Connection =>
            _config.GetConnectionString("B2BDB");

        [BindProperty(SupportsGet = true)]
        public DateTime DateFrom { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime DateTo { get; set; }

        public List<DailySalesRow> Rows { get; set; } = new();

        public int TotalBills { get; set; }
        public int TotalGuests { get; set; }

        public decimal TotalSubTotal { get; set; }
        public decimal TotalDeliveryFee { get; set; }
        public decimal TotalTax { get; set; }
        public decimal TotalDiscount { get; set; }
        public decimal TotalGrandTotal { get; set; }

        public string Currency { get; set; } = "SGD";

        public async Task<IActionResult> OnGetAsync()
        {
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            // Without a company in the session nothing is queried and the user is sent to the
            // login page.
            if (companyId == null)
                return RedirectToPage("/Login");

            // Dapper opens the closed connection for each call and closes it again afterwards; the
            // using declaration disposes it when the handler returns.
            using var con = new SqlConnection(Connection);

            // TOP 1 has no ORDER BY, so if the country maps to several currencies, whichever row
            // the server returns first is used; when there is no row the result is null and the
            // default applies.
            var currencyCode =
                await con.ExecuteScalarAsync<string?>(
                    @"
SELECT TOP 1
    C.CurrencyCode
FROM Companies CO
INNER JOIN Countries CN
    ON CO.Country = CN.CountryCode
INNER JOIN Currencies C
    ON CN.CountryCode = C.CountryCode
WHERE CO.CompanyId = @CompanyId
",
                    new
                    {
                        CompanyId = companyId.Value
                    });

            Currency = currencyCode ?? "SGD";

            //
            // COMPANY TIMEZONE
            //
            string timeZoneId =
                HttpContext.Session.GetString("TimeZoneId")
                ?? "UTC";

            TimeZoneInfo companyTimeZone;

            // FindSystemTimeZoneById throws for an id the host does not know; the window and the
            // query are then computed in UTC.
            try
            {
                companyTimeZone =
                    TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            }
            catch
            {
                companyTimeZone =
                    TimeZoneInfo.Utc;

                // Kept in step with companyTimeZone because the same id is passed to SQL Server
                // for AT TIME ZONE, so the day grouping uses the same zone as the UTC window.
                timeZoneId = "UTC";
            }

            //
            // DEFAULT DATE
            //
            if (DateFrom == default ||
                DateTo == default)
            {
                var now =
                    TimeZoneInfo.ConvertTimeFromUtc(
                        DateTime.UtcNow,
                        companyTimeZone);

                DateFrom = now.Date;
                DateTo = now.Date;
            }

            DateFrom = DateFrom.Date;
            DateTo = DateTo.Date;

            // Reversed bounds are swapped rather than rejected: From D+2 and To D become From D
            // and To D+2.
            if (DateTo < DateFrom)
            {
                var temp = DateFrom;

                DateFrom = DateTo;
                DateTo = temp;
            }

            DateTime startLocal =
                DateFrom;

            // The end is exclusive at the midnight after DateTo, so all of DateTo is included;
            // From D to D gives D 00:00 up to D+1 00:00 local.
            DateTime endLocal =
                DateTo.AddDays(1);

            // Unspecified kind makes ConvertTimeToUtc read the value as wall time in
            // companyTimeZone, because a Local-kind value paired with another zone throws. In a
            // UTC+8 zone, local D 00:00 becomes D-1 16:00 UTC.
            DateTime utcStart =
                TimeZoneInfo.ConvertTimeToUtc(
                    DateTime.SpecifyKind(
                        startLocal,
                        DateTimeKind.Unspecified),
                    companyTimeZone);

            DateTime utcEnd =
                TimeZoneInfo.ConvertTimeToUtc(
                    DateTime.SpecifyKind(
                        endLocal,
                        DateTimeKind.Unspecified),
                    companyTimeZone);

            // POSDate is compared directly with the UTC bounds, so it is handled as UTC. AT TIME
            // ZONE 'UTC' tags it as UTC, the second AT TIME ZONE shifts it to the company zone,
            // and the cast to date gives the local day used by both SaleDate and GROUP BY. The
            // LEFT JOIN keeps bills with no dining order, and they count 0 guests.
            Rows =
                (await con.QueryAsync<DailySalesRow>(
                    @"
SELECT
    CAST(
        (
            PH.POSDate AT TIME ZONE 'UTC'
        ) AT TIME ZONE @TimeZoneId
        AS date
    ) AS SaleDate,

    COUNT(*) AS Bills,

    ISNULL(
        SUM(
            ISNULL(DO.GuestCount, 0)
        ),
        0
    ) AS Guests,

    ISNULL(
        SUM(PH.SubTotal),
        0
    ) AS SubTotal,

    ISNULL(
        SUM(PH.DeliveryFee),
        0
    ) AS DeliveryFee,

    ISNULL(
        SUM(PH.TaxAmount),
        0
    ) AS TaxAmount,

    ISNULL(
        SUM(PH.DiscountAmount),
        0
    ) AS DiscountAmount,

    ISNULL(
        SUM(PH.GrandTotal),
        0
    ) AS GrandTotal

FROM POSHeaders PH

LEFT JOIN POSDiningOrders DO
    ON PH.DiningOrderId = DO.DiningOrderId

WHERE
    PH.CompanyId = @CompanyId

    AND PH.Status = 'PAID'

    AND PH.POSDate >= @UtcStart
    AND PH.POSDate < @UtcEnd

GROUP BY
    CAST(
        (
            PH.POSDate AT TIME ZONE 'UTC'
        ) AT TIME ZONE @TimeZoneId
        AS date
    )

ORDER BY
    SaleDate
",
                    new
                    {
                        CompanyId = companyId.Value,
                        UtcStart = utcStart,
                        UtcEnd = utcEnd,
                        TimeZoneId = timeZoneId
                    })).ToList();

            // With no rows every total is 0, since Sum over an empty sequence returns 0.
            TotalBills =
                Rows.Sum(x => x.Bills);

            TotalGuests =
                Rows.Sum(x => x.Guests);

            TotalSubTotal =
                Rows.Sum(x => x.SubTotal);

            TotalDeliveryFee =
                Rows.Sum(x => x.DeliveryFee);

            TotalTax =
                Rows.Sum(x => x.TaxAmount);

            TotalDiscount =
                Rows.Sum(x => x.DiscountAmount);

            TotalGrandTotal =
                Rows.Sum(x => x.GrandTotal);

            return Page();
        }

        /// <summary>
        /// One local sale day; Dapper fills the properties by matching the query's column aliases.
        /// </summary>
        public class DailySalesRow
        {
            public DateTime SaleDate { get; set; }

            public int Bills { get; set; }
            public int Guests { get; set; }

            public decimal SubTotal { get; set; }
            public decimal DeliveryFee { get; set; }
            public decimal TaxAmount { get; set; }
            public decimal DiscountAmount { get; set; }
            public decimal GrandTotal { get; set; }
        }
    }
}
