/*
 * Breaks down the session company's paid bills within a local date range by order type. OnGetAsync
 * resolves the currency and the company time zone and converts the whole-day range into a UTC
 * window. SQL Server then groups bills by their trimmed order type, pooling missing or blank types
 * as UNKNOWN. Totals are summed from the returned rows. OrderTypeRow.OrderTypeDisplay maps the
 * stored codes to the labels shown on the page.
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
    public class OrderTypeModel : PageModel
    {
        private readonly IConfiguration _config;

        public OrderTypeModel(IConfiguration config)
        {
            _config = config;
        }

        private string Connection =>
            _config.GetConnectionString("B2BDB");

        [BindProperty(SupportsGet = true)]
        public DateTime DateFrom { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime DateTo { get; set; }

        public List<OrderTypeRow> Rows { get; set; } = new();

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

            // No company in the session means no query; the user is redirected to login.
            if (companyId == null)
                return RedirectToPage("/Login");

            using var con = new SqlConnection(Connection);

            // TOP 1 has no ORDER BY, so with several currencies for the country, whichever row
            // comes first is used; no row gives null and the SGD default.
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

            try
            {
                companyTimeZone =
                    TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            }
            catch
            {
                // Any id the host cannot resolve falls back to UTC. Only the TimeZoneInfo is used
                // later, so the id itself is not reset.
                companyTimeZone =
                    TimeZoneInfo.Utc;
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

            // Reversed bounds are swapped rather than rejected.
            if (DateTo < DateFrom)
            {
                var temp = DateFrom;

                DateFrom = DateTo;
                DateTo = temp;
            }

            DateTime startLocal =
                DateFrom;

            // The exclusive end is the midnight after DateTo; From D to D covers D 00:00 up to D+1
            // 00:00 local.
            DateTime endLocal =
                DateTo.AddDays(1);

            // Unspecified kind makes ConvertTimeToUtc treat the value as company wall time and
            // avoids the exception thrown for a Local-kind value in another zone.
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

            // The LEFT JOIN keeps bills without a dining order; their OrderType is NULL and their
            // guests count as 0. After trimming, NULLIF turns '' into NULL, so NULL, '' and '   '
            // all become UNKNOWN. The same expression is repeated in GROUP BY and ORDER BY because
            // the alias cannot be used in GROUP BY, and the SELECT and GROUP BY copies must stay
            // identical or SQL Server rejects the query. Groups are ordered by grand total,
            // highest first, then by type.
            Rows =
                (await con.QueryAsync<OrderTypeRow>(
                    @"
SELECT

    ISNULL(
        NULLIF(
            LTRIM(RTRIM(DO.OrderType)),
            ''
        ),
        'UNKNOWN'
    ) AS OrderType,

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

    ISNULL(
        NULLIF(
            LTRIM(RTRIM(DO.OrderType)),
            ''
        ),
        'UNKNOWN'
    )

ORDER BY

    SUM(PH.GrandTotal) DESC,

    ISNULL(
        NULLIF(
            LTRIM(RTRIM(DO.OrderType)),
            ''
        ),
        'UNKNOWN'
    )
",
                    new
                    {
                        CompanyId = companyId.Value,
                        UtcStart = utcStart,
                        UtcEnd = utcEnd
                    })).ToList();

            // All totals come from the returned groups; with no rows each is 0.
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
        /// One order-type group; Dapper fills the properties by column alias.
        /// </summary>
        public class OrderTypeRow
        {
            public string OrderType { get; set; } = "";

            public int Bills { get; set; }
            public int Guests { get; set; }

            public decimal SubTotal { get; set; }
            public decimal DeliveryFee { get; set; }
            public decimal TaxAmount { get; set; }
            public decimal DiscountAmount { get; set; }
            public decimal GrandTotal { get; set; }

            public string OrderTypeDisplay
            {
                get
                {
                    // ToUpperInvariant makes the match case-insensitive, so "Dine-in" and "dinein"
                    // both show as Dine-In. Any other value is shown as returned, already trimmed
                    // by the query.
                    return OrderType.ToUpperInvariant() switch
                    {
                        "DINEIN" => "Dine-In",
                        "DINE-IN" => "Dine-In",
                        "TAKEAWAY" => "Takeaway",
                        "TAKE-AWAY" => "Takeaway",
                        "DELIVERY" => "Delivery",
                        "UNKNOWN" => "Unknown",
                        _ => OrderType
                    };
                }
            }
        }
    }
}
