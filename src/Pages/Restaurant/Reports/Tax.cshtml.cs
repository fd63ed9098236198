/*
 * Builds a daily tax report of paid bills for the company held in the session. OnGetAsync reads
 * the company id, looks up its currency and resolves the session's time zone. It then turns the
 * bound local date range into a half-open UTC window and asks SQL Server for one row per local
 * calendar day, which Dapper maps into TaxReportRow. The grand totals are summed in memory from
 * those rows for the page to show beside them.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Restaurant.Reports
{
    public class TaxModel : PageModel
    {
        private readonly IConfiguration _config;

        public TaxModel(IConfiguration config)
        {
            _config = config;
        }

        private string? Connection =>
            _config.GetConnectionString("B2BDB");

        /// <summary>
        /// Filled only by OnGetAsync, and left empty when no paid bill falls in the window; every
        /// total then stays 0.
        /// </summary>
        public List<TaxReportRow> Rows { get; set; }
            = new();

        /// <summary>
        /// Shown until OnGetAsync replaces it with the company's currency code, and kept when that
        /// lookup finds no row.
        /// </summary>
        public string Currency { get; set; } = "SGD";

        /// <summary>
        /// Bound from the query string; when absent it stays at DateTime.MinValue, which OnGetAsync
        /// treats as a request for today.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public DateTime DateFrom { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime DateTo { get; set; }

        /// <summary>
        /// Each total is a sum over Rows, so it covers exactly the days listed.
        /// </summary>
        public int TotalBills { get; set; }

        public decimal TotalSubTotal { get; set; }

        public decimal TotalDeliveryFee { get; set; }

        public decimal TotalDiscount { get; set; }

        public decimal TotalTax { get; set; }

        public decimal TotalGrandTotal { get; set; }



        /// <summary>
        /// Redirects to login when the session has no company id; otherwise fills Rows and the
        /// totals and returns the page. The steps must run in this order because the window needs
        /// the zone and the query needs the window.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            using var con =
                new SqlConnection(Connection);

            // TOP 1 returns a single code even when the company's country joins to several
            // currencies; when nothing matches, the result is null.
            var currency =
                await con.ExecuteScalarAsync<string>(@"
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

            Currency = currency ?? "SGD";

            // The same id names the .NET zone used to build the window and the SQL Server zone
            // used to bucket days, so both sides must recognise it.
            var timeZoneId =
                HttpContext.Session
                    .GetString("TimeZoneId") ?? "UTC";

            TimeZoneInfo localZone;

            try
            {
                localZone =
                    TimeZoneInfo
                        .FindSystemTimeZoneById(
                            timeZoneId
                        );
            }
            catch
            {
                // An unknown zone id falls back to UTC here, for both the window and the query.
                localZone =
                    TimeZoneInfo.Utc;

                timeZoneId = "UTC";
            }

            // If either bound is missing, both become today in the company's zone, so a half-given
            // range is not kept. In a UTC+8 zone at 20:00 UTC, today is already the next calendar
            // day after the UTC date.
            if (DateFrom == default ||
                DateTo == default)
            {
                var today =
                    TimeZoneInfo
                        .ConvertTimeFromUtc(
                            DateTime.UtcNow,
                            localZone
                        )
                        .Date;

                DateFrom = today;
                DateTo = today;
            }

            // Drops any time of day so that each bound sits at local midnight.
            DateFrom =
                DateFrom.Date;

            DateTo =
                DateTo.Date;

            // A reversed range is swapped rather than rejected.
            if (DateTo < DateFrom)
            {
                (DateFrom, DateTo) =
                    (DateTo, DateFrom);
            }

            var localStart =
                DateFrom;

            // The end is exclusive: midnight after DateTo, so the whole last day is included.
            var localEnd =
                DateTo.AddDays(1);

            // Kind is set to Unspecified because ConvertTimeToUtc throws when a Local or Utc kind
            // disagrees with the zone given; the value is then read as wall-clock time in
            // localZone. For UTC+8, local midnight becomes 16:00 UTC on the previous day.
            var utcStart =
                TimeZoneInfo.ConvertTimeToUtc(
                    DateTime.SpecifyKind(
                        localStart,
                        DateTimeKind.Unspecified
                    ),
                    localZone
                );

            var utcEnd =
                TimeZoneInfo.ConvertTimeToUtc(
                    DateTime.SpecifyKind(
                        localEnd,
                        DateTimeKind.Unspecified
                    ),
                    localZone
                );

            // POSDate is read as UTC: AT TIME ZONE 'UTC' tags it and the second AT TIME ZONE
            // shifts it to @TimeZoneId, so each group is a local calendar day that lines up with
            // the window. Only PAID bills count, and days with none produce no row. ISNULL turns a
            // sum over all-null values into 0.
            var rows =
                await con.QueryAsync<TaxReportRow>(@"
SELECT

    CAST(
        PH.POSDate AT TIME ZONE 'UTC'
        AT TIME ZONE @TimeZoneId
        AS DATE
    ) AS ReportDate,

    COUNT(*) AS Bills,

    ISNULL(
        SUM(PH.SubTotal),
        0
    ) AS SubTotal,

    ISNULL(
        SUM(PH.DeliveryFee),
        0
    ) AS DeliveryFee,

    ISNULL(
        SUM(PH.DiscountAmount),
        0
    ) AS DiscountAmount,

    ISNULL(
        SUM(PH.TaxAmount),
        0
    ) AS TaxAmount,

    ISNULL(
        SUM(PH.GrandTotal),
        0
    ) AS GrandTotal

FROM POSHeaders PH

WHERE

    PH.CompanyId = @CompanyId

    AND PH.Status = 'PAID'

    AND PH.POSDate >= @UtcStart

    AND PH.POSDate < @UtcEnd

GROUP BY

    CAST(
        PH.POSDate AT TIME ZONE 'UTC'
        AT TIME ZONE @TimeZoneId
        AS DATE
    )

ORDER BY

    ReportDate
",
                    new
                    {
                        CompanyId = companyId.Value,
                        UtcStart = utcStart,
                        UtcEnd = utcEnd,
                        TimeZoneId = timeZoneId
                    });

            // Kept as a list so that each Sum below walks the same rows.
            Rows =
                rows.ToList();

            TotalBills =
                Rows.Sum(x => x.Bills);

            TotalSubTotal =
                Rows.Sum(x => x.SubTotal);

            TotalDeliveryFee =
                Rows.Sum(x => x.DeliveryFee);

            TotalDiscount =
                Rows.Sum(x => x.DiscountAmount);

            TotalTax =
                Rows.Sum(x => x.TaxAmount);

            TotalGrandTotal =
                Rows.Sum(x => x.GrandTotal);

            return Page();
        }



        /// <summary>
        /// One row per local day. Dapper fills each property from the SQL column alias of the same
        /// name, so renaming either side breaks the mapping.
        /// </summary>
        public class TaxReportRow
        {
            /// <summary>
            /// Comes from CAST AS DATE, so its time part is always midnight.
            /// </summary>
            public DateTime ReportDate { get; set; }

            public int Bills { get; set; }

            public decimal SubTotal { get; set; }

            public decimal DeliveryFee { get; set; }

            public decimal DiscountAmount { get; set; }

            public decimal TaxAmount { get; set; }

            public decimal GrandTotal { get; set; }
        }
    }
}
