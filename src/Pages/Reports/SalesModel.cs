/*
 * Lists the signed-in company's non-draft invoices one page at a time, with what has been paid and
 * what remains, plus totals across the whole filtered set. An optional customer-or-invoice search
 * and a range of local days narrow the list. OnGetAsync turns the days into UTC bounds in the
 * company's time zone, builds shared WHERE fragments and counts matches to clamp the page. It then
 * runs the paged row query and a one-row summary query with the same parameters on one connection.
 * Paid amounts come from payment allocations summed per invoice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using TalriVan.Pages;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Reports
{
 public class SalesModel : PageModel

 {
  private readonly IConfiguration _config;


  // ========================================

  // PAGE INFORMATION

  // ========================================

  public string Currency {get; set;} = "";


  // ========================================

  // PAGE DATA

  // ========================================

 public List<SalesRow>
 SalesList {get; set;} =

 new List<SalesRow>();

  // ========================================

  // SEARCH AND FILTER

  // ========================================

  [BindProperty(
   SupportsGet = true)]
  public int
  PageNumber {get;
   set;} = 1;

  /// <summary>
  /// PageNumber and PageSize come from the query string. OnGetAsync resets a page below 1 to 1, a
  /// size of 0 or less to 10, and a page past the end to the last page.
  /// </summary>
  [BindProperty(
   SupportsGet = true)]
  public int
  PageSize {get;
   set;} = 10;

  public SalesModel(
   IConfiguration config)

  {
   _config = config;
  }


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

  /// <summary>
  /// Matched as a substring against the invoice number and against the customer name, or 'Walk-In
  /// Customer' where there is none.
  /// </summary>
  [BindProperty(
   SupportsGet = true)]
  public string?
  Customer {get;
  set;}


  // ========================================

  // PAGINATION

  // ========================================

  public int TotalRecords {get;
  set;}

  /// <summary>
  /// Rounds up, so 41 invoices at a size of 20 give 3 pages and 0 give 0. It is valid only after
  /// OnGetAsync has set TotalRecords and corrected PageSize.
  /// </summary>
  public int TotalPages =>

   (int)Math.Ceiling(

    (double)TotalRecords /

    PageSize);

  public decimal TotalSales {get; set;}
  public decimal TotalPaid {get; set;}
  public decimal TotalBalance {get; set;}
  public int TotalInvoices {get; set;}



  /// <summary>
  /// Parsed from the "CompanyId" claim on each access; a missing or non-numeric claim yields 0.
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

  public async Task OnGetAsync()

  {
   using

   var con =

    new SqlConnection(

     _config.GetConnectionString(
      "B2BDB"));

    // ============================================================

    // GET COMPANY TIMEZONE

    // ============================================================

    var timeZone =

         await con.
    ExecuteScalarAsync<string>(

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

    // An unknown time zone id throws, and the catch falls back to UTC.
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
     // The exclusive upper bound is midnight after ToDate, so with the < below the whole ToDate
     // day is included. Both bounds are read as company-local before conversion.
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
    // VALIDATE PAGE NUMBER

    // ========================================

    if(PageNumber < 1)
    {
     PageNumber = 1;
    }

    // Corrected before TotalPages is read, so the page count divides by a positive size.
    if(PageSize <= 0)
    {
     PageSize = 10;
    }



    // ========================================
    // SEARCH CONDITION

    // ========================================

    string searchCondition = "";

    if(!string.IsNullOrWhiteSpace(
  Customer))
    {
     // Searching on the ISNULL expression lets 'Walk-In' find invoices with no linked customer,
     // matching the name the row query displays.
     searchCondition =

@"
AND
(
       ISNULL(c.CustomerName, 'Walk-In Customer') LIKE @CustomerSearch
    OR ih.InvoiceNumber LIKE @CustomerSearch
)";
    }



    // ========================================
    // DATE CONDITION

    // ========================================

    string dateCondition = "";

    // Each bound is added only when set; otherwise that end of the range stays open.
    if(fromUtc.HasValue)
    {
     dateCondition +=

@"
AND ih.InvoiceDate >= @FromUtc
";
    }
    if(toUtc.HasValue)


    {
     dateCondition +=

@"
AND ih.InvoiceDate < @ToUtc
";
    }



    // ========================================
    // COUNT QUERY

    // ========================================

    string countSql = $@"

SELECT COUNT(*)

FROM InvoiceHeaders ih

LEFT JOIN Customers c
    ON ih.CustomerId = c.CustomerId

WHERE ih.CompanyId = @CompanyId

AND ih.Status <> 'DRAFT'

{searchCondition}

{dateCondition}

";



    var totalResult =

    await con.ExecuteScalarAsync<int>(

     countSql,

     new

     {
      CompanyId,

      CustomerSearch =
      "%" +
      Customer?.Trim() +
      "%",

      FromUtc =
  fromUtc,

ToUtc =
 toUtc
     });


    TotalRecords =
     totalResult;



    // With 41 invoices at a size of 20, a requested page 7 becomes 3. An empty result resets the
    // page to 1, so the offset is 0.
    if(TotalPages > 0 &&
  PageNumber > TotalPages)
    {
     PageNumber = TotalPages;
    }

    if(TotalPages == 0)
    {
     PageNumber = 1;
    }



    // Page 3 at a size of 20 skips 40 rows.
    int offset =

     (PageNumber - 1)

     * PageSize;



    // ========================================
    // MAIN QUERY

    // ========================================

    string sql = $@"

SELECT

    ih.InvoiceId,

 ih.InvoiceNumber AS InvoiceNo,

    ih.InvoiceDate,

    ISNULL(
        c.CustomerName,
        'Walk-In Customer'
    ) AS CustomerName,

    ih.Currency,

    ih.GrandTotal AS TotalAmount,

    ISNULL(
        p.PaidAmount,
        0
    ) AS PaidAmount,

    ih.GrandTotal
        - ISNULL(p.PaidAmount, 0)
        AS BalanceAmount

FROM InvoiceHeaders ih

LEFT JOIN Customers c
    ON ih.CustomerId = c.CustomerId

LEFT JOIN
(
    SELECT
        InvoiceId,
        SUM(AllocatedAmount) AS PaidAmount

    FROM CustomerPaymentAllocations

    GROUP BY InvoiceId

) p
    ON ih.InvoiceId = p.InvoiceId

WHERE ih.CompanyId = @CompanyId

AND ih.Status <> 'DRAFT'

{searchCondition}

{dateCondition}

ORDER BY ih.InvoiceDate DESC,
         ih.InvoiceId DESC

OFFSET @Offset ROWS

FETCH NEXT @PageSize ROWS ONLY;
";


    // Allocations are summed per invoice in the derived table before joining, so each invoice
    // stays one row. Invoices without allocations get 0 paid and a balance equal to GrandTotal.
    // Ties on InvoiceDate are ordered by InvoiceId, which fixes the paging order.
    var result =

     await con.QueryAsync<SalesRow>(

      sql,

      new

      {
       CompanyId,

       CustomerSearch =
       "%" +
       Customer?.Trim() +
       "%",

       FromUtc =
  fromUtc,

ToUtc =
 toUtc,

 Offset =
        offset,

       PageSize

      });



    SalesList =
     result.ToList();


    // ========================================
    // SALES SUMMARY

    // ========================================

    var summarySql = $@"

SELECT

    COUNT(*) AS TotalInvoices,

    ISNULL(
        SUM(ih.GrandTotal),
        0
    ) AS TotalSales,

    ISNULL(
        SUM(
            ISNULL(p.PaidAmount, 0)
        ),
        0
    ) AS TotalPaid,

    ISNULL(
        SUM(
            ih.GrandTotal
            - ISNULL(p.PaidAmount, 0)
        ),
        0
    ) AS TotalBalance,

    MAX(ih.Currency) AS Currency

FROM InvoiceHeaders ih

LEFT JOIN Customers c
    ON ih.CustomerId = c.CustomerId

LEFT JOIN
(
    SELECT
        InvoiceId,
        SUM(AllocatedAmount) AS PaidAmount

    FROM CustomerPaymentAllocations

    GROUP BY InvoiceId

) p
    ON ih.InvoiceId = p.InvoiceId

WHERE ih.CompanyId = @CompanyId

AND ih.Status <> 'DRAFT'

{searchCondition}

{dateCondition}
";

    // Totals cover every filtered invoice, not only the current page, using the same joins as the
    // row query. ISNULL around each SUM gives zeros when nothing matches, and a NULL currency
    // becomes an empty string.
    var summary =

    await con.QueryFirstAsync<
     SalesSummary>(

     summarySql,

     new

     {
      CompanyId,

      CustomerSearch =
      "%" +
      Customer?.Trim() +
      "%",

      FromUtc =
  fromUtc,

ToUtc =
 toUtc
     });

    TotalInvoices =
     summary.TotalInvoices;

    TotalSales =
     summary.TotalSales;

    TotalPaid =
     summary.TotalPaid;

    TotalBalance =
     summary.TotalBalance;

    Currency =
     summary.Currency ?? "";
  }

  // ============================================================
  // CLEAR FILTER

  // ============================================================

  public IActionResult OnGetClear()

  {
   // Drops the search and date filters, keeps the current PageSize and returns to page 1.
   return RedirectToPage(

    new

    {
     PageNumber = 1,

     PageSize
    });
  }


  // ==================================================

  // SALES ROW

  // ==================================================

  public class SalesRow
  {
   /// <summary>
   /// Filled by aliases in the row query: InvoiceNo from InvoiceNumber, TotalAmount from
   /// GrandTotal, and BalanceAmount as GrandTotal minus PaidAmount.
   /// </summary>
   public long InvoiceId {get; set;}


   public string
    InvoiceNo {get;
    set;} = "";

   public DateTime
    InvoiceDate {get;
    set;}


   public string
    CustomerName {get;
    set;} = "";


   public string
    Currency {get;
    set;} = "";


   public decimal
    TotalAmount {get;
    set;}


   public decimal
    PaidAmount {get;
    set;}


   public decimal
    BalanceAmount {get;
    set;}


   /// <summary>
   /// A balance of zero or less is Paid, which includes overpaid invoices. Otherwise any payment
   /// makes it Partial, else Pending; a total of 100 with 40 paid leaves 60, so Partial.
   /// </summary>
   public string PaymentStatus
   {
    get
    {
     if(BalanceAmount <= 0)
      return "Paid";

     if(PaidAmount > 0)
      return

       "Partial";

     return "Pending";
    }
   }
  }

  /// <summary>
  /// Receives the summary query's single row by column alias.
  /// </summary>
  public class SalesSummary
  {
   public int TotalInvoices {get; set;}

   public decimal TotalSales {get; set;}

   public decimal TotalPaid {get; set;}

   public decimal TotalBalance {get; set;}

   public string Currency {get; set;} = "";
  }

 }
}
