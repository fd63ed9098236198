/*
 * Builds a sales-by-waiter report of paid bills for the company held in the session. OnGetAsync
 * reads the company id, looks up the currency and resolves the session time zone. It converts the
 * bound local date range into a half-open UTC window and runs one grouped query, whose WHERE
 * clause can gain a waiter-name filter. Dapper maps each group into WaiterSalesRow, and the page
 * totals are summed in memory from those rows.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Restaurant.Reports
{
    public class WaiterSalesModel : PageModel
    {
        private readonly IConfiguration _config;

        public WaiterSalesModel(IConfiguration config)
        {
            _config = config;
        }

        private string? Connection =>
            _config.GetConnectionString("B2BDB");

        /// <summary>
        /// One entry per waiter name; empty when no paid bill matches, which leaves every total at
        /// 0.
        /// </summary>
        public List<WaiterSalesRow> Rows { get; set; }
            = new();

        /// <summary>
        /// Replaced by the company's currency code in OnGetAsync, and kept when the lookup returns
        /// null.
        /// </summary>
        public string Currency { get; set; } = "SGD";

        [BindProperty(SupportsGet = true)]
        public DateTime DateFrom { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime DateTo { get; set; }

        /// <summary>
        /// Optional text to find inside the waiter's full name; null, empty or whitespace means no
        /// filter.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? WaiterSearch { get; set; }

        /// <summary>
        /// Every total is summed from Rows after the query, so it reflects the same filter and
        /// window.
        /// </summary>
        public int TotalBills { get; set; }

        public int TotalGuests { get; set; }

        public decimal TotalSubTotal { get; set; }

        public decimal TotalDeliveryFee { get; set; }

        public decimal TotalTax { get; set; }

        public decimal TotalDiscount { get; set; }

        public decimal TotalGrandTotal { get; set; }



        /// <summary>
        /// Redirects to login without a company id in the session; otherwise fills Rows and the
        /// totals and returns the page.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            using var con =
                new SqlConnection(Connection);

            // Fetches one currency code for the company's country, or null when the joins find
            // nothing.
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

            var timeZoneId =
                HttpContext.Session
                    .GetString("TimeZoneId") ?? "UTC";

            TimeZoneInfo localZone;

            // An id the host does not know makes FindSystemTimeZoneById throw, and the window is
            // then built in UTC.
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
                localZone =
                    TimeZoneInfo.Utc;
            }

            // If either bound is missing, both are reset to today in the company's zone.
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

            // Both bounds are cut to local midnight, and a reversed pair is then swapped.
            DateFrom =
                DateFrom.Date;

            DateTo =
                DateTo.Date;

            if (DateTo < DateFrom)
            {
                (DateFrom, DateTo) =
                    (DateTo, DateFrom);
            }

            var localStart =
                DateFrom;

            // The window runs from local midnight of DateFrom up to, but not including, local
            // midnight after DateTo. With both dates equal in a UTC+8 zone, that spans 16:00 UTC
            // on the day before to 16:00 UTC on that day.
            var localEnd =
                DateTo.AddDays(1);

            // An Unspecified kind lets ConvertTimeToUtc read the value as wall-clock time in
            // localZone, instead of throwing on a Local or Utc kind that disagrees with it.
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

            // Stays empty, leaving the WHERE clause unchanged, unless a search was given. The
            // @WaiterSearch parameter is always sent as the trimmed text wrapped in % wildcards,
            // but it only takes effect when this fragment is in the SQL.
            var waiterFilter = "";

            if (!string.IsNullOrWhiteSpace(
                    WaiterSearch))
            {
                // ISNULL makes a bill with no waiter compare against an empty name, so any
                // non-blank search leaves out the Unassigned group.
                waiterFilter = @"
AND ISNULL(U.FullName, '') LIKE @WaiterSearch
";
            }

            // The LEFT JOINs keep bills that have no dining order or no waiter. The group key is
            // the trimmed full name, with null or blank names under 'Unassigned', so users who
            // share a name share a row. Guests adds the dining order's GuestCount per bill,
            // counting a missing one as 0. Groups are ordered by grand total descending, and ties
            // are broken by name.
            var rows =
                await con.QueryAsync<WaiterSalesRow>(@"
SELECT

    ISNULL(
        NULLIF(
            LTRIM(RTRIM(U.FullName)),
            ''
        ),
        'Unassigned'
    ) AS WaiterName,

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

LEFT JOIN Users U
    ON DO.WaiterUserId = U.UserId

WHERE

    PH.CompanyId = @CompanyId

    AND PH.Status = 'PAID'

    AND PH.POSDate >= @UtcStart

    AND PH.POSDate < @UtcEnd

    " + waiterFilter + @"

GROUP BY

    ISNULL(
        NULLIF(
            LTRIM(RTRIM(U.FullName)),
            ''
        ),
        'Unassigned'
    )

ORDER BY

    SUM(PH.GrandTotal) DESC,

    ISNULL(
        NULLIF(
            LTRIM(RTRIM(U.FullName)),
            ''
        ),
        'Unassigned'
    )
",
                    new
                    {
                        CompanyId = companyId.Value,
                        UtcStart = utcStart,
                        UtcEnd = utcEnd,
                        WaiterSearch =
                            "%" +
                            (WaiterSearch ?? "").Trim() +
                            "%"
                    });

            // Totals come from these grouped rows, so with a search they cover only the matching
            // waiters.
            Rows =
                rows.ToList();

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
        /// Dapper fills each property by matching the SQL column alias, so the names on both sides
        /// must agree.
        /// </summary>
        public class WaiterSalesRow
        {
            /// <summary>
            /// Never null from the query, because the SQL substitutes 'Unassigned'.
            /// </summary>
            public string WaiterName { get; set; } = "";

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
