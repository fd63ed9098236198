/*
 * Lists sales per item name for the session company's paid bills within a local date range,
 * optionally narrowed by a name search. OnGetAsync resolves the currency and the company time zone
 * and turns the whole-day range into a UTC window. It builds the query with the search clause only
 * when a term is present, then sums the returned rows in memory for the page totals. Rows arrive
 * ordered by sales, highest first, then by name.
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
    public class ItemSalesModel : PageModel
    {
        private readonly IConfiguration _config;

        public ItemSalesModel(IConfiguration config)
        {
            _config = config;
        }

        private string Connection =>
            _config.GetConnectionString("B2BDB");

        [BindProperty(SupportsGet = true)]
        public DateTime DateFrom { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime DateTo { get; set; }

        [BindProperty(SupportsGet = true)]
        public string? ItemSearch { get; set; }

        public List<ItemSalesRow> Rows { get; set; } = new();

        public int TotalItems { get; set; }
        public int TotalBills { get; set; }

        public decimal TotalQuantity { get; set; }
        public decimal TotalSales { get; set; }

        public string Currency { get; set; } = "SGD";

        public async Task<IActionResult> OnGetAsync()
        {
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            // Without a company in the session no query runs and the user is redirected to login.
            if (companyId == null)
                return RedirectToPage("/Login");

            using var con = new SqlConnection(Connection);

            // TOP 1 without ordering picks whichever matching currency the server returns first;
            // null falls back to SGD.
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
                // An unknown zone id falls back to UTC. timeZoneId is left unchanged because only
                // the TimeZoneInfo is used afterwards.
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

            // Reversed bounds are swapped, so From D+3 and To D become D to D+3.
            if (DateTo < DateFrom)
            {
                var temp = DateFrom;

                DateFrom = DateTo;
                DateTo = temp;
            }

            DateTime startLocal =
                DateFrom;

            // Exclusive end at the next midnight; From D to D covers D 00:00 up to D+1 00:00 local
            // before conversion.
            DateTime endLocal =
                DateTo.AddDays(1);

            // Unspecified kind lets ConvertTimeToUtc read the value as company wall time instead
            // of throwing for a Local-kind value.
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

            // Only this fixed text is spliced into the SQL; the search term itself always travels
            // as the @ItemSearch parameter.
            string itemFilter = "";

            // The term is trimmed and wrapped in %, which gives a substring match. A % or _ typed
            // by the user still acts as a LIKE wildcard.
            if (!string.IsNullOrWhiteSpace(ItemSearch))
            {
                itemFilter = @"
AND I.ItemName LIKE @ItemSearch
";
            }

            // Lines are grouped by item name, so different items that share a name merge into one
            // row. COUNT(DISTINCT PH.POSId) counts a bill once per name even when that item
            // appears on several of its lines.
            Rows =
                (await con.QueryAsync<ItemSalesRow>(
                    $@"
SELECT

    I.ItemName,

    COUNT(DISTINCT PH.POSId) AS Bills,

    ISNULL(
        SUM(PL.Qty),
        0
    ) AS Quantity,

    ISNULL(
        SUM(PL.LineTotal),
        0
    ) AS Sales

FROM POSLines PL

INNER JOIN POSHeaders PH
    ON PL.POSId = PH.POSId

INNER JOIN Items I
    ON PL.ItemId = I.ItemId

WHERE

    PH.CompanyId = @CompanyId

    AND PH.Status = 'PAID'

    AND PH.POSDate >= @UtcStart

    AND PH.POSDate < @UtcEnd

    {itemFilter}

GROUP BY

    I.ItemName

ORDER BY

    SUM(PL.LineTotal) DESC,

    I.ItemName
",
                    new
                    {
                        CompanyId = companyId.Value,
                        UtcStart = utcStart,
                        UtcEnd = utcEnd,
                        ItemSearch =
                            "%" +
                            (ItemSearch ?? "").Trim() +
                            "%"
                    })).ToList();

            // Number of distinct item names returned, not of bills.
            TotalItems =
                Rows.Count;

            TotalBills =
                Rows.Sum(x => x.Bills);

            TotalQuantity =
                Rows.Sum(x => x.Quantity);

            TotalSales =
                Rows.Sum(x => x.Sales);

            return Page();
        }

        /// <summary>
        /// Filled by Dapper from the column aliases; ItemName starts empty rather than null.
        /// </summary>
        public class ItemSalesRow
        {
            public string ItemName { get; set; } = "";

            public int Bills { get; set; }

            public decimal Quantity { get; set; }

            public decimal Sales { get; set; }
        }
    }
}
