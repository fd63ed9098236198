/*
 * Builds a retail dashboard for the signed-in user's company. The handler checks a permission,
 * reads the company id from the user's claims, and opens one SQL Server connection. It works out
 * the company's current local day as a UTC range, then runs Dapper queries one after another to
 * fill the page's counters, today's sales by payment method, the top items and the recent bills.
 * Every query is filtered by CompanyId, and the day-bounded ones share the same two UTC bounds.
 * TopItemVM and RecentBillVM are row shapes whose property names match the query column aliases.
 */
using Dapper;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Retail
{
    public class DashboardModel : PageModel
    {
        private readonly IConfiguration _config;

        private readonly TalriVan.Services.PermissionService _permissionService;

        public List<TopItemVM> TopItems { get; set; }
        = new();

        public List<RecentBillVM> RecentBills { get; set; }
        = new();

        public DashboardModel(
            IConfiguration config,
            TalriVan.Services.PermissionService permissionService)
        {
            _config = config;

            _permissionService = permissionService;
        }

        public int TotalCustomers { get; set; }

        public int TotalItems { get; set; }

        public int TodayBills { get; set; }

        public decimal TodayRevenue { get; set; }
        public decimal AverageBill { get; set; }

        public int LowStockItems { get; set; }

        public decimal CashSales { get; set; }
        public decimal CardSales { get; set; }
        public decimal UpiSales { get; set; }
        public decimal CreditSales { get; set; }

        /// <summary>
        /// Reads the "B2BDB" connection string from configuration on each access; it is null if
        /// that name is not configured.
        /// </summary>
        private string? Connection
            => _config.GetConnectionString(
                "B2BDB");

        /// <summary>
        /// Parses the "CompanyId" claim. A missing or non-numeric claim yields 0, which OnGetAsync
        /// treats as not signed in.
        /// </summary>
        private long CompanyId
        {
            get
            {
                long companyId;

                if (long.TryParse(
                        User.FindFirst("CompanyId")?.Value,
                        out companyId))
                {
                    return companyId;
                }

                return 0;
            }
        }

        /// <summary>
        /// The permission check runs before the company check, so a user without the permission is
        /// sent to AccessDenied even when the claim is missing. Every query below awaits in turn on
        /// the single connection.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {
		
		    var hasAccess =
                await _permissionService.HasPermission(
                    HttpContext,
                    "RT_ADMIN_DASHBOARD_VIEW");

                if (!hasAccess)
                {
                	 return RedirectToPage("/AccessDenied");
                }


            long companyId = CompanyId;

            if (companyId <= 0)
            {
                return RedirectToPage("/Login");
            }

			using var con =
			new SqlConnection(
				Connection);


            
            // A missing company row or a null TimeZoneId falls back to "UTC". An id the system
            // does not recognise makes FindSystemTimeZoneById throw, and the catch falls back to
            // UTC.
            string? tzId =
            await con.ExecuteScalarAsync<string>(@"
                SELECT TimeZoneId
                FROM Companies
                WHERE CompanyId = @CompanyId
            ",
            new { CompanyId = companyId });

            TimeZoneInfo companyTz;

            try
            {
                companyTz = TimeZoneInfo.FindSystemTimeZoneById(tzId ?? "UTC");
            }
            catch
            {
                companyTz = TimeZoneInfo.Utc;
            }

            // Example: for a UTC+05:30 zone at 20:00 UTC on day D, local time is 01:30 on D+1. So
            // nowLocal is D+1 00:00, todayStartUtc is D 18:30 and tomorrowStartUtc is D+1 18:30.
            // Forcing the Unspecified kind makes ConvertTimeToUtc read each value as wall-clock
            // time in companyTz.
            var nowLocal = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, companyTz).Date;
            var tomorrowLocal = nowLocal.AddDays(1);

            var todayStartUtc =
                TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(nowLocal, DateTimeKind.Unspecified), companyTz);

            var tomorrowStartUtc =
                TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(tomorrowLocal, DateTimeKind.Unspecified), companyTz);

            TotalCustomers =

                await con.ExecuteScalarAsync<int>(@"

SELECT COUNT(*)

FROM Customers

WHERE CompanyId = @CompanyId
  AND Status = 'ACTIVE'

",
                new
                {
                    CompanyId = companyId
                });


            TotalItems =

                await con.ExecuteScalarAsync<int>(@"

SELECT COUNT(*)

FROM Items

WHERE CompanyId = @CompanyId
  AND IsActive = 1
  AND IsDeleted = 0

",
                new
                {
                    CompanyId = companyId
                });


            // Every invoice query uses the same status exclusion and the half-open range
            // [todayStartUtc, tomorrowStartUtc). An invoice stamped exactly at the next local
            // midnight counts for tomorrow.
            TodayBills =

                await con.ExecuteScalarAsync<int>(

@"
SELECT COUNT(*)

FROM InvoiceHeaders

WHERE CompanyId = @CompanyId
  AND Status NOT IN ('DRAFT', 'CANCELLED')
  AND InvoiceDate >= @TodayStartUtc
  AND InvoiceDate < @TomorrowStartUtc
",
                new
                {
                    CompanyId = companyId,
                    TodayStartUtc = todayStartUtc,
                    TomorrowStartUtc = tomorrowStartUtc
                });


            // ISNULL turns the NULL that SUM returns for a day with no invoices into 0.
            TodayRevenue =

                await con.ExecuteScalarAsync<decimal>(

@"
SELECT ISNULL(SUM(GrandTotal), 0)

FROM InvoiceHeaders

WHERE CompanyId = @CompanyId
  AND Status NOT IN ('DRAFT', 'CANCELLED')
  AND InvoiceDate >= @TodayStartUtc
  AND InvoiceDate < @TomorrowStartUtc
",
                new
                {
                    CompanyId = companyId,
                    TodayStartUtc = todayStartUtc,
                    TomorrowStartUtc = tomorrowStartUtc
                });


            // AVG runs over the same invoices as TodayBills and TodayRevenue, and ISNULL gives 0
            // when there are none.
            AverageBill =

                await con.ExecuteScalarAsync<decimal>(

@"
SELECT ISNULL(AVG(GrandTotal), 0)

FROM InvoiceHeaders

WHERE CompanyId = @CompanyId
  AND Status NOT IN ('DRAFT', 'CANCELLED')
  AND InvoiceDate >= @TodayStartUtc
  AND InvoiceDate < @TomorrowStartUtc
",
                new
                {
                    CompanyId = companyId,
                    TodayStartUtc = todayStartUtc,
                    TomorrowStartUtc = tomorrowStartUtc
                });


            // Counts items with at least one active stock row whose available quantity is at or
            // below a positive reorder level. GROUP BY makes an item that is low in several stock
            // rows count once. Example: AvailableQty 3 with ReorderLevel 5 counts, while a null or
            // 0 reorder level never does.
            LowStockItems =

                await con.ExecuteScalarAsync<int>(@"

SELECT COUNT(*)
FROM
(
    SELECT
        ws.ItemId
    FROM InventoryStocks ws

    INNER JOIN Items i
        ON i.ItemId = ws.ItemId

    WHERE ws.CompanyId = @CompanyId
      AND ws.IsActive = 1

      AND i.CompanyId = @CompanyId
      AND i.IsActive = 1
      AND i.IsDeleted = 0

      AND ISNULL(ws.ReorderLevel, 0) > 0

      AND ISNULL(ws.AvailableQty, 0)
          <= ISNULL(ws.ReorderLevel, 0)

    GROUP BY
        ws.ItemId
) x

",
                new
                {
                    CompanyId = companyId
                });


            // Sums the allocations of completed payments against today's invoices, so the day is
            // taken from the invoice date, not the payment date. The method is trimmed and
            // upper-cased first, so " cash " matches. An invoice paid partly by cash and partly by
            // card adds to both totals.
            CashSales =
            await con.ExecuteScalarAsync<decimal>(@"

SELECT ISNULL(SUM(CPA.AllocatedAmount), 0)

FROM CustomerPaymentAllocations CPA

INNER JOIN CustomerPayments CP
    ON CP.CustomerPaymentId =
       CPA.CustomerPaymentId

INNER JOIN InvoiceHeaders IH
    ON IH.InvoiceId =
       CPA.InvoiceId

WHERE IH.CompanyId = @CompanyId

  AND IH.Status NOT IN ('DRAFT', 'CANCELLED')

  AND CP.Status = 'COMPLETED'

  AND UPPER(LTRIM(RTRIM(CP.PaymentMethod)))
      = 'CASH'

  AND IH.InvoiceDate >= @TodayStartUtc
  AND IH.InvoiceDate < @TomorrowStartUtc

",
new
{
    CompanyId = companyId,
    TodayStartUtc = todayStartUtc,
    TomorrowStartUtc = tomorrowStartUtc
});


            // Same as the cash total, but for the CARD method.
            CardSales =
            await con.ExecuteScalarAsync<decimal>(@"

SELECT ISNULL(SUM(CPA.AllocatedAmount), 0)

FROM CustomerPaymentAllocations CPA

INNER JOIN CustomerPayments CP
    ON CP.CustomerPaymentId =
       CPA.CustomerPaymentId

INNER JOIN InvoiceHeaders IH
    ON IH.InvoiceId =
       CPA.InvoiceId

WHERE IH.CompanyId = @CompanyId

  AND IH.Status NOT IN ('DRAFT', 'CANCELLED')

  AND CP.Status = 'COMPLETED'

  AND UPPER(LTRIM(RTRIM(CP.PaymentMethod)))
      = 'CARD'

  AND IH.InvoiceDate >= @TodayStartUtc
  AND IH.InvoiceDate < @TomorrowStartUtc

",
new
{
    CompanyId = companyId,
    TodayStartUtc = todayStartUtc,
    TomorrowStartUtc = tomorrowStartUtc
});


            // Both UPI and PAYNOW payments are summed into this one figure.
            UpiSales =
            await con.ExecuteScalarAsync<decimal>(@"

SELECT ISNULL(SUM(CPA.AllocatedAmount), 0)

FROM CustomerPaymentAllocations CPA

INNER JOIN CustomerPayments CP
    ON CP.CustomerPaymentId =
       CPA.CustomerPaymentId

INNER JOIN InvoiceHeaders IH
    ON IH.InvoiceId =
       CPA.InvoiceId

WHERE IH.CompanyId = @CompanyId

  AND IH.Status NOT IN ('DRAFT', 'CANCELLED')

  AND CP.Status = 'COMPLETED'

  AND UPPER(LTRIM(RTRIM(CP.PaymentMethod)))
      IN ('UPI', 'PAYNOW')

  AND IH.InvoiceDate >= @TodayStartUtc
  AND IH.InvoiceDate < @TomorrowStartUtc

",
new
{
    CompanyId = companyId,
    TodayStartUtc = todayStartUtc,
    TomorrowStartUtc = tomorrowStartUtc
});



            // Adds up the balance still open right now on today's invoices. Only positive balances
            // count, so an invoice with a null, zero or negative balance adds nothing.
            CreditSales =
            await con.ExecuteScalarAsync<decimal>(@"

SELECT ISNULL(
    SUM(
        CASE
            WHEN ISNULL(IH.BalanceAmount, 0) > 0
            THEN IH.BalanceAmount
            ELSE 0
        END
    ),
    0
)

FROM InvoiceHeaders IH

WHERE IH.CompanyId = @CompanyId

  AND IH.Status NOT IN ('DRAFT', 'CANCELLED')

  AND IH.InvoiceDate >= @TodayStartUtc
  AND IH.InvoiceDate < @TomorrowStartUtc

  AND ISNULL(IH.BalanceAmount, 0) > 0

",
new
{
    CompanyId = companyId,
    TodayStartUtc = todayStartUtc,
    TomorrowStartUtc = tomorrowStartUtc
});


            // Rows are grouped by item name, so two items sharing a name are merged into one row.
            // Lines are joined through IL.ItemCode to I.ItemId. A day with fewer than five items
            // sold returns fewer rows.
            TopItems =

                (await con.QueryAsync<TopItemVM>(@"

SELECT TOP 5

    I.ItemName,

    SUM(IL.Qty) AS TotalQty

FROM InvoiceLines IL

INNER JOIN InvoiceHeaders IH
    ON IL.InvoiceId =
       IH.InvoiceId

INNER JOIN Items I
    ON IL.ItemCode =
       I.ItemId

WHERE IH.CompanyId = @CompanyId

  AND IH.Status NOT IN ('DRAFT', 'CANCELLED')

  AND IH.InvoiceDate >= @TodayStartUtc
  AND IH.InvoiceDate < @TomorrowStartUtc

GROUP BY
    I.ItemName

ORDER BY
    SUM(IL.Qty) DESC

",
new
{
    CompanyId = companyId,
    TodayStartUtc = todayStartUtc,
    TomorrowStartUtc = tomorrowStartUtc
}))
                    .ToList();


            // This query has no date bound: it lists the five latest invoices of any day.
            // PaymentMode is the method of the completed payment with the highest
            // CustomerPaymentId. If there is no such payment, it is 'CREDIT' when a positive
            // balance remains and 'N/A' otherwise.
            RecentBills =

                (await con.QueryAsync<RecentBillVM>(@"
SELECT TOP 5

    IH.InvoiceNumber AS POSNumber,

    IH.InvoiceDate AS POSDate,

    IH.GrandTotal,

    ISNULL(
        (
            SELECT TOP 1
                CP.PaymentMethod

            FROM CustomerPaymentAllocations CPA

            INNER JOIN CustomerPayments CP
                ON CP.CustomerPaymentId =
                   CPA.CustomerPaymentId

            WHERE CPA.InvoiceId =
                  IH.InvoiceId

              AND CP.Status = 'COMPLETED'

            ORDER BY
                CP.CustomerPaymentId DESC

        ),
        CASE

            WHEN ISNULL(IH.BalanceAmount, 0) > 0
                THEN 'CREDIT'

            ELSE 'N/A'

        END
    ) AS PaymentMode

FROM InvoiceHeaders IH

WHERE IH.CompanyId = @CompanyId

  AND IH.Status NOT IN ('DRAFT', 'CANCELLED')

ORDER BY
    IH.InvoiceDate DESC
",
new
{
    CompanyId = companyId
}))
                    .ToList();
            
            return Page();
        }
    }

    /// <summary>
    /// Dapper maps each top-item row onto this type by matching the ItemName and TotalQty column
    /// names.
    /// </summary>
    public class TopItemVM
    {
        public string ItemName { get; set; }
            = "";

        public decimal TotalQty { get; set; }
    }

    /// <summary>
    /// Property names match the POSNumber, POSDate, GrandTotal and PaymentMode aliases in the
    /// recent-bills query, which is how Dapper fills them.
    /// </summary>
    public class RecentBillVM
    {
        public string POSNumber { get; set; } = "";
        public DateTime POSDate { get; set; }
        public decimal GrandTotal { get; set; }
        public string PaymentMode { get; set; } = "";
    }

}
