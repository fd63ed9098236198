/*
 * Computes a gross-profit summary for the signed-in company: non-draft invoice grand totals minus
 * non-draft purchase order grand totals, over an optional range of local days. OnGetAsync reads
 * the company id claim and looks up the company's time zone. It turns the chosen days into UTC
 * bounds, runs two aggregate queries on one connection, and derives profit and margin from their
 * results.
 */
using System;
using System.Threading.Tasks;
using Dapper;
using TalriVan.Pages;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Reports
{
 public class ProfitModel : PageModel

 {
  private readonly IConfiguration _config;

  // ========================================

  // PAGE INFORMATION

  // ========================================

  public string Currency {get; set;} = "";

  public ProfitModel(IConfiguration config)

  {
   _config = config;
  }

  // ========================================

  // FILTER FIELDS

  // ========================================

  [BindProperty(
   SupportsGet = true)]
  public DateTime?
  FromDate {get;
  set;}

  [BindProperty(
   SupportsGet = true)]
  public DateTime?
  ToDate {get;
  set;}


  public decimal TotalSales {get; set;}
  public decimal
  TotalPurchase {get;
  set;}

  public decimal GrossProfit {get; set;}
  public decimal
  ProfitPercentage {get;
  set;}
  /// <summary>
  /// A missing or non-numeric "CompanyId" claim yields 0, which OnGetAsync treats as not signed in.
  /// </summary>
  private long CompanyId =>

  long.TryParse(

   User.FindFirst("CompanyId")?.Value,

   out long companyId)

   ? companyId

   : 0;


  // ============================================================

  // PAGE LOAD

  // ============================================================

  public async Task<IActionResult>
  OnGetAsync()

  {
   if(CompanyId <= 0)
   {
    return RedirectToPage(
     "/Login");
   }


   using

   var con =

   new SqlConnection(

    _config.GetConnectionString(
     "B2BDB"));

   // ============================================================

   // GET COMPANY TIMEZONE

   // ============================================================

   var timeZone =

 await con.ExecuteScalarAsync<string>(

 @"
SELECT TimeZoneId
FROM Companies
WHERE CompanyId = @CompanyId
",

 new

 {
  CompanyId

 });


   TimeZoneInfo companyTimeZone;

   // An unknown time zone id throws, and the catch falls back to UTC; a null column value is tried
   // as "UTC" first.
   try
   {
    companyTimeZone =

     TimeZoneInfo.FindSystemTimeZoneById(

      timeZone ?? "UTC");
   }
   catch
   {
    companyTimeZone =
     TimeZoneInfo.Utc;

   }
   DateTime? fromUtc =
    null;

   DateTime? toUtc =
    null;


   if(FromDate.HasValue)
   {
    // Unspecified kind makes ConvertTimeToUtc read local midnight as company time, so for a zone
    // at UTC+5 it becomes 19:00 UTC on the previous day.
    var localFrom =
     DateTime.SpecifyKind(

      FromDate.Value.Date,

      DateTimeKind.Unspecified);


    fromUtc =
     TimeZoneInfo
      .ConvertTimeToUtc(

       localFrom,

       companyTimeZone);
   }


   if(ToDate.HasValue)
   {
    // The bound is midnight after ToDate and the queries compare with <, so the whole ToDate day
    // is included.
    var localTo =
     DateTime.SpecifyKind(

      ToDate.Value.Date
      .AddDays(1),

      DateTimeKind.Unspecified);


    toUtc =
     TimeZoneInfo
      .ConvertTimeToUtc(

       localTo,

       companyTimeZone);
   }


   // ========================================

   // SALES SUMMARY

   // ========================================

   string salesSummarySql = @"

SELECT

    ISNULL(
        SUM(ih.GrandTotal),
        0
    ) AS TotalSales,

    MAX(ih.Currency) AS Currency

FROM InvoiceHeaders ih

WHERE ih.CompanyId = @CompanyId

AND ih.Status <> 'DRAFT'

AND
(
    @FromUtc IS NULL
    OR ih.InvoiceDate >= @FromUtc
)

AND
(
    @ToUtc IS NULL
    OR ih.InvoiceDate < @ToUtc
);

";

   // An aggregate without GROUP BY always returns one row, so QueryFirstAsync works on an empty
   // range. ISNULL turns the empty SUM into 0, and a NULL MAX currency becomes an empty string
   // below.
   var summary =

   await con.QueryFirstAsync<
    ProfitSalesSummary>(
     salesSummarySql,

     new

     {
      CompanyId,

      FromUtc = fromUtc,

      ToUtc = toUtc
     });


   TotalSales =

    summary.TotalSales;

   Currency =
    summary.Currency ?? "";



   // ========================================

   // PURCHASE SUMMARY

   // ========================================

   string purchaseSummarySql = @"

SELECT

    ISNULL(
        SUM(poh.GrandTotal),
        0
    ) AS TotalPurchase

FROM PurchaseOrderHeaders poh

WHERE poh.CompanyId = @CompanyId

AND poh.Status <> 'DRAFT'

AND
(
    @FromUtc IS NULL
    OR poh.PODate >= @FromUtc
)

AND
(
    @ToUtc IS NULL
    OR poh.PODate < @ToUtc
);

";

   // Uses the same filter over purchase orders by PODate; ISNULL guarantees a non-null decimal
   // scalar.
   var purchaseResult =

await con.ExecuteScalarAsync<decimal>(

purchaseSummarySql,

new

{
 CompanyId,

 FromUtc = fromUtc,

 ToUtc = toUtc
});


   TotalPurchase = purchaseResult;



   // ========================================

   // CALCULATIONS

   // ========================================

   GrossProfit =
    TotalSales - TotalPurchase;



   // Sales of 1000 and purchases of 750 give a profit of 250 and 25 percent. With no sales the
   // division is skipped and the percentage is 0, even when profit is negative.
   if(TotalSales > 0)
   {
    ProfitPercentage =

     (GrossProfit / TotalSales)

     * 100;
   }
   else
   {
    ProfitPercentage = 0;
   }


   return Page();

  }

  // ============================================================

  // CLEAR FILTER

  // ============================================================

  public IActionResult OnGetClear()

  {
   // Redirecting with no route values drops FromDate and ToDate from the query string, so the next
   // load covers all dates.
   return RedirectToPage();

  }
  // ============================================================
  // SALES SUMMARY MODEL
  // ============================================================

  public class ProfitSalesSummary
  {
   /// <summary>
   /// Filled from the sales query's TotalSales and Currency column aliases.
   /// </summary>
   public decimal TotalSales {get; set;}
   public string Currency {get; set;} = "";

  }
 }
}
