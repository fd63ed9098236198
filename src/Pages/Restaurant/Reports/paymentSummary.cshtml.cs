/*
 * Summarises paid bills for the session's company by payment method over a local date range.
 * OnGetAsync reads the company id, fetches the currency and resolves the session time zone. It
 * turns the bound dates into a half-open UTC window and runs one grouped query, which Dapper maps
 * into PaymentSummaryRow. The bill count and amount shown at the foot are summed in memory from
 * those rows.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Restaurant.Reports
{
    public class PaymentSummaryModel : PageModel
    {
        private readonly IConfiguration _config;

        public PaymentSummaryModel(IConfiguration config)
        {
            _config = config;
        }

        private string? Connection =>
            _config.GetConnectionString("B2BDB");

        /// <summary>
        /// Empty until OnGetAsync runs, and also empty when no paid bill falls in the window.
        /// </summary>
        public List<PaymentSummaryRow> Rows { get; set; }
            = new();

        public string Currency { get; set; } = "SGD";

        /// <summary>
        /// When absent from the query string, this stays at DateTime.MinValue, which OnGetAsync
        /// replaces with today.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public DateTime DateFrom { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime DateTo { get; set; }

        public int TotalBills { get; set; }

        public decimal TotalAmount { get; set; }



        /// <summary>
        /// Redirects to login when the session lacks a company id; each later step needs the result
        /// of the one before it.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            using var con =
                new SqlConnection(Connection);

            // When no country or currency matches, this returns null and Currency stays SGD.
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

            // An unknown zone id makes FindSystemTimeZoneById throw, and the window is then built
            // in UTC.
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

            DateFrom =
                DateFrom.Date;

            DateTo =
                DateTo.Date;

            // Swapped so that the window always runs forward.
            if (DateTo < DateFrom)
            {
                (DateFrom, DateTo) =
                    (DateTo, DateFrom);
            }

            var localStart =
                DateFrom;

            // Set one day past DateTo as an exclusive end, so that whole day is kept.
            var localEnd =
                DateTo.AddDays(1);

            // An Unspecified kind stops ConvertTimeToUtc from throwing over a Local or Utc kind
            // that disagrees with localZone. In a zone with a fixed UTC-5 offset, local midnight
            // becomes 05:00 UTC on the same day.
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

            // Bills are grouped by the name of their payment method. Bills with no method, or with
            // an id that matches no method, go under 'Unknown', and methods that share a name
            // merge into one row. Amount is the GrandTotal sum, and groups are ordered by amount
            // descending, then by name.
            var rows =
                await con.QueryAsync<PaymentSummaryRow>(@"
SELECT

    ISNULL(
        PM.MethodName,
        'Unknown'
    ) AS PaymentMethod,

    COUNT(*) AS Bills,

    ISNULL(
        SUM(PH.GrandTotal),
        0
    ) AS Amount

FROM POSHeaders PH

LEFT JOIN PaymentMethods PM
    ON PH.PaymentMethodId = PM.PaymentMethodId

WHERE

    PH.CompanyId = @CompanyId

    AND PH.Status = 'PAID'

    AND PH.POSDate >= @UtcStart

    AND PH.POSDate < @UtcEnd

GROUP BY

    ISNULL(
        PM.MethodName,
        'Unknown'
    )

ORDER BY

    SUM(PH.GrandTotal) DESC,

    ISNULL(
        PM.MethodName,
        'Unknown'
    )
",
                    new
                    {
                        CompanyId = companyId.Value,
                        UtcStart = utcStart,
                        UtcEnd = utcEnd
                    });

            Rows =
                rows.ToList();

            TotalBills =
                Rows.Sum(x => x.Bills);

            TotalAmount =
                Rows.Sum(x => x.Amount);

            return Page();
        }



        /// <summary>
        /// Filled by Dapper from the column aliases PaymentMethod, Bills and Amount.
        /// </summary>
        public class PaymentSummaryRow
        {
            /// <summary>
            /// Never null from the query, because the SQL substitutes 'Unknown'.
            /// </summary>
            public string PaymentMethod { get; set; } = "";

            public int Bills { get; set; }

            public decimal Amount { get; set; }
        }
    }
}
